using System.Windows.Forms;

namespace ImageEdit
{
    public partial class StaticBlankFiles
    {
        /// <summary>
        /// Public parameterless constructor; creating an instance runs no setup of its own.
        /// </summary>
        public StaticBlankFiles()
        {
        }
    }
}

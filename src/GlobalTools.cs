using System.IO;

namespace ImageEdit
{
    public static class GlobalTools
    {
        /// <summary>
        /// The folder that holds the files of the blocks while worksheets are open. It is shared by
        /// every running host process, and it is made again whenever it is missing.
        /// </summary>
        public static string workingFolder
        {
            get { return Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "ImageEdit")).FullName; }
        }
    }
}

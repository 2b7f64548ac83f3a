using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using System.Text;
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

        /// <summary>
        /// The bytes of a blank file of the type that f_extension names, such as ".png". A png is
        /// white at the given size; svg, pdf, dxf and psd are their plainest valid files. dwg, skp
        /// and cdr are closed formats: their file stays empty for the outside program to fill.
        /// </summary>
        public byte[] blankFile(string f_extension, Int32 width, Int32 height)
        {
            switch (f_extension)
            {
                case ".png":
                    return blankPng(width, height);
                case ".svg":
                    return Encoding.ASCII.GetBytes("<svg xmlns=\"http://www.w3.org/2000/svg\" width=\"" + width + "\" height=\"" + height + "\"><rect width=\"100%\" height=\"100%\" fill=\"white\"/></svg>\n");
                case ".pdf":
                    return blankPdf(width, height);
                case ".dxf":
                    return Encoding.ASCII.GetBytes("0\nSECTION\n2\nENTITIES\n0\nENDSEC\n0\nEOF\n");
                case ".psd":
                    return blankPsd(width, height);
                default:
                    return new byte[0];
            }
        }

        static byte[] blankPng(Int32 width, Int32 height)
        {
            using (Bitmap bitmap = new Bitmap(width, height))
            using (MemoryStream ms = new MemoryStream())
            {
                using (Graphics g = Graphics.FromImage(bitmap))
                { g.Clear(Color.White); }
                bitmap.Save(ms, ImageFormat.Png);
                return ms.ToArray();
            }
        }

        // One empty page of width x height points. The cross-reference table holds the offset of
        // each object, so the offsets are counted while the objects are written.
        static byte[] blankPdf(Int32 width, Int32 height)
        {
            string[] objects = {
                "<</Type/Catalog/Pages 2 0 R>>",
                "<</Type/Pages/Kids[3 0 R]/Count 1>>",
                "<</Type/Page/Parent 2 0 R/MediaBox[0 0 " + width + " " + height + "]>>"
            };
            StringBuilder pdf = new StringBuilder("%PDF-1.4\n");
            StringBuilder xref = new StringBuilder("xref\n0 4\n0000000000 65535 f \n");
            for (int i = 0; i < objects.Length; i++)
            {
                xref.Append(pdf.Length.ToString("D10") + " 00000 n \n");
                pdf.Append((i + 1) + " 0 obj\n" + objects[i] + "\nendobj\n");
            }
            Int32 startxref = pdf.Length;
            pdf.Append(xref).Append("trailer\n<</Size 4/Root 1 0 R>>\nstartxref\n" + startxref + "\n%%EOF\n");
            return Encoding.ASCII.GetBytes(pdf.ToString());
        }

        // A white RGB image of 8 bits a channel, with empty color mode, resource and layer
        // sections and raw image data. Numbers are big-endian.
        static byte[] blankPsd(Int32 width, Int32 height)
        {
            using (MemoryStream ms = new MemoryStream())
            {
                ms.Write(Encoding.ASCII.GetBytes("8BPS"), 0, 4);
                writeBigEndian(ms, 1, 2);       // version
                writeBigEndian(ms, 0, 6);       // reserved
                writeBigEndian(ms, 3, 2);       // channels
                writeBigEndian(ms, height, 4);
                writeBigEndian(ms, width, 4);
                writeBigEndian(ms, 8, 2);       // bits per channel
                writeBigEndian(ms, 3, 2);       // RGB
                writeBigEndian(ms, 0, 12);      // lengths of the three empty sections
                writeBigEndian(ms, 0, 2);       // raw data
                byte[] white = Enumerable.Repeat((byte)255, 3 * width * height).ToArray();
                ms.Write(white, 0, white.Length);
                return ms.ToArray();
            }
        }

        static void writeBigEndian(Stream stream, Int32 value, int length)
        {
            for (int i = length - 1; i >= 0; i--)
            { stream.WriteByte(i < 4 ? (byte)(value >> (8 * i)) : (byte)0); }
        }
    }
}

/*
 * Assembles .ico files and bitmaps from server icon data. Each image is produced by
 * FromOrigPNAgent as a complete single-image .ico. SaveMultipleIcons builds these in a scratch
 * buffer, then writes one shared header, the directory entries with their data offsets rewritten,
 * and the image data in the same order. GenBitmap round-trips one such .ico through
 * System.Drawing.Icon, while _GenBitmap decodes the pixels and mask directly.
 */
using System;
using System.IO;
using System.Collections.Generic;

namespace Dazzle.PNAgent.Icons
{
    /// <summary>
    /// A replacement for the proprietary PNAIconLib, which is better and more standards-compliant
    /// </summary>
    public class IconWriter
    {
        /// <summary>
        /// One image request: the encoded text plus its pixel size and bit depth.
        /// </summary>
        public class IconInfo
        {
            public string raw;
            public int size;
            public int colorDepth;

            public IconInfo(string encoded, int size, int depth, string format)
            {
                this.raw = encoded;
                this.size = size;
                this.colorDepth = depth;
            }
        }
        /// <summary>
        /// Generates a standards-compliant .ico file with multiple bitmaps.
        /// 
        /// Note that the sizes need to be sequential in the input array and each
        /// have a different colorDepth
        /// </summary>
        public static void SaveMultipleIcons(System.IO.Stream fs, params IconInfo[] raw)
        {
            SaveMultipleIcons(fs, (IList<IconInfo>)raw);
        }


        /// <summary>
        /// Generates a standards-compliant .ico file with multiple bitmaps. Takes a list as input
        /// </summary>
        public static void SaveMultipleIcons(System.IO.Stream fs, IList<IconInfo> raw)
        {
            // Work around the ico format, by writing all the data to a temporary memory buffer
            MemoryStream os = new MemoryStream();
            // pos records where each single-image .ico starts in os, and sze holds its data length
            // without the 6-byte header and the 16-byte directory entry that GenIcon writes first.
            int[] pos = new int[raw.Count];
            int[] sze = new int[raw.Count];

            for (int i = 0; i < raw.Count; i++)
            {
                pos[i] = (int)os.Length;
                GenIcon(os, raw[i].raw, raw[i].size, raw[i].colorDepth);
                sze[i] = (int)(os.Length - pos[i]) - 6 - 16;
            }

            WriteShort(fs, 0);
            WriteShort(fs, 1);
            WriteShort(fs, raw.Count);

            byte[] buff = os.ToArray();
            // Data begins after the shared header and all entries, so with two images the first
            // image's data sits at 38 and the second at 38 plus the first's data length.
            int outpos = 6 + 16 * raw.Count;

            // Write all the icon headers
            for (int i = 0; i < raw.Count; i++)
            {
                // Point at correct offset
                WriteLong(buff, pos[i] + 6 + 12, outpos);

                // The entry's offset field, 12 bytes in, has just been overwritten in the scratch
                // buffer with outpos; the entry's other fields keep what GenIcon wrote.
                fs.Write(buff, pos[i] + 6, 16);
                outpos += sze[i];
            }

            // Write all the icon data
            for (int i = 0; i < raw.Count; i++)
            {
                // Written in the same order the offsets were assigned, so each block lands where
                // its entry points.
                fs.Write(buff, pos[i] + 6 + 16, sze[i]);
            }
        }

        static void WriteShort(Stream fs, int p)
        {
            fs.WriteByte((byte)((p) & 0xFF));
            fs.WriteByte((byte)((p >> 8) & 0xFF));

        }
        static void WriteLong(byte[] buff, int pos, int p)
        {
            buff[pos + 0] = (byte)((p) & 0xFF);
            buff[pos + 1] = (byte)((p >> 8) & 0xFF);
            buff[pos + 2] = (byte)((p >> 16) & 0xFF);
            buff[pos + 3] = (byte)((p >> 24) & 0xFF);

        }

        /// <summary>
        /// Writes the icon for a published application to the stream in .ico format.
        /// </summary>
        /// <param name="output">Stream the icon is written to.</param>
        /// <param name="EncodedIcon">Icon data retrieved from the PNA with GetApplicationDetails.</param>
        /// <param name="Size">Size of icon required. iconSize values are those obtained from the Server.</param>
        /// <param name="ColorDepth">Colour depth required.</param>
        public static void GenIcon(System.IO.Stream output, string EncodedIcon, int Size, int ColorDepth)
        {
            FromOrigPNAgent.RetrieveIcon(output, EncodedIcon, Size, ColorDepth);
        }
        /// <summary>
        /// Generates a bitmap containing the icon image
        /// </summary>
        public static System.Drawing.Bitmap GenBitmap(string EncodedIcon, int Size, int ColourDepth)
        {
            // The .ico is built in memory and reopened as an Icon; ToArray still works after
            // Close. The Bitmap copy lets the result outlive the disposed Icon.
            System.IO.MemoryStream ms = new MemoryStream();
            GenIcon(ms, EncodedIcon, Size, ColourDepth);
            ms.Close();

            using (var ic = new System.Drawing.Icon(new MemoryStream(ms.ToArray(), false)))
            using (var bmp = ic.ToBitmap())
                return new System.Drawing.Bitmap(bmp);
        }

        /// <summary>
        /// Each pixel consumes four bytes of bmp, so the data must be 32-bit, and a set mask bit
        /// yields a fully transparent white pixel.
        /// </summary>
        public static System.Drawing.Bitmap _GenBitmap(string EncodedIcon, int Size, int ColourDepth)
        {
            byte[] bmp, mask;

            FromOrigPNAgent.DecodeIcon(EncodedIcon, out bmp, out mask, Size, ColourDepth);

            System.Drawing.Bitmap img = new System.Drawing.Bitmap(Size, Size, System.Drawing.Imaging.PixelFormat.Format32bppArgb);

            int bmppos = 0;
            int maskpos = 0;
            int maskbit = 0x80;

            for (int i = 0; i < Size; i++)
            {
                // Mask rows start on a padded stride of (Size + Size % 32) / 8 bytes: 4 for sizes
                // 16 and 32, and 8 for 48. maskbit is not reset per row, which lines up when Size
                // is a multiple of 8.
                maskpos = (Size + Size % 32) * i / 8;
                for (int j = 0; j < Size; j++)
                {
                    System.Drawing.Color clr;
                    if ((mask[maskpos] & maskbit) == maskbit)
                        clr = System.Drawing.Color.FromArgb(0, 255, 255, 255);
                    else
                        clr = System.Drawing.Color.FromArgb(255, bmp[bmppos + 2], bmp[bmppos + 1], bmp[bmppos]);

                    img.SetPixel(j, i, clr);

                    bmppos += 4;

                    maskbit >>= 1;
                    if (maskbit == 0)
                    {
                        maskbit = 0x80;
                        maskpos++;
                    }
                }
            }

            return img;
        }
    }
}

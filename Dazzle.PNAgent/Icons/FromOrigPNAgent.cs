/*
 * Decodes the server's base64-style icon text into a mask and a pixel array, then writes them as a
 * single-image .ico: a 6-byte header, one 16-byte directory entry, a 40-byte bitmap header and the
 * raw data. RetrieveIcon chains DecodeIcon and SaveIcon, and it logs a save failure and throws it
 * on. 32-bit data is flipped vertically in place before writing and flipped back afterwards.
 * 4- and 8-bit depths throw once the headers are written.
 */
using System;
using System.IO;

namespace Dazzle.PNAgent.Icons
{
    /// <summary>
    /// Pretty much what we had
    /// </summary>
    internal static class FromOrigPNAgent
    {
        /// <summary>
        /// Decodes the icon and writes it to the stream in .ico format.
        /// </summary>
        public static void RetrieveIcon(Stream stream, string EncodedIcon, int Size, int ColourDepth)
        {
            byte[] Bitmap;
            byte[] Mask;

            // Decode the icon data to arrays.
            DecodeIcon(EncodedIcon, out Bitmap, out Mask, Size, ColourDepth);

            try
            {
                SaveIcon(stream, Bitmap, Mask, null, Size, Size, ColourDepth);
            }
            catch (Exception e)
            {
                // A failure here leaves whatever SaveIcon had already written in the stream, so it
                // propagates to the caller, as DecodeIcon failures do.
                DB.Tracer.PNA.Error(e, "Failed to save icon");
                throw;
            }
        }

        /// <summary>
        /// Decode the icon from the PNA to a raw bitmap and a mask.
        /// </summary>
        public static void DecodeIcon(string EncodedIcon, out byte[] bitmap, out byte[] mask, int Size, int ColourDepth)
        {
            // temp gathers 6-bit values until four are split into three bytes. output is longer
            // than any decoded result, so unused tail bytes stay zero.
            int temp = 0;
            byte[] output = new byte[EncodedIcon.Length + 32];
            int pos = 0;

            // Decompress the icon.
            // Each printable character from the server carries 6 bits of data, looked up by its
            // position in the table below. Every four characters are repacked into three bytes.
            for (int i = 0; i < EncodedIcon.Length; i++)
            {
                // A group is flushed at the start of the next one, so the final group is handled
                // after the loop.
                if ((i % 4 == 0) && i != 0)
                {
                    output[pos++] = (byte)((temp >> 16) & 0xFF);
                    output[pos++] = (byte)((temp >> 8) & 0xFF);
                    output[pos++] = (byte)((temp) & 0xFF);
                    temp = 0;
                }

                // Characters outside the table, such as '=' padding, add no bits but still count
                // toward the group of four. For example, "AAAB" gives 0, 0, 0, 1, so temp is 1 and
                // the bytes are 00 00 01.
                int x = "ABCDEFGHIJKLMNOPQRSTUVWXYZabcdefghijklmnopqrstuvwxyz0123456789+/".IndexOf(EncodedIcon[i]);

                if (x != -1)
                    temp = (temp << 6) | x;
            }

            // The last group is written only when the length is a multiple of four, and a shorter
            // tail is dropped.
            if (EncodedIcon.Length % 4 == 0)
            {
                output[pos++] = (byte)((temp >> 16) & 0xFF);
                output[pos++] = (byte)((temp >> 8) & 0xFF);
                output[pos++] = (byte)((temp) & 0xFF);
            }

            // The mask comes first, with rows padded by Size % 32 bits: 128 bytes at 32, 64 at 16
            // and 384 at 48. A 32x32 image at 32 bits then takes 4096 bytes. If the two together
            // exceed EncodedIcon.Length + 32, Array.Copy throws.
            int MaskSize = (Size + (Size % 32)) * Size / 8;
            int BMPSize = Size * Size * ColourDepth / 8;

            bitmap = new byte[BMPSize];
            mask = new byte[MaskSize];

            Array.Copy(output, 0, mask, 0, MaskSize);
            Array.Copy(output, MaskSize, bitmap, 0, BMPSize);
        }
        /// <summary>
        /// Save an icon to the specified stream.
        /// </summary>
        public static void SaveIcon(Stream output, byte[] Bitmap, byte[] Mask, object ColourTable, int Width, int Height, int ColourDepth)
        {
            int bmpsize = Bitmap.GetLength(0);
            int masksize = (Width + (Width % 32)) * Height / 8;
            int depth = 0;

            // depth is the palette size: 16 for 4-bit, 256 for 8-bit and 0 otherwise. The byte
            // cast below stores 256 as 0, as it does for a width or height of 256.
            if (ColourDepth == 4)
                depth = 16;
            if (ColourDepth == 8)
                depth = 256;
            if (ColourDepth == 32)
            {
                // NB! The mask and bitmaps are upside down, so we have to mirror them.

                MirrorImage(Mask, Height, masksize / Height);
                MirrorImage(Bitmap, Height, bmpsize / Height);
            }

            // .ico file headers.
            output.WriteByte(0);
            output.WriteByte(0);
            output.WriteByte(1);
            output.WriteByte(0);
            output.WriteByte(1);
            output.WriteByte(0);

            // Width and Height of the icon
            output.WriteByte((byte)Width);
            output.WriteByte((byte)Height);

            // Colour Depth 
            output.WriteByte((byte)depth);

            // A reserved byte, then a plane count of 1 as a little-endian word.
            output.WriteByte(0);
            output.WriteByte(1);
            output.WriteByte(0);

            // 4/8 bit modes.
            WriteShort(output, ColourDepth);
            // The image size counts the 40-byte header, the pixels and the mask. The data offset
            // 22 is the 6-byte header plus this one 16-byte entry.
            WriteLong(output, bmpsize + masksize + 40);
            WriteLong(output, 22);

            // Start of bitmap header
            WriteLong(output, 40); // Size of bitmap header

            // Width and Height of the icon
            WriteLong(output, Width);
            // Height is doubled because the pixel rows and the mask rows are stored one after the
            // other.
            WriteLong(output, Height * 2);

            // Number of planes is 1
            WriteShort(output, 1);

            // Colour Depth
            WriteShort(output, (byte)ColourDepth);

            // Reserved
            WriteLong(output, 0);
            WriteLong(output, 0);
            WriteLong(output, 0);
            WriteLong(output, 0);

            // Number of colours used.
            WriteLong(output, depth);
            // Colours used and colours important are both set to the palette size, which is 0 for
            // 32-bit.
            WriteLong(output, depth);

            // Colour Depth is returned from PNALIB_RetrieveDetails for the applications - and is why it was passed in
            // in the first place.

            //	Palette-based images (4-bit and 8-bit) are not supported.
            if (depth != 0)
            {
                // Reached after 62 bytes of headers are already written, so the stream is left
                // partly filled when this throws.
                DB.Tracer.PNA.AssertFailed("Not implemented - color palettes in icons");
                throw new System.Exception("Unsupported");
            }

            // Write the data.
            output.Write(Bitmap, 0, bmpsize);
            output.Write(Mask, 0, masksize);

            // Unmirror the images.
            if (ColourDepth == 32)
            {
                // Restores the caller's arrays, since both were flipped in place before writing.
                MirrorImage(Mask, Height, masksize / Height);
                MirrorImage(Bitmap, Height, bmpsize / Height);
            }
        }
        /// <summary>
        /// Writes the low byte first, as the .ico and bitmap headers expect.
        /// </summary>
        private static void WriteShort(Stream fs, int p)
        {
            fs.WriteByte((byte)((p) & 0xFF));
            fs.WriteByte((byte)((p >> 8) & 0xFF));

        }
        private static void WriteLong(Stream fs, int p)
        {
            fs.WriteByte((byte)((p) & 0xFF));
            fs.WriteByte((byte)((p >> 8) & 0xFF));
            fs.WriteByte((byte)((p >> 16) & 0xFF));
            fs.WriteByte((byte)((p >> 24) & 0xFF));
        }
        /// <summary>
        /// Flips an image vertically.
        /// (It swaps top and bottom lines over).
        /// DIB bitmaps are upside-down.
        /// </summary>
        private static void MirrorImage(byte[] Image, int Height, int LineLength)
        {
            // Allocate a temporary line.
            byte[] TempLine = new byte[LineLength];

            // Determine the number of heights needed to copy.
            for (int i = 0; i < (Height / 2); i++)
            {

                // Save from the top of the image.
                memcpy(TempLine, 0, Image, i * LineLength, LineLength);

                // Copy from the bottom to the top of the image.
                memcpy(Image, i * LineLength, Image, ((Height - 1) - i) * LineLength, LineLength);

                // Copy from the temporary source to the bottom of the image.
                memcpy(Image, (Height - 1 - i) * LineLength, TempLine, 0, LineLength);
            }
        }

        /// <summary>
        /// Just a little placebo for the ported C code, which used memcpy.
        /// </summary>
        private static void memcpy(byte[] dest, int destIdx, byte[] src, int srcIdx, int length)
        {
            // Arguments follow the C order, destination first and source second.
            Array.Copy(src, srcIdx, dest, destIdx, length);
        }
    }

}

/*
 * Turns a 32x32 icon sent as letter pairs into a Bitmap: the text is unpacked to bytes, passed
 * through Gif to build a GIF stream, and that stream is loaded by System.Drawing. Scale32To16
 * separately shrinks such a bitmap by averaging.
 */
using System;

namespace Dazzle.PNAgent.LegacyImage
{
	/// <summary>
	/// Converts 32x32 icon in XenApp proprietary format to Gif image
	/// </summary>
	public static class ImgConverter
	{
		/// <summary>
		/// Converts 32x32 icon in XenApp proprietary format to Gif image
		/// </summary>
		/// <param name="asciiEncodedIcon">32x32 icon in XenApp proprietary format</param>
		/// <returns>Gif image with 32x32 resolution</returns>
		public static System.Drawing.Bitmap ConvertImage(string asciiEncodedIcon)
		{
			return DecodeIconToBitmap(DecodeIconToRaw(asciiEncodedIcon));
		}

        /// <summary>
        /// Each output pixel is the plain mean of a 2x2 source block with alpha included, so src
        /// must be at least 32x32. A block of two transparent and two opaque pixels gives alpha
        /// (0+0+255+255)/4 = 127.
        /// </summary>
        public static System.Drawing.Bitmap Scale32To16(System.Drawing.Bitmap src)
        {
            var img = new System.Drawing.Bitmap(16, 16, System.Drawing.Imaging.PixelFormat.Format32bppArgb);
            for (int i = 0; i < 16; i++)
                for (int j = 0; j < 16; j++)
                {
                    var clr1 = src.GetPixel(2 * i, 2 * j);
                    var clr2 = src.GetPixel(2 * i + 1, 2 * j);
                    var clr3 = src.GetPixel(2 * i, 2 * j + 1);
                    var clr4 = src.GetPixel(2 * i + 1, 2 * j + 1);

                    var clr = System.Drawing.Color.FromArgb(
                        (clr1.A + clr2.A + clr3.A + clr4.A) / 4,
                        (clr1.R + clr2.R + clr3.R + clr4.R) / 4,
                        (clr1.G + clr2.G + clr3.G + clr4.G) / 4,
                        (clr1.B + clr2.B + clr3.B + clr4.B) / 4);

                    img.SetPixel(i, j, clr);
                }

            return img;
        }

		/// <summary>
		/// Decodes the ascii encoded icon to a raw array of bytes discarding width and height info
		/// 1 byte encodes 2 consequent pixels
		/// </summary>
		/// <param name="encodedIcon">encoded icon string</param>
		/// <returns>raw encoded data</returns>
		static private byte[] DecodeIconToRaw( string encodedIcon )
		{
			// Each character carries one nibble as its offset from 'A', so "BA" becomes 0x10, and
			// an odd trailing character is dropped. A 32x32 icon needs 1280 characters for its 640
			// mask and pixel bytes.
			byte[] ascii = System.Text.ASCIIEncoding.ASCII.GetBytes(encodedIcon);
			byte[] rawEnc = new byte[ascii.Length / 2];

			// Two consecutive values from ascii source are converted to one in the destination byte array
			// Subtraction of 65 is used to remove the offset of ascii chars
			for (int i = 0; i < rawEnc.Length; i++ )
				rawEnc[i] = (byte)( ( (ascii[i * 2 + 0] - 65) << 4) + (ascii[i * 2 + 1] - 65) );

			return rawEnc;
		}
		/// <summary>
		/// Decodes raw icon data to output Gif image
		/// </summary>
		/// <param name="imageData">encode icon</param>
		static private System.Drawing.Bitmap DecodeIconToBitmap( byte[] imageData )
		{
			// Size and the 4-bit depth are fixed, so the raw data must follow Gif's 32x32
			// mask-then-pixels layout.
			Int16 width = 32;
			Int16 height = 32;

			Gif gif = new Gif(imageData, width, height, 4);
			gif.GetStream().Position = 0;

            return new System.Drawing.Bitmap(gif.GetStream(), true);
		}
	}
}

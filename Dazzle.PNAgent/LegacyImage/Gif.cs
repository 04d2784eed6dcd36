/*
 * Writes a complete GIF89a file into a memory stream, built from a 1-bit mask followed by 4-bit
 * packed pixels. The constructor runs every step in file order: header, screen descriptor, a
 * 32-entry global colour table (16 fixed colours, then a transparent block), a graphic control
 * extension naming entry 16 as transparent, the image descriptor, LZW-coded pixel data and the
 * trailer. Masked pixels are coded as index 16, and the others use their own 4-bit index.
 */
using System;
using System.IO;
using System.Text;

namespace Dazzle.PNAgent.LegacyImage
{
	/// <summary>
	/// Builds a GIF image from a legacy 4-bit icon with a transparency mask.
	/// </summary>
    internal class Gif
	{
		byte transparentColor;
		/// <summary>
		/// Receives the whole GIF during construction; its position is left at the end of the
		/// written data.
		/// </summary>
		MemoryStream outputStream;
		byte[] image;
		short width;
		short height;
		short numColorBits;

		public byte TransparentColor
		{
			get{ return transparentColor;}
		}
		/// <summary>
		/// Rows are red, green and blue for palette indices 0 to 15, and pixel nibbles index this
		/// table directly.
		/// </summary>
		byte[,] VgaColors = new byte[,] { {   0,    0,    0}, // black
										  { 128,    0,    0}, // dark red
										  {   0,  128,    0}, // dark green
										  { 128,  128,    0}, // dark yellow
										  {   0,    0,  128}, // dark blue
										  { 128,    0,  128}, // dark magenta
						                  {   0,  128,  128}, // dark cyan
						                  { 128,  128,  128}, // dark grey
						                  { 192,  192,  192}, // grey
						                  { 255,    0,    0}, // red
						                  {   0,  255,    0}, // green
						                  { 255,  255,    0}, // yellow
						                  {   0,    0,  255}, // blue
						                  { 255,    0,  255}, // magenta
						                  {   0,  255,  255}, // cyan
						                  { 255,  255,  255}}; // white

		public Gif()
		{
		}
		/// <summary>
		/// image must hold width*height/8 mask bytes followed by width*height/2 pixel bytes, so a
		/// 32x32 icon needs 128 + 512 = 640 bytes.
		/// </summary>
		public Gif(byte[] image, short width, short height, short numColorBits)
		{
			this.image = image;
			// Index 16 is the first entry after the 16 fixed colours, which is the block written
			// by addTransparencyPalette.
			this.transparentColor = 0x10;
			this.width = width;
			this.height = height;
			this.numColorBits = numColorBits;

			outputStream = new MemoryStream();

			addHeader();
			addScreenDescriptor();
			addVgaColorTable();
			addTransparencyPalette(16);
			addGraphicControlExtension();
			addImageDescriptor();
			addImage();
			addTrailer();

			outputStream.Flush();
		
		}
		public MemoryStream GetStream()
		{
			return outputStream;
		}
		/// <summary>
		/// The mask fills the front of image at one bit per pixel, most significant bit first, so
		/// pixel 10 reads byte 1 under bit 0x20. A set bit marks the pixel transparent.
		/// </summary>
		private bool isMask(int index)
		{
			int byt = index >> 3;
			int bit = 1 << (7 - (index & 7));

			return (image[byt] & bit) != 0;
		}
		/// <summary>
		/// Pixels start right after the mask, two per byte, with the even pixel in the high nibble.
		/// For 32x32 the offset is 128, so pixel 5 is the low nibble of byte 130. Any depth other
		/// than 4 yields 0.
		/// </summary>
		private byte getPixel(int index)
		{
			int offset = (width * height) >> 3;
			byte res = 0x00;

			if(numColorBits == 4)
			{
				res = image[offset + (index >> 1)];

				if((index & 1) == 0)
					res >>= 4;

				res &= 0x0F;
			}
			else
				res = 0;

			return res;
		}
		private short changeEndian(short sh)
		{
			return (short)( ( (sh << 8) & 0xFF00) | (sh >> 8) );
		}
		private byte CharToByte(string s)
		{
			// We need to write chars as binary not unicode
			// So we use the default encoding (ascii) to give us a binary repesentation
			ASCIIEncoding ascii = new ASCIIEncoding();

			return (ascii.GetBytes(s))[0];
		}
		private void addHeader()
		{
			outputStream.WriteByte(CharToByte("G"));
			outputStream.WriteByte(CharToByte("I"));
			outputStream.WriteByte(CharToByte("F"));
         
			outputStream.WriteByte(CharToByte("8"));
			outputStream.WriteByte(CharToByte("9"));
			outputStream.WriteByte(CharToByte("a"));
		}
        /// <summary>
        /// Writes the low byte first, as GIF requires for every 16-bit field.
        /// </summary>
        private void WriteShort(System.IO.Stream s, short i)
        {
            s.WriteByte((byte)((i >> 0) & 0xFF));
            s.WriteByte((byte)((i >> 8) & 0xFF));
        }
		private void addScreenDescriptor()
		{
            WriteShort(outputStream, width);
            WriteShort(outputStream, height);

			byte flags = 0x80; // global colour table
			flags |= (byte)(numColorBits << 4); // number of bits per pixel
			// The low three bits give the global table size as 2^(n+1); n = 4 means 32 entries,
			// the 16 fixed colours plus the 16 written by addTransparencyPalette.
			flags |= 0x04; // ?? whatever this is - some says sort flag, others says bits per pixel in colour table

			outputStream.WriteByte(flags); // some flags (global colour table (1 bit), Colour resolution (3bits), sort of colour table (1 bit), Size of global colour table (2 bits))
			outputStream.WriteByte(transparentColor); // index of background colour
			outputStream.WriteByte(0x00); // aspect ratio
		}
		private void addVgaColorTable()
		{
			for(int i = 0; i < 16; i++)
			{
				for(int j = 0; j < 3; j++)
				{
					outputStream.WriteByte(VgaColors[i,j]);
				}
			}
		}
		/// <summary>
		/// Fills table entries 16 onward: entry 16 gets 0xFE in each channel and is the one made
		/// transparent, and the other size-1 entries are zero padding up to the declared 32.
		/// </summary>
		private void addTransparencyPalette(int size)
		{
			outputStream.WriteByte(0xFE);
			outputStream.WriteByte(0xFE);
			outputStream.WriteByte(0xFE);
			for(int i = 1; i < size; i++)
			{
				for(int j = 0; j < 3; j++)
				{
					outputStream.WriteByte(0x00);
				}
			}
		}
		private void addGraphicControlExtension()
		{
			outputStream.WriteByte(0x21); // extension introducer
			outputStream.WriteByte(0xF9); // graphic control label
			outputStream.WriteByte(0x04); // block size (fixed)
			// Bit 0 turns on the transparent colour index written two bytes later.
			outputStream.WriteByte(0x01); // flags
            WriteShort(outputStream, 0); // delay time
			outputStream.WriteByte(transparentColor); // Transparent Color Index
			outputStream.WriteByte(0x00); // block terminator
		}
		private void addImageDescriptor()
		{

			outputStream.WriteByte(0x2c); // Separator Character 
            WriteShort(outputStream, 0);
            WriteShort(outputStream, 0);
            WriteShort(outputStream, width);
            WriteShort(outputStream, height);
			byte flags = 0x00; // local colour map (1), interlace (1), sort flag(1), reserved (2), size of local colour table (3)

			outputStream.WriteByte(flags);

		}
		/// <summary>
		/// With 4 colour bits the minimum code size is 5, so the clear code is 32 and
		/// end-of-information is 33. Each pixel index is sent as a literal code, and a clear code
		/// is repeated every 16 pixels (one lands right after the initial clear) to reset the
		/// decoder's table.
		/// </summary>
		private void addImage()
		{
			outputStream.WriteByte((byte)(numColorBits + 1)); // LZW Minimum Code Size

			GifStream gifStream = new GifStream(outputStream);

			int clear = 1 << (numColorBits + 1);
			int i = 0;
            int n = width*height;
            int m = 1 << numColorBits;

			gifStream.Write(clear);
            for (; i < n; i++)
            {
                if ((i % m) == 0)
                    gifStream.Write(clear);
                if (isMask(i))
                    gifStream.Write(transparentColor);
                else
                    gifStream.Write(getPixel(i));
            }
			gifStream.Write(clear + 1); // end of information code

			gifStream.Flush();

			outputStream.WriteByte(0); // Block Terminator

		}
		public void addTrailer()
		{
			outputStream.WriteByte(0x3B);
		}
		
	}
}

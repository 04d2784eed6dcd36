/*
 * The code stream of a GIF image's data: codes of a fixed 6 bits (the code size of Gif's 4-bit
 * pixels, whose table never grows past 64 entries between its clear codes), packed least
 * significant bit first and written on Flush as data sub-blocks of at most 255 bytes, each after
 * its length. The caller writes the block terminator.
 */
using System.IO;

namespace Dazzle.PNAgent.LegacyImage
{
	internal class GifStream
	{
		const int CodeBits = 6;
		Stream output;
		MemoryStream packed = new MemoryStream();
		int bits;
		int bitCount;

		public GifStream(Stream output)
		{
			this.output = output;
		}

		public void Write(int code)
		{
			bits |= code << bitCount;
			for (bitCount += CodeBits; bitCount >= 8; bitCount -= 8)
			{
				packed.WriteByte((byte)bits);
				bits >>= 8;
			}
		}

		/// <summary>Writes what was packed, the last partial byte included, as sub-blocks.</summary>
		public void Flush()
		{
			if (bitCount > 0)
			{
				packed.WriteByte((byte)bits);
				bits = 0;
				bitCount = 0;
			}
			byte[] data = packed.ToArray();
			for (int i = 0; i < data.Length; i += 255)
			{
				int length = System.Math.Min(255, data.Length - i);
				output.WriteByte((byte)length);
				output.Write(data, i, length);
			}
			packed.SetLength(0);
		}
	}
}

using System.Drawing;
using System.Drawing.Imaging;
using System.IO;

namespace Dazzle.ResourceProvider
{
	/// <summary>The resources' images, as PNG files named by key in Config.ImageCacheDir.</summary>
	public static class ImageFileCache
	{
		/// <summary>A key for the images of the resource rid, fit for a file name.</summary>
		public static string GetKey(string rid)
		{
			return Utils.BigHash(rid);
		}

		/// <summary>Writes image under key and returns the file's path.</summary>
		public static string Save(string key, Image image)
		{
			Directory.CreateDirectory(Config.ImageCacheDir);
			string file = Path.Combine(Config.ImageCacheDir, key + ".png");
			image.Save(file, ImageFormat.Png);
			return file;
		}
	}
}

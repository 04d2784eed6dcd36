using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Xml;
using Dazzle.DB;

namespace Dazzle.ResourceProvider
{
	/// <summary>
	/// A resource whose images are fetched from its store one size at a time and kept as files in
	/// the image cache. DetailsGot are the details the resource holds; DetailsAttempted those
	/// asked of the store already (got or not), which are not asked again.
	/// </summary>
	public abstract class ResourceImageCacheBase : ResourceBase
	{
		private readonly Dictionary<Details, string> imageFiles = new Dictionary<Details, string>();
		private Details detailsGot;
		private Details detailsAttempted;

		protected ResourceImageCacheBase()
		{
		}

		protected ResourceImageCacheBase(XmlElement e)
			: base(e)
		{
		}

		/// <summary>The image cache's key of the image of this size.</summary>
		protected abstract string iconKey(Details type);

		/// <summary>Asks the store for the details and notes what it got and tried.</summary>
		protected abstract void Provider_GetDetails(Details toGet, bool allowCredUI);

		protected Details DetailsGot
		{
			get { return detailsGot; }
		}

		protected Details DetailsAttempted
		{
			get { return detailsAttempted; }
		}

		protected void NoteDetailsGot(Details got)
		{
			detailsGot |= got;
			detailsAttempted |= got;
		}

		protected void NoteCheckedFromNetwork(Details attempted)
		{
			detailsAttempted |= attempted;
		}

		/// <summary>The details are to be asked of the store again.</summary>
		protected void ResetDetailsToGetFromNetwork(Details toGet)
		{
			detailsGot &= ~toGet;
			detailsAttempted &= ~toGet;
		}

		/// <summary>Asks the store for those of the details not asked of it yet.</summary>
		protected void GetDetails(Details toGet, bool allowCredUI)
		{
			Details missing = toGet & ~detailsAttempted;
			if (missing != Details.None)
			{
				Provider_GetDetails(missing, allowCredUI);
			}
		}

		/// <summary>Writes the image of this size to the image cache; it becomes the resource's image file.</summary>
		protected void CacheImage(Details size, Image image)
		{
			SetImageFile(size, ImageFileCache.Save(iconKey(size), image));
			NoteDetailsGot(size);
		}

		/// <summary>The image file of a local install stands for the sizes the store has not given.</summary>
		public void RegisterLocalImageFile(string file)
		{
			if (file != null && File.Exists(file))
			{
				foreach (Details size in new[] { Details.Image16, Details.Image32, Details.Image48, Details.Image256 })
				{
					if ((detailsGot & size) == Details.None)
					{
						SetImageFile(size, file);
					}
				}
			}
		}

		public override string ImageFile16
		{
			get { return GetImageFile(Details.Image16); }
			protected set { SetImageFile(Details.Image16, value); }
		}

		public override string ImageFile32
		{
			get { return GetImageFile(Details.Image32); }
			protected set { SetImageFile(Details.Image32, value); }
		}

		public override string ImageFile48
		{
			get { return GetImageFile(Details.Image48); }
			protected set { SetImageFile(Details.Image48, value); }
		}

		public override string ImageFile256
		{
			get { return GetImageFile(Details.Image256); }
			protected set { SetImageFile(Details.Image256, value); }
		}

		/// <summary>The image file of this size; a size not asked of the store yet is asked for first (without a logon prompt).</summary>
		private string GetImageFile(Details size)
		{
			try
			{
				GetDetails(size, false);
			}
			catch (Exception e)
			{
				Tracer.Misc.Error(e, "Could not get the {0} image of {1}", size, RID);
			}
			string file;
			imageFiles.TryGetValue(size, out file);
			return file;
		}

		private void SetImageFile(Details size, string file)
		{
			imageFiles[size] = file;
			NotifyPropertyChanged(size.ToString().Replace("Image", "ImageFile"));
		}
	}
}

using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Xml;
using Microsoft.Win32;
using Dazzle.DB;
using Dazzle.Model;

namespace Dazzle.ResourceProvider
{
	/// <summary>
	/// Base of the stores. It holds the store's registry key name, its enabled state and the
	/// resources got at the last refresh: RefreshResources asks the store (GetResources), merges the
	/// answer into the held resources and writes them to the cache file, from which the held
	/// resources are restored when they are first read. Both take in the user's installs of them.
	/// </summary>
	public abstract class ProviderBase : ObservableBase, IProvider
	{
		protected IGlobalState mstate;
		protected readonly Tracer tracer;
		protected readonly ProviderSettings config = new ProviderSettings();
		private readonly string keyName;
		private readonly ObservableCollection<IResource> resources = new ObservableCollection<IResource>();
		private bool cacheRestored;

		protected ProviderBase(IGlobalState state, RegistryKey key, Tracer tracer)
		{
			mstate = state;
			this.tracer = tracer;
			keyName = key == null ? null : key.Name;
			if (key != null)
			{
				ReInitSettings();
			}
		}

		public abstract IProviderFactory Factory { get; }

		public abstract string ID { get; }

		public abstract string FriendlyName { get; set; }

		public abstract string Description { get; set; }

		public abstract string ServiceRecordId { get; set; }

		public abstract string ConfigURL { get; set; }

		public abstract bool EnabledByAdmin { get; set; }

		public abstract bool? EnabledUserOverride { get; set; }

		public abstract string ConfiguredByAdministator { get; set; }

		public abstract void FlushCredentials(bool keepUsername);

		public abstract ReconnectStatus ReconnectUserSessions(bool allowCredUi, string internalApp);

		/// <summary>Asks the store for its current resources.</summary>
		protected abstract IList<IResource> GetResources(bool allowCredUi);

		/// <summary>The store's key path under HKEY_CURRENT_USER, or null for a store without a key.</summary>
		protected string RegistryKeyUnderCU
		{
			get { return keyName == null ? null : keyName.Substring(keyName.IndexOf('\\') + 1); }
		}

		public ProviderSettings Settings
		{
			get { return config; }
		}

		/// <summary>Reads the store's settings from the subkey Properties of its key.</summary>
		protected virtual void ReInitSettings()
		{
			config.ReInit(RegistryKeyUnderCU + "\\Properties");
		}

		/// <summary>Forgets the held resources; clearPersistentCaches also deletes the cache file.</summary>
		public virtual void Reset(bool clearPersistentCaches)
		{
			resources.Clear();
			if (clearPersistentCaches)
			{
				InvalidateCacheFile();
			}
		}

		/// <summary>The user as the store knows them; null for a store that knows no user.</summary>
		public virtual UserInfo GetUserInfo(bool allowCredUi)
		{
			return null;
		}

		/// <summary>The store to keep when newVersion is loaded again from the registry; by default the new one.</summary>
		public virtual IProvider MergeChanges(IProvider newVersion)
		{
			return newVersion;
		}

		/// <summary>Takes into the store's resource what a local install of it knows: its state, entry key and thumbprint.</summary>
		protected virtual void MergeLocalResource(IResource remote, IResource local)
		{
			ResourceBase resource = (ResourceBase)remote;
			resource.State |= local.State;
			resource.LocalRegistryKey = local.LocalRegistryKey;
			resource.LocalThumbprint = ((ResourceBase)local).LocalThumbprint;
		}

		/// <summary>Merges the user's installs into the resources they are installs of.</summary>
		private void MergeLocalInstalls(IEnumerable<IResource> list)
		{
			IDictionary<string, LocalResource> installed = LocalResource.Installed();
			foreach (IResource r in list)
			{
				LocalResource local;
				if (installed.TryGetValue(r.RID, out local))
				{
					MergeLocalResource(r, local);
				}
			}
		}

		public bool Enabled
		{
			get { return EnabledUserOverride ?? EnabledByAdmin; }
		}

		public IEnumerable<IResource> Resources
		{
			get
			{
				if (!cacheRestored)
				{
					cacheRestored = true;
					RestoreCache();
				}
				return resources;
			}
		}

		public void RefreshResources(bool allowCredUi)
		{
			using (tracer.Block("RefreshResources {0}", ID))
			{
				List<IResource> held = Resources.ToList();
				IList<IResource> fresh = GetResources(allowCredUi);
				MergeLocalInstalls(fresh);
				foreach (IResource gone in held.Where(h => !fresh.Any(f => f.RID == h.RID)))
				{
					resources.Remove(gone);
				}
				foreach (IResource newVersion in fresh)
				{
					IResource old = held.FirstOrDefault(h => h.RID == newVersion.RID);
					if (old == null)
					{
						resources.Add(newVersion);
					}
					else
					{
						old.MergeFromNewerVersion(newVersion);
					}
				}
				SaveCache();
			}
		}

		private string CacheFile
		{
			get { return Path.Combine(Config.CacheDirectory, ID + "_Resources.xml"); }
		}

		/// <summary>Writes r under parent in the cache; stores that cache their resources override this.</summary>
		protected virtual void CacheResourceToXml(XmlElement parent, IResource r)
		{
		}

		/// <summary>A cache file written under another version is not read back.</summary>
		protected virtual string CachingFileVersion()
		{
			return GetType().Name;
		}

		/// <summary>The resource cached in el, or null.</summary>
		protected virtual IResource RestoreResourceFromXml(XmlElement el)
		{
			return null;
		}

		protected void InvalidateCacheFile()
		{
			try
			{
				File.Delete(CacheFile);
			}
			catch (Exception e)
			{
				tracer.Error(e, "Could not delete the cache file of {0}", ID);
			}
		}

		private void SaveCache()
		{
			try
			{
				XmlDocument doc = new XmlDocument();
				XmlElement root = doc.CreateElement("resources");
				doc.AppendChild(root);
				root.SetAttribute("version", CachingFileVersion());
				foreach (IResource r in resources)
				{
					CacheResourceToXml(root, r);
				}
				Directory.CreateDirectory(Config.CacheDirectory);
				doc.Save(CacheFile);
			}
			catch (Exception e)
			{
				tracer.Error(e, "Could not write the cache file of {0}", ID);
			}
		}

		private void RestoreCache()
		{
			try
			{
				if (!File.Exists(CacheFile))
				{
					return;
				}
				XmlDocument doc = new XmlDocument();
				doc.Load(CacheFile);
				if (doc.DocumentElement.GetAttribute("version") != CachingFileVersion())
				{
					return;
				}
				foreach (XmlElement el in doc.DocumentElement.ChildNodes.OfType<XmlElement>())
				{
					IResource r = RestoreResourceFromXml(el);
					if (r != null)
					{
						resources.Add(r);
					}
				}
				MergeLocalInstalls(resources);
			}
			catch (Exception e)
			{
				tracer.Error(e, "Could not read the cache file of {0}", ID);
			}
		}
	}
}

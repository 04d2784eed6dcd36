/*
 * Models one published application offered by a PNAgent provider. It keeps the server's data for
 * the application: names, client types, content address, icons and file types. It saves and
 * restores that data as XML server state and installs the application through an InstallerJob.
 * Icons arrive through the SetIcon overloads, SetImageFromURL and SetIcoFromURL; WriteIconFile
 * later merges them into one .ico stream for Install. GetThumbprint hashes everything that shapes
 * the installed shortcuts, launch line and file associations, and caches the result until a
 * property change clears it. RequiresReinstall compares that hash with the locally stored
 * thumbprint, and details that are still missing are fetched on demand through GetDetails and
 * Provider_GetDetails.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Diagnostics;
using System.Collections;
using System.Drawing;
using System.Xml;
using System.Net;
using Dazzle;
using Dazzle.Model;
using Dazzle.ResourceProvider;
using Dazzle.Install;
using Dazzle.PNAgent.Icons;
using Dazzle.DB;

namespace Dazzle.PNAgent
{
    public class PNAResource : ResourceImageCacheBase, IResource
    {
        /// <summary>
        /// Cached thumbprint; null means it has not been computed yet or was cleared by
        /// OnPropertyChanges.
        /// </summary>
        private string _Thumbprint;
        /// <summary>
        /// Joins every input that affects the local install into one string and hashes it with
        /// Utils.BigHash. Returns null while no icon thumbprint is known, and RequiresReinstall
        /// treats null as "unknown" rather than as a change.
        /// </summary>
        public override string GetThumbprint()
        {
            if (_Thumbprint == null)
            {
                // Nothing is cached here, so a later call retries once SetIcon has set IconThumb;
                // a hash taken without the icon would differ from the one taken after it.
                if (IconThumb == null)
                {
                    return null;
                }
                string commandLine = LaunchCommandLine;
                // An empty launch command line falls back to generateCommandline, which itself
                // returns an empty string when the installer template cannot be configured.
                if (string.IsNullOrEmpty(commandLine))
                    commandLine = generateCommandline();

                string textToMd5 = FriendlyName + "-"
                                  + Description + "-"
                                  + ExtensionClientTypes
                                  + IconThumb
                                  + commandLine;

                textToMd5 += contentAddress != null ? contentAddress : "";
                // Only the first published category enters the hash, so changing later categories
                // leaves the thumbprint unchanged.
                textToMd5 += PublishedCategories.Count == 0 ? "" : PublishedCategories[0].ToString();


                // Each enabled setting appends a fixed marker, so toggling a setting changes the
                // hash even when every name and path stays the same.
                if (pnaclient.Settings.UseCategoryAsStartMenuPath)
                {
                    textToMd5 +="SMCat";
                }

                if (pnaclient.Settings.UseCategoryAsDesktopPath)
                {
                    textToMd5 += "DTCat";
                }

                if (pnaclient.Settings.UseDifferentPathsforStartmenuAndDesktop)
                {
                    textToMd5 += "DifferentCat";
                }

                if (ShowOnDesktop || pnaclient.Settings.PutShortcutsOnDesktop)
                {
                    textToMd5 += "ShowOnDesktop";
                }

                if (Config.SearchAllFolderOnDesktop)
                {
                    textToMd5 += "SearchAllFolderOnDesktop";
                }


                if (ShowOnStartmenu || pnaclient.Settings.PutShortcutsInStartMenu)
                {
                    textToMd5 += "ShowOnStartmenu";
                }

                if (!string.IsNullOrEmpty(StartmenuFolder))
                {
                    textToMd5 += StartmenuFolder;
                }

                if (!string.IsNullOrEmpty(pnaclient.Settings.StartMenuRootUnderPrograms))
                {
                    textToMd5 += pnaclient.Settings.StartMenuRootUnderPrograms;
                }

                if (!string.IsNullOrEmpty(pnaclient.Settings.DesktopRoot))
                {
                    textToMd5 += pnaclient.Settings.DesktopRoot;
                }


                bool hasFiletypes = fileTypes != null && fileTypes.Count > 0;

                // When AlwaysUseStubs is set, no stub marker is added. Otherwise "DontCreateStub"
                // is appended when stub creation is disabled or the resource has no file types.
                if (!Config.AlwaysUseStubs)
                {
                    if (Config.DisableStubCreation || !hasFiletypes)
                    {
                        textToMd5 += "DontCreateStub";
                    }
                }

                if (hasFiletypes)
                {
                    List<string> extensionsFound = new List<string>();
                    foreach (FileType ft in FileTypes)
                    {
                        foreach (FileExtension f in ft.Extensions)
                        {
                            extensionsFound.Add(f.Name);
                        }
                    }
                    // Sorting makes the hash independent of the server's ordering. For example,
                    // extensions listed as .txt then .doc and as .doc then .txt both append
                    // ".doc.txt".
                    extensionsFound.Sort();

                    foreach (string f in extensionsFound)
                    {
                        textToMd5 += f;
                    }
                }

                _Thumbprint = Utils.BigHash(textToMd5);
                Tracer.DServices.Trace("GetThumbprint _Thumbprint = {0}, txt = {1}", _Thumbprint, textToMd5);
            }
            return _Thumbprint;
        }
        /// <summary>
        /// Any property change that goes through the notification path clears the cached
        /// thumbprint. Direct field writes, such as to contentAddress or the Rade strings, do not
        /// clear it.
        /// </summary>
        protected override void OnPropertyChanges(ref Dazzle.ObservableBase.PropertyChangeBlock block, string name)
        {
            _Thumbprint = null;
            base.OnPropertyChanges(ref block, name);
        }
        #region fields, constructors, etc
        // keep this in sync with the list of fields that are saved in SaveServerStateToXml
        private string _Icon16;
        private string _Icon32;
        private string _Icon48;
        /// <summary>
        /// Hash of an icon encoding. It prefixes image cache keys in iconKey and is one input to
        /// the thumbprint.
        /// </summary>
        private string _IconThumb;
        /// <summary>
        /// Order matters: AddClientType puts "rade" first. The restoring constructor replaces this
        /// instance with one parsed from XML.
        /// </summary>
        public readonly ClientTypes clientTypes = new ClientTypes();

        /// <summary>
        /// Owning provider; it supplies the settings read by GetThumbprint and answers network
        /// detail requests.
        /// </summary>
        PNAgentClient pnaclient;
        IList<FileType> fileTypes;
        /// <summary>
        /// Lazily built cache-key prefix, used only while no IconThumb is known.
        /// </summary>
        string datacachekey;
        string inName;
        /// <summary>
        /// A value ending in ".osd" (any case) makes the resource count as offline-capable in
        /// SupportsOfflineUse and ShowAsOfflineInUI.
        /// </summary>
        internal string contentAddress;
        internal string RadeLicenseType, RadeOfflineMode;

        internal PNAResource(PNAgentClient c)
        {
            pnaclient = c;
        }
        #endregion

        #region ResourceImageCacheBase
        /// <summary>
        /// Prefers the icon hash as the key, so a changed icon yields a new key and resources with
        /// the same icon share entries. Without it, the key is the image-cache key for the RID plus
        /// "-" and the detail type.
        /// </summary>
        protected override string iconKey(Details type)
        {
            if (IconThumb != null)
                return IconThumb + "-" + type;
            else
            {
                if (datacachekey == null)
                    datacachekey = ImageFileCache.GetKey(this.RID) + "-";
                return datacachekey + type;
            }
        }
        protected override void Provider_GetDetails(Details getFromNetwork, bool allowCredUI)
        {
            // PNADetails and Details share one flag space (see the casts in NoteDetailsGot and
            // GetDetails), so the cast keeps the PNA-specific bits.
            PNADetails details = (PNADetails)getFromNetwork;
            using (Tracer.PNA.Block("GetDetails from Network for {0} {1}", this.RID, details))
                pnaclient.GetResourceDetails(this, details, allowCredUI);
        }
        #endregion

        #region IDbDump
        /// <summary>
        /// Wraps this resource's dump in its own PNAResource element under the parent.
        /// </summary>
        public override void DbDumpChild(XmlElement parent, string options)
        {
            XmlElement e = parent.AppendChild("PNAResource");
            DbDumpSelf(e, options);
        }
        public override void DbDumpSelf(XmlElement e, string options)
        {
            // A failure while dumping is written as an Exception child element instead of
            // propagating, so the rest of the dump can continue.
            try
            {
                base.DbDumpSelf(e, options);
                e.AppendChild("ClientTypes").InnerText = clientTypes.ToString();
            }
            catch (Exception ex)
            {
                e.AppendChild("Exception").InnerText = ex.Message;
            }
        }
        #endregion

        public override string ExtensionClientTypes
        {
            get
            {
                // Depends on SupportsOfflineUse, so the same client types can yield a different
                // string when the offline state changes; the result is one input to the
                // thumbprint.
                return clientTypes.ToExtensionClientTypes(SupportsOfflineUse);
            }
        }

        #region write and read to server state
        /// <summary>
        /// Mirror of the XML constructor below. Each element written here is read back there, so
        /// the two must be changed together.
        /// </summary>
        public override void SaveServerStateToXml(XmlElement e)
        {
            // keep this in sync with the fields defined at the top of this class
            base.SaveServerStateToXml(e);
            e.AppendChild("inName").InnerText = inName;
            e.AppendChild("ContentAddress").InnerText = contentAddress;

            e.AppendChild("ClientTypes").InnerText = clientTypes.ToString();

            e.AppendChild("RadeLicenseType").InnerText = RadeLicenseType;
            e.AppendChild("RadeOfflineMode").InnerText = RadeOfflineMode;

            // ImageThumb is written only when known; the reader maps its absence back to null.
            if (IconThumb != null)
                e.AppendChild("ImageThumb").InnerText = IconThumb;

            // The FileTypes element is written whenever file types were attempted, even if none
            // were found. On reload its presence marks them as got, so "none" is not mistaken for
            // "not fetched".
            if (((PNADetails)DetailsAttempted & PNADetails.FileTypes) == PNADetails.FileTypes)
            {
                XmlElement ftes = e.AppendChild("FileTypes");
                if (FileTypes != null)
                {
                    foreach (FileType ft in FileTypes)
                    {
                        XmlElement fte = ftes.AppendChild("FTA");
                        fte.AppendChild("Name").InnerText = ft.Name;
                        fte.AppendChild("Description").InnerText = ft.Description;
                        fte.AppendChild("Parameters").InnerText = ft.Parameters;
                        foreach (FileExtension fe in ft.Extensions)
                        {
                            fte.AppendChild("Ext").InnerText = fe.Name;
                        }
                    }
                }
            }
        }
        /// <summary>
        /// Restores a resource saved by SaveServerStateToXml. ImageThumb is the only element
        /// checked for null, so the inName, ContentAddress, ClientTypes, RadeLicenseType and
        /// RadeOfflineMode elements are expected to be present.
        /// </summary>
        internal PNAResource(PNAgentClient c, XmlElement e)
            : base(e)
        {
            pnaclient = c;

            inName = e.GetChildByTagName("inName").InnerText;
            contentAddress = e.GetChildByTagName("ContentAddress").InnerText;
            clientTypes = ClientTypes.Parse(e.GetChildByTagName("ClientTypes").InnerText);
            RadeLicenseType = e.GetChildByTagName("RadeLicenseType").InnerText;
            RadeOfflineMode = e.GetChildByTagName("RadeOfflineMode").InnerText;

            XmlElement ifte = e.GetChildByTagName("ImageThumb");
            IconThumb = ifte == null ? null : ifte.InnerText;

            string filetypeelements = "FileTypes";
            if (e.GetChildByTagName(filetypeelements) != null)
            {
                // Marking the file types as got stops a reloaded resource from fetching them again
                // from the network.
                NoteDetailsGot(PNADetails.FileTypes);

                if (fileTypes == null)
                {
                    fileTypes = new List<FileType>();
                }
                // GetElementsByTagName searches all descendants, which picks up each FTA element
                // written under FileTypes.
                foreach (XmlElement fte in e.GetElementsByTagName("FTA"))
                {
                    // get all filetypes too
                    string name = fte.GetChildByTagName("Name").InnerText;
                    string description = fte.GetChildByTagName("Description").InnerText;
                    string parameters = fte.GetChildByTagName("Parameters").InnerText;

                    FileType fileType = new FileType(name, description, parameters);
                    foreach (XmlElement fete in fte.GetElementsByTagName("Ext"))
                    {
                        string ext = fete.InnerText;
                        fileType.Extensions.Add(new FileExtension(ext));
                    }
                    fileTypes.Add(fileType);
                }
            }
        }
        #endregion

        #region properties and other things
        private string IconThumb
        {
            get { return _IconThumb; }
            // Replacing a known hash with a different one resets every image size already got and
            // queues a low-priority refetch keyed by RID. The first assignment from null triggers
            // no refetch.
            set
            {
                string before = _IconThumb;
                _IconThumb = value;
                if (before != null && before != value)
                {
                    Details toGet = DetailsGot & (Details.Image16 | Details.Image32 | Details.Image48 | Details.Image256);
                    ResetDetailsToGetFromNetwork(toGet);
                    BackgroundJobList.Instance.AddToLowPriorityQueueOrReorder("RenewIcons-" + this.RID, delegate()
                    {
                        GetDetails(toGet, false);
                    });
                }
            }
        }

        /// <summary>
        /// URL of an explicit .ico file, recorded by SetIcoFromURL and preferred by WriteIconFile
        /// over the raw icons.
        /// </summary>
        private string _icoURL;

        public string IdWithinFarm
        {
            get { return inName; }
            // RID is built from this value, so a change also raises a RID notification.
            internal set
            {
                if (inName != value)
                {
                    inName = value;
                    NotifyPropertyChanged("IdWithinFarm");
                    NotifyPropertyChanged_NoCheck("RID");
                }
            }
        }
        /// <summary>
        /// Tries three sources in turn: the explicit .ico URL; then, if no raw icons exist, a
        /// single cached image converted to an icon; otherwise a multi-size icon built from the raw
        /// data. Returns false when nothing could be written.
        /// </summary>
        private bool WriteIconFile(Stream output, bool allowCredUi)
        {
            // Raw icons are fetched first so that the _Icon fields are filled before the fallback
            // checks below.
            GetDetails(PNADetails.AllRawIcons, allowCredUi);
            if (_icoURL != null)
            {
                try
                {
                    Uri uri = new Uri(_icoURL);
                    if (uri.IsFile)
                    {
                        // A local file is copied whole; other URIs are streamed into the output in
                        // 64 KB chunks until Read returns 0.
                        byte[] data = File.ReadAllBytes(uri.LocalPath);
                        output.Write(data, 0, data.Length);
                        return true;
                    }
                    else
                    {
                        WebRequest req = WebRequest.Create(uri);
                        Utils.UpdateUserAgent(req, false);
                        using (WebResponse resp = req.GetResponse())
                        {
                            Stream input = resp.GetResponseStream();
                            byte[] buf = new byte[65536];
                            while (true)
                            {
                                int got = input.Read(buf, 0, buf.Length);
                                if (got == 0)
                                {
                                    break;
                                }
                                output.Write(buf, 0, got);
                            }
                            input.Close();
                        }
                        return true;
                    }
                }
                catch (Exception ex)
                {
                    Tracer.PNA.Error(ex, "Failed to use explicit .ico file");
                    // Truncating discards any partial .ico bytes, so the fallback icon below is
                    // not appended after a half-copied file.
                    output.SetLength(0);
                    // fall through to the icons we got from the network
                }
            }

            if (string.IsNullOrEmpty(_Icon16) && string.IsNullOrEmpty(_Icon32) && string.IsNullOrEmpty(_Icon48))
            {
                string url;
                // Picks the first cached size in the order 32, 48, 16, 256. For example, if only
                // 16 and 256 were got, the 16-pixel file is used.
                if ((DetailsGot & Details.Image32) == Details.Image32) url = ImageFile32;
                else if ((DetailsGot & Details.Image48) == Details.Image48) url = ImageFile48;
                else if ((DetailsGot & Details.Image16) == Details.Image16) url = ImageFile16;
                else if ((DetailsGot & Details.Image256) == Details.Image256) url = ImageFile256;
                else url = null;
                if (url != null)
                {
                    try
                    {
                        // The chosen cached image file is loaded as a bitmap and converted to an
                        // icon handle, and that icon is saved as the whole output.
                        using (Bitmap bmp = new Bitmap(url))
                        using (Icon i = System.Drawing.Icon.FromHandle(bmp.GetHicon()))
                        {
                            i.Save(output);
                        }
                        return true;
                    }
                    catch (Exception ex)
                    {
                        Tracer.PNA.Error(ex, "error genering icon from single image ");
                        return false;
                    }
                }
                else
                {
                    return false;
                }
            }
            else
            {
                // Only non-empty raw icons are added, each declared as 32 bpp "raw". If only
                // _Icon32 is set, the .ico has a single 32-pixel entry.
                IList<IconWriter.IconInfo> iis = new List<IconWriter.IconInfo>();
                if (!string.IsNullOrEmpty(_Icon16))
                    iis.Add(new IconWriter.IconInfo(_Icon16, 16, 32, "raw"));
                if (!string.IsNullOrEmpty(_Icon32))
                    iis.Add(new IconWriter.IconInfo(_Icon32, 32, 32, "raw"));
                if (!string.IsNullOrEmpty(_Icon48))
                    iis.Add(new IconWriter.IconInfo(_Icon48, 48, 32, "raw"));
                IconWriter.SaveMultipleIcons(output, iis);
                return true;
            }
        }

        /// <summary>
        /// These overloads let PNA-specific flags reach the base-class Details bookkeeping.
        /// </summary>
        private void NoteDetailsGot(PNADetails d)
        {
            NoteDetailsGot((Details)d);
        }
        private void GetDetails(PNADetails d, bool allowCredUI)
        {
            GetDetails((Details)d, allowCredUI);
        }

        internal void AddClientType(string newClientType)
        {
            // "rade" goes to the front and every other type is appended; neither path checks for
            // duplicates.
            if (newClientType == "rade")
            {
                // we prefer RADE above anything else (it provides callbacks, reading, etc)
                // so make sure it's listed first
                clientTypes.Insert(0, newClientType);
            }
            else
                clientTypes.Add(newClientType);
        }

        //<ima height="32" width="32" depth="24">iVBORw0KG...</ima>
        internal void SetIcon(string value)
        {
            // Legacy-format icon: it is used only when no 32-pixel image is already got, so a
            // newer raw 32-pixel icon takes precedence. Conversion errors are logged and
            // swallowed.
            try
            {
                if (value != null && (DetailsGot & Details.Image32) != Details.Image32)
                {
                    using (Bitmap bitmap = LegacyImage.ImgConverter.ConvertImage(value))
                    {
                        CacheImage(Details.Image32, bitmap);
                    }
                }
            }
            catch (Exception ex)
            {
                Tracer.PNA.Error(ex, "SetIcon (old) threw exception");
            }
        }
        //<ima height="{_size}" width="{_size}" depth="{_bpp}" format="{_format}">{_encoding}</ima>
        internal bool SetIcon(string encoding, int size, int bpp, string format)
        {
            // Accepts only 32-bpp "raw" icons of size 48, 32 or 16, and returns true for them. Any
            // other combination returns false, but still seeds IconThumb from the encoding if none
            // exists, so GetThumbprint can produce a value.
            try
            {
                if (bpp == 32 && format == "raw" && encoding != null)
                {
                    if (size == 48)
                    {
                        _Icon48 = encoding;
                        NoteDetailsGot(PNADetails.RawIcon48);
                        using (Bitmap bitmap = IconWriter.GenBitmap(encoding, 48, 32))
                            CacheImage(Details.Image48, bitmap);
                        return true;
                    }
                    if (size == 32)
                    {
                        _Icon32 = encoding;
                        NoteDetailsGot(PNADetails.RawIcon32);
                        using (Bitmap bitmap = IconWriter.GenBitmap(encoding, 32, 32))
                            CacheImage(Details.Image32, bitmap);
                        return true;
                    }
                    if (size == 16)
                    {
                        _Icon16 = encoding;
                        NoteDetailsGot(PNADetails.RawIcon16);
                        // The 16-pixel icon defines IconThumb. If this differs from an earlier
                        // value, the setter resets and refetches the cached images.
                        IconThumb = Utils.BigHash(encoding);
                        // While the provider is only gathering thumbprint data, the bitmap is not
                        // rendered or cached.
                        if (!pnaclient.GettingThumbprint)
                        {
                            using (Bitmap bitmap = IconWriter.GenBitmap(encoding, 16, 32))
                                CacheImage(Details.Image16, bitmap);
                        }
                        return true;
                    }
                }
                if (IconThumb == null)
                {
                    IconThumb = Utils.BigHash(encoding);
                    //This is for caching issue so moved to FINE level.
                    Tracer.PNA.Trace("PNAResource.SetIcon: The thumbprint is still null, set thumbprint for {0} to {1}",
                        base.FriendlyName, IconThumb);
                }
            }
            catch (Exception ex)
            {
                Tracer.PNA.Error(ex, "PNAResource.SetIcon threw exception");
            }
            return false;
        }

        internal void AddFileType(FileType t)
        {
            // Marked as got even when t is null, so an empty response counts as fetched.
            // Duplicates are skipped through Contains, which depends on FileType equality.
            NoteDetailsGot(PNADetails.FileTypes);
            if (fileTypes == null)
            {
                fileTypes = new List<FileType>();
            }
            if (t != null && !fileTypes.Contains(t)) fileTypes.Add(t);
        }
        private IList<FileType> FileTypes
        {
            get
            {
                return fileTypes;
            }
        }

        /// <summary>
        /// These internal setters let the provider assign base-class properties through their
        /// normal setters.
        /// </summary>
        internal void set_FriendlyName(string value)
        {
            this.FriendlyName = value;
        }

        internal void set_Description(string description)
        {
            this.Description = description;
        }

        internal void set_ShowOnDesktop(bool showondesktop)
        {
            this.ShowOnDesktop = showondesktop;
        }

        internal void set_ShowOnStartmenu(bool showonstartmenu)
        {
            this.ShowOnStartmenu = showonstartmenu;
        }

        internal void set_StartmenuFolder(string startmenufolder)
        {
            this.StartmenuFolder = startmenufolder;
        }
        /// <summary>
        /// Records which details were requested from the network, through the base class's checked
        /// bookkeeping.
        /// </summary>
        internal void NoteCheckedOnNetwork(PNADetails requestedDetails)
        {
            NoteCheckedFromNetwork((Details)requestedDetails);
        }
        #endregion

        #region IResource Members

        public override bool SupportsServerSideSubscription
        {
            get
            {
                //This is added for self-service mode where server-side subscription is not suppported.
                if (Dazzle.Config.SelfServiceMode)
                    return false;
                else
                    return true;
            }
        }

        public override string RID
        {
            // Built from the provider ID and IdWithinFarm, so it changes whenever IdWithinFarm
            // changes.
            get { return ResourceUtils.RIDFromParts(this.Provider.ID, IdWithinFarm); }
        }

        public override IProvider Provider
        {
            get { return pnaclient; }
        }
        public override bool HaveSuitableClient
        {
            get
            {
                // The installer decides, based on the client types filtered by the current offline
                // support.
                if (InstallAPI.HaveSuitableClient(this, clientTypes.ToInstallerClientTypes(SupportsOfflineUse)))
                {
                    return true;
                }
                return false;
            }
        }

        public override bool SupportsOfflineUse
        {
            get
            {
                // An .osd content address alone makes the resource offline-capable. Otherwise all
                // four conditions below must hold.
                if (contentAddress != null && contentAddress.EndsWith(".osd", StringComparison.OrdinalIgnoreCase))
                    return true;

                // For example, RADE with license "offline" and mode "none" returns false. The
                // setter only stores the base flag, so setting it true has no effect unless these
                // RADE conditions hold.
                return clientTypes.Contains(ClientTypes.RADE)
                    && RadeLicenseType != null && RadeLicenseType == "offline"
                    && RadeOfflineMode != null && RadeOfflineMode != "none"
                    && base.SupportsOfflineUse;
            }
            set
            {
                base.SupportsOfflineUse = value;
            }
        }

        protected override bool ShowAsOfflineInUI
        {
            get
            {
                // Uses the same rules as SupportsOfflineUse, but ends with the base UI flag
                // instead of the base offline flag.
                if (contentAddress != null && contentAddress.EndsWith(".osd", StringComparison.OrdinalIgnoreCase))
                    return true;

                return clientTypes.Contains(ClientTypes.RADE)
                    && RadeLicenseType != null && RadeLicenseType == "offline"
                    && RadeOfflineMode != null && RadeOfflineMode != "none"
                    && base.ShowAsOfflineInUI;
            }
        }
        public override bool SupportsFallbackFromOffline
        {
            get
            {
                // Falling back from offline use needs both RADE and ICA30 client types and a
                // configured ICA launch method.
                return clientTypes.Contains(ClientTypes.RADE)
                    && clientTypes.Contains(ClientTypes.ICA30)
                    && Config.ICALaunchMethod != ICALaunchMethod.None;
            }
        }

        public override void MergeFromNewerVersion(IResource newVersion)
        {
            // Order matters: clientTypes and contentAddress are updated before SupportsOfflineUse
            // is evaluated, so the comparison uses this resource's refreshed state.
            base.MergeFromNewerVersion(newVersion);
            PNAResource pna = newVersion as PNAResource;
            if (pna != null)
            {
                // The client type list is replaced wholesale, and only when it differs.
                if (!this.clientTypes.Equals(pna.clientTypes))
                {
                    this.clientTypes.Clear();
                    this.clientTypes.AddRange(pna.clientTypes);
                }
                this.contentAddress = pna.contentAddress;
                // The RADE license and mode strings are copied only when the computed offline
                // support differs. A change to them that does not flip the result is not taken
                // over.
                if (this.SupportsOfflineUse != pna.SupportsOfflineUse)
                {
                    this.RadeLicenseType = pna.RadeLicenseType;
                    this.RadeOfflineMode = pna.RadeOfflineMode;
                }
            }
        }

        #endregion

        public override Dazzle.Model.InstallerJob.Status Install(bool isAlsoSubscribe, bool allowCredUi)
        {
            // The subscription is marked as requested before any work. Every outcome below then
            // marks it as succeeded or failed, including a thrown exception, which is rethrown.
            ResourceSubscriptionStateUtils.MarkRequestedSubscription(this);
            try
            {
                InstallerJob i = new InstallerJob();
                i.CtxId = this.RID;
                i.ProgramName = FriendlyName;
                i.StartMenuEntry.PathUnderProgramsMenu = Dazzle.ResourceProvider.ResourceUtils.RelativePathUnderProgramsMenu(this);
                i.StartMenuEntry.PathUnderDesktop = Dazzle.ResourceProvider.ResourceUtils.RelativePathUnderDesktop(this);
                // A shortcut name is set only when either the provider setting or the resource
                // asks for that shortcut.
                if (Provider.Settings.PutShortcutsInStartMenu || ShowOnStartmenu)
                {
                    i.StartMenuEntry.StartMenuName = ResourceUtils.ShortcutName(this, Provider.Settings.StartMenuNameFormatString);
                }
                if (Provider.Settings.PutShortcutsOnDesktop || ShowOnDesktop)
                {
                    i.StartMenuEntry.DesktopName = ResourceUtils.ShortcutName(this, Provider.Settings.DesktopNameFormatString);
                }
                // Forced subscriptions and the DontCreateAddRemoveEntry setting both suppress the
                // Add/Remove Programs entry.
                if (Recommended == RecommendedMode.ForceSubscription || Provider.Settings.DontCreateAddRemoveEntry)
                {
                    i.CreateUninstallEntry = false;
                }

                if (Dazzle.Config.EnableFTA)
                {
                    Tracer.PNA.Trace("FTA is enabled.");
                    // With file associations enabled, file types and all icon sizes are fetched up
                    // front so the job carries them. Otherwise FileTypes holds only what is
                    // already known.
                    GetDetails(PNADetails.Icon32 | PNADetails.FileTypes | PNADetails.RawIcon16 | PNADetails.RawIcon32 | PNADetails.RawIcon48, allowCredUi);
                }
                else
                {
                    Tracer.PNA.Trace("FTA is disabled.");
                }

                // WriteIconFile's result is not checked, so when no icon could be produced the job
                // gets an empty byte array. ToArray still works after Close on a MemoryStream.
                MemoryStream iconDataBytes = new MemoryStream();
                WriteIconFile(iconDataBytes, allowCredUi);
                iconDataBytes.Close();
                i.ProgramIcon = new IconFromRawBytes(iconDataBytes.ToArray(), FriendlyName);

                if (FileTypes != null)
                {
                    foreach (FileType ft in FileTypes)
                    {
                        i.FileTypes.Add(ft);
                    }
                }

                i.IsInitialSubscribe = isAlsoSubscribe;
                i.ProgramDescription = Description;
                i.IDForRadeLaunch = IdWithinFarm;
                i.IDForICALaunch = IdWithinFarm;
                i.ContentAddress = contentAddress;
                i.DisplayOrder = DisplayOrder == null ? "" : DisplayOrder.ToString();
                i.Resource = this;
                i.ClientTypes = clientTypes.ToInstallerClientTypes(SupportsOfflineUse);
                // Stores the current thumbprint with the install; RequiresReinstall compares
                // GetThumbprint against LocalThumbprint.
                i.RegPropertiesToAdd.Add(new KeyValuePair<string, object>("Thumbprint", this.GetThumbprint()));
                i.RegPropertiesToAdd.Add(new KeyValuePair<string, object>("ShowOnDesktop", ShowOnDesktop.ToString()));
                i.RegPropertiesToAdd.Add(new KeyValuePair<string, object>("ShowOnStartmeu", ShowOnStartmenu.ToString()));
                i.RegPropertiesToAdd.Add(new KeyValuePair<string, object>("StartmenuFolder", StartmenuFolder));

                InstallerJob.Status rv = Dazzle.Install.InstallAPI.Install(i);
                if (rv == InstallerJob.Status.InstalledSuccessfully ||
                    rv == InstallerJob.Status.InstalledButNotStarted)
                {
                    LocalRegistryKey = i.AddRemoveProgramsRegistryKey;
                    // This counts as an initial subscribe only when a subscription was also
                    // requested and the application was installed but not started.
                    bool initialSubscribe = isAlsoSubscribe && rv == InstallerJob.Status.InstalledButNotStarted;
                    ResourceSubscriptionStateUtils.MarkSubscriptionSucceeded(this, initialSubscribe);
                }
                else
                {
                    ResourceSubscriptionStateUtils.MarkSubscriptionFailed(this);
                }
                return rv;
            }
            catch (Exception)
            {
                ResourceSubscriptionStateUtils.MarkSubscriptionFailed(this);
                throw;
            }
        }

        /// <summary>
        /// Checks run in order, and the first decisive one wins: not locally installed or
        /// auto-reinstall off returns false; the "reinstall-to-recreate-shortucts" marker returns
        /// true; then file-association ownership; then a thumbprint mismatch.
        /// </summary>
        public override bool RequiresReinstall()
        {
            if (!SubscriptionStateUtils.LocallyInstalled(this.State))
                return false;

            if (!Provider.Settings.AutoReinstallModifiedApps)
                return false;

            if ("reinstall-to-recreate-shortucts".Equals(LocalThumbprint, StringComparison.OrdinalIgnoreCase))
            {
                return true;
            }

            if (Config.EnableFTA)
            {
                foreach (string ext in this.FileExtensions)
                {
                    DazzleFileTypeAssociation fta = new DazzleFileTypeAssociation(ext);
                    // Each extension's default app must start with "Dazzle." plus FriendlyName,
                    // ignoring case. For example, "Calc" expects something like "Dazzle.Calc…"; a
                    // missing default app also forces a reinstall.
                    if (fta.DefaultApp == null
                        || !fta.DefaultApp.StartsWith("Dazzle." + this.FriendlyName, StringComparison.OrdinalIgnoreCase))
                    {
                        Tracer.Misc.Trace("RequiresReinstall Extension {0} DefaultApp = {1}", ext, fta.DefaultApp);
                        return true;//it's not set by us
                    }
                }
            }

            if (!string.IsNullOrEmpty(LocalThumbprint))
            {
                string newThumbprint = this.GetThumbprint();

                // if newThumbprint is null, then we just don't know; don't claim that it changed
                bool rv = newThumbprint != null && newThumbprint != LocalThumbprint;
                if (rv) Tracer.Install.Trace("{0} requires reinstall (thumbprint mismatch)", this);
                return rv;
            }
            return false;
        }

        public override IEnumerable<string> FileExtensions 
        {
            get
            {
                // This is an iterator, so the network fetch runs only when enumeration begins, and
                // it never shows credential UI.
                GetDetails(PNADetails.FileTypes, false);
                if (this.FileTypes != null)
                {
                    foreach (FileType t in this.FileTypes)
                    {
                        foreach (FileExtension e in t.Extensions)
                            yield return e.Name;
                    }
                }
            }
        }
        #region images

        internal bool SetImageFromURL(string url)
        {
            // A missing local file or any load error returns false without touching the cache.
            Image img;
            try
            {
                Uri uri = new Uri(url);
                if (uri.IsFile)
                {
                    string fname = uri.LocalPath;
                    if (!File.Exists(fname))
                    {
                        return false;
                    }
                    img = Image.FromFile(fname);
                }
                else
                {
                    WebRequest req = WebRequest.Create(uri);
                    Utils.UpdateUserAgent(req, false);
                    using (WebResponse resp = req.GetResponse())
                    {
                        img = Image.FromStream(resp.GetResponseStream());
                    }
                }
            }
            catch (Exception ex)
            {
                Tracer.PNA.Error(ex, "Failed to load image from {0}", url);
                return false;
            }

            // it seems counter-intuitive to cache it for all sizes, but it's much easier
            // to get at the image by size after we do this
            CacheImage(Details.Image16, img);
            CacheImage(Details.Image32, img);
            CacheImage(Details.Image48, img);
            // The image is disposed after it has been passed to CacheImage for all three sizes.
            img.Dispose();
            return true;
        }

        internal bool SetIcoFromURL(string icoURL)
        {
            // Only records the URL; the .ico is fetched lazily in WriteIconFile. Always returns
            // true.
            this._icoURL = icoURL;
            return true;
        }

        #endregion

        /// <summary>
        /// Builds a throwaway InstallerJob with the same launch fields as Install, only to derive
        /// the launcher arguments for the thumbprint. Local-file resources use ContentInstaller,
        /// and all others use XenAppInstaller.
        /// </summary>
        private string generateCommandline()
        {
            InstallerJob i = new InstallerJob();
            i.CtxId = this.RID;
            i.IDForRadeLaunch = IdWithinFarm;
            i.IDForICALaunch = IdWithinFarm;
            i.ContentAddress = contentAddress;
            i.ClientTypes = clientTypes.ToInstallerClientTypes(SupportsOfflineUse);

            bool success = false;
            if (ResourceType == ResourceType.Localfile)
            {
                success = ContentInstaller.ConfigureTemplate(i);
            }
            else
            {
                bool preferOffline = false;
                // The preferOffline value that XenAppInstaller returns is not used here.
                success = XenAppInstaller.ConfigureTemplate(i, ref preferOffline);
            }
            // If the template cannot be configured, an empty string is returned, so the thumbprint
            // still hashes consistently.
            if (!success)
                return string.Empty;

            return Utils.ToArgList(i.LauncherProgramArgs);
        }
    }
}

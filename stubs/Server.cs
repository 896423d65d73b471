// Stand-in for SharePoint 2010's server object model (Microsoft.SharePoint), the host program that
// cannot run here: only the types and members that src/ calls, over the in-memory farm of Farm.cs.
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Web;

namespace Microsoft.SharePoint
{
    /// <summary>
    /// A plain enum of three values here; SharePoint's SPBasePermissions is a [Flags] enum of many
    /// bit masks.
    /// </summary>
    public enum SPBasePermissions { Open, AddListItems, DeleteListItems }
    public enum SPBaseType { GenericList, DocumentLibrary }
    public enum SPCheckinType { MinorCheckIn, MajorCheckIn }
    public enum SPFileSystemObjectType { File, Folder }
    public enum SPFileLevel { Published = 1, Draft = 2, Checkout = 255 }

    /// <summary>The site collection and web of the current request, one for the whole request.</summary>
    public class SPContext
    {
        private SPContext(SPSite site)
        {
            Site = site;
            Web = site.OpenWeb();
        }

        public static SPContext Current
        {
            get
            {
                if (HttpContext.Current.Items["SPContext"] == null)
                    HttpContext.Current.Items["SPContext"] = new SPContext(new SPSite(HttpContext.Current.Request.Url.GetLeftPart(UriPartial.Path)));
                return (SPContext)HttpContext.Current.Items["SPContext"];
            }
        }

        public SPSite Site { get; private set; }
        public SPWeb Web { get; private set; }
    }

    /// <summary>A site collection reached at an absolute URL; it has one web.</summary>
    public class SPSite : IDisposable
    {
        private readonly SPWeb web;
        private readonly string authority;
        internal bool closed;

        public SPSite(string requestUrl)
        {
            Uri uri;
            if (!Uri.TryCreate(requestUrl, UriKind.Absolute, out uri) || !uri.Scheme.StartsWith("http"))
                throw new FileNotFoundException("The Web application at " + requestUrl + " could not be found.");
            authority = uri.GetLeftPart(UriPartial.Authority);
            web = Farm.Current.FindWeb(Uri.UnescapeDataString(uri.AbsolutePath));
        }

        public string ServerRelativeUrl { get { return web.ServerRelativeUrl; } }
        public string Url { get { return authority + ServerRelativeUrl.TrimEnd('/'); } }
        /// <summary>
        /// Nothing in this stub reads AllowUnsafeUpdates, here or on SPWeb; in SharePoint it
        /// decides whether changes are allowed during a GET request.
        /// </summary>
        public bool AllowUnsafeUpdates { get; set; }

        public SPWeb OpenWeb()
        {
            return web.OpenedFrom(this);
        }

        /// <summary>Closes the site and the webs opened from it.</summary>
        public void Dispose()
        {
            closed = true;
        }
    }

    public class SPWeb : IDisposable
    {
        internal string ServerRelativeUrl;
        internal SPFolder RootFolder;
        internal string[] Denied;
        private SPListCollection lists;

        public SPListCollection Lists
        {
            get { return Site != null && Site.closed ? throw new ObjectDisposedException("SPWeb", "The web was closed with its site.") : lists; }
            internal set { lists = value; }
        }

        public SPSite Site { get; private set; }
        public string Url { get { return Site.Url; } }
        public bool AllowUnsafeUpdates { get; set; }

        internal SPWeb OpenedFrom(SPSite site)
        {
            SPWeb opened = (SPWeb)MemberwiseClone();
            opened.Site = site;
            return opened;
        }

        public bool DoesUserHavePermissions(SPBasePermissions permissions)
        {
            // Checks only whether the permission's name is in the deny list read from the farm
            // file, the same for every caller; SharePoint checks the current user's effective
            // permissions.
            return !Denied.Contains(permissions.ToString());
        }

        /// <summary>The folder at a server-relative, site-relative or absolute URL, matched case-insensitively.</summary>
        public SPFolder GetFolder(string strUrl)
        {
            // A missing folder throws FileNotFoundException here, while SharePoint's GetFolder
            // returns a folder object whose Exists is false.
            SPFolder folder = FindFolder(strUrl);
            if (folder == null)
                throw new FileNotFoundException("The folder " + strUrl + " does not exist.");
            return folder;
        }

        /// <summary>The file at the URL; one that does not exist answers Exists false.</summary>
        public SPFile GetFile(string strUrl)
        {
            string name = strUrl.Substring(strUrl.LastIndexOf('/') + 1);
            SPFolder folder = FindFolder(strUrl.Substring(0, Math.Max(strUrl.LastIndexOf('/'), 0)));
            SPFile file = folder == null ? null : folder.Files.Find(f => Farm.Same(f.Name, name));
            return file ?? new SPFile(name, null);
        }

        internal SPFolder FindFolder(string url)
        {
            string path = Farm.ServerRelative(url, ServerRelativeUrl);
            if (!Farm.Within(path, ServerRelativeUrl))
                return null;
            SPFolder folder = RootFolder;
            foreach (string name in path.Substring(ServerRelativeUrl.Length).Split(new[] { '/' }, StringSplitOptions.RemoveEmptyEntries))
            {
                folder = folder.SubFolders.Find(f => Farm.Same(f.Name, name));
                if (folder == null)
                    return null;
            }
            return folder;
        }

        /// <summary>
        /// Empty here; SharePoint's Dispose releases the resources the web holds.
        /// </summary>
        public void Dispose() { }
    }

    public class SPListCollection : List<SPList>
    {
        public SPList this[Guid uniqueID]
        {
            get { return Find(l => l.ID == uniqueID) ?? throw new ArgumentException("List does not exist: " + uniqueID); }
        }
    }

    public class SPList
    {
        internal string[] Denied;

        public Guid ID { get; internal set; }
        public string Title { get; internal set; }
        public SPBaseType BaseType { get; internal set; }
        public bool Hidden { get; internal set; }
        public bool EnableVersioning { get; internal set; }
        public SPFolder RootFolder { get; internal set; }
        public SPFieldCollection Fields { get; } = new SPFieldCollection();

        public bool DoesUserHavePermissions(SPBasePermissions permissionMask)
        {
            // Like SPWeb's, this consults only the list's deny list from the farm file, not the
            // current user's rights as SharePoint does.
            return !Denied.Contains(permissionMask.ToString());
        }

        internal void Demand(SPBasePermissions permission)
        {
            if (!DoesUserHavePermissions(permission))
                throw new UnauthorizedAccessException("Access denied: " + permission + " on " + Title + ".");
        }

        public SPListItem GetItemById(int id)
        {
            return Items(RootFolder).FirstOrDefault(i => i.ID == id) ?? throw new ArgumentException("Item does not exist: " + id);
        }

        internal int NextId()
        {
            return Items(RootFolder).Select(i => i.ID).DefaultIfEmpty(0).Max() + 1;
        }

        private static IEnumerable<SPListItem> Items(SPFolder folder)
        {
            return folder.Files.Select(f => f.Item)
                .Concat(folder.SubFolders.SelectMany(f => f.Item == null ? Items(f) : new[] { f.Item }.Concat(Items(f))));
        }
    }

    public class SPDocumentLibrary : SPList
    {
        public bool ForceCheckout { get; internal set; }
    }

    public class SPListItem
    {
        internal SPListItem(int id, SPFile file, SPFolder folder)
        {
            ID = id;
            File = file;
            Folder = folder;
        }

        public int ID { get; private set; }
        public SPFile File { get; private set; }
        public SPFolder Folder { get; private set; }
        public string Name { get { return File != null ? File.Name : Folder.Name; } }

        public SPFileSystemObjectType FileSystemObjectType
        {
            get { return File != null ? SPFileSystemObjectType.File : SPFileSystemObjectType.Folder; }
        }

        public void Delete()
        {
            if (File != null)
                File.Remove();
            else
                Folder.Delete();
        }
    }

    public class SPFolder
    {
        internal readonly SPList List;
        internal string RootUrl;

        /// <summary>Adds the folder to its parent; the root folder of a list and Forms have no item.</summary>
        internal SPFolder(string name, SPFolder parent, SPList list)
        {
            Name = name;
            ParentFolder = parent;
            List = list;
            SubFolders = new SPFolderCollection(this);
            Files = new SPFileCollection(this);
            if (parent != null)
                parent.SubFolders.Add(this);
        }

        public string Name { get; private set; }
        public SPFolder ParentFolder { get; private set; }
        public SPFolderCollection SubFolders { get; private set; }
        public SPFileCollection Files { get; private set; }
        public SPListItem Item { get; internal set; }
        public SPDocumentLibrary DocumentLibrary { get { return List as SPDocumentLibrary; } }
        public Guid ParentListId { get { return List == null ? Guid.Empty : List.ID; } }

        public string ServerRelativeUrl
        {
            get { return ParentFolder == null ? RootUrl : ParentFolder.ServerRelativeUrl.TrimEnd('/') + "/" + Name; }
        }

        /// <summary>The URL relative to the web.</summary>
        public string Url
        {
            get { return ParentFolder == null ? "" : (ParentFolder.Url + "/" + Name).TrimStart('/'); }
        }

        public void Update()
        {
            Farm.Save();
        }

        public void Delete()
        {
            List.Demand(SPBasePermissions.DeleteListItems);
            ParentFolder.SubFolders.Remove(this);
            Farm.Save();
        }
    }

    public class SPFolderCollection : List<SPFolder>
    {
        private readonly SPFolder folder;

        internal SPFolderCollection(SPFolder folder)
        {
            this.folder = folder;
        }

        /// <summary>Creates the sub-folder, or returns the one of that name.</summary>
        public SPFolder Add(string strUrl)
        {
            string name = strUrl.Substring(strUrl.LastIndexOf('/') + 1);
            SPFolder existing = Find(f => Farm.Same(f.Name, name));
            if (existing != null)
                return existing;
            folder.List.Demand(SPBasePermissions.AddListItems);
            SPFolder added = new SPFolder(name, folder, folder.List);
            added.Item = new SPListItem(folder.List.NextId(), null, added);
            Farm.Save();
            return added;
        }
    }

    public class SPFileCollection : List<SPFile>
    {
        internal SPFileCollection(SPFolder folder)
        {
            Folder = folder;
        }

        public SPFolder Folder { get; private set; }

        public SPFile Add(string urlOfFile, byte[] file, bool overwrite)
        {
            return Add(urlOfFile, file, null, overwrite);
        }

        /// <summary>
        /// Creates the file, or with overwrite replaces its content: in a versioned list the replaced
        /// content becomes a version; in a force-check-out library the file stays checked out.
        /// </summary>
        public SPFile Add(string urlOfFile, byte[] file, Hashtable properties, bool overwrite)
        {
            SPDocumentLibrary library = Folder.DocumentLibrary;
            library.Demand(SPBasePermissions.AddListItems);
            string name = urlOfFile.Substring(urlOfFile.LastIndexOf('/') + 1);
            SPFile added = Find(f => Farm.Same(f.Name, name));
            if (added == null)
            {
                int id = library.NextId();
                added = new SPFile(name, Folder);
                added.Item = new SPListItem(id, added, null);
            }
            else if (!overwrite)
            {
                throw new IOException("A file with the name " + urlOfFile + " already exists.");
            }
            byte[] previous = added.Content;
            added.Content = (byte[])file.Clone();
            if (added.CheckOutType == SPFile.SPCheckOutType.None)
            {
                if (library.ForceCheckout)
                {
                    added.CheckedInContent = previous;
                    added.CheckOutType = SPFile.SPCheckOutType.Online;
                }
                else
                {
                    added.NewVersion(true, previous);
                }
            }
            foreach (DictionaryEntry property in properties ?? new Hashtable())
                added.Properties[property.Key] = property.Value;
            Farm.Save();
            return added;
        }
    }

    public class SPFile
    {
        /// <summary>
        /// Has no Offline value, which SharePoint's SPCheckOutType has alongside Online and None.
        /// </summary>
        public enum SPCheckOutType { Online, None }

        internal byte[] Content;
        internal byte[] CheckedInContent;
        internal int VersionId;

        internal SPFile(string name, SPFolder folder)
        {
            Name = name;
            ParentFolder = folder;
            CheckOutType = SPCheckOutType.None;
            Properties = new Hashtable();
            Versions = new SPFileVersionCollection();
            if (folder != null)
                folder.Files.Add(this);
        }

        public string Name { get; private set; }
        public SPFolder ParentFolder { get; private set; }
        public SPListItem Item { get; internal set; }
        public SPCheckOutType CheckOutType { get; internal set; }
        public Hashtable Properties { get; private set; }
        public SPFileVersionCollection Versions { get; private set; }
        public bool Exists { get { return ParentFolder != null && ParentFolder.Files.Contains(this); } }

        public string IconUrl
        {
            get
            {
                // Builds the name from the extension alone; SharePoint maps extensions through
                // DOCICON.XML, so its icon names can differ.
                string extension = Path.GetExtension(Name).TrimStart('.').ToLower();
                return "ic" + (extension.Length > 0 ? extension : "gen") + ".gif";
            }
        }

        /// <summary>The URL relative to the web.</summary>
        internal string Url { get { return (ParentFolder.Url + "/" + Name).TrimStart('/'); } }

        public SPFileLevel Level
        {
            get
            {
                if (CheckOutType != SPCheckOutType.None)
                    return SPFileLevel.Checkout;
                return VersionId % 512 == 0 ? SPFileLevel.Published : SPFileLevel.Draft;
            }
        }

        public byte[] OpenBinary()
        {
            return (byte[])Content.Clone();
        }

        public void CheckOut()
        {
            CheckedInContent = Content;
            CheckOutType = SPCheckOutType.Online;
            Farm.Save();
        }

        public void UndoCheckOut()
        {
            Content = CheckedInContent;
            CheckedInContent = null;
            CheckOutType = SPCheckOutType.None;
            Farm.Save();
        }

        public void CheckIn(string comment, SPCheckinType checkinType)
        {
            // The comment is ignored here; SharePoint stores it as the check-in comment of the
            // file.
            CheckOutType = SPCheckOutType.None;
            NewVersion(checkinType != SPCheckinType.MinorCheckIn, CheckedInContent);
            CheckedInContent = null;
            Farm.Save();
        }

        public void Publish(string comment)
        {
            // The comment is ignored here; SharePoint records it with the published version.
            NewVersion(true, Content);
            Farm.Save();
        }

        /// <summary>
        /// Keeps the content it replaces as a version where the list has versioning, and numbers the
        /// new one as SharePoint does: major n is n*512, a minor adds its number.
        /// </summary>
        internal void NewVersion(bool major, byte[] replaced)
        {
            if (VersionId > 0 && ParentFolder.List.EnableVersioning)
                Versions.Add(new SPFileVersion(this, VersionId, replaced));
            VersionId = major ? (VersionId / 512 + 1) * 512 : VersionId + 1;
        }

        public void MoveTo(string newUrl)
        {
            MoveTo(newUrl, false);
        }

        /// <summary>Moves the file to a server-relative or absolute URL with its versions and properties.</summary>
        internal void MoveTo(string newUrl, bool overwrite)
        {
            string path = Farm.ServerRelative(newUrl, "/");
            SPWeb web = Farm.Current.FindWeb(path);
            SPFolder target = web.GetFolder(path.Substring(0, path.LastIndexOf('/')));
            SPFile existing = web.GetFile(path);
            if (existing.Exists && !overwrite)
                throw new IOException("A file with the name " + newUrl + " already exists.");
            target.DocumentLibrary.Demand(SPBasePermissions.AddListItems);
            ParentFolder.List.Demand(SPBasePermissions.DeleteListItems);
            if (existing.Exists)
                target.Files.Remove(existing);
            ParentFolder.Files.Remove(this);
            if (target.List != ParentFolder.List)
                Item = new SPListItem(target.List.NextId(), this, null);
            Name = path.Substring(path.LastIndexOf('/') + 1);
            ParentFolder = target;
            target.Files.Add(this);
            Farm.Save();
        }

        internal void Remove()
        {
            ParentFolder.List.Demand(SPBasePermissions.DeleteListItems);
            ParentFolder.Files.Remove(this);
            Farm.Save();
        }
    }

    public class SPFileVersionCollection : List<SPFileVersion> { }

    public class SPFileVersion
    {
        private readonly SPFile file;
        private readonly byte[] content;

        internal SPFileVersion(SPFile file, int id, byte[] content)
        {
            this.file = file;
            ID = id;
            this.content = content;
        }

        /// <summary>
        /// Internal here, while SharePoint's SPFileVersion.ID is public.
        /// </summary>
        internal int ID { get; private set; }

        /// <summary>_vti_history/&lt;version id&gt;/&lt;site-relative URL of the file&gt;</summary>
        public string Url { get { return "_vti_history/" + ID + "/" + file.Url; } }

        public byte[] OpenBinary()
        {
            return (byte[])content.Clone();
        }
    }

    public class SPFieldCollection : List<SPField> { }

    public class SPField
    {
        public string InternalName { get; internal set; }
        public string DefaultValue { get; internal set; }
        public bool Hidden { get; internal set; }
        public bool ReadOnlyField { get; internal set; }
    }

    public class SPFieldLookup : SPField { }

    public class SPFieldUser : SPFieldLookup { }
}

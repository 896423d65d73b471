// Stand-in for SharePoint 2010's client object model (Microsoft.SharePoint.Client): only the types
// and members that src/ calls, over the same farm as the server object model. As in SharePoint,
// nothing is read or changed before ExecuteQuery, which runs the queued requests in order.
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using Microsoft.SharePoint;

namespace Microsoft.SharePoint.Client
{
    [Flags]
    public enum MoveOperations { None = 0, Overwrite = 1 }

    public class ClientContext
    {
        private readonly List<Action> pending = new List<Action>();

        public ClientContext(string webFullUrl)
        {
            // The web is opened, and the farm read, as soon as the context is built; SharePoint's
            // ClientContext makes no request to the server until ExecuteQuery.
            Web = new Web(this, new SPSite(webFullUrl).OpenWeb());
        }

        public Web Web { get; private set; }
        /// <summary>
        /// Nothing in this stub reads Credentials; SharePoint sends them with each request.
        /// </summary>
        public ICredentials Credentials { get; set; }

        public void Load(ClientObject clientObject)
        {
            Enqueue(clientObject.Fetch);
        }

        internal void Enqueue(Action request)
        {
            pending.Add(request);
        }

        /// <summary>Runs the queued requests in order; the first that fails throws and the rest are dropped.</summary>
        public void ExecuteQuery()
        {
            Action[] requests = pending.ToArray();
            pending.Clear();
            foreach (Action request in requests)
                request();
        }
    }

    public abstract class ClientObject
    {
        internal ClientObject(ClientContext context)
        {
            Context = context;
        }

        internal ClientContext Context { get; private set; }

        internal abstract void Fetch();
    }

    public abstract class ClientObjectCollection<T> : ClientObject, IEnumerable<T>
    {
        private readonly Func<IEnumerable<T>> read;
        /// <summary>
        /// Starts empty, so before any ExecuteQuery Count is 0 and enumeration yields nothing;
        /// SharePoint throws CollectionNotInitializedException instead.
        /// </summary>
        private List<T> items = new List<T>();

        internal ClientObjectCollection(ClientContext context, Func<IEnumerable<T>> read) : base(context)
        {
            this.read = read;
        }

        /// <summary>What the last ExecuteQuery loaded.</summary>
        public int Count { get { return items.Count; } }

        internal override void Fetch()
        {
            items = read().ToList();
        }

        public void RefreshLoad()
        {
            Context.Load(this);
        }

        public IEnumerator<T> GetEnumerator()
        {
            return items.GetEnumerator();
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }
    }

    public class Web
    {
        private readonly ClientContext context;

        internal Web(ClientContext context, SPWeb web)
        {
            this.context = context;
            Server = web;
        }

        internal SPWeb Server { get; private set; }

        public File GetFileByServerRelativeUrl(string serverRelativeUrl)
        {
            return new File(context, serverRelativeUrl);
        }

        public Folder GetFolderByServerRelativeUrl(string serverRelativeUrl)
        {
            return new Folder(context, serverRelativeUrl);
        }
    }

    public class File : ClientObject
    {
        internal File(ClientContext context, string serverRelativeUrl) : base(context)
        {
            ServerRelativeUrl = serverRelativeUrl;
        }

        public string ServerRelativeUrl { get; private set; }
        /// <summary>
        /// Derived from the URL and readable without Load; in SharePoint a property that was not
        /// loaded throws.
        /// </summary>
        public string Name { get { return ServerRelativeUrl.Substring(ServerRelativeUrl.LastIndexOf('/') + 1); } }

        private SPFile Server()
        {
            SPFile file = Context.Web.Server.GetFile(ServerRelativeUrl);
            // A missing file surfaces from ExecuteQuery as FileNotFoundException here; SharePoint
            // reports it as a ServerException.
            if (!file.Exists)
                throw new FileNotFoundException("File Not Found.", ServerRelativeUrl);
            return file;
        }

        internal override void Fetch()
        {
            Server();
        }

        /// <summary>Copies the current content; onto an existing file only with bOverWrite.</summary>
        public void CopyTo(string strNewUrl, bool bOverWrite)
        {
            Context.Enqueue(() => Context.Web.Server.GetFolder(strNewUrl.Substring(0, strNewUrl.LastIndexOf('/')))
                .Files.Add(strNewUrl, Server().OpenBinary(), bOverWrite));
        }

        public void MoveTo(string newUrl, MoveOperations flags)
        {
            Context.Enqueue(() => Server().MoveTo(newUrl, flags.HasFlag(MoveOperations.Overwrite)));
        }
    }

    public class Folder : ClientObject
    {
        internal Folder(ClientContext context, string serverRelativeUrl) : base(context)
        {
            ServerRelativeUrl = serverRelativeUrl;
            Files = new FileCollection(this);
            Folders = new FolderCollection(this);
        }

        public string ServerRelativeUrl { get; private set; }
        public string Name { get { return ServerRelativeUrl.Substring(ServerRelativeUrl.LastIndexOf('/') + 1); } }
        public FileCollection Files { get; private set; }
        public FolderCollection Folders { get; private set; }

        internal SPFolder Server()
        {
            return Context.Web.Server.GetFolder(ServerRelativeUrl);
        }

        internal override void Fetch()
        {
            Server();
        }

        public void DeleteObject()
        {
            Context.Enqueue(() => Server().Delete());
        }
    }

    public class FileCollection : ClientObjectCollection<File>
    {
        internal FileCollection(Folder folder)
            : base(folder.Context, () => folder.Server().Files.Select(f => new File(folder.Context, f.ParentFolder.ServerRelativeUrl + "/" + f.Name)))
        {
        }
    }

    public class FolderCollection : ClientObjectCollection<Folder>
    {
        private readonly Folder folder;

        internal FolderCollection(Folder folder)
            : base(folder.Context, () => folder.Server().SubFolders.Select(f => new Folder(folder.Context, f.ServerRelativeUrl)))
        {
            this.folder = folder;
        }

        /// <summary>Creates the sub-folder; one that exists already makes ExecuteQuery throw.</summary>
        public Folder Add(string url)
        {
            Context.Enqueue(() =>
            {
                SPFolder parent = folder.Server();
                if (parent.SubFolders.Exists(f => Farm.Same(f.Name, url)))
                    throw new IOException("A file or folder with the name " + url + " already exists.");
                parent.SubFolders.Add(url);
            });
            return new Folder(Context, folder.ServerRelativeUrl + "/" + url);
        }
    }

    public class List
    {
        public string Title { get; set; }
        public Guid Id { get; set; }
    }
}

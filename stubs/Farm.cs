// Stand-in for a SharePoint farm: the site collections, lists, folders and files that both object
// models of this stand-in work on, loaded from the XML file that SHAREPOINT_FARM names (again
// whenever that file changes) and written back to it after each change.
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Xml.Linq;

namespace Microsoft.SharePoint
{
    internal class Farm
    {
        private static Farm loaded;

        private readonly string path;
        private readonly List<SPWeb> webs = new List<SPWeb>();
        private string stamp;

        private Farm(string path)
        {
            this.path = path;
            stamp = Stamp(path);
            foreach (XElement site in XDocument.Load(path).Root.Elements("site"))
                webs.Add(ReadWeb(site));
        }

        internal static Farm Current
        {
            get
            {
                string path = Environment.GetEnvironmentVariable("SHAREPOINT_FARM");
                if (loaded == null || loaded.path != path || loaded.stamp != Stamp(path))
                    loaded = new Farm(path);
                return loaded;
            }
        }

        /// <summary>The web of the site collection whose URL is the longest prefix of the path.</summary>
        internal SPWeb FindWeb(string serverRelativePath)
        {
            return webs.Where(w => Within(serverRelativePath, w.ServerRelativeUrl))
                .OrderByDescending(w => w.ServerRelativeUrl.Length).First();
        }

        internal static void Save()
        {
            new XElement("farm", loaded.webs.Select(WriteWeb)).Save(loaded.path);
            loaded.stamp = Stamp(loaded.path);
        }

        internal static bool Same(string a, string b)
        {
            return string.Equals(a, b, StringComparison.OrdinalIgnoreCase);
        }

        internal static bool Within(string path, string folder)
        {
            return folder == "/" || Same(path, folder) || path.StartsWith(folder + "/", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>A server-relative path without a trailing slash for an absolute, server-relative or web-relative URL.</summary>
        internal static string ServerRelative(string url, string webUrl)
        {
            Uri uri;
            if (Uri.TryCreate(url, UriKind.Absolute, out uri) && uri.Scheme.StartsWith("http"))
                url = Uri.UnescapeDataString(uri.AbsolutePath);
            else if (!url.StartsWith("/"))
                url = webUrl.TrimEnd('/') + "/" + url;
            return url.Length > 1 ? url.TrimEnd('/') : url;
        }

        private static string Stamp(string path)
        {
            FileInfo file = new FileInfo(path);
            return file.LastWriteTimeUtc.Ticks + ":" + file.Length;
        }

        private static string[] Denied(XElement element)
        {
            return ((string)element.Attribute("deny") ?? "").Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
        }

        private static SPWeb ReadWeb(XElement site)
        {
            SPWeb web = new SPWeb { ServerRelativeUrl = (string)site.Attribute("url"), Denied = Denied(site), Lists = new SPListCollection() };
            web.RootFolder = new SPFolder("", null, null) { RootUrl = web.ServerRelativeUrl };
            foreach (XElement element in site.Elements("list"))
            {
                bool isLibrary = (string)element.Attribute("type") == "DocumentLibrary";
                SPList list = isLibrary ? new SPDocumentLibrary { ForceCheckout = (bool?)element.Attribute("forceCheckout") ?? false } : new SPList();
                list.ID = (Guid)element.Attribute("id");
                list.Title = (string)element.Attribute("title");
                list.BaseType = isLibrary ? SPBaseType.DocumentLibrary : SPBaseType.GenericList;
                list.Hidden = (bool?)element.Attribute("hidden") ?? false;
                list.EnableVersioning = (bool?)element.Attribute("versioning") ?? false;
                list.Denied = Denied(element);
                foreach (XElement field in element.Elements("field"))
                {
                    string type = (string)field.Attribute("type");
                    SPField spField = type == "User" ? new SPFieldUser() : type == "Lookup" ? new SPFieldLookup() : new SPField();
                    spField.InternalName = (string)field.Attribute("name");
                    spField.DefaultValue = (string)field.Attribute("default");
                    spField.Hidden = (bool?)field.Attribute("hidden") ?? false;
                    spField.ReadOnlyField = (bool?)field.Attribute("readOnly") ?? false;
                    list.Fields.Add(spField);
                }
                string[] names = ((string)element.Attribute("url")).Split('/');
                SPFolder parent = web.RootFolder;
                foreach (string name in names.Take(names.Length - 1))
                    parent = parent.SubFolders.Find(f => Same(f.Name, name)) ?? new SPFolder(name, parent, null);
                list.RootFolder = new SPFolder(names.Last(), parent, list);
                ReadFolder(element, list.RootFolder);
                web.Lists.Add(list);
            }
            return web;
        }

        private static void ReadFolder(XElement element, SPFolder folder)
        {
            foreach (XElement child in element.Elements("folder"))
            {
                SPFolder subFolder = new SPFolder((string)child.Attribute("name"), folder, folder.List);
                if (child.Attribute("id") != null)
                    subFolder.Item = new SPListItem((int)child.Attribute("id"), null, subFolder);
                ReadFolder(child, subFolder);
            }
            foreach (XElement child in element.Elements("file"))
            {
                SPFile file = new SPFile((string)child.Attribute("name"), folder);
                file.Item = new SPListItem((int)child.Attribute("id"), file, null);
                file.VersionId = (int?)child.Attribute("version") ?? 512;
                file.CheckOutType = ((bool?)child.Attribute("checkedOut") ?? false) ? SPFile.SPCheckOutType.Online : SPFile.SPCheckOutType.None;
                file.Content = Convert.FromBase64String((string)child.Element("content") ?? "");
                if (child.Element("checkedIn") != null)
                    file.CheckedInContent = Convert.FromBase64String((string)child.Element("checkedIn"));
                foreach (XElement property in child.Elements("property"))
                    file.Properties[(string)property.Attribute("name")] = (string)property.Attribute("value");
                foreach (XElement version in child.Elements("version"))
                    file.Versions.Add(new SPFileVersion(file, (int)version.Attribute("id"), Convert.FromBase64String(version.Value)));
            }
        }

        private static XElement WriteWeb(SPWeb web)
        {
            return new XElement("site", new XAttribute("url", web.ServerRelativeUrl), new XAttribute("deny", string.Join(" ", web.Denied)),
                web.Lists.Select(list => new XElement("list",
                    new XAttribute("id", list.ID), new XAttribute("title", list.Title), new XAttribute("url", list.RootFolder.Url),
                    new XAttribute("type", list.BaseType), new XAttribute("hidden", list.Hidden),
                    new XAttribute("versioning", list.EnableVersioning), new XAttribute("deny", string.Join(" ", list.Denied)),
                    list is SPDocumentLibrary ? new XAttribute("forceCheckout", ((SPDocumentLibrary)list).ForceCheckout) : null,
                    list.Fields.Select(f => new XElement("field", new XAttribute("name", f.InternalName),
                        new XAttribute("type", f is SPFieldUser ? "User" : f is SPFieldLookup ? "Lookup" : "Text"),
                        f.DefaultValue == null ? null : new XAttribute("default", f.DefaultValue),
                        new XAttribute("hidden", f.Hidden), new XAttribute("readOnly", f.ReadOnlyField))),
                    WriteFolder(list.RootFolder))));
        }

        private static IEnumerable<XElement> WriteFolder(SPFolder folder)
        {
            return folder.SubFolders.Select(f => new XElement("folder", new XAttribute("name", f.Name),
                    f.Item == null ? null : new XAttribute("id", f.Item.ID), WriteFolder(f)))
                .Concat(folder.Files.Select(file => new XElement("file",
                    new XAttribute("name", file.Name), new XAttribute("id", file.Item.ID), new XAttribute("version", file.VersionId),
                    new XAttribute("checkedOut", file.CheckOutType != SPFile.SPCheckOutType.None),
                    file.Properties.Cast<DictionaryEntry>().Select(p => new XElement("property", new XAttribute("name", p.Key), new XAttribute("value", p.Value ?? ""))),
                    file.Versions.Select(v => new XElement("version", new XAttribute("id", v.ID), Convert.ToBase64String(v.OpenBinary()))),
                    new XElement("content", Convert.ToBase64String(file.Content)),
                    file.CheckedInContent == null ? null : new XElement("checkedIn", Convert.ToBase64String(file.CheckedInContent)))));
        }
    }
}

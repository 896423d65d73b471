using System;
using System.IO;
using System.Linq;
using System.Text;
using System.Web;
using System.Xml.Linq;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace SELVILIN.SharePoint2010.DocumentService.Tests
{
    /// <summary>A fresh copy of stubs/farm.xml for each test, and reading what landed in it.</summary>
    public static class SampleFarm
    {
        public const string SharedDocuments = "3f2a9c1e-5b7d-4e21-9a0c-1d2e3f405161";
        public const string Policies = "c5e7a3d9-1b2f-4c68-8e0a-9f1b2c3d4e58";
        public static readonly string Root = Path.GetFullPath(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "../../../.."));

        /// <summary>Copies the sample to a new file, names it for the stand-in and sets a request of the root site.</summary>
        public static string Fresh()
        {
            string path = Path.Combine(Path.GetTempPath(), "farm-" + Guid.NewGuid().ToString("N") + ".xml");
            File.Copy(Path.Combine(Root, "stubs/farm.xml"), path);
            Environment.SetEnvironmentVariable("SHAREPOINT_FARM", path);
            HttpContext.Current = new HttpContext(new HttpRequest("", "http://127.0.0.1/CopyAndMove.aspx", ""), new HttpResponse(TextWriter.Null));
            return path;
        }

        /// <summary>The folder or file element at the path below a list's root folder, or null.</summary>
        public static XElement Find(string farm, string site, string list, string path = "")
        {
            XElement element = XDocument.Load(farm).Root.Elements("site").Single(s => (string)s.Attribute("url") == site)
                .Elements("list").Single(l => (string)l.Attribute("title") == list);
            foreach (string name in path.Split(new[] { '/' }, StringSplitOptions.RemoveEmptyEntries))
            {
                element = element?.Elements().FirstOrDefault(e => (string)e.Attribute("name") == name);
            }
            return element;
        }

        public static string Content(XElement file)
        {
            return Encoding.UTF8.GetString(Convert.FromBase64String((string)file.Element("content")));
        }

        /// <summary>Each version as "id:content", oldest first.</summary>
        public static string[] History(XElement file)
        {
            return file.Elements("version").Select(v => v.Attribute("id").Value + ":" + Encoding.UTF8.GetString(Convert.FromBase64String(v.Value))).ToArray();
        }

        public static string Property(XElement file, string name)
        {
            return (string)file.Elements("property").FirstOrDefault(p => (string)p.Attribute("name") == name)?.Attribute("value");
        }
    }
}

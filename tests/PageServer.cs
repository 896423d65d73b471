/*
 * Runs the real page in a child bash process and drives it over HTTP the way a browser would.
 * PageServer picks a free loopback port, starts start.sh with that port and its own farm file, and
 * blocks until the dialog page answers. Reset overwrites that farm with the sample before each
 * test, and Dispose stops the process. Dialog keeps the last HTML it received and builds each
 * postback from the hidden and text inputs in that HTML, so every call depends on the page state
 * left by the previous one.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using System.Text.RegularExpressions;
using System.Threading;

namespace SELVILIN.SharePoint2010.DocumentService.Tests
{
    /// <summary>The page started the README's way (start.sh) on its own port, over its own copy of the farm.</summary>
    public class PageServer : IDisposable
    {
        private readonly Process process;
        /// <summary>
        /// A GUID-named temp file per server instance, so separate servers do not write to the same
        /// farm file.
        /// </summary>
        public readonly string Farm = Path.Combine(Path.GetTempPath(), "page-farm-" + Guid.NewGuid().ToString("N") + ".xml");
        public readonly string BaseUrl;

        public PageServer()
        {
            // Binding to port 0 lets the operating system choose a free port; it is read and the
            // listener released so the child process can bind that port itself.
            TcpListener listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            BaseUrl = "http://127.0.0.1:" + port;
            ProcessStartInfo start = new ProcessStartInfo("bash", "start.sh") { WorkingDirectory = SampleFarm.Root, UseShellExecute = false };
            start.EnvironmentVariables["PORT"] = port.ToString();
            start.EnvironmentVariables["NO_BUILD"] = "1";
            start.EnvironmentVariables["SHAREPOINT_FARM"] = Farm;
            process = Process.Start(start);
            // Polls once a second by opening the dialog for item 6 of Shared Documents. The
            // exception filter swallows the first 120 failures, and the next one propagates out of
            // the constructor, so startup waits about two minutes at most.
            for (int tries = 0; ; tries++)
            {
                try
                {
                    new Dialog(this, SampleFarm.SharedDocuments, "6");
                    return;
                }
                catch (Exception) when (tries < 120)
                {
                    Thread.Sleep(1000);
                }
            }
        }

        /// <summary>Puts the sample content back before a test.</summary>
        public void Reset()
        {
            File.Copy(Path.Combine(SampleFarm.Root, "stubs/farm.xml"), Farm, true);
        }

        public void Dispose()
        {
            // Sends SIGTERM through the kill command so start.sh can shut down, then waits up to
            // ten seconds for the process to exit without forcing it.
            Process.Start("kill", "-TERM " + process.Id).WaitForExit();
            process.WaitForExit(10000);
        }
    }

    /// <summary>The dialog as a browser holds it: the last page, posted back with its form's fields.</summary>
    public class Dialog
    {
        private readonly HttpClient client = new HttpClient();
        private readonly string url;
        public string Html;

        public Dialog(PageServer server, string listId, string itemIds)
        {
            // Every later postback goes to this same URL with the original ListID and ItemIDs
            // query, as a form posting back to itself would.
            url = server.BaseUrl + "/CopyAndMove.aspx?ListID=" + listId + "&ItemIDs=" + itemIds;
            // Opening the dialog is a GET; its response becomes the first page that Post reads its
            // fields from.
            Html = Answer(client.GetAsync(url).Result);
        }

        /// <summary>Posts the form's hidden and text fields, with the given "name=value" pairs over them.</summary>
        public Dialog Post(params string[] fields)
        {
            // Every hidden or text input in the last page becomes a field, with its value
            // HTML-decoded and a missing value treated as empty; ToDictionary throws if two inputs
            // share a name.
            Dictionary<string, string> form = Regex.Matches(Html, "<input[^>]*type=\"(?:hidden|text)\"[^>]*>").Cast<Match>()
                .ToDictionary(m => Attribute(m.Value, "name"), m => WebUtility.HtmlDecode(Attribute(m.Value, "value") ?? ""));
            // Each override splits at its first '=', so the value may itself contain '=';
            // "__EVENTARGUMENT=Expand$1" sets __EVENTARGUMENT to Expand$1.
            foreach (string field in fields)
                form[field.Substring(0, field.IndexOf('='))] = field.Substring(field.IndexOf('=') + 1);
            Html = Answer(client.PostAsync(url, new FormUrlEncodedContent(form)).Result);
            return this;
        }

        public Dialog Expand(string title)
        {
            // Clicks a folder-grid row by posting the grid as event target with the row index of
            // the title in column 2. With rows Documents and Shared Documents, Expand("Shared
            // Documents") posts Expand$1; a title not in the grid gives Expand$-1.
            return Post("__EVENTTARGET=gridFolder", "__EVENTARGUMENT=Expand$" + Array.IndexOf(Column("gridFolder", 2), title));
        }

        public Dialog Up()
        {
            // An image button reports its click as name.x and name.y coordinates, which is how the
            // page recognises the Up button.
            return Post("btnUpFolder.x=1", "btnUpFolder.y=1");
        }

        /// <summary>The text of one column of a grid's rows.</summary>
        public string[] Column(string grid, int index)
        {
            // Takes the grid's table up to its first closing tag, then the td at the given index
            // from each row written exactly as <tr>. A matched row with too few td cells makes the
            // indexer throw.
            string table = Regex.Match(Html, "<table[^>]*id=\"" + grid + "\".*?</table>", RegexOptions.Singleline).Value;
            return Regex.Matches(table, "<tr>(.*?)</tr>", RegexOptions.Singleline).Cast<Match>()
                .Select(row => Regex.Matches(row.Value, "<td>(.*?)</td>", RegexOptions.Singleline)[index].Groups[1].Value.Trim()).ToArray();
        }

        public string Path { get { return Regex.Match(Html, "<span id=\"lblPath\">(.*?)</span>").Groups[1].Value; } }
        public string UrlBox { get { return Attribute(Regex.Match(Html, "<input[^>]*id=\"txtUrl\"[^>]*>").Value, "value"); } }

        public bool Enabled(string button)
        {
            // A button counts as enabled unless its input tag contains the text "disabled"
            // anywhere.
            return !Regex.Match(Html, "<input[^>]*id=\"" + button + "\"[^>]*>").Value.Contains("disabled");
        }

        private static string Attribute(string tag, string name)
        {
            // The leading space stops a search for name from matching inside a longer attribute
            // such as data-name.
            Match match = Regex.Match(tag, " " + name + "=\"([^\"]*)\"");
            return match.Success ? match.Groups[1].Value : null;
        }

        private static string Answer(HttpResponseMessage response)
        {
            // Any non-success status throws here, so a server error fails the test at the request
            // rather than at a later assertion.
            response.EnsureSuccessStatusCode();
            return response.Content.ReadAsStringAsync().Result;
        }
    }
}

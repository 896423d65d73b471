/*
 * Exercises FileOperationService directly against a private copy of the sample farm, then reads
 * the resulting XML with Find, History, Content and Property. Each test instance gets a fresh XML
 * file from Fresh(), which also sets SHAREPOINT_FARM and HttpContext.Current, and then calls one
 * service method. Moves out of the Shared Documents library are checked for replayed version
 * history and for document-id handling. Cross-site-collection copies are checked for field resets,
 * and deletes for the removal of emptied parent folders.
 */
using System;
using System.Linq;
using System.Xml.Linq;
using Microsoft.SharePoint;
using Xunit;
using static SELVILIN.SharePoint2010.DocumentService.Tests.SampleFarm;

namespace SELVILIN.SharePoint2010.DocumentService.Tests
{
    public class FileOperationServiceTests
    {
        /// <summary>
        /// xUnit builds a new class instance for each test, so every test starts from an unmodified
        /// farm copy. farm is declared before service, so Fresh has already set the environment
        /// variable and HttpContext by the time the service is constructed.
        /// </summary>
        private readonly string farm = Fresh();
        private readonly FileOperationService service = new FileOperationService();

        [Fact]
        public void GetSubFolders_ListsFoldersWithAnItem()
        {
            var folders = service.GetSubFolders("/Shared Documents", "http://127.0.0.1/");

            // Rows are formatted as "ID url name" and sorted by the text after the first space, so
            // the order follows the folder URL rather than the numeric ID: Archive (ID 8) sorts
            // before Projects (ID 1).
            Assert.Equal(new[] { "8 /Shared Documents/Archive Archive", "1 /Shared Documents/Projects Projects" },
                folders.Select(f => f.ID + " " + f.ServerRelativeUrl + " " + f.Name).OrderBy(s => s.Substring(s.IndexOf(' '))));
        }

        [Theory]
        [InlineData("/Shared Documents", "not a site")]
        [InlineData("/Shared Documents/Missing", "http://127.0.0.1/")]
        public void GetSubFolders_OfWhatCannotBeOpened_Throws(string url, string siteUrl)
        {
            // A bad site URL and a folder that does not exist both surface as the same plain
            // Exception with one fixed message, so the message alone does not tell the two cases
            // apart.
            Assert.Equal("Get sub folders Error!", Assert.Throws<Exception>(() => service.GetSubFolders(url, siteUrl)).Message);
        }

        [Fact]
        public void Move_ReplaysHistoryOldestFirstWithMajorAndMinorVersions()
        {
            // Item 5 of Shared Documents is report.docx; these tests pass true in the fifth
            // position for a move and false for a copy, and the last argument says whether the
            // target is in the same site collection.
            service.CopySingleFile(new Guid(SharedDocuments), 5, "http://127.0.0.1/sites/records", "/sites/records/Records", true, false);

            XElement moved = Find(farm, "/sites/records", "Records", "report.docx");
            // Older versions must arrive oldest first with their ids kept, while the current
            // content becomes the live file rather than another history entry.
            Assert.Equal(new[] { "512:report 1.0", "513:report 1.1", "514:report 1.2" }, History(moved));
            Assert.Equal("1024", (string)moved.Attribute("version"));
            Assert.Equal("report 2.0", Content(moved));
        }

        [Theory]
        [InlineData("/", "/Documents", "Documents", true, "DOC-0005")]
        [InlineData("/sites/records", "/sites/records/Records", "Records", false, null)]
        public void Move_KeepsDocumentIdOnlyWithinTheSiteCollection(string site, string folder, string list, bool sameSiteCollection, string docId)
        {
            // Only the same-site-collection move into /Documents keeps _dlc_DocId as DOC-0005;
            // after the move into /sites/records the property is absent, so Property returns null.
            service.CopySingleFile(new Guid(SharedDocuments), 5, "http://127.0.0.1" + site, folder, true, sameSiteCollection);

            Assert.Equal(docId, Property(Find(farm, site, list, "report.docx"), "_dlc_DocId"));
        }

        [Theory]
        [InlineData("/", "/Documents", "Documents", true)]
        [InlineData("/sites/records", "/sites/records/Records", "Records", false)]
        public void Move_OfFileWithoutDocumentId_ReplaysItsHistory(string site, string folder, string list, bool sameSiteCollection)
        {
            // Removing _dlc_DocId from the source first shows that history replay does not depend
            // on the file having a document id, for both same and cross site-collection moves.
            SPContext.Current.Web.Lists[new Guid(SharedDocuments)].GetItemById(5).File.Properties.Remove("_dlc_DocId");

            service.CopySingleFile(new Guid(SharedDocuments), 5, "http://127.0.0.1" + site, folder, true, sameSiteCollection);

            Assert.Equal("report 2.0", Content(Find(farm, site, list, "report.docx")));
            Assert.Equal(3, History(Find(farm, site, list, "report.docx")).Length);
        }

        [Fact]
        public void CopyAcrossSiteCollections_ResetsVisibleLookupAndPersonFieldsToTheirDefaults()
        {
            // Item 6 is notes.txt, copied rather than moved into another site collection.
            service.CopySingleFile(new Guid(SharedDocuments), 6, "http://127.0.0.1/sites/records", "/sites/records/Records", false, false);

            XElement copied = Find(farm, "/sites/records", "Records", "notes.txt");
            // Project ends as the lookup-form value "1;#General" and Owner as an empty string,
            // while Workflow and Comments get no property element at all.
            Assert.Equal("1;#General", Property(copied, "Project"));
            Assert.Equal("", Property(copied, "Owner"));
            Assert.Null(Property(copied, "Workflow"));
            Assert.Null(Property(copied, "Comments"));
        }

        [Fact]
        public void CopyOntoFileCheckedOutInForceCheckOutLibrary_EndsCheckedInAsNewVersion()
        {
            // The first copy creates notes.txt checked in; checking it out through the object
            // model then sets up the state the second copy has to overwrite.
            service.CopySingleFile(new Guid(SharedDocuments), 6, "http://127.0.0.1/sites/records", "/sites/records/Records", false, false);
            Assert.Equal("false", (string)Find(farm, "/sites/records", "Records", "notes.txt").Attribute("checkedOut"));
            new SPSite("http://127.0.0.1/sites/records").OpenWeb().GetFile("/sites/records/Records/notes.txt").CheckOut();

            service.CopySingleFile(new Guid(SharedDocuments), 6, "http://127.0.0.1/sites/records", "/sites/records/Records", false, false);

            XElement copied = Find(farm, "/sites/records", "Records", "notes.txt");
            Assert.Equal("false", (string)copied.Attribute("checkedOut"));
            // After overwriting the checked-out file, one earlier version remains in history and
            // the live version attribute is 1024, so the overwrite ended checked in as a new
            // version instead of staying checked out.
            Assert.Equal(new[] { "512:notes 1.0" }, History(copied));
            Assert.Equal("1024", (string)copied.Attribute("version"));
        }

        [Theory]
        [InlineData(3, "Projects/Drafts/outline.txt", "Projects/Drafts", false)]
        [InlineData(4, "Projects/budget.xlsx", "Projects", true)]
        [InlineData(6, "notes.txt", "", true)]
        [InlineData(2, "Projects/Drafts", "Projects", true)]
        public void DeleteSingleItem_RemovesParentFolderOnceEmptyButNotTheLibraryRoot(int id, string file, string folder, bool folderStays)
        {
            // outline.txt (id 3) is the only item in Drafts, so Drafts goes with it. budget.xlsx
            // (id 4) leaves Projects, which still holds Drafts. notes.txt sits at the library
            // root, which stays. Deleting the Drafts folder itself (id 2) leaves Projects.
            service.DeleteSingleItem(new Guid(SharedDocuments), id);

            Assert.Null(Find(farm, "/", "Shared Documents", file));
            // An empty folder argument makes Find return the list element itself, which stands for
            // the library root here.
            Assert.Equal(folderStays, Find(farm, "/", "Shared Documents", folder) != null);
        }
    }
}

/*
 * Drives the CopyAndMove.aspx dialog end to end through one shared PageServer, checking both what
 * the page shows and what lands in the server's farm file. xUnit creates the server once for the
 * class as a class fixture, while the constructor resets the farm before every test. Tests chain
 * Open, Post, Expand and Up on one Dialog, and each request rebuilds from the previous page. They
 * then compare grid columns, the path label, button states, alert scripts and the farm XML.
 */
using Xunit;
using static SELVILIN.SharePoint2010.DocumentService.Tests.SampleFarm;

namespace SELVILIN.SharePoint2010.DocumentService.Tests
{
    /// <summary>The dialog's jobs through the page as served, each reading the result where it lands.</summary>
    public class PageTests : IClassFixture<PageServer>
    {
        /// <summary>
        /// Opening text of the scripts the page writes; tests match these with Contains, so the
        /// rest of each message can differ.
        /// </summary>
        private const string CheckedOutAlert = "alert('One or more files has been selected that is currently checked out.";
        private const string NoDeleteAlert = "alert('You don not have delete permission";
        private const string Success = "jAlert('Operation successfully completed'";
        private readonly PageServer server;

        public PageTests(PageServer server)
        {
            this.server = server;
            // The fixture server lives for the whole class, so the farm is reset here in the
            // constructor, which xUnit runs once per test.
            server.Reset();
        }

        /// <summary>
        /// The default selection is report.docx (5), the Projects folder (1) and notes.txt (6) of
        /// Shared Documents.
        /// </summary>
        private Dialog Open(string itemIds = "5,1,6", string listId = SharedDocuments)
        {
            return new Dialog(server, listId, itemIds);
        }

        [Fact]
        public void Open_ListsSelectionFoldersFirstAndTheWritableLibraries()
        {
            // With Archive (8) added, the file grid lists folders first and then files, each group
            // by name, whatever the order of ids in the query.
            Dialog dialog = Open("5,8,1,6");

            Assert.Equal(new[] { "Archive", "Projects", "notes.txt", "report.docx" }, dialog.Column("gvfiles", 1));
            // The URL box starts at the current site, whose libraries fill the folder grid with
            // path "/"; Copy and Move stay disabled until a library is expanded.
            Assert.Equal(server.BaseUrl, dialog.UrlBox);
            Assert.Equal(new[] { "Documents", "Shared Documents" }, dialog.Column("gridFolder", 2));
            Assert.Equal("/", dialog.Path);
            Assert.False(dialog.Enabled("btnCopy"));
            Assert.False(dialog.Enabled("btnMove"));
        }

        [Theory]
        [InlineData(SharedDocuments, "9", CheckedOutAlert)]
        [InlineData(SharedDocuments, "6,8", CheckedOutAlert)]
        [InlineData(Policies, "1", NoDeleteAlert)]
        public void Open_WithCheckedOutFileOrNoDeletePermission_AlertsAndKeepsMoveOff(string listId, string itemIds, string alert)
        {
            Dialog dialog = Open(itemIds, listId);
            // The alert still lets browsing continue. Expanding a library enables Copy while Move,
            // which removes the sources, stays off for a checked-out selection or a list without
            // delete permission.
            Assert.Contains(alert, dialog.Html);

            dialog.Expand("Documents");
            Assert.True(dialog.Enabled("btnCopy"));
            Assert.False(dialog.Enabled("btnMove"));
        }

        [Fact]
        public void LoadSite_ListsItsLibrariesOrAlerts()
        {
            // Loading another site replaces the grid with that site's libraries and sets the path
            // to its server-relative URL.
            Dialog dialog = Open().Post("txtUrl=" + server.BaseUrl + "/sites/records", "btnLoad=Load");
            Assert.Equal(new[] { "Records" }, dialog.Column("gridFolder", 2));
            Assert.Equal("/sites/records", dialog.Path);

            // The same Dialog is reused, so each failed load starts from the page left by the
            // previous step; reloading the first site restores its two libraries.
            Assert.Contains("alert('Invalid URL", dialog.Post("txtUrl=not a site", "btnLoad=Load").Html);
            Assert.Contains("alert('You do not have permission on this site.')", dialog.Post("txtUrl=" + server.BaseUrl + "/sites/private", "btnLoad=Load").Html);
            Assert.Equal(new[] { "Documents", "Shared Documents" }, dialog.Post("txtUrl=" + server.BaseUrl, "btnLoad=Load").Column("gridFolder", 2));
        }

        [Fact]
        public void Browse_ExpandsLibrariesAndFoldersAndGoesUp()
        {
            // Expanding a library enables both buttons, and Expand goes one folder deeper. Each Up
            // goes back one level, and two Ups from /Shared Documents leave an empty path.
            Dialog dialog = Open().Expand("Shared Documents");
            Assert.Equal(new[] { "Archive", "Projects" }, dialog.Column("gridFolder", 2));
            Assert.Equal("/Shared Documents", dialog.Path);
            Assert.True(dialog.Enabled("btnCopy"));
            Assert.True(dialog.Enabled("btnMove"));

            dialog.Expand("Projects");
            Assert.Equal(new[] { "Drafts" }, dialog.Column("gridFolder", 2));
            Assert.Equal("/Shared Documents/Projects", dialog.Path);

            dialog.Up();
            Assert.Equal(new[] { "Archive", "Projects" }, dialog.Column("gridFolder", 2));
            Assert.Equal("/Shared Documents", dialog.Path);

            dialog.Up().Up();
            Assert.Equal("", dialog.Path);
        }

        [Theory]
        [InlineData("", "/", "Documents", "Team")]
        [InlineData("/sites/records", "/sites/records", "Records", "")]
        public void Copy_PutsFilesAndTreeAtTheTargetWithCurrentContentOnly(string siteUrl, string site, string library, string folder)
        {
            // Targets either the Team folder of Documents on this site or the root of Records on
            // the records site; target then builds the prefix under which the copied tree is
            // looked up.
            Dialog dialog = Open().Post("txtUrl=" + server.BaseUrl + siteUrl, "btnLoad=Load").Expand(library);
            if (folder != "")
                dialog.Expand(folder);

            Assert.Contains(Success, dialog.Post("btnCopy=Copy").Html);
            string target = folder == "" ? "" : folder + "/";
            Assert.Equal("report 2.0", Content(Find(server.Farm, site, library, target + "report.docx")));
            // A copy carries only current content, with no version history, and the sources in
            // Shared Documents are still there afterwards.
            Assert.Empty(History(Find(server.Farm, site, library, target + "report.docx")));
            Assert.Equal("notes 1.0", Content(Find(server.Farm, site, library, target + "notes.txt")));
            Assert.Equal("budget 2.0", Content(Find(server.Farm, site, library, target + "Projects/budget.xlsx")));
            Assert.Equal("outline 2.0", Content(Find(server.Farm, site, library, target + "Projects/Drafts/outline.txt")));
            Assert.NotNull(Find(server.Farm, "/", "Shared Documents", "Projects/Drafts/outline.txt"));
            Assert.NotNull(Find(server.Farm, "/", "Shared Documents", "report.docx"));
        }

        [Fact]
        public void Copy_IntoLibraryWithoutAddPermission_ShowsErrorWithLog()
        {
            // Expand followed by Up returns to the library list so Policies can be expanded;
            // copying there fails with an error alert that includes the operation log, and no file
            // is written.
            Dialog dialog = Open("6").Expand("Shared Documents").Up().Expand("Policies");
            Assert.Equal("/Policies", dialog.Path);

            dialog.Post("btnCopy=Copy");
            Assert.Contains("jAlertError('Operation Failed with following error message Copy single file error", dialog.Html);
            Assert.Contains("Start to copy File#;notes.txt", dialog.Html);
            Assert.Null(Find(server.Farm, "/", "Policies", "notes.txt"));
        }

        [Theory]
        [InlineData("", "/", "Documents", "Team/")]
        [InlineData("/sites/records", "/sites/records", "Records", "")]
        public void Move_PutsFilesAtTheTargetAndRemovesThemAndTheirEmptiedFoldersAtTheSource(string siteUrl, string site, string library, string target)
        {
            // Same two targets as the copy test; Team is expanded only in the same-site case.
            Dialog dialog = Open().Post("txtUrl=" + server.BaseUrl + siteUrl, "btnLoad=Load").Expand(library);
            if (target != "")
                dialog.Expand("Team");

            Assert.Contains(Success, dialog.Post("btnMove=Move").Html);
            Assert.Equal("report 2.0", Content(Find(server.Farm, site, library, target + "report.docx")));
            // Unlike a copy, a move keeps the three history entries, and the moved budget.xlsx
            // ends checked in. Shared Documents loses report.docx and the whole Projects tree,
            // while the unselected agenda.txt stays.
            Assert.Equal(3, History(Find(server.Farm, site, library, target + "report.docx")).Length);
            Assert.Equal("outline 2.0", Content(Find(server.Farm, site, library, target + "Projects/Drafts/outline.txt")));
            Assert.Equal("false", (string)Find(server.Farm, site, library, target + "Projects/budget.xlsx").Attribute("checkedOut"));
            Assert.Null(Find(server.Farm, "/", "Shared Documents", "report.docx"));
            Assert.Null(Find(server.Farm, "/", "Shared Documents", "Projects"));
            Assert.NotNull(Find(server.Farm, "/", "Shared Documents", "agenda.txt"));
        }
    }
}

/*
 * Tests SameSiteFileOperator copying and moving files and folders by server-relative URL through a
 * client context on the root site, with a fresh farm per test. Each operator gets a
 * BeforeOverwrite handler that records the path it was asked about in the shared asked list and
 * answers with a fixed OverwriteOptions value. Tests then check both the result in the farm XML
 * and whether the operator asked. With AutoOverwrite set, the cases here show no question raised.
 */
using System.Collections.Generic;
using System.Text;
using Microsoft.SharePoint;
using Microsoft.SharePoint.Client;
using System.Xml.Linq;
using Xunit;
using static SELVILIN.SharePoint2010.DocumentService.Tests.SampleFarm;

namespace SELVILIN.SharePoint2010.DocumentService.Tests
{
    public class SameSiteFileOperatorTests
    {
        /// <summary>
        /// farm is declared first, so Fresh has run before any operator is built; asked starts
        /// empty in every test because xUnit creates a new instance each time.
        /// </summary>
        private readonly string farm = Fresh();
        private readonly List<string> asked = new List<string>();

        private SameSiteFileOperator Operator(OverwriteOptions answer, bool autoOverwrite = false)
        {
            SameSiteFileOperator op = new SameSiteFileOperator { ClientContext = new ClientContext("http://127.0.0.1/"), AutoOverwrite = autoOverwrite };
            // The handler casts the event args to OverwriteEventArgs, records FilePath and sets
            // Stragety to the preset answer, whose effect the tests then read from the farm.
            op.BeforeOverwrite += (sender, e) =>
            {
                asked.Add(((OverwriteEventArgs)e).FilePath);
                ((OverwriteEventArgs)e).Stragety = answer;
            };
            return op;
        }

        [Fact]
        public void CopyFile_CopiesContentAndKeepsSource()
        {
            // A copy into a target with no existing file raises no BeforeOverwrite, so asked stays
            // empty.
            Assert.True(Operator(OverwriteOptions.Overwrite).CopyFile("/Shared Documents/notes.txt", "/Documents/Team/notes.txt"));

            Assert.Equal("notes 1.0", Content(Find(farm, "/", "Documents", "Team/notes.txt")));
            Assert.NotNull(Find(farm, "/", "Shared Documents", "notes.txt"));
            Assert.Empty(asked);
        }

        [Fact]
        public void MoveFile_MovesWithHistoryAndRemovesSource()
        {
            Assert.True(Operator(OverwriteOptions.Overwrite).MoveFile("/Shared Documents/report.docx", "/Documents/Team/report.docx"));

            XElement moved = Find(farm, "/", "Documents", "Team/report.docx");
            Assert.Equal("report 2.0", Content(moved));
            // A same-site move keeps the version ids and contents in the same oldest-first order.
            Assert.Equal(new[] { "512:report 1.0", "513:report 1.1", "514:report 1.2" }, History(moved));
            Assert.Null(Find(farm, "/", "Shared Documents", "report.docx"));
        }

        [Fact]
        public void CopyFolder_CopiesTreeAndKeepsSource()
        {
            // CopyFolder takes the destination parent, not the new folder path: the Projects tree
            // appears as Team/Projects.
            Assert.True(Operator(OverwriteOptions.Overwrite).CopyFolder("/Shared Documents/Projects", "/Documents/Team"));

            Assert.Equal("budget 2.0", Content(Find(farm, "/", "Documents", "Team/Projects/budget.xlsx")));
            Assert.Equal("outline 2.0", Content(Find(farm, "/", "Documents", "Team/Projects/Drafts/outline.txt")));
            Assert.NotNull(Find(farm, "/", "Shared Documents", "Projects/Drafts/outline.txt"));
        }

        [Fact]
        public void MoveFolder_MovesTreeAndRemovesSource()
        {
            Assert.True(Operator(OverwriteOptions.Overwrite).MoveFolder("/Shared Documents/Projects", "/Documents/Team"));

            Assert.Equal("budget 2.0", Content(Find(farm, "/", "Documents", "Team/Projects/budget.xlsx")));
            Assert.Equal("outline 2.0", Content(Find(farm, "/", "Documents", "Team/Projects/Drafts/outline.txt")));
            Assert.Null(Find(farm, "/", "Shared Documents", "Projects"));
        }

        [Fact]
        public void CopyOrMoveFile_ThatTheServerRefuses_ReturnsFalseAndKeepsSource()
        {
            // Policies refuses the write and the operator reports it by returning false rather
            // than throwing; AutoOverwrite keeps the handler from being asked.
            Assert.False(Operator(OverwriteOptions.Overwrite, true).CopyFile("/Shared Documents/notes.txt", "/Policies/notes.txt"));
            Assert.False(Operator(OverwriteOptions.Overwrite, true).MoveFile("/Shared Documents/notes.txt", "/Policies/notes.txt"));

            Assert.Null(Find(farm, "/", "Policies", "notes.txt"));
            Assert.NotNull(Find(farm, "/", "Shared Documents", "notes.txt"));
        }

        [Theory]
        [InlineData(false, OverwriteOptions.Skip, true, "agenda 1.0")]
        [InlineData(false, OverwriteOptions.Cancel, false, "agenda 1.0")]
        [InlineData(false, OverwriteOptions.Overwrite, true, "notes 1.0")]
        [InlineData(true, OverwriteOptions.Cancel, true, "notes 1.0")]
        public void CopyFile_OntoExistingFile_AsksUnlessAutoOverwrite(bool autoOverwrite, OverwriteOptions answer, bool result, string content)
        {
            // Without AutoOverwrite the handler is asked once about the target. Skip leaves
            // agenda.txt and returns true, Cancel leaves it and returns false, and Overwrite
            // replaces it. With AutoOverwrite the Cancel answer is never asked for and the file is
            // replaced.
            Assert.Equal(result, Operator(answer, autoOverwrite).CopyFile("/Shared Documents/notes.txt", "/Shared Documents/agenda.txt"));

            Assert.Equal(content, Content(Find(farm, "/", "Shared Documents", "agenda.txt")));
            Assert.Equal(autoOverwrite ? new string[0] : new[] { "/Shared Documents/agenda.txt" }, asked);
        }

        [Fact]
        public void CopyOrMoveFolder_IntoItself_IsRefused()
        {
            SameSiteFileOperator op = Operator(OverwriteOptions.Overwrite);

            // Copying or moving a folder into its own subfolder returns true yet changes nothing:
            // no nested Projects appears and the original content stays.
            Assert.True(op.CopyFolder("/Shared Documents/Projects", "/Shared Documents/Projects/Drafts"));
            Assert.True(op.MoveFolder("/Shared Documents/Projects", "/Shared Documents/Projects/Drafts"));

            Assert.Null(Find(farm, "/", "Shared Documents", "Projects/Drafts/Projects"));
            Assert.NotNull(Find(farm, "/", "Shared Documents", "Projects/budget.xlsx"));
        }

        [Theory]
        [InlineData(OverwriteOptions.Overwrite, true)]
        [InlineData(OverwriteOptions.Cancel, false)]
        public void CopyFolder_IntoExistingFolder_MergesOrStopsAtCancel(OverwriteOptions answer, bool result)
        {
            // Prepares a target Projects folder holding a conflicting budget.xlsx and an extra
            // keep.txt, so a merge can be told apart from a replacement.
            SPFolder existing = new SPSite("http://127.0.0.1/").OpenWeb().GetFolder("/Documents/Team").SubFolders.Add("Projects");
            existing.Files.Add("budget.xlsx", Encoding.UTF8.GetBytes("old budget"), false);
            existing.Files.Add("keep.txt", Encoding.UTF8.GetBytes("kept"), false);

            // keep.txt survives in both cases. Overwrite replaces budget.xlsx and copies Drafts;
            // Cancel returns false with budget.xlsx unchanged and Drafts not copied.
            Assert.Equal(result, Operator(answer).CopyFolder("/Shared Documents/Projects", "/Documents/Team"));

            Assert.Equal("kept", Content(Find(farm, "/", "Documents", "Team/Projects/keep.txt")));
            Assert.Equal(result ? "budget 2.0" : "old budget", Content(Find(farm, "/", "Documents", "Team/Projects/budget.xlsx")));
            Assert.Equal(result, Find(farm, "/", "Documents", "Team/Projects/Drafts/outline.txt") != null);
        }
    }
}

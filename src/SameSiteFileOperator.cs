/*
 * Copies and moves files and folders within one SharePoint site through the client object model,
 * queueing requests on a shared ClientContext and sending them with ExecuteQuery. When
 * AutoOverwrite is off, the single-file methods first probe the destination and let a
 * BeforeOverwrite handler cancel or skip; otherwise the server call overwrites. The folder methods
 * create the source folder's name under the destination, hand each file to the file methods, then
 * recurse into subfolders. A folder move also deletes the source folder once it holds nothing.
 */
using Microsoft.SharePoint.Client;
using System.Collections.Generic;
using System.Threading;
namespace SELVILIN.SharePoint2010.DocumentService {
    public class SameSiteFileOperator : FileOperatorBase {
        AutoResetEvent autoResetEvent = new AutoResetEvent(false);
        /// <summary>
        /// Every Load and operation is batched on this context, so each ExecuteQuery sends whatever
        /// is queued; it must be set before any method runs.
        /// </summary>
        ClientContext _clientContext;
        public ClientContext ClientContext {
            get { return _clientContext; }
            set { _clientContext = value; }
        }
        public override bool CopyFile(string source, string destination) { 
            if(AutoOverwrite==false)
            {
                //判断是否有同名文件
                File toFile = _clientContext.Web.GetFileByServerRelativeUrl(destination);
                _clientContext.Load(toFile);
                try
                {
                    // This query throws when no file exists at the destination, and the empty
                    // catch treats that as no conflict, so the copy goes ahead.
                    _clientContext.ExecuteQuery();
                    if (this.BeforeOverwrite != null)
                    {
                        OverwriteEventArgs overwriteArgs = new OverwriteEventArgs();
                        overwriteArgs.FilePath = destination;
                        this.BeforeOverwrite(this, overwriteArgs);
                        // Cancel returns false, which stops CopyFolder's file loop; Skip returns
                        // true so the folder copy continues; any other choice falls through to the
                        // overwriting copy.
                        if (overwriteArgs.Stragety == OverwriteOptions.Cancel)
                            return false;
                        if (overwriteArgs.Stragety == OverwriteOptions.Skip)
                            return true;
                    }
                }
                catch { }
            }

            File fromfile=_clientContext.Web.GetFileByServerRelativeUrl(source);
            // Passing true makes the server overwrite an existing destination file; a failed query
            // returns false.
            fromfile.CopyTo(destination, true);
            try { _clientContext.ExecuteQuery(); }
            catch { return false; }
            return true;

        }

        public override bool CopyFolder(string source, string destination) {
            // This is a plain substring test: source "/Docs/A" with destination "/Docs/A/B"
            // returns true without copying anything.
            if (destination.IndexOf(source) > -1)
                return true;//避免目标目录是原始目录的子目录
            
            Folder from = _clientContext.Web.GetFolderByServerRelativeUrl(source);
            Folder to = _clientContext.Web.GetFolderByServerRelativeUrl(destination);
            _clientContext.ExecuteQuery();

            // For "/sites/x/Docs/Reports" this gives "Reports".
            string folderName = source.Substring(source.LastIndexOf('/') + 1);
            to.Folders.Add(folderName);
            // A failure to create the folder is ignored, and the files are then written to that
            // path anyway.
            try
            {
                _clientContext.ExecuteQuery();
            }
            catch { }

            FileCollection fileCol = from.Files;
            _clientContext.Load(fileCol);
            _clientContext.ExecuteQuery(); 
            foreach(File item in fileCol)
            {
                // Each file lands at destination/folderName/name, and the first false result
                // aborts the whole folder copy.
                if (CopyFile(item.ServerRelativeUrl, destination + "/" + folderName + "/" + item.Name) == false)
                    return false;
            }

            FolderCollection folderCol = from.Folders;
            _clientContext.Load(folderCol);
            _clientContext.ExecuteQuery();
            
            foreach(Folder item in folderCol )
            {
                // Subfolder results are ignored; the new folder's path is the destination, so the
                // tree keeps its nesting.
                CopyFolder(item.ServerRelativeUrl, destination + "/" + folderName);
            }
            return true;
        }

        public override bool MoveFile(string source, string destination) {
            if (AutoOverwrite == false)
            {
                //判断是否有同名文件
                File toFile = _clientContext.Web.GetFileByServerRelativeUrl(destination);
                _clientContext.Load(toFile);
                try
                {
                    _clientContext.ExecuteQuery();
                    if (this.BeforeOverwrite != null)
                    {
                        OverwriteEventArgs overwriteArgs = new OverwriteEventArgs();
                        overwriteArgs.FilePath = destination;
                        this.BeforeOverwrite(this, overwriteArgs);
                        if (overwriteArgs.Stragety == OverwriteOptions.Cancel)
                            return false;
                        if (overwriteArgs.Stragety == OverwriteOptions.Skip)
                            return true;
                    }
                }
                catch { }
            }

            File fromfile = _clientContext.Web.GetFileByServerRelativeUrl(source);
            // The move replaces any file already at the destination.
            fromfile.MoveTo(destination, MoveOperations.Overwrite);
            try { _clientContext.ExecuteQuery(); }
            catch { return false; }
            return true;
            
        }

        public override bool MoveFolder(string source, string destination) {
            if (destination.IndexOf(source) > -1)
                return true;//避免目标目录是原始目录的子目录

            Folder from = _clientContext.Web.GetFolderByServerRelativeUrl(source);
            Folder to = _clientContext.Web.GetFolderByServerRelativeUrl(destination);
            _clientContext.ExecuteQuery();

            string folderName = source.Substring(source.LastIndexOf('/') + 1);
            to.Folders.Add(folderName);
            try
            {
                _clientContext.ExecuteQuery();
            }
            catch { }

            FileCollection fileCol = from.Files;
            _clientContext.Load(fileCol);
            _clientContext.ExecuteQuery();
            foreach (File item in fileCol)
            {
                // A Cancel from the overwrite handler aborts here before subfolders are moved,
                // leaving the source folder in place.
                if (MoveFile(item.ServerRelativeUrl, destination + "/" + folderName + "/" + item.Name) == false)
                    return false;
            }

            FolderCollection folderCol = from.Folders;
            _clientContext.Load(folderCol);
            _clientContext.ExecuteQuery();

            foreach (Folder item in folderCol)
            {
                MoveFolder(item.ServerRelativeUrl, destination + "/" + folderName);
            }
            // Both collections are reloaded, which takes effect at the next query, so the counts
            // reflect what the nested moves left behind.
            folderCol.RefreshLoad();
            fileCol.RefreshLoad();
            _clientContext.ExecuteQuery();

            // Skipped files stay behind, so the source folder is deleted only when every file and
            // subfolder has actually left it.
            if(fileCol.Count==0&&folderCol.Count==0)
            {
                from.DeleteObject();
                _clientContext.ExecuteQuery();
            }


            return true;
        }
    }
}

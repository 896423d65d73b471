/*
 * Copies, moves, deletes and enumerates SharePoint documents and folders through the server object
 * model, mostly resolving items by list ID and item ID against the current request's web. Copies
 * and folder creation go through DiffSiteFileOperation, which is given a target web and an
 * ExFileInformation holding path, name, content, a major-version flag and a document ID. A move
 * replays each stored version of a file in ascending version-number order before sending the
 * current content, so the target receives the history oldest first. Most public methods catch
 * failures and rethrow a plain Exception with a short message, sometimes followed by the original
 * message.
 */
using System;
using System.Collections.Generic;
using System.Text.RegularExpressions;
using System.Collections;
using System.Web;
using System.IO;

using Microsoft.SharePoint;

using SP = Microsoft.SharePoint.Client;

using Microsoft.SharePoint.Client;

namespace SELVILIN.SharePoint2010.DocumentService
{
    public class FileOperationService
    {
        private ClientContext m_clientContext;

        private void MoveVersions()
        {
            SPFileCollection files = null;
            SPFolder folder = null;
            string listTitle = string.Empty;
            foreach (SPFile file in folder.Files)
            {
                if (file.Exists)
                {
                    SortedList sortedList = new SortedList();
                    string fileUrl = files.Folder.Url + "/" + file.Name;
                    if (file.Versions.Count != 0)
                    {
                        foreach (SPFileVersion version in file.Versions)
                        {
                            string ID_Converter = Regex.Replace(version.Url, "_vti_history/", "");
                            ID_Converter = Regex.Replace(ID_Converter, "/" + listTitle, "");
                            ID_Converter = Regex.Replace(ID_Converter, "/" + file.Name, "");
                            sortedList.Add(int.Parse(ID_Converter), "");
                        }
                    }

                    foreach (var versionID in sortedList.Keys)
                    {
                        foreach (SPFileVersion tmpVersion in file.Versions)
                        {
                            string ID_Converter = Regex.Replace(tmpVersion.Url, "_vti_history/", "");
                            ID_Converter = Regex.Replace(ID_Converter, "/" + listTitle, "");
                            ID_Converter = Regex.Replace(ID_Converter, "/" + file.Name, "");
                            if (ID_Converter == versionID.ToString())
                            {
                                byte[] content = tmpVersion.OpenBinary();
                                this.IsMajorVersion(int.Parse(ID_Converter));
                            }
                        }
                    }
                    byte[] input = file.OpenBinary();
                    if (file.Level.ToString() == "Published")
                    {
                        SPFile newFile = files.Add(fileUrl, input, true);
                        newFile.Publish("");
                    }
                    else
                    {
                        SPFile newFile = files.Add(fileUrl, input, true);
                    }
                }
            }
        }

        /// <summary>
        /// Returns true only when num is an exact multiple of 512. For 1024, 1024/512 = 2, which
        /// floors to 2, and 2 × 512 = 1024, so the result is true. For 513 the quotient floors to
        /// 1, giving 512, so the result is false.
        /// </summary>
        private bool IsMajorVersion(int num)
        {
            int majorVersionStep = 512;
            decimal baseQuotient = (decimal)num / majorVersionStep;
            int majorVersionId = (int)Math.Floor(baseQuotient) * majorVersionStep;

            if (num == majorVersionId)
            {
                return true;
            }
            return false;
        }

        /// <summary>
        /// Copy item without version
        /// </summary>
        /// <param name="spFile"></param>
        /// <param name="targetWeb"></param>
        /// <param name="targetUrl"></param>
        private void CopyWithoutVersion(SPFile spFile, string targetWeb, string targetUrl)
        {
            // Plain copy of the current content only, as a major version, with no history and no
            // document ID.
            DiffSiteFileOperation diffSiteFileOperation = new DiffSiteFileOperation(targetWeb);
            ExFileInformation file = new ExFileInformation();
            file.IsMajorVersion = true;
            file.ServerRelativePath = targetUrl;
            file.Name = spFile.Name;
            file.Content = spFile.OpenBinary();
            diffSiteFileOperation.CopyFile(file);
        }

        /// <summary>
        /// Move item with version
        /// </summary>
        /// <param name="sourceDocLib"></param>
        /// <param name="spFile"></param>
        /// <param name="targetUrl"></param>
        private void MoveWithVersion(string sourceDocLib, SPFile spFile, string targetWeb, string targetUrl, bool isEnableVersioning, bool keepDocumentID)
        {
            // Keys are version numbers parsed from version URLs. SortedList keeps them ascending,
            // and its Add throws ArgumentException if two versions yield the same number.
            SortedList sortedList = new SortedList();
            DiffSiteFileOperation diffSiteFileOperation = new DiffSiteFileOperation(targetWeb);
            ExFileInformation file = null;

            // History is replayed only when the list has versioning enabled and the file has
            // stored versions; otherwise only the final current-content copy below runs.
            if (isEnableVersioning && spFile.Versions.Count != 0)
            {
                foreach (SPFileVersion version in spFile.Versions)
                {
                    // Strips the history segment, the library title and the file name from the
                    // version URL. For example, "_vti_history/512/Docs/a.txt" becomes
                    // "512/Docs/a.txt", then "512/a.txt", then "512".
                    string version_ID = Regex.Replace(version.Url, "_vti_history/", "");
                    version_ID = Regex.Replace(version_ID, "/" + sourceDocLib, "");
                    version_ID = Regex.Replace(version_ID, "/" + spFile.Name, "");
                    // Only leading digits count, so any text left after the number is ignored, and
                    // a URL that leaves no leading digits adds no key.
                    Regex reg1 = new Regex("^\\d+", RegexOptions.IgnoreCase);
                    MatchCollection mc = reg1.Matches(version_ID);
                    if (mc.Count != 0)
                    {
                        sortedList.Add(int.Parse(mc[0].ToString()), "");
                    }
                    else
                    {
                        continue;
                    }         
                } 
                // For each number in ascending order, the inner loop searches the versions again
                // for the one whose URL reduces to the same number, so versions reach the target
                // oldest first.
                foreach (var versionID in sortedList.Keys)
                {
                    foreach (SPFileVersion tmpVersion in spFile.Versions)
                    {
                        string ID_Converter = Regex.Replace(tmpVersion.Url, "_vti_history/", "");
                        ID_Converter = Regex.Replace(ID_Converter, "/" + sourceDocLib, "");
                        ID_Converter = Regex.Replace(ID_Converter, "/" + spFile.Name, "");

                        Regex reg1 = new Regex("^\\d+", RegexOptions.IgnoreCase);
                        MatchCollection mc = reg1.Matches(ID_Converter);
                        if (mc.Count != 0)
                        {
                            ID_Converter = mc[0].ToString().Trim();
                        }
                        // When no leading digits were found, the text stays non-numeric and can
                        // never equal a key, so that version is not copied.
                        if (ID_Converter == versionID.ToString())
                        {
#region  Move with version
                            file = new ExFileInformation();
                            file.ServerRelativePath = targetUrl;
                            file.Name = spFile.Name;
                            file.Content = tmpVersion.OpenBinary();
                            // Whether a replayed version is flagged major depends only on its
                            // number being a multiple of 512.
                            file.IsMajorVersion = this.IsMajorVersion(int.Parse(ID_Converter));
                            //get document id
                            file.SELVILINDocumentID = Convert.ToString(spFile.Properties["_dlc_DocId"]);
                            // The source document ID is always attached to version copies, but the
                            // target is told to keep it only when keepDocumentID is set.
                            if(keepDocumentID)
                            {
                                file.KeepDocumnetID = true;
                            }
                            diffSiteFileOperation.CopyFile(file);
#endregion

                        }
                    }                  
                }
            }
            //no version
#region no version file copy
            file = new ExFileInformation();
            // The current content is sent last, after any versions, so it becomes the newest state
            // at the target. It is flagged major when the source list has versioning enabled and
            // minor otherwise.
            file.ServerRelativePath = targetUrl;
            file.Name = spFile.Name;
            file.Content = spFile.OpenBinary();
            if (isEnableVersioning)
            {
                file.IsMajorVersion = true;
            }
            else
            {
                file.IsMajorVersion = false;
            }
            // Unlike version copies, this final copy carries a document ID only when
            // keepDocumentID is set.
            if(keepDocumentID)
            {
                file.SELVILINDocumentID = Convert.ToString(spFile.Properties["_dlc_DocId"]);
                file.KeepDocumnetID = true;
            }            
            diffSiteFileOperation.CopyFile(file);
#endregion
        }

        /// <summary>
        /// Resolves the item in the current request's web by list ID and item ID; a folder item has
        /// no File, so nothing is copied for it. With isMove, the list title is passed as the
        /// library segment to strip from version URLs and the history is replayed; otherwise only
        /// the current content is copied. Neither branch removes the source file. Any failure is
        /// rethrown with only its message kept, after a fixed prefix.
        /// </summary>
        public void CopySingleFile(Guid listID, int itemID, string targetWeb, string targetUrl, bool isMove, bool keepDocumentID)
        {
            try
            {
                SPWeb sourceWeb = SPContext.Current.Web;
                SPList list = sourceWeb.Lists[listID];
                SPFile spFile = list.GetItemById(itemID).File;
                if (spFile != null)
                {
                    if (isMove)
                    {
                        Boolean isEnableVersioning = list.EnableVersioning;
                        this.MoveWithVersion(list.Title, spFile, targetWeb, targetUrl, isEnableVersioning, keepDocumentID);
                    }
                    else
                    {
                        this.CopyWithoutVersion(spFile, targetWeb, targetUrl);
                    }
                }
            }
            catch(Exception e)
            {
                throw new Exception("Copy single file error " + e.Message);
            }
        }

        /// <summary>
        /// Hands a folder description (name under targetUrl) to CopyFolder in the target web and
        /// returns the joined path built from the description's fields. For example,
        /// "/sites/a/Docs" and "New" give "/sites/a/Docs/New".
        /// </summary>
        public string CreateFolder(string targetWeb, string targetUrl, string name)
        {
            DiffSiteFileOperation diffSiteFileOperation = new DiffSiteFileOperation(targetWeb);
            ExFileInformation fv = new ExFileInformation();
            fv.Name = name;
            fv.ServerRelativePath = targetUrl;
            try
            {
                diffSiteFileOperation.CopyFolder(fv);
            }
            catch(Exception e)
            {
                throw new Exception("Copy single Folder error " + e.Message);
            }
            return fv.ServerRelativePath + "/" + fv.Name;
        }

        /// <summary>
        /// Returns a type tag, "#;" and the name, for example "File#;a.docx" or "Folder#;Reports";
        /// an item without a File is treated as a folder. A failed lookup becomes a generic
        /// exception with no detail.
        /// </summary>
        public string GetName(Guid listID, int itemID)
        {
            SPListItem listItem = null;
            try
            {
                listItem = SPContext.Current.Web.Lists[listID].GetItemById(itemID);
            }
            catch
            {
                throw new Exception("Get Name Error");
            }

            if (listItem.File == null)
            {
                return "Folder#;" + listItem.Folder.Name;
            }

            return "File#;" + listItem.File.Name;
        }

        /// <summary>
        /// Lists the item IDs of files directly inside the folder item. Subfolders and their files
        /// are not included, and an empty folder yields an empty list.
        /// </summary>
        public List<int> GetFolderContents(Guid listID, int itemID)
        {
            List<int> Items = new List<int>();
            try
            {
                SPFileCollection files = SPContext.Current.Web.Lists[listID].GetItemById(itemID).Folder.Files;
                foreach (SPFile file in files)
                {
                    Items.Add(file.Item.ID);
                }
            }
            catch (Exception e)
            {
                throw new Exception("Get folder contents Error! " + e.Message);
            }
            return Items;
        }

        /// <summary>
        /// Deletes one file or folder item. If that leaves its parent folder with no files and no
        /// subfolders, it deletes the parent as well, cleaning up only that one level. Any failure
        /// is replaced by a generic exception with no detail.
        /// </summary>
        public void DeleteSingleItem(Guid listID, int itemID)
        {
            // The context's site belongs to the request and is not disposed here.
            SPSite site = SPContext.Current.Site;
            try
            {
                SPWeb web = site.OpenWeb();
                web.AllowUnsafeUpdates = true;
                SPListItem item = web.Lists[listID].GetItemById(itemID);
                // A folder item has no File, so its parent is taken from its Folder.
                SPFolder folder = item.File != null ? item.File.ParentFolder : item.Folder.ParentFolder;
                // The parent folder was read above, while the item still existed, so it remains
                // available after the delete.
                if (item != null) item.Delete();
                if (folder.Files.Count == 0 && folder.SubFolders.Count == 0 && folder.ParentFolder.DocumentLibrary != null)
                {
                    folder.Delete();
                }
                SPContext.Current.Web.AllowUnsafeUpdates = false;
            }
            catch
            {
                throw new Exception("Delete item error");
            }
        }

        /// <summary>
        /// If nothing under the folder holds a file (FORMS folders ignored), every direct subfolder
        /// except one named FORMS in any case is deleted by item ID. Otherwise only the IDs
        /// returned by DeleteEmptyFolder are deleted. IDs are gathered first and deleted
        /// afterwards, so the SubFolders collection is not changed while it is being enumerated.
        /// </summary>
        private void DeleteEmptyFolders(SPFolder sourceFolder)
        {
            List<int> ItemIDs = new List<int>();
            SPFolder folder = sourceFolder;
            if (!hasFiles(folder))
            {
                List<int> ItemIDstobeDeleted = new List<int>();
                foreach (SPFolder s in folder.SubFolders)
                {
                    if (s.Name.ToUpper() != "FORMS")
                    {
                        ItemIDstobeDeleted.Add(s.Item.ID);
                    }
                }
                foreach (int id in ItemIDstobeDeleted)
                {
                    SPListItem itemNeedtoDelete = SPContext.Current.Web.Lists[folder.ParentListId].GetItemById(id);
                    if (itemNeedtoDelete != null) itemNeedtoDelete.Delete();
                }
            
            }
            else
            {
                ItemIDs = DeleteEmptyFolder(folder);
                if (ItemIDs.Count != 0)
                {
                    foreach (int e in ItemIDs)
                    {
                        SPListItem itemNeedtoDelete = SPContext.Current.Web.Lists[folder.ParentListId].GetItemById(e);
                        if (itemNeedtoDelete != null) itemNeedtoDelete.Delete();
                    }
                }
            }
        }

        /// <summary>
        /// Depth-first search that returns true at the first file found in this folder or in any
        /// non-FORMS descendant. A FORMS subfolder is skipped at every level, so its files do not
        /// count. A folder with neither files nor subfolders returns false.
        /// </summary>
        private bool hasFiles(SPFolder f)
        {
            
            if(f.Files.Count > 0)
                return true;
            else
            {
                if(f.SubFolders.Count > 0)
                {
                    foreach(SPFolder subFile in f.SubFolders)
                    {
                        if(subFile.Name.ToUpper() != "FORMS")
                        {
                            if (hasFiles(subFile))
                                return true;
                        }                       
                    }
                }
                return false;
            }
        }

        /// <summary>
        /// Runs only when the folder itself holds no files. It collects the item IDs of direct
        /// subfolders that have no files, no subfolders and a parent in a document library; a
        /// folder holding files yields an empty list. The method deletes nothing itself.
        /// </summary>
        private List<int> DeleteEmptyFolder(SPFolder folder)
        {
            List<int> array = new List<int>();
            SPWeb spWeb = SPContext.Current.Web;
            if (folder.Files.Count == 0)
            {
                foreach (SPFolder f in folder.SubFolders)
                {
                    if (f.Files.Count == 0 && f.SubFolders.Count == 0 && f.ParentFolder.DocumentLibrary != null)
                    {
                        array.Add(f.Item.ID);
                    }
                    else
                    {
                        DeleteEmptyFolder(f);
                    }
                } 
            }
            return array;
        }

        /// <summary>
        /// Opens its own site and web from siteUrl, disposed by the using blocks, and lists the
        /// direct subfolders of url. Subfolders without a list item are left out, so the result can
        /// be empty. Any failure becomes a generic exception with no detail.
        /// </summary>
        public List<SPFolderObject> GetSubFolders(string url, string siteUrl)
        {
            List<SPFolderObject> spFolderObjects = null;
            try
            {
                using (SPSite site = new SPSite(siteUrl))
                {
                    using (SPWeb web = site.OpenWeb())
                    {
                        SPFolder spFolder = web.GetFolder(url);
                        SPFolderCollection SubFolders = spFolder.SubFolders;
                        spFolderObjects = new List<SPFolderObject>();
                        foreach (SPFolder eachSubFolder in SubFolders)
                        {
                            SPFolderObject obj = new SPFolderObject();
                            if (eachSubFolder.Item != null)
                            {
                                obj.ID = eachSubFolder.Item.ID;
                                obj.ServerRelativeUrl = eachSubFolder.ServerRelativeUrl;
                                obj.Name = eachSubFolder.Name;
                                spFolderObjects.Add(obj);
                            }
                        }
                    }
                }
            }
            catch
            {
                throw new Exception("Get sub folders Error!");
            }
            return spFolderObjects;
        }

        /// <summary>
        /// Looks the folder up by list ID and item ID in the current web rather than by URL, and
        /// returns its direct subfolders that have list items. An item that is not a folder yields
        /// an empty list.
        /// </summary>
        public List<SPFolderObject> GetSubFoldersByFolderName(Guid listID, int itemID)
        {
            List<SPFolderObject> spFolderObjects = new List<SPFolderObject>();
            try
            {
                SPListItem listItem = SPContext.Current.Web.Lists[listID].GetItemById(itemID);
                if (listItem != null && listItem.FileSystemObjectType == SPFileSystemObjectType.Folder)
                {
                    SPFolderCollection SubFolders = listItem.Folder.SubFolders;
                    foreach (SPFolder eachSubFolder in SubFolders)
                    {
                        SPFolderObject obj = new SPFolderObject();
                        if (eachSubFolder.Item != null)
                        {
                            obj.ID = eachSubFolder.Item.ID;
                            obj.ServerRelativeUrl = eachSubFolder.ServerRelativeUrl;
                            obj.Name = eachSubFolder.Name;
                            spFolderObjects.Add(obj);
                        }
                    }
                }
            }
            catch
            {
                throw new Exception("Get sub folder(by folder name) error!");
            }
            return spFolderObjects;
        }

    }

    /// <summary>
    /// Data carrier for one subfolder's item ID, server-relative URL and name, filled by the two
    /// subfolder-listing methods.
    /// </summary>
    public class SPFolderObject
    {
        public string ServerRelativeUrl { get; set; }
        public Int32 ID { get; set; }
        public string Name { get; set; }
    }

}

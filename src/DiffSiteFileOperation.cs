/*
 * Writes a file or a folder into a SharePoint site opened from the URL kept by the constructor.
 * CopyFile takes the target folder, name, bytes, version kind and document ID choice from an
 * ExFileInformation. It builds a property table, adds the file with overwrite on, and checks the
 * file in if it is left checked out. Each call opens and disposes its own SPSite and SPWeb.
 */
using System;
using Microsoft.SharePoint;
using System.Web;
using System.Collections;
using Microsoft.SharePoint.Client;

namespace SELVILIN.SharePoint2010.DocumentService
{
    public class DiffSiteFileOperation
    {
        #region defination
        private ClientContext m_clientContext;
        /// <summary>
        /// Site URL kept by the constructor; every operation opens a new SPSite from it rather than
        /// holding one open.
        /// </summary>
        string webUrl;
        #endregion
        #region FileOperator
        public DiffSiteFileOperation(string webAddress)
        {
            webUrl = webAddress;
        }
        public void CopyFile(ExFileInformation exFileInfo)
        {
            using (SPSite site = new SPSite(webUrl))
            {

                using (SPWeb web = site.OpenWeb())
                {
                    // Unsafe updates are enabled on both site and web before any write, so the
                    // object model accepts writes made without a form digest; they are reset after
                    // the work.
                    site.AllowUnsafeUpdates = true;
                    web.AllowUnsafeUpdates = true;
                    SPFolder targetFolder = web.GetFolder(exFileInfo.ServerRelativePath);
                    SPFile uploadFile = null;
                    Hashtable Props = new Hashtable();
                    // Without a kept document ID, the table is seeded with defaults for the
                    // library's editable lookup, user and taxonomy fields, so those values on the
                    // stored file come from the defaults, with a missing default written as an
                    // empty string.
                    if (!exFileInfo.KeepDocumnetID)
                    {

                        SPDocumentLibrary Library = (SPDocumentLibrary)web.Lists[targetFolder.ParentListId];
                        Microsoft.SharePoint.SPFieldCollection Fields = Library.Fields;
                        foreach (SPField f in Fields)
                        {
                            if (f.ReadOnlyField || f.Hidden)
                                continue;
                            // The match is on the exact runtime type name, so field classes
                            // derived from these three under other names are skipped.
                            if (!(f.GetType().ToString() == "Microsoft.SharePoint.SPFieldLookup" || f.GetType().ToString() == "Microsoft.SharePoint.SPFieldUser" || f.GetType().ToString() == "Microsoft.SharePoint.Taxonomy.TaxonomyField"))
                                continue;
                            if (f.DefaultValue == null || f.DefaultValue == "")
                                Props[f.InternalName] = "";
                            else
                                Props[f.InternalName] = f.DefaultValue;
                        }
                    }
                    if (targetFolder.DocumentLibrary.ForceCheckout)
                    {

                        // When checkout is forced, an existing file at the target URL (for example
                        // /sites/a/Docs/Folder plus / plus report.docx) has any current checkout
                        // undone and is then checked out before the overwriting add.
                        uploadFile = web.GetFile(exFileInfo.ServerRelativePath + "/" + exFileInfo.Name);
                        if (uploadFile != null && uploadFile.Exists)
                        {
                            if (uploadFile.CheckOutType != SPFile.SPCheckOutType.None)
                            {
                                uploadFile.UndoCheckOut();
                            }
                            if (uploadFile.CheckOutType == SPFile.SPCheckOutType.None)
                            {
                                uploadFile.CheckOut();
                            }
                        }
                        // Both branches call the same Add with overwrite on; they differ only in
                        // the two document ID entries put into the table first.
                        if (exFileInfo.KeepDocumnetID)
                        {
                            // The supplied ID goes into the document ID field, and the persist
                            // flag is set to the string True.
                            Props["_dlc_DocId"] = exFileInfo.SELVILINDocumentID;
                            Props["_dlc_DocIdPersistId"] = "True";
                            uploadFile = targetFolder.Files.Add(exFileInfo.ServerRelativePath + "/" + exFileInfo.Name, exFileInfo.Content, Props, true);
                        }
                        else
                        {

                            uploadFile = targetFolder.Files.Add(exFileInfo.ServerRelativePath + "/" + exFileInfo.Name, exFileInfo.Content,Props, true);
                        }

                    }
                    else
                    {

                        if (exFileInfo.KeepDocumnetID)
                        {
                            Props["_dlc_DocId"] = exFileInfo.SELVILINDocumentID;
                            Props["_dlc_DocIdPersistId"] = "True";
                            uploadFile = targetFolder.Files.Add(exFileInfo.ServerRelativePath + "/" + exFileInfo.Name, exFileInfo.Content, Props, true);
                        }
                        else
                        {
                            uploadFile = targetFolder.Files.Add(exFileInfo.ServerRelativePath + "/" + exFileInfo.Name, exFileInfo.Content, Props, true);
                        }
                    }
                    // A file left checked out after the add is checked in as a major or minor
                    // version, as IsMajorVersion says, with an empty comment.
                    if (uploadFile.CheckOutType != SPFile.SPCheckOutType.None)
                    {
                        uploadFile.CheckIn("", exFileInfo.IsMajorVersion ? SPCheckinType.MajorCheckIn : SPCheckinType.MinorCheckIn);
                    }
                    web.AllowUnsafeUpdates = false;
                }
                site.AllowUnsafeUpdates = false;
            }
        }
        public void CopyFolder(ExFileInformation exFileInfo)
        {
            try
            {
                using (SPSite site = new SPSite(webUrl))
                {
                    site.AllowUnsafeUpdates = true;
                    using (SPWeb web = site.OpenWeb())
                    {
                        web.AllowUnsafeUpdates = true;
                        SPFolder targetFolder = web.GetFolder(exFileInfo.ServerRelativePath);
                        // Adds a subfolder named Name under ServerRelativePath, then updates the
                        // parent folder.
                        targetFolder.SubFolders.Add(exFileInfo.Name );
                        targetFolder.Update();
                        web.AllowUnsafeUpdates = false;
                    }
                    site.AllowUnsafeUpdates = false;
                }
            }
            catch
            {
                // Every failure in the try, whatever its cause, surfaces as this one Exception
                // with a permission message.
                throw new Exception("you don't have enough permission to copy folder into this library.");
            }
        }
        #endregion
    }

}

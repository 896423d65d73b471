/*
 * Implements a SharePoint dialog page that copies or moves the list items named in the query
 * string (ListID and ItemIDs) to a folder the user picks. On first load it shows the selected
 * items and lists the document libraries of the site in txtUrl. It also records in view state
 * whether the user may delete source items and whether any selected file is checked out, and those
 * two flags later decide whether Move is enabled. Browsing the folder grid keeps the chosen target
 * path in lblPath. Copy and Move pass that path and the item IDs to recursive walkers that call
 * FileOperationService per item, write progress into divLogs and report the outcome through Alert.
 */
using System;
using System.Web.UI.WebControls;
using Microsoft.SharePoint;
using System.Collections.Generic;
using Microsoft.SharePoint.Client;
using System.Net;
using System.Configuration;


namespace SELVILIN.SharePoint2010.DocumentService
{
    public partial class CopyAndMove : System.Web.UI.Page
    {
        /// <summary>
        /// Holds the row the user last expanded; it is rebuilt from the grid row in
        /// gridFolder_RowCommand on each postback.
        /// </summary>
        private DataGridItem m_lastSelectedItem;
        /// <summary>
        /// Destination web URL; GetSiteList sets it, and each copy or move walk resets it from
        /// txtUrl before passing it to FileOperationService.
        /// </summary>
        public string m_webUrl;
        /// <summary>
        /// Created lazily inside the walkers and reused by every recursive call within the same
        /// request.
        /// </summary>
        private FileOperationService m_fileOperationService;

        /// <summary>
        /// m_srcListId and m_srcItemsId are filled from the query string by InitSrcParameters. Page
        /// fields start empty on every request, so any handler that needs them after a postback
        /// must parse the query string again.
        /// </summary>
        private System.Guid m_srcListId;
        private List<int> m_srcItemsId;
        /// <summary>
        /// Sibling folder rows that btnUpFolder_Click builds and binds to gridFolder.
        /// </summary>
        private List<DataGridItem> m_list;


        /// <summary>
        /// Folder opened last by OpenFolder; GetSiteList clears it when the view goes back to the
        /// library list.
        /// </summary>
        private DataGridItem m_currentItem = null;
        /// <summary>
        /// Starts true on every request; a caller sets it false only when it catches an exception
        /// from a walk, and the caller then reports failure.
        /// </summary>
        private bool isSuccefull = true;

        /// <summary>
        /// Not kept across postbacks, so btnUpFolder_Click resolves it again from lblPath each
        /// time.
        /// </summary>
        private SPFolder m_currentFolder;
        private System.Text.StringBuilder logs = null;

        /// <summary>
        /// These two flags are computed only on the first load by HasCheckOutFiles and are then
        /// stored in view state for later postbacks.
        /// </summary>
        private bool hasCheckedOut = false;
        private bool hasDeletePermission = true;

        protected void Page_Load(object sender, EventArgs e)
        {
            // The first request builds the whole UI state. Postbacks rely on view state and on
            // lblPath and txtUrl, which the controls keep.
            if (!IsPostBack)
            {
                // Throws if ListID is not a GUID or any ItemIDs entry is not an integer, so the
                // page needs both parameters.
                InitSrcParameters();

                txtUrl.Text = SPContext.Current.Web.Url;
                BindSelectedFiles();
                // Binds the libraries of the current web and sets lblPath to the site collection's
                // server-relative URL.
                GetSiteList(txtUrl.Text.Trim());

                // Sets hasDeletePermission and hasCheckedOut. The values are copied to view state
                // next, because gridFolder_RowCommand reads them on later postbacks to decide
                // whether Move may be enabled.
                HasCheckOutFiles(m_srcItemsId, m_srcListId);

                this.ViewState["HASCHECHEDOUTDOCUMENT"] = hasCheckedOut;
                this.ViewState["HASDELETEPERMISSION"] = hasDeletePermission;


                if (hasCheckedOut)
                {
                    this.Page.ClientScript.RegisterStartupScript(this.GetType(), "alertId6", "alert('One or more files has been selected that is currently checked out. The move operation cannot be performed on checked out files.');", true);
                    divLogs.Visible = false;
                }

                if (!hasDeletePermission)
                {
                    this.Page.ClientScript.RegisterStartupScript(this.GetType(), "alertId6", "alert('You don not have delete permission, so you cannot use move function.');", true);
                    divLogs.Visible = false;
                }
            }



            // Added on every request so that the loading panel appears in the browser before the
            // copy or move postback is sent.
            btnCopy.Attributes.Add("onclick", "var loading=document.getElementById('divLoading');if (loading==null) { return ;}else {loading.style.display='block';}");
            btnMove.Attributes.Add("onclick", "var loading=document.getElementById('divLoading');if (loading==null) { return ;}else {loading.style.display='block';}");
        }

        protected void btnLoad_Click(object sender, EventArgs e)
        {
            GetSiteList(txtUrl.Text.Trim());
        }

        /// <summary>
        /// Copies every selected item into the folder shown in lblPath. Any exception from the walk
        /// is turned into a failure alert that carries its message.
        /// </summary>
        protected void btnCopy_Click(object sender, EventArgs e)
        {
            string message = string.Empty;
            // Both buttons are disabled so the rendered page does not offer a second run of the
            // same operation.
            btnMove.Enabled = false;
            btnCopy.Enabled = false;

            // The IDs are parsed again here because the fields from the first load do not survive
            // the postback. For example, ItemIDs=3,7 gives the list [3, 7].
            string[] srcFileIDs = Request.QueryString["ItemIDs"].Split(',');
            List<int> srcSelectedFileIDs = new List<int>();
            foreach (var srcid in srcFileIDs)
            {
                srcSelectedFileIDs.Add(int.Parse(srcid));
            }
            OnActionArg arg = new OnActionArg();
            arg.IDList = srcSelectedFileIDs;
            arg.TargetUrl = lblPath.Text.Trim();
            // Depth 0 marks the top level; recursive calls set 1 or higher.
            arg.Depth = 0;


            try
            {
                OnCopyAction(arg);
            }
            catch (Exception ex)
            {
                isSuccefull = false;
                message = ex.Message;
            }

            if (isSuccefull)
            {
                Alert("Operation successfully completed", true);
            }
            else
            {
                Alert("Operation Failed with following error message " + message, false);
            }
        }

        /// <summary>
        /// Same set-up as btnCopy_Click, but OnMoveAction catches errors and shows the alert
        /// itself.
        /// </summary>
        protected void btnMove_Click(object sender, EventArgs e)
        {
            btnMove.Enabled = false;
            btnCopy.Enabled = false;

            string[] srcFileIDs = Request.QueryString["ItemIDs"].Split(',');
            List<int> srcSelectedFileIDs = new List<int>();

            foreach (var srcid in srcFileIDs)
            {
                srcSelectedFileIDs.Add(int.Parse(srcid));
            }
            OnActionArg arg = new OnActionArg();
            arg.IDList = srcSelectedFileIDs;
            arg.TargetUrl = lblPath.Text.Trim();
            arg.Depth = 0;

            OnMoveAction(arg);
        }

        protected void btnUpFolder_Click(object sender, System.Web.UI.ImageClickEventArgs e)
        {
            // At the /sites managed path there is no parent folder to go to, so the handler only
            // disables the action buttons and leaves the grid as it is.
            if (lblPath.Text.Trim().ToUpper() == "/SITES/" || lblPath.Text.Trim().ToUpper() == "/SITES")
            {
                this.btnCopy.Enabled = false;
                this.btnMove.Enabled = false;
            }
            else
            {
                //go up to parent folder.
                using (SPSite site = new SPSite(txtUrl.Text.Trim()))
                {
                    using (SPWeb web = site.OpenWeb())
                    {

                        // The field is always null on a fresh request, so the current folder is
                        // looked up from the path label.
                        if (m_currentFolder == null)
                        {
                            m_currentFolder = web.GetFolder(lblPath.Text.Trim());
                        }

                        if (m_currentFolder.ParentFolder != null)
                        {
                            // Below the root, the grid is filled with the subfolders of the
                            // parent, which are the current folder and its siblings. At the root,
                            // the view falls back to the library list.
                            if (m_currentFolder.ServerRelativeUrl != "/")
                            {
                                m_list = new List<DataGridItem>();
                                foreach (SPFolder folder in m_currentFolder.ParentFolder.SubFolders)
                                {
                                    if (!IsInternalLibrary(folder.Name))
                                    {
                                        m_list.Add(new DataGridItem(folder));
                                    }
                                }
                                // Rows are sorted by DataGridItemComparer, in the same way as
                                // every other grid binding on the page.
                                m_list.Sort(new DataGridItemComparer());

                                gridFolder.DataSource = m_list;
                                gridFolder.DataBind();

                            }
                            else
                            {
                                btnCopy.Enabled = false;
                                btnMove.Enabled = false;
                                GetSiteList(txtUrl.Text.Trim());
                            }
                        }
                    }
                }

                // Cuts the path back to its last slash. For example, "/sites/a/Docs/Sub" becomes
                // "/sites/a/Docs". When the path has no slash, LastIndexOf returns -1 and Math.Max
                // turns it into 0, which gives an empty string rather than an exception.
                lblPath.Text = lblPath.Text.Trim().Substring(0, Math.Max(lblPath.Text.Trim().LastIndexOf("/"), 0));
                //special page
                if (lblPath.Text.Trim() == "/")
                    lblPath.Text = "";
            }
        }

        protected void gridFolder_RowDataBound(object sender, GridViewRowEventArgs e)
        {
            if (e.Row.RowType == DataControlRowType.DataRow)
            {
            }
        }

        protected void gridFolder_RowCommand(object sender, GridViewCommandEventArgs e)
        {
            GridView grd = e.CommandSource as GridView;

            // The comparison is case-insensitive because the command name is upper-cased first.
            if (e.CommandName.ToUpper() == "EXPAND")
            {

                // Together, the two checks below leave Move enabled only when the user may delete
                // and no selected file is checked out. For example, delete permission true and
                // checked-out true gives false.
                if (!(bool)this.ViewState["HASDELETEPERMISSION"])
                {
                    this.btnMove.Enabled = false;
                }
                else
                {
                    this.btnMove.Enabled = true;
                }

                if ((bool)this.ViewState["HASCHECHEDOUTDOCUMENT"])
                {
                    this.btnMove.Enabled = false;
                }
                else
                {
                    this.btnMove.Enabled = (bool)this.ViewState["HASDELETEPERMISSION"];
                }

                // Copy needs neither flag, so it becomes available as soon as any target is
                // opened.
                this.btnCopy.Enabled = true;

                DataGridItem node = new DataGridItem();
                // The command argument is the row index, and it selects both the row and its data
                // keys.
                int arg = int.Parse(e.CommandArgument.ToString());
                GridViewRow row = grd.Rows[arg];
                // Library rows carry a ListGuid data key and folder rows do not, and OpenFolder
                // uses this to choose how it resolves the node.
                if (grd.DataKeys[arg].Values["ListGuid"] != null)
                    node.ListGuid = grd.DataKeys[arg].Values["ListGuid"].ToString().Trim().ToUpper().Replace("&NBSP;", "");

                // Text is trimmed and upper-cased before "&NBSP;" is removed, because a GridView
                // renders an empty cell as &nbsp;.
                node.Title = row.Cells[2].Text.Trim().ToUpper().Replace("&NBSP;", "");
                var urlLabel = row.FindControl("lblUrl") as Label;
                if (urlLabel != null)
                    node.Url = urlLabel.Text.Trim().ToUpper().Replace("&NBSP;", "");
                m_lastSelectedItem = node;
                OpenFolder(node);
            }
        }

        private void InitSrcParameters()
        {
            // The Guid constructor throws when ListID is missing or malformed, and int.Parse
            // throws on any entry that is not numeric, including an empty entry left by a trailing
            // comma.
            m_srcListId = new System.Guid(Request.QueryString["ListID"]);
            string[] srcFileIDs = Request.QueryString["ItemIDs"].Split(',');
            m_srcItemsId = new List<int>();

            foreach (var srcid in srcFileIDs)
            {
                m_srcItemsId.Add(int.Parse(srcid));
            }
        }

        /// <summary>
        /// Binds the selected source items to gvfiles with folders first. Items are split by
        /// whether they have a File, then each group is sorted and the folders are inserted at the
        /// front.
        /// </summary>
        private void BindSelectedFiles()
        {
            List<DataGridItem> srcSelectedItems = new List<DataGridItem>();
            List<DataGridItem> srcSelectedFolders = new List<DataGridItem>();

            SPWeb web = SPContext.Current.Web;
            // Uses the request's own web, so the source list must belong to the web that opened
            // the page.
            SPList list = web.Lists[m_srcListId];

            foreach (int id in m_srcItemsId)
            {
                SPListItem item = list.GetItemById(id);
                DataGridItem node = new DataGridItem(item);
                if (item.File != null)
                {
                    srcSelectedItems.Add(node);
                }
                else
                {
                    srcSelectedFolders.Add(node);
                }
            }

            srcSelectedItems.Sort(new DataGridItemComparer());
            srcSelectedFolders.Sort(new DataGridItemComparer());
            srcSelectedItems.InsertRange(0, srcSelectedFolders);
            gvfiles.DataSource = srcSelectedItems;
            gvfiles.DataBind();
        }




        /// <summary>
        /// Resets the target browser to the library level of siteUrl. Both buttons are disabled
        /// until the user opens a library.
        /// </summary>
        private void GetSiteList(string siteUrl)
        {
            m_webUrl = siteUrl;
            m_currentItem = null;
            btnMove.Enabled = false;
            btnCopy.Enabled = false;

            try
            {
                using (SPSite topSite = new SPSite(siteUrl))
                {
                    var curWeb = topSite.OpenWeb();
                    // Without the Open permission the handler stops early. An alert is queued, the
                    // log panel is hidden, and the previous grid contents stay in place.
                    if (!curWeb.DoesUserHavePermissions(SPBasePermissions.Open))
                    {
                        this.Page.ClientScript.RegisterStartupScript(this.GetType(), "alertId6", "alert('You do not have permission on this site.');", true);
                        divLogs.Visible = false;
                        return;
                    }
                    List<DataGridItem> list = new List<DataGridItem>();
                    SPListCollection DOC_Liblist = curWeb.Lists;

                    foreach (SPList oList in DOC_Liblist)
                    {
                        // A library is listed only if it is visible, the user can add items to it,
                        // and its title is not in the IsInternalLibrary set.
                        if (oList.BaseType == SPBaseType.DocumentLibrary && (!oList.Hidden))
                        {
                            if (oList.DoesUserHavePermissions(SPBasePermissions.AddListItems))
                            {
                                DataGridItem item = new DataGridItem(oList);
                                if (!IsInternalLibrary(item.Title))
                                {
                                    list.Add(item);
                                }
                            }
                        }
                    }
                    list.Sort(new DataGridItemComparer());
                    gridFolder.DataSource = list;
                    gridFolder.DataBind();

                    // Only a successful load reaches this line, so on failure lblPath keeps its
                    // previous path.
                    lblPath.Text = topSite.ServerRelativeUrl;
                }
            }
            catch (Exception)
            {
                this.Page.ClientScript.RegisterStartupScript(this.GetType(), "alertId4", "alert('Invalid URL: please enter a valid site URL within the same site collection as the source items.');", true);
            }
        }

        /// <summary>
        /// Opens the folder.
        /// </summary>
        /// <param name="item">The item.</param>
        private void OpenFolder(DataGridItem item)
        {
            // Parses the query string again, because OpenFolder runs on a postback where the
            // fields start empty.
            InitSrcParameters();

            try
            {

                using (SPSite topSite = new SPSite(txtUrl.Text.Trim()))
                {
                    using (SPWeb curWeb = topSite.OpenWeb())
                    {
                        List<DataGridItem> list = new List<DataGridItem>();
                        SPFolder parent;
                        // A library row is opened through its root folder. A folder row is
                        // resolved from its server-relative URL.
                        if (!string.IsNullOrEmpty(item.ListGuid))
                        {
                            SPList oList = curWeb.Lists[new Guid(item.ListGuid)];
                            parent = oList.RootFolder;
                        }
                        else
                        {
                            parent = curWeb.GetFolder(item.Url);
                        }

                        foreach (SPFolder folder in parent.SubFolders)
                        {
                            // Subfolders are filtered by the same name set as libraries, so a user
                            // folder named, for example, "Forms" or "Images" is not listed.
                            if (!IsInternalLibrary(folder.Name))
                            {
                                DataGridItem node = new DataGridItem();
                                node.Url = folder.ServerRelativeUrl;
                                node.Title = folder.Name;
                                list.Add(node);
                            }
                        }
                        // The opened folder becomes the current target, and its URL in lblPath is
                        // what Copy and Move use as TargetUrl.
                        m_currentItem = new DataGridItem(parent);
                        list.Sort(new DataGridItemComparer());
                        gridFolder.DataSource = list;
                        gridFolder.DataBind();

                        lblPath.Text = m_currentItem.Url;
                    }
                }
            }
            catch (Exception ex)
            {
                // Errors are shown through the failure alert, which also makes the log panel
                // visible.
                Alert(ex.Message, false);
            }
        }



        /// <summary>
        /// Runs the move walk and turns its outcome into a success or failure alert. Exceptions are
        /// caught here instead of in btnMove_Click.
        /// </summary>
        private void OnMoveAction(object state)
        {
            string message = string.Empty;

            try
            {
                OnMoveOperation(state);
            }
            catch (Exception ex)
            {
                isSuccefull = false;
                message = ex.Message;
            }

            if (isSuccefull)
            {
                Alert("Operation successfully completed", true);
            }
            else
            {
                Alert("Operation Failed with following error message " + message, false);
            }
        }

        /// <summary>
        /// Recursive copy. A file is copied directly. A folder is created under TargetUrl, and then
        /// its subfolders and direct contents are copied by further calls that target the new
        /// folder.
        /// </summary>
        private void OnCopyAction(object state)
        {
            try
            {
                m_srcListId = new System.Guid(Request.QueryString["ListID"]);
                m_webUrl = txtUrl.Text.Trim();

                OnActionArg arg = (OnActionArg)state;
                string baseUrl = arg.TargetUrl;

                foreach (int itemId in arg.IDList)
                {
                    if (m_fileOperationService == null)
                        m_fileOperationService = new FileOperationService();


                    // The returned name carries a type prefix up to "#;". Names starting with
                    // "File#;" are handled as files, and every other name is handled as a folder.
                    var name = m_fileOperationService.GetName(m_srcListId, itemId);

                    if (name.StartsWith("File#;"))
                    {
                        this.WriteLog(ActionType.Start, OperationType.Copy, FileType.File, name);
                        m_fileOperationService.CopySingleFile(m_srcListId, itemId, m_webUrl, arg.TargetUrl, false,false);
                        this.WriteLog(ActionType.End, OperationType.Copy, FileType.File, name);
                    }
                    else
                    {
                        List<int> listFolderContent = null;

                        this.WriteLog(ActionType.Start, OperationType.Copy, FileType.Folder, name);
                        // Everything up to and including the first "#;" is removed, so only the
                        // bare folder name is created. The returned URL of the new folder becomes
                        // the target for its children.
                        var baseName = m_fileOperationService.CreateFolder(m_webUrl, arg.TargetUrl, name.Substring(name.IndexOf("#;") + 2));
                        this.WriteLog(ActionType.End, OperationType.Copy, FileType.Folder, name);

                        baseUrl = baseName;

                        // The folder's direct contents are fetched before the subfolders, but they
                        // are used only in the final recursive call.
                        listFolderContent = m_fileOperationService.GetFolderContents(m_srcListId, itemId);

                        //it's contain child items
                        List<SPFolderObject> childFolders = m_fileOperationService.GetSubFoldersByFolderName(m_srcListId, itemId);
                        OnActionArg childArg = null;

                        // Each subfolder gets its own call, and the folder's contents are added to
                        // the last call's ID list. For subfolders [A, B] and contents [7, 8], the
                        // calls receive [A] and then [B, 7, 8], both targeting the new folder.
                        if (childFolders.Count > 0)
                        {
                            for (int index = 0; index < childFolders.Count; index++)
                            {
                                List<int> childItemIDs = new List<int>();
                                childArg = new OnActionArg();

                                childArg.TargetUrl = baseUrl;
                                childItemIDs.Add(childFolders[index].ID);

                                if (index == childFolders.Count - 1)
                                {
                                    if (listFolderContent != null && listFolderContent.Count > 0)
                                    {
                                        foreach (int contentItemID in listFolderContent)
                                        {
                                            childItemIDs.Add(contentItemID);
                                        }
                                    }
                                }
                                childArg.IDList = childItemIDs;
                                childArg.Depth = index + 1;

                                //copy child items.
                                OnCopyAction(childArg);
                            }
                        }
                        else
                        {
                            // With no subfolders, the contents list is passed as it is, and the
                            // nested call loops over it.
                            childArg = new OnActionArg();
                            childArg.TargetUrl = baseName;
                            childArg.IDList = listFolderContent;
                            childArg.Depth = 1;
                            OnCopyAction(childArg);
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // Only the message is kept in the new exception, and btnCopy_Click shows that
                // message in its failure alert.
                throw new Exception(ex.Message);
            }
        }


        /// <summary>
        /// Compares the trimmed, upper-cased name with a fixed set of names, so the match ignores
        /// case and surrounding spaces. It is used for both library titles and folder names.
        /// </summary>
        private bool IsInternalLibrary(string name)
        {
            if (name.Trim().ToUpper() == "ANALYTICSREPORTS"
                    || name.Trim().ToUpper() == "REPORTING"
                    || name.Trim().ToUpper() == "_VTI_PVT"
                    || name.Trim().ToUpper() == "_CATALOGS"
                    || name.Trim().ToUpper() == "M"
                    || name.Trim().ToUpper() == "_PRIVATE"
                    || name.Trim().ToUpper() == "STYLE LIBRARY"
                    || name.Trim().ToUpper() == "SITEASSETS"
                    || name.Trim().ToUpper() == "FORMSERVERTEMPLATES"
                    || name.Trim().ToUpper() == "_CTS"
                    || name.Trim().ToUpper() == "FORMS"
                    || name.Trim().ToUpper() == "SITE ASSETS"
                    || name.Trim().ToUpper() == "FORM TEMPLATES"
                    || name.Trim().ToUpper() == "CUSTOMIZED REPORTS"
                    || name.Trim().ToUpper() == "SITE PAGES"
                    || name.Trim().ToUpper() == "REPORTING TEMPLATES"
                    || name.Trim().ToUpper() == "SITEPAGES"
                    || name.Trim().ToUpper() == "VARIATION LABELS"
                    || name.Trim().ToUpper() == "RELATIONSHIPS LIST"
                    || name.Trim().ToUpper() == "WORKFLOWTASKS"
                    || name.Trim().ToUpper() == "LONG RUNNING OPERATION STATUS"
                    || name.Trim().ToUpper() == "PUBLISHEDLINKS"
                    || name.Trim().ToUpper() == "SITECOLLECTIONIMAGES"
                    || name.Trim().ToUpper() == "CACHE PROFILES"
                    || name.Trim().ToUpper() == "REPORTS LIST"
                    || name.Trim().ToUpper() == "IMAGES"
                    || name.Trim().ToUpper() == "REUSABLECONTENT"
                    || name.Trim().ToUpper() == "NOTIFICATION PAGES"
                    || name.Trim().ToUpper() == "LISTS"
                    || name.Trim().ToUpper() == "QUICK DEPLOY ITEMS"
                    || name.Trim().ToUpper() == "PAGES"
                    || name.Trim().ToUpper() == "SITE COLLECTION IMAGES"
                    || name.Trim().ToUpper() == "SITE COLLECTION DOCUMENTS"
                    || name.Trim().ToUpper() == "SITECOLLECTIONDOCUMENTS"
                    || name.Trim().ToUpper() == "IWCONVERTEDFORMS"
                   || name.Trim().ToUpper() == "_THEMES"
                   || name.Trim().ToUpper() == "WORKFLOWS"
                   || name.Trim().ToUpper() == "WEBPARTPAGE"
                   || name.Trim().ToUpper() == "WIKIS"
                   || name.Trim().ToUpper() == "PUBLISHINGIMAGES"
                   || name.Trim().ToUpper() == "MEETING MINUTES TEMPLATE"
                   || name.Trim().ToUpper() == "MEETING MINUTES REPORT LIBRARY"
                   || name.Trim().ToUpper() == "MEETING MINUTES BASE TEMPLATE")
            {
                return true;
            }
            else
            {
                return false;
            }
        }

        private ClientContext GetCurrentContext()
        {
            ClientContext context = new ClientContext(txtUrl.Text.Trim());
            context.Credentials = new NetworkCredential(ConfigurationManager.AppSettings["POWERUSERNAME"],
                                                               ConfigurationManager.AppSettings["POWERUSERPWD"],
                                                               ConfigurationManager.AppSettings["POWERUSERDOMAIN"]);

            return context;
        }

        #region Private functuon

        /// <summary>
        /// Move walk with the same recursion as OnCopyAction. Each file is copied with the move
        /// flag and then deleted from the source list.
        /// </summary>
        private void OnMoveOperation(object state)
        {
            // Worked out once per call and passed to CopySingleFile, so the service knows whether
            // source and destination share a site collection.
            bool isSameSiteCollection = this.IsSameSiteCollection();

            m_srcListId = new System.Guid(Request.QueryString["ListID"]);
            m_webUrl = txtUrl.Text.Trim();

            OnActionArg arg = (OnActionArg)state;
            string baseUrl = arg.TargetUrl;

            foreach (int itemId in arg.IDList)
            {
                if (m_fileOperationService == null)
                    m_fileOperationService = new FileOperationService();

                var name = m_fileOperationService.GetName(m_srcListId, itemId);

                if (name.StartsWith("File#;"))
                {
                    this.WriteLog(ActionType.Start, OperationType.Move, FileType.File, name);

                    m_fileOperationService.CopySingleFile(m_srcListId, itemId, m_webUrl, arg.TargetUrl,true, isSameSiteCollection);

                    this.WriteLog(ActionType.End, OperationType.Move, FileType.File, name);

                    // The source item is deleted only after the copy call returns. If the copy
                    // throws, the item stays in place.
                    m_fileOperationService.DeleteSingleItem(m_srcListId, itemId);
                }
                else
                {
                    List<int> listFolderContent = null;

                    this.WriteLog(ActionType.Start, OperationType.Move, FileType.Folder, name);
                    // Creates the destination folder under TargetUrl, and its URL becomes the
                    // target for everything inside it.
                    var baseName = m_fileOperationService.CreateFolder(m_webUrl, arg.TargetUrl, name.Substring(name.IndexOf("#;") + 2));
                    this.WriteLog(ActionType.End, OperationType.Move, FileType.Folder, name);

                    baseUrl = baseName;

                    //it's contain child items
                    List<SPFolderObject> childFolders = m_fileOperationService.GetSubFoldersByFolderName(m_srcListId, itemId);
                    OnActionArg childArg = null;

                    if (childFolders.Count > 0)
                    {
                        for (int index = 0; index < childFolders.Count; index++)
                        {
                            List<int> childItemIDs = new List<int>();
                            childArg = new OnActionArg();

                            childArg.TargetUrl = baseUrl;
                            childItemIDs.Add(childFolders[index].ID);

                            if (index == childFolders.Count - 1)
                            {
                                // Unlike the copy walk, contents are fetched only when they are
                                // needed, which is for the last subfolder or when there are no
                                // subfolders.
                                listFolderContent = m_fileOperationService.GetFolderContents(m_srcListId, itemId);

                                if (listFolderContent != null && listFolderContent.Count > 0)
                                {
                                    foreach (int contentItemID in listFolderContent)
                                    {
                                        childItemIDs.Add(contentItemID);
                                    }
                                }
                            }

                            childArg.IDList = childItemIDs;
                            childArg.Depth = index + 1;
                            //copy child items.
                            OnMoveOperation(childArg);
                        }
                    }
                    else
                    {
                        listFolderContent = m_fileOperationService.GetFolderContents(m_srcListId, itemId);
                        childArg = new OnActionArg();
                        childArg.TargetUrl = baseName;
                        childArg.IDList = listFolderContent;
                        childArg.Depth = 1;
                        OnMoveOperation(childArg);
                    }
                }
            }
        }

        private void OnMove(object state)
        { }


        /// <summary>
        /// Sets hasDeletePermission or hasCheckedOut for the selected items. The permission check
        /// comes first, so without delete rights the method returns before any file is examined and
        /// hasCheckedOut stays false.
        /// </summary>
        private void HasCheckOutFiles(List<int> ids, Guid listID)
        {
            SPList list = SPContext.Current.Web.Lists[listID];

            if (!list.DoesUserHavePermissions(SPBasePermissions.DeleteListItems))
            {
                this.hasDeletePermission = false;
                return;
            }

            foreach (int id in ids)
            {
                SPListItem item = list.GetItemById(id);

                // Files are checked directly, and folders are searched recursively through the
                // SPFolder overload.
                if (item.FileSystemObjectType == SPFileSystemObjectType.File)
                {
                    if (item.File.CheckOutType != SPFile.SPCheckOutType.None)
                    {
                        hasCheckedOut = true;
                        return;
                    }
                }
                else
                {
                    HasCheckOutFiles(item.Folder);
                }
            }
        }

        /// <summary>
        /// Recursive depth-first search of a folder tree. It sets hasCheckedOut when it finds a
        /// file with any checkout type, and once set the flag stays true.
        /// </summary>
        private void HasCheckOutFiles(SPFolder f)
        {
            if (f.Files.Count > 0)
            {
                foreach (SPFile file in f.Files)
                {
                    if (file.CheckOutType != SPFile.SPCheckOutType.None)
                    {
                        hasCheckedOut = true;
                        return;
                    }
                }
            }

            if (f.SubFolders.Count > 0)
            {
                foreach (SPFolder folder in f.SubFolders)
                {
                    HasCheckOutFiles(folder);
                }
            }
        }

        /// <summary>
        /// Rebuilds the log HTML from divLogs' current content plus one new line, so messages pile
        /// up within a request. The item name is HTML-encoded before it is inserted into markup.
        /// </summary>
        private void WriteLog(ActionType aType, OperationType oType, FileType iType, string itemName)
        {
            logs = new System.Text.StringBuilder();
            itemName = System.Web.HttpUtility.HtmlEncode(itemName);

            logs.Append(divLogs.InnerHtml + "</br>");

            // Start messages for files and folders share the same red text, and the two End cases
            // below likewise produce the same plain text.
            if (aType == ActionType.Start && iType == FileType.File)
            {
                if (oType == OperationType.Move)
                {
                    logs.Append(String.Format("<font color='red'>Start to move {0}.......</font></br>", itemName));
                }
                else
                {
                    logs.Append(String.Format("<font color='red'>Start to copy {0}.......</font></br>", itemName));
                }
            }

            if (aType == ActionType.Start && iType == FileType.Folder)
            {
                if (oType == OperationType.Move)
                {
                    logs.Append(String.Format("<font color='red'>Start to move {0}.......</font></br>", itemName));
                }
                else
                {
                    logs.Append(String.Format("<font color='red'>Start to copy {0}.......</font></br>", itemName));
                }
            }

            if (aType == ActionType.End && iType == FileType.File)
            {
                if (oType == OperationType.Move)
                {
                    logs.Append(String.Format("complete moving {0}.......</br>", itemName));
                }
                else
                {
                    logs.Append(String.Format("complete copying {0}.......</br>", itemName));
                }
            }

            if (aType == ActionType.End && iType == FileType.Folder)
            {
                if (oType == OperationType.Move)
                {
                    logs.Append(String.Format("complete moving {0}.......</br>", itemName));
                }
                else
                {
                    logs.Append(String.Format("complete copying {0}.......</br>", itemName));
                }
            }

            divLogs.InnerHtml = logs.ToString();
        }


        /// <summary>
        /// Shows the outcome in the browser. The message is encoded for JavaScript because it is
        /// placed inside a single-quoted string.
        /// </summary>
        private void Alert(string message, bool isSuccessed)
        {
            string encodedMessage = System.Web.HttpUtility.JavaScriptStringEncode(message);

            if (isSuccessed)
            {
                // On success the progress panels are hidden, and confirming the dialog calls
                // commitPopup on the hosting frame.
                divLogTitle.Visible = false;
                divLogs.Visible = false;
                divLoading.Visible = false;
                this.Page.ClientScript.RegisterStartupScript(this.GetType(), "alertId1", "jAlert('" + encodedMessage + "','Alert Dialog',function(){window.frameElement.commitPopup();});", true);
            }
            else
            {
                
                // On failure the log panels stay visible so the user can see how far the operation
                // got. This call passes complete script tags, because this RegisterStartupScript
                // overload does not add them.
                divLogTitle.Visible = true;
                divLogs.Visible = true;
                divLoading.Visible = false;
                this.Page.ClientScript.RegisterStartupScript(this.GetType(), "alertId3", "<script language='javascript'>jAlertError('" + encodedMessage + "');</script>");
            }
        }

        /// <summary>
        /// Compares the site collection URL of the request with that of the site entered in txtUrl.
        /// The SPSite opened here is disposed, but the context's site is not.
        /// </summary>
        private bool IsSameSiteCollection()
        {
            // The context's site belongs to the request and is not disposed here.
            SPSite srcSite = SPContext.Current.Web.Site;
            using (SPSite destSite = new SPSite(txtUrl.Text.Trim()))
            {
                if (srcSite.Url == destSite.Url)
                    return true;

                else
                    return false;
            }
        }

        private string GetDestinationURL()
        {
            string returnURL = string.Empty;
            string inputURL = txtUrl.Text.Trim();
            System.Text.RegularExpressions.Regex rexURL = new System.Text.RegularExpressions.Regex(@"(https?://([-\w\.]+)+(:\d+)?(/([\w/_\.]?(\?\S+))?)?)", 
                      System.Text.RegularExpressions.RegexOptions.IgnoreCase);
            System.Text.RegularExpressions.Match rmURL = rexURL.Match(inputURL);
            if (rmURL != null && rmURL.Groups.Count > 0)
                returnURL = rmURL.Groups[0].Value;

            if (returnURL.EndsWith("/"))
            {
                returnURL = returnURL.Substring(0, returnURL.Length - 1);
            }
            return returnURL;
        }

        /// <summary>
        /// A move walk that moves files with SPFile.MoveTo inside one site collection and
        /// re-creates folders through the service, using the same recursion as OnMoveOperation. The
        /// web parameter must contain the source list.
        /// </summary>
        public void MoveWithinSiteCollection(object state, SPWeb web)
        {
            string destinationURL = GetDestinationURL();

            m_srcListId = new System.Guid(Request.QueryString["ListID"]);
            m_webUrl = txtUrl.Text.Trim();

            SPFile file = null;

            SPDocumentLibrary sourceList = (SPDocumentLibrary)web.Lists[m_srcListId];
            OnActionArg arg = (OnActionArg)state;
            string baseUrl = arg.TargetUrl;

            foreach (int itemId in arg.IDList)
            {
                if (m_fileOperationService == null)
                    m_fileOperationService = new FileOperationService();

                var name = m_fileOperationService.GetName(m_srcListId, itemId);

                if (name.StartsWith("File#;"))
                {
                    // A file whose item lookup returns null is skipped without a log entry.
                    file = sourceList.GetItemById(itemId) != null ? sourceList.GetItemById(itemId).File : null;
                    if (file != null)
                    {
                        this.WriteLog(ActionType.Start, OperationType.Move, FileType.File, name);
                        file.MoveTo(destinationURL + arg.TargetUrl + "/" + file.Name);
                        this.WriteLog(ActionType.End, OperationType.Move, FileType.File, name);
                    }
                }
                else
                {
                    List<int> listFolderContent = null;

                    this.WriteLog(ActionType.Start, OperationType.Move, FileType.Folder, name);
                    var baseName = m_fileOperationService.CreateFolder(m_webUrl, arg.TargetUrl, name.Substring(name.IndexOf("#;") + 2));
                    this.WriteLog(ActionType.End, OperationType.Move, FileType.Folder, name);

                    baseUrl = baseName;

                    List<SPFolderObject> childFolders = m_fileOperationService.GetSubFoldersByFolderName(m_srcListId, itemId);
                    OnActionArg childArg = null;

                    // Children are split in the same way as in the other walks: one call per
                    // subfolder, with the folder's contents added to the last call, and every call
                    // targets the newly created folder.
                    if (childFolders.Count > 0)
                    {
                        for (int index = 0; index < childFolders.Count; index++)
                        {
                            List<int> childItemIDs = new List<int>();
                            childArg = new OnActionArg();
                            childArg.TargetUrl = baseUrl;
                            childItemIDs.Add(childFolders[index].ID);

                            if (index == childFolders.Count - 1)
                            {
                                listFolderContent = m_fileOperationService.GetFolderContents(m_srcListId, itemId);

                                if (listFolderContent != null && listFolderContent.Count > 0)
                                {
                                    foreach (int contentItemID in listFolderContent)
                                    {
                                        childItemIDs.Add(contentItemID);
                                    }
                                }
                            }
                            childArg.IDList = childItemIDs;
                            childArg.Depth = index + 1;

                            //copy child items.
                            MoveWithinSiteCollection(childArg, web);
                        }
                    }
                    else
                    {
                        listFolderContent = m_fileOperationService.GetFolderContents(m_srcListId, itemId);
                        childArg = new OnActionArg();
                        childArg.TargetUrl = baseName;
                        childArg.IDList = listFolderContent;
                        childArg.Depth = 1;
                        MoveWithinSiteCollection(childArg, web);
                    }
                }
            }
        }
        #endregion
    }
}

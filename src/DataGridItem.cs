/*
 * Builds display rows for a data grid from SharePoint lists, folders and list items, taking either
 * client-object-model or server-object-model objects. Each constructor copies the title, sets a
 * row type and picks an icon path. Lists also carry their ID, and folders carry their
 * server-relative URL. The parameterless constructor yields a folder row with no title or URL.
 */
using Microsoft.SharePoint;
using Microsoft.SharePoint.Client;
using SP = Microsoft.SharePoint.Client;

namespace SELVILIN.SharePoint2010.DocumentService
{
    public class DataGridItem
    {
        public string Title { get; set; }
        public string Url { get; set; }
        public string Icon { get; set; }
        public string ListGuid { get; set; }
        public ItemType Type { get; set; }

        public DataGridItem(SP.List list)
        {
            Title = list.Title;
            Type = ItemType.Library;
            Icon = "images/list.png";
            // The "D" format gives 32 hex digits in hyphen-separated groups of 8-4-4-4-12, with no
            // braces.
            ListGuid = list.Id.ToString("D");
        }

        public DataGridItem(SPList list)
        {
            Title = list.Title;
            Type = ItemType.Library;
            Icon = "images/list.png";
            ListGuid = list.ID.ToString("D");
        }

        /// <summary>
        /// Sets no Type or Url. An item without a File gets the folder icon; otherwise it gets the
        /// file's own icon under /_layouts/Images/. Either way the first icon assigned is always
        /// replaced.
        /// </summary>
        public DataGridItem(SPListItem Item)
        {
            Icon = "../../images/ICgen.gif";
            Title = Item.Name;
            if (Item.File == null)
            {
                Icon = "/_layouts/Images/folder.gif";
            }
            else
            {
                Icon = "/_layouts/Images/" + Item.File.IconUrl;
            }
        }

        public DataGridItem(SP.Folder folder)
        {
            Title = folder.Name;
            Type = ItemType.Folder;
            Icon = "images/folder.png";
            Url = folder.ServerRelativeUrl;
        }

        public DataGridItem(SPFolder folder)
        {
            Title = folder.Name;
            Type = ItemType.Folder;
            // A folder whose parent lies in a document library is shown as a folder. A folder with
            // no parent, or whose parent is outside a library, gets the list icon.
            if (!(folder.ParentFolder == null || folder.ParentFolder.DocumentLibrary == null))
            {
                Icon = "images/folder.png";
            }
            else
            {
                Icon = "images/list.png";
            }
            Url = folder.ServerRelativeUrl;
        }

        public DataGridItem()
        {
            Icon = "images/folder.png";
            Type = ItemType.Folder;
        }
    }
}

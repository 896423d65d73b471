namespace SELVILIN.SharePoint2010.DocumentService
{
    public partial class CopyAndMove
    {
        protected global::System.Web.UI.HtmlControls.HtmlForm form1;

        protected global::System.Web.UI.WebControls.TextBox txtUrl;

        protected global::System.Web.UI.WebControls.Button btnLoad;

        protected global::System.Web.UI.WebControls.GridView gvfiles;

        protected global::System.Web.UI.WebControls.ImageButton btnUpFolder;

        protected global::System.Web.UI.WebControls.Label lblPath;

        protected global::System.Web.UI.WebControls.GridView gridFolder;

        protected global::System.Web.UI.WebControls.Button btnCopy;

        protected global::System.Web.UI.WebControls.Button btnMove;

        protected global::System.Web.UI.HtmlControls.HtmlGenericControl divLoading;

        protected global::System.Web.UI.HtmlControls.HtmlGenericControl divLogTitle;

        protected global::System.Web.UI.HtmlControls.HtmlGenericControl divLogs;
    }
}

/*
 * Declares a static entry point that takes an OnActionArg and a list ID string.
 */
namespace SELVILIN.SharePoint2010.DocumentService
{
    public class SELVILINMoveServices
    {

        public static void MoveWithinSiteCollection(OnActionArg arg, string listID)
        {

        }

    }
}

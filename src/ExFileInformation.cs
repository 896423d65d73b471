/*
 * Plain data holder passed to DiffSiteFileOperation, carrying the target folder path, file name,
 * file bytes, a document ID, whether to keep that ID and whether check-in is major.
 */
namespace SELVILIN.SharePoint2010.DocumentService
{
    public class ExFileInformation
    {
        /// <summary>
        /// True gives a major check-in in CopyFile, false a minor one.
        /// </summary>
        public bool IsMajorVersion;
        private string name;

        public string Name
        {
            get { return name; }
            set { name = value; }
        }
        private string serverrelativepath;

        /// <summary>
        /// Server-relative folder path; CopyFile joins it to Name with a slash to form the file
        /// URL.
        /// </summary>
        public string ServerRelativePath
        {
            get { return serverrelativepath; }
            set { serverrelativepath = value; }
        }
        private byte[] content;

        public byte[] Content
        {
            get { return content; }
            set { content = value; }
        }
        private string selvilinDocID;

        public string SELVILINDocumentID
        {
            get { return selvilinDocID; }
            set { selvilinDocID = value; }
        }
        private bool keepDocID;

        /// <summary>
        /// When true, SELVILINDocumentID is written as the document ID and lookup, person and
        /// taxonomy fields are left untouched.
        /// </summary>
        public bool KeepDocumnetID
        {
            get { return keepDocID; }
            set { keepDocID = value; }
        }
    }
}

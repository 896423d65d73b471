/*
 * Defines a base for file and folder operators that copy or move between a source and a
 * destination path and report success as a bool. It also defines event data naming an overwrite
 * strategy and a file path.
 */
using System;
using System.Web;

namespace SELVILIN.SharePoint2010.DocumentService
{
    public class OverwriteEventArgs : EventArgs
    {
        private OverwriteOptions option;
        public OverwriteOptions Stragety
        {
            get { return option; }
            set { option = value; }
        }
        private string filePath;
        public string FilePath
        {
            get { return filePath; }
            set { filePath = value; }
        }
    }
    public abstract class FileOperatorBase
    {
        /// <summary>
        /// A public delegate field, not an event, so callers may assign or invoke it directly.
        /// </summary>
        public EventHandler BeforeOverwrite;
        private bool autoOverwrite;
        public bool AutoOverwrite
        {
            get { return autoOverwrite; }
            set { autoOverwrite = value; }
        }

        protected FileOperatorBase()
        {
        }

        public abstract bool CopyFile(string source,string destination);
        public abstract bool MoveFile(string source,string destination);
        public abstract bool CopyFolder(string source,string destination);
        public abstract bool MoveFolder(string source,string destination);
    }
}

namespace SELVILIN.SharePoint2010.DocumentService
{
    /// <summary>
    /// Item Types.
    /// </summary>
    public enum ItemType
    {
        /// <summary>
        /// 库
        /// </summary>
        Library = 0,
        /// <summary>
        /// 文件夹
        /// </summary>
        Folder = 1,
        /// <summary>
        /// 文件
        /// </summary>
        File = 2
    }

    /// <summary>
    /// Overwrite Options
    /// </summary>
    public enum OverwriteOptions
    {
        /// <summary>
        /// Overwite the file.
        /// </summary>
        Overwrite,
        /// <summary>
        /// Skip this file, and continue perform.
        /// </summary>
        Skip,
        /// <summary>
        /// Cancel the operation.
        /// </summary>
        Cancel
    }


    /// <summary>
    /// Copy is 1 and Move is 0.
    /// </summary>
    enum OperationType
    {
        Copy = 1,
        Move = 0
    }

    /// <summary>
    /// File is 0 and Folder is 1; ItemType uses 2 for File and 0 for Library.
    /// </summary>
    enum FileType
    {
        File = 0,
        Folder = 1
    }

    /// <summary>
    /// Start is 0 and End is 1.
    /// </summary>
    enum ActionType
    {
        End = 1,
        Start = 0
    }

}

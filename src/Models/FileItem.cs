/*
 * One scanned folder: its full path, the subfolders and files below it, and their total bytes.
 */
namespace fileinfo.web.core.Models
{
    public class FileItem
    {
        public int    Id          { get; set; }
        public string FullName    { get; set; }
        public int    FolderCount { get; set; }
        public int    FileCount   { get; set; }
        public long   Length      { get; set; }
    }
}

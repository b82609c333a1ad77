/*
 * Scan request: the folder to scan, and whether to replace stored results.
 */
namespace fileinfo.web.core.Models
{
    public class EnumerateAction
    {
        public string Path { get; set; }
        public bool   Next { get; set; }
    }
}

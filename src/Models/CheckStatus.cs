/*
 * Scan progress: whether a scan is running and how far it has got.
 */
namespace fileinfo.web.core.Models
{
    public class CheckStatus
    {
        public int    Id         { get; set; }
        public bool   IsChecking { get; set; }
        public double Percent    { get; set; }
    }
}

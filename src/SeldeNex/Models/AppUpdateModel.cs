/*
 * Plain data holder for an update file's name, numeric version and two flags.
 */
namespace SeldeNex.Models
{
    public class AppUpdateModel
    {
        public string FileName { get; set; }
        public int Version { get; set; }
        public bool IsUpdate { get; set; }
        public bool IsTest { get; set; }
    }
}

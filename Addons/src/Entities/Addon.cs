/*
 * Plain data holder for one add-on in the list that the manager service returns; it has no
 * behavior of its own.
 */
namespace Addons.Entities
{
    public class Addon
    {
        public string name { get; set; }
        public string version { get; set; }
        public string author { get; set; }
        public string descript { get; set; }
        public bool enable { get; set; }
        public bool useInAdminMode { get; set; }
        public bool inQuickStartBar { get; set; }
    }
}

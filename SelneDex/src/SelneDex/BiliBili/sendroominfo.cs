/*
 * Holds a room id and a uid, both as settable strings.
 */
namespace SelneDex.BiliBili
{
    public class sendroominfo
    {
        public string roomid { get; set; }
        public string uid { get; set; }
    }
}

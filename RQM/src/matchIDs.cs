/*
 * Holds five public string fields together as one value type.
 */
using Newtonsoft.Json.Linq;

namespace RQM
{
    public struct matchIDs
    {
        /// <summary>
        /// All five fields are null in a default-initialized instance.
        /// </summary>
        public string mid, name, artis, custom_link, mode;
    };
}

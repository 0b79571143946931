/*
 * Holds the metadata, loaded assembly, live instance and settings of one add-on, and forwards
 * events from the add-on to the owning Controller, tagged with the add-on's name, only while the
 * item is enabled.
 */
using System;
using System.Reflection;

namespace Addons
{
    public class Addonitem
    {
        private Controller father;
        public EventInfo smsg;
        public Addonitem()
        {
            // Every item starts with is_ufc false, including those built with the Controller
            // overload, which chains to this constructor.
            this.is_ufc = false;
        }
        public Addonitem(Controller self):this()
        {
            father = self;
        }

        public string filename { get; set; }
        public string name { get; set; }
        public string version { get; set; }
        public string description { get; set; }
        public string _namespace { get; set; }
        public string author { get; set; }
        public Assembly addon { get; set; }
        public object Instance { get; set; }
        public Type _type { get; set; }
        public bool enable { get; set; }
        public string enable_str { get; set; }
        public bool can_admin { get; set; }
        public bool have_ico { get; set; }
        public string icon_filename { get; set; }
        public int quickstart { get; set; }
        public bool is_ufc { get; set; }
        /// <summary>
        /// Only items created with the Controller overload have father set, which this forwarding
        /// relies on.
        /// </summary>
        public void getmsg(object sender, EventArgs e)
        {
            if (this.enable == true)
            {
                father.getmsg(sender, e, this.name);
            }
        }
    }
}

/*
 * Holds the descriptive data of one add-on (file, name, version, author, icon, flags) alongside
 * its loaded Assembly, created instance and Type, and relays messages back to a Controller. getmsg
 * has the shape of a plain EventHandler, so it can serve as the handler for an add-on event. When
 * the item is enabled, getmsg hands the sender and arguments to the controller, tagged with this
 * item's name.
 */
using System;
using System.Reflection;
namespace Addons
{
	public class addonitem
	{
		/// <summary>
		/// Only the Controller constructor sets this; the parameterless constructor leaves it null,
		/// so getmsg needs an item built with a controller once enable is true.
		/// </summary>
		private Controller con;
		private string _filename;
		private string _name;
		private string _version;
		private string _description;
		private string __namespace;
		private string _author;
		private Assembly _addon;
		private object _Instance;
		private Type __type;
		/// <summary>
		/// Reflected event metadata; nothing in this class attaches a handler to it.
		/// </summary>
		public EventInfo MessageReceived;
		private bool _enable;
		/// <summary>
		/// No code here keeps this text in step with the enable flag.
		/// </summary>
		private string _enable_str;
		private bool _can_admin;
		private bool _have_ico;
		private string _icon_filename;
		private int _quickstart;
		public string filename
		{
			get
			{
				return _filename;
			}
			set
			{
				_filename = value;
			}
		}
		public string name
		{
			get
			{
				return _name;
			}
			set
			{
				_name = value;
			}
		}
		public string version
		{
			get
			{
				return _version;
			}
			set
			{
				_version = value;
			}
		}
		public string description
		{
			get
			{
				return _description;
			}
			set
			{
				_description = value;
			}
		}
		public string _namespace
		{
			get
			{
				return __namespace;
			}
			set
			{
				__namespace = value;
			}
		}
		public string author
		{
			get
			{
				return _author;
			}
			set
			{
				_author = value;
			}
		}
		public Assembly addon
		{
			get
			{
				return _addon;
			}
			set
			{
				_addon = value;
			}
		}
		public object Instance
		{
			get
			{
				return _Instance;
			}
			set
			{
				_Instance = value;
			}
		}
		public Type _type
		{
			get
			{
				return __type;
			}
			set
			{
				__type = value;
			}
		}
		public bool enable
		{
			get
			{
				return _enable;
			}
			set
			{
				_enable = value;
			}
		}
		public string enable_str
		{
			get
			{
				return _enable_str;
			}
			set
			{
				_enable_str = value;
			}
		}
		public bool can_admin
		{
			get
			{
				return _can_admin;
			}
			set
			{
				_can_admin = value;
			}
		}
		public bool have_ico
		{
			get
			{
				return _have_ico;
			}
			set
			{
				_have_ico = value;
			}
		}
		public string icon_filename
		{
			get
			{
				return _icon_filename;
			}
			set
			{
				_icon_filename = value;
			}
		}
		public int quickstart
		{
			get
			{
				return _quickstart;
			}
			set
			{
				_quickstart = value;
			}
		}
		public addonitem()
		{
		}
		public addonitem(Controller self)
			: this()
		{
			con = self;
		}
		/// <summary>
		/// Passing name lets the controller tell which add-on sent the message, and a disabled item
		/// drops the message without any call.
		/// </summary>
		public void getmsg(object sender, EventArgs e)
		{
			if (enable)
			{
				con.getmsg(sender, e, name);
			}
		}
	}
}

using System;
using System.Reflection;
using System.Runtime.CompilerServices;
namespace Addons
{
	/// <summary>
	/// Holds one loaded plug-in's details, assembly, instance and settings, and relays its chat
	/// messages to the host Controller.
	/// </summary>
	public class addonitem
	{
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
		/// Public field rather than property; it is never read or written inside this class.
		/// </summary>
		public EventInfo MessageReceived;
		private bool _enable;
		/// <summary>
		/// Kept separately from enable and never synchronised with it, so the two can disagree.
		/// </summary>
		private string _enable_str;
		private bool _can_admin;
		private bool _have_ico;
		private string _icon_filename;
		/// <summary>
		/// Stored as an int; this class gives no range or meaning to its values.
		/// </summary>
		private int _quickstart;
		public string filename
		{
			[MethodImpl(MethodImplOptions.NoInlining)]
			get
			{
				return _filename;
			}
			[MethodImpl(MethodImplOptions.NoInlining)]
			set
			{
				_filename = value;
			}
		}
		public string name
		{
			[MethodImpl(MethodImplOptions.NoInlining)]
			get
			{
				return _name;
			}
			[MethodImpl(MethodImplOptions.NoInlining)]
			set
			{
				_name = value;
			}
		}
		public string version
		{
			[MethodImpl(MethodImplOptions.NoInlining)]
			get
			{
				return _version;
			}
			[MethodImpl(MethodImplOptions.NoInlining)]
			set
			{
				_version = value;
			}
		}
		public string description
		{
			[MethodImpl(MethodImplOptions.NoInlining)]
			get
			{
				return _description;
			}
			[MethodImpl(MethodImplOptions.NoInlining)]
			set
			{
				_description = value;
			}
		}
		public string _namespace
		{
			[MethodImpl(MethodImplOptions.NoInlining)]
			get
			{
				return __namespace;
			}
			[MethodImpl(MethodImplOptions.NoInlining)]
			set
			{
				__namespace = value;
			}
		}
		public string author
		{
			[MethodImpl(MethodImplOptions.NoInlining)]
			get
			{
				return _author;
			}
			[MethodImpl(MethodImplOptions.NoInlining)]
			set
			{
				_author = value;
			}
		}
		public Assembly addon
		{
			[MethodImpl(MethodImplOptions.NoInlining)]
			get
			{
				return _addon;
			}
			[MethodImpl(MethodImplOptions.NoInlining)]
			set
			{
				_addon = value;
			}
		}
		public object Instance
		{
			[MethodImpl(MethodImplOptions.NoInlining)]
			get
			{
				return _Instance;
			}
			[MethodImpl(MethodImplOptions.NoInlining)]
			set
			{
				_Instance = value;
			}
		}
		public Type _type
		{
			[MethodImpl(MethodImplOptions.NoInlining)]
			get
			{
				return __type;
			}
			[MethodImpl(MethodImplOptions.NoInlining)]
			set
			{
				__type = value;
			}
		}
		public bool enable
		{
			[MethodImpl(MethodImplOptions.NoInlining)]
			get
			{
				return _enable;
			}
			[MethodImpl(MethodImplOptions.NoInlining)]
			set
			{
				_enable = value;
			}
		}
		public string enable_str
		{
			[MethodImpl(MethodImplOptions.NoInlining)]
			get
			{
				return _enable_str;
			}
			[MethodImpl(MethodImplOptions.NoInlining)]
			set
			{
				_enable_str = value;
			}
		}
		public bool can_admin
		{
			[MethodImpl(MethodImplOptions.NoInlining)]
			get
			{
				return _can_admin;
			}
			[MethodImpl(MethodImplOptions.NoInlining)]
			set
			{
				_can_admin = value;
			}
		}
		public bool have_ico
		{
			[MethodImpl(MethodImplOptions.NoInlining)]
			get
			{
				return _have_ico;
			}
			[MethodImpl(MethodImplOptions.NoInlining)]
			set
			{
				_have_ico = value;
			}
		}
		public string icon_filename
		{
			[MethodImpl(MethodImplOptions.NoInlining)]
			get
			{
				return _icon_filename;
			}
			[MethodImpl(MethodImplOptions.NoInlining)]
			set
			{
				_icon_filename = value;
			}
		}
		public int quickstart
		{
			[MethodImpl(MethodImplOptions.NoInlining)]
			get
			{
				return _quickstart;
			}
			[MethodImpl(MethodImplOptions.NoInlining)]
			set
			{
				_quickstart = value;
			}
		}
		[MethodImpl(MethodImplOptions.NoInlining)]
		public addonitem()
		{
		}
		[MethodImpl(MethodImplOptions.NoInlining)]
		public addonitem(Controller self)
			: this()
		{
			// This Controller receives every forwarded message; it is set only by this
			// constructor.
			con = self;
		}
		[MethodImpl(MethodImplOptions.NoInlining)]
		public void getmsg(object sender, EventArgs e)
		{
			// Messages arriving while the plug-in is disabled are dropped here, not queued;
			// re-enabling does not replay them.
			if (enable)
			{
				// Forwards the message with this plug-in's name so the host can tell which plug-in
				// it came from.
				con.getmsg(sender, e, name);
			}
		}
	}
}

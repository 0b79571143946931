using System;
using System.Runtime.CompilerServices;

namespace SelneDex;

/// <summary>
/// Plain data holder. Setters store values unchanged: strings stay null and flags 0 until set, and
/// no format is checked. Binary serialization under [Serializable] records the private field names,
/// so renaming a field breaks data already stored.
/// </summary>
[Serializable]
public partial class DanmuInfo
{
	private string logText;

	private string userId;

	private string bilibiliUid;

	private string nickName;

	private string dateTime;

	private int adminFlag;

	private int memberFlag;

	private int vipFlag;

	private string roomId;

	private string extraInfo;

	private string messageType;

	public string logtext
	{
		[MethodImpl(MethodImplOptions.NoInlining)]
		get
		{
			return logText;
		}
		[MethodImpl(MethodImplOptions.NoInlining)]
		set
		{
			logText = value;
		}
	}

	/// <summary>
	/// Marked obsolete, so callers get a compiler warning. It uses its own field, and nothing keeps
	/// it in step with bilibiliuid.
	/// </summary>
	[Obsolete]
	public string uid
	{
		[MethodImpl(MethodImplOptions.NoInlining)]
		get
		{
			return userId;
		}
		[MethodImpl(MethodImplOptions.NoInlining)]
		set
		{
			userId = value;
		}
	}

	public string bilibiliuid
	{
		[MethodImpl(MethodImplOptions.NoInlining)]
		get
		{
			return bilibiliUid;
		}
		[MethodImpl(MethodImplOptions.NoInlining)]
		set
		{
			bilibiliUid = value;
		}
	}

	public string nickname
	{
		[MethodImpl(MethodImplOptions.NoInlining)]
		get
		{
			return nickName;
		}
		[MethodImpl(MethodImplOptions.NoInlining)]
		set
		{
			nickName = value;
		}
	}

	public string datetime
	{
		[MethodImpl(MethodImplOptions.NoInlining)]
		get
		{
			return dateTime;
		}
		[MethodImpl(MethodImplOptions.NoInlining)]
		set
		{
			dateTime = value;
		}
	}

	/// <summary>
	/// These flags are ints and accept any value. Nothing here restricts them to 0 or 1.
	/// </summary>
	public int admin
	{
		[MethodImpl(MethodImplOptions.NoInlining)]
		get
		{
			return adminFlag;
		}
		[MethodImpl(MethodImplOptions.NoInlining)]
		set
		{
			adminFlag = value;
		}
	}

	public int member
	{
		[MethodImpl(MethodImplOptions.NoInlining)]
		get
		{
			return memberFlag;
		}
		[MethodImpl(MethodImplOptions.NoInlining)]
		set
		{
			memberFlag = value;
		}
	}

	public int vip
	{
		[MethodImpl(MethodImplOptions.NoInlining)]
		get
		{
			return vipFlag;
		}
		[MethodImpl(MethodImplOptions.NoInlining)]
		set
		{
			vipFlag = value;
		}
	}

	public string roomid
	{
		[MethodImpl(MethodImplOptions.NoInlining)]
		get
		{
			return roomId;
		}
		[MethodImpl(MethodImplOptions.NoInlining)]
		set
		{
			roomId = value;
		}
	}

	public string extra_info
	{
		[MethodImpl(MethodImplOptions.NoInlining)]
		get
		{
			return extraInfo;
		}
		[MethodImpl(MethodImplOptions.NoInlining)]
		set
		{
			extraInfo = value;
		}
	}

	public string type
	{
		[MethodImpl(MethodImplOptions.NoInlining)]
		get
		{
			return messageType;
		}
		[MethodImpl(MethodImplOptions.NoInlining)]
		set
		{
			messageType = value;
		}
	}

	[MethodImpl(MethodImplOptions.NoInlining)]
	public DanmuInfo()
	{
	}
}

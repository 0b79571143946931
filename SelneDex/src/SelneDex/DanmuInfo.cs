/*
 * Serializable record of eleven values, each held in a private field and exposed unchanged through
 * a property of the same type with a lowercase name, with no validation or conversion.
 */
using System;

namespace SelneDex;

[Serializable]
public partial class DanmuInfo
{
	private string logText;

	private string userId;

	private string bilibiliUid;

	private string nickName;

	/// <summary>
	/// Kept as a string; the class does no date parsing or formatting.
	/// </summary>
	private string dateTime;

	/// <summary>
	/// Plain ints with no range check; any value a caller sets is stored.
	/// </summary>
	private int adminFlag;

	private int memberFlag;

	private int vipFlag;

	private string roomId;

	private string extraInfo;

	private string messageType;

	public string logtext
	{
		get
		{
			return logText;
		}
		set
		{
			logText = value;
		}
	}

	/// <summary>
	/// Marked Obsolete, so code that uses uid gets a warning; it reads and writes userId, which is
	/// separate from bilibiliuid.
	/// </summary>
	[Obsolete]
	public string uid
	{
		get
		{
			return userId;
		}
		set
		{
			userId = value;
		}
	}

	public string bilibiliuid
	{
		get
		{
			return bilibiliUid;
		}
		set
		{
			bilibiliUid = value;
		}
	}

	public string nickname
	{
		get
		{
			return nickName;
		}
		set
		{
			nickName = value;
		}
	}

	public string datetime
	{
		get
		{
			return dateTime;
		}
		set
		{
			dateTime = value;
		}
	}

	public int admin
	{
		get
		{
			return adminFlag;
		}
		set
		{
			adminFlag = value;
		}
	}

	public int member
	{
		get
		{
			return memberFlag;
		}
		set
		{
			memberFlag = value;
		}
	}

	public int vip
	{
		get
		{
			return vipFlag;
		}
		set
		{
			vipFlag = value;
		}
	}

	public string roomid
	{
		get
		{
			return roomId;
		}
		set
		{
			roomId = value;
		}
	}

	public string extra_info
	{
		get
		{
			return extraInfo;
		}
		set
		{
			extraInfo = value;
		}
	}

	public string type
	{
		get
		{
			return messageType;
		}
		set
		{
			messageType = value;
		}
	}

	public DanmuInfo()
	{
	}
}

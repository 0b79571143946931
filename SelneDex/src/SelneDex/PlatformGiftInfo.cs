using System;
using System.Runtime.CompilerServices;

namespace SelneDex;

/// <summary>
/// Plain gift record. Values are stored as given, and url is not validated. The [Serializable]
/// field-name rule of DanmuInfo applies here too.
/// </summary>
[Serializable]
public class PlatformGiftInfo
{
	private string logText;

	private string giftUrl;

	private string realRoomId;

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

	public string url
	{
		[MethodImpl(MethodImplOptions.NoInlining)]
		get
		{
			return giftUrl;
		}
		[MethodImpl(MethodImplOptions.NoInlining)]
		set
		{
			giftUrl = value;
		}
	}

	public string real_roomid
	{
		[MethodImpl(MethodImplOptions.NoInlining)]
		get
		{
			return realRoomId;
		}
		[MethodImpl(MethodImplOptions.NoInlining)]
		set
		{
			realRoomId = value;
		}
	}

	[MethodImpl(MethodImplOptions.NoInlining)]
	public PlatformGiftInfo()
	{
	}
}

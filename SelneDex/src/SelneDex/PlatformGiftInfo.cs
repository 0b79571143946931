/*
 * Serializable record of three strings (log text, a URL and a room id), each stored and returned
 * unchanged by a property with no checks.
 */
using System;

namespace SelneDex;

[Serializable]
public class PlatformGiftInfo
{
	private string logText;

	private string giftUrl;

	private string realRoomId;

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

	public string url
	{
		get
		{
			return giftUrl;
		}
		set
		{
			giftUrl = value;
		}
	}

	public string real_roomid
	{
		get
		{
			return realRoomId;
		}
		set
		{
			realRoomId = value;
		}
	}

	public PlatformGiftInfo()
	{
	}
}

/*
 * Declares the delegate types used as callback signatures: two that take the record types, two
 * that take an exception (one with an extra string) and one that takes an int count.
 */
using System;
using System.Net.Sockets;
using System.IO.Compression;
using Newtonsoft.Json.Linq;
using Newtonsoft.Json;


namespace SelneDex;

public partial class Public
{
	[Serializable]
	public delegate void MyDelegate(DanmuInfo dmmsg);

	[Serializable]
	public delegate void MyDelegate2(PlatformGiftInfo dmmsg);

	[Serializable]
	public delegate void MyDeExceptionlegate(Exception ex);

	[Serializable]
	public delegate void MyDeExceptionlegate2(Exception ex, string original);

	[Serializable]
	public delegate void PeopleCountHandler(int RPC);

	public Public()
	{
	}
}

using System;
using System.Timers;

namespace SelneDex
{
	/// <summary>
	/// 回调相关方法
	/// </summary>
	public partial class Public
	{
		/// <summary>
		/// 收到热门排名的委托
		/// </summary>
		/// <param name="RPC">返回的热门排名</param>
		public delegate void RoomPeopleChangedHandler(int RPC);
	}

}

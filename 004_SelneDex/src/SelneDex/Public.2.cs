using System;
using System.Timers;

namespace SelneDex
{
	/// <summary>
	/// 回调相关方法
	/// </summary>
	public class Public
	{
		/// <summary>
		/// 接收弹幕包的委托
		/// </summary>
		/// <param name="dmmsg">返回的数据结构体</param>
		public delegate void MyDelegate(DanmuInfo dmmsg);

		/// <summary>
		/// 收到错误后的委托
		/// </summary>
		/// <param name="ex">返回的错误</param>
		public delegate void MyDeExceptionlegate(Exception ex);

		/// <summary>
		/// 收到热门排名的委托
		/// </summary>
		/// <param name="RPC">返回的热门排名</param>
		public delegate void RPCC(int RPC);
	}

}

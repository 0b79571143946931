/*
 * Declares what a danmu source must provide: settable room state (room ID, people count, a
 * DanmuInfo list, a log4net logger, an InProcess flag), Start taking a room name and Stop, queries
 * returning room info as a JObject and a fan count, and three events for log and people-count
 * changes.
 */
using log4net;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;

namespace SelneDex
{
    public interface IDanMu
    {
        // 属性
        bool InProcess { get; set; }

        bool forbidden_way2 { get; set; }

        int RoomPeopleCount { get; set; }

        List<DanmuInfo> DanmuList { get; set; }

        // 弹幕日志
        ILog logger { get; set; }

        // 房间ID
        string RoomID { get; set; }

        // 方法
        void Start(string RoomName);

        void Stop();

        JObject GetRoomInfo();

        int GetRoomFans();

        // 事件
        event Public.MyDelegate AddDMLOG;
        event Public.RoomPeopleChangedHandler RPCHasChanged;
        event Public.MyDeExceptionlegate Add_Exception_Log;
        /// <summary>
        /// Only logtext is required, so a bare call is logged as a system message, with uid
        /// "system" and zero admin, member and vip flags.
        /// </summary>
        void AddNewLog(string logtext, string uid = "system", string nickname = "系统消息", string datetime = "未记录", int admin = 0, int member = 0, int vip = 0,string bilibiliuid = "null");
        void AddNewExceptionLog(Exception ex);
    }
}

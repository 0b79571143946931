/*
 * Declares the contract for a room client: start by room name, stop, query room info and fan
 * count, and raise events for logs and people-count changes.
 */
using System.Collections.Generic;
using Newtonsoft.Json.Linq;

namespace SelneDex
{
    public interface IDanMu
    {
        bool InProcess { get; set; }
        bool forbidden_way2 { get; set; }
        int RoomPeopleCount { get; set; }
        List<DanmuInfo> DanmuInfos { get; set; }
        bool DebugMode { get; set; }
        string RoomID { get; set; }
        void Start(string RoomName);
        void Stop();
        /// <summary>
        /// Room details come back as an untyped Newtonsoft JObject rather than a typed model.
        /// </summary>
        JObject GetRoomInfo();
        int GetRoomFans();

        event Public.MyDelegate AddDMLOG;
        event Public.PeopleCountHandler RPCHasChanged;
        event Public.MyDeExceptionlegate AddExceptionLog;
        event Public.MyDeExceptionlegate2 AddDMExcepitonLog;
        event Public.MyDelegate2 AddPlatformGiftInfo;
        void AddNewExceptionLog(System.Exception ex);
    }
}

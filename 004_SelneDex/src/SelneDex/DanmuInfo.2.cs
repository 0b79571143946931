using System;

namespace SelneDex
{
    /// <summary>
    /// Every auto-property's backing field, including the obsolete Uid, goes into the serialized
    /// form, so renaming or removing one changes what stored messages can be read back. Strings
    /// start empty and ints at -1, so unset values are never null.
    /// </summary>
    [Serializable()]//添加序列化标识
    public class DanmuInfo
    {
        /// <summary>
        /// 日志记录
        /// </summary>
        public string logtext { get; set; } = "";

        /// <summary>
        /// 用户uid
        /// </summary>
        [Obsolete]
        public string Uid { get; set; } = "";

        /// <summary>
        /// 用户bilibiliuid
        /// </summary>
        public string bilibiliuid { get; set; } = "";

        /// <summary>
        /// 用户昵称
        /// </summary>
        public string nickname { get; set; } = "";

        /// <summary>
        /// 时间
        /// </summary>
        public string datetime { get; set; } = "";

        /// <summary>
        /// 用户是否为管理员
        /// </summary>
        public int admin { get; set; } = -1;

        /// <summary>
        /// 用户身份
        /// </summary>
        public int member { get; set; } = -1;

        /// <summary>
        /// 用户是否为高级会员
        /// 0会员1年费会员
        /// </summary>
        public int VipLevel { get; set; } = -1;

        /// <summary>
        /// 对应直播房间
        /// </summary>
        public string roomid { get; set; } = "";

        /// <summary>
        /// 额外信息
        /// </summary>
        public string extra_info { get; set; } = "";

        /// <summary>
        /// 消息类型
        /// </summary>
        public string MessageType { get; set; } = "";
    }
}

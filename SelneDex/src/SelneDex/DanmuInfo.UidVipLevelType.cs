using System;

namespace SelneDex
{
    /// <summary>
    /// The members of the second version that DanmuInfo.cs does not hold. Their backing fields go
    /// into the serialized form too, so renaming or removing one changes what stored messages can
    /// be read back. Uid starts empty and the ints at -1.
    /// </summary>
    public partial class DanmuInfo
    {
        /// <summary>
        /// 用户uid
        /// </summary>
        [Obsolete]
        public string Uid { get; set; } = "";

        /// <summary>
        /// 用户是否为高级会员
        /// 0会员1年费会员
        /// </summary>
        public int VipLevel { get; set; } = -1;

        /// <summary>
        /// 消息类型
        /// </summary>
        public string MessageType { get; set; } = "";
    }
}

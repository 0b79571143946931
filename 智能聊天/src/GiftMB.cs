/*
 * One gift thank-you template. TKGift sends the MB of the entry whose Name equals the gift.
 */
namespace 智能聊天
{
    /// <summary>
    /// 礼物感谢模板：礼物名与它的感谢语
    /// </summary>
    public class GiftMB
    {
        public string Name { get; set; }
        public string MB { get; set; }
    }
}

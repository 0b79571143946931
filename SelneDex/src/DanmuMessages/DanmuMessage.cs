/*
 * Plain struct holding sender name, message text and extra string data.
 */
namespace DanmuMessages {
    internal struct DanmuMessage
    {
        public string SenderName;
        public string MessageText;
        public string ExtraData;
    }
}

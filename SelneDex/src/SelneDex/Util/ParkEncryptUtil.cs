/*
 * Encodes text by turning each UTF-8 byte into three letters, one for each decimal digit of the
 * byte, where digit d maps to the table entry at index d.
 */
using System.Linq;
using System.Text;

namespace SelneDex.Util
{
    public class ParkEncryptUtil
    {
        static char[] digitTable;
        static ParkEncryptUtil()
        {
            digitTable = new[] { 'A', 'B', 'C', 'D', 'E', 'F', 'G', 'H', 'I', 'J', 'K' };
        }

        /// <summary>
        /// 加密
        /// </summary>
        public static string encrypt(string text)
        {
            var bytes = Encoding.UTF8.GetBytes(text);
            StringBuilder stringBuilder = new StringBuilder();
            for (int i = 0; i < bytes.Length; i++)
            {
                byte num = bytes[i];
                // Hundreds, tens and units digits in that order, for example byte 65 gives digits
                // 0, 6 and 5, which become "AGF", so the output is always three times the byte
                // count.
                char value = digitTable[num / 100 % 10];
                stringBuilder.Append(value);
                value = digitTable[num / 10 % 10];
                stringBuilder.Append(value);
                value = digitTable[num % 10];
                stringBuilder.Append(value);
            }
            return stringBuilder.ToString();
        }
    }
}

/*
 * Splits a bracketed message payload into strings with two independent passes and joins their
 * results. The first pass splits with a regex, but only when the first match has a length in a
 * window set by errorPointer. The second pass cuts the payload after its last regex match, rewraps
 * it and parses it as a JSON array. A pass whose condition fails returns a one-element default
 * array, so Parse always returns at least one entry.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System.Collections.Generic;
using System.Text.RegularExpressions;
using dmTFmcOd1obbRXeyLM;

namespace SelneDex.Util
{
    public class FRModelForBilibili
    {
        //依据这段数据反序列化得到实际的弹幕信息
        public string[] Parse(string ppsv, int errorPointer)                            //传入弹幕信息与错误数
        {
            // The input needs at least two characters; exactly two leaves an empty string, and a
            // shorter input makes Substring throw.
            ppsv = ppsv.Substring(1, ppsv.Length - 2);                                  //移除首尾的括号
            var result = new List<string>();                                            //准备好空的列表
            var strs = ParseArray(ppsv, errorPointer);                    //1 数组转换
            var strs2 = ParseJson(ppsv, errorPointer);                   //2 JSON转换
            result.AddRange(strs); result.AddRange(strs2);                              //放入列表中
            return result.ToArray();                                                    //返回列表
        }

        #region 数组转换
        static string[] ParseArray(string ppsv, int errorPointer)
        {
            var result = new[] { ResourceStrings.qxPIIU9vrg(32) };                           //初始化result

            var reg = new Regex(ResourceStrings.qxPIIU9vrg(40));

            if (reg.IsMatch(ppsv))
            {
                var s = reg.Match(ppsv).Length;
                // The split is used only when the first match is between errorPointer and
                // errorPointer + 17 characters long; with errorPointer 10, lengths 10 through 27
                // qualify.
                if (s >= errorPointer && s <= errorPointer + 17)
                {
                    result = reg.Split(ppsv);
                }
            }
            return result;
        }
        #endregion

        #region JSON解析
        static string[] ParseJson(string ppsv, int errorPointer)
        {
            var result = new[] { ResourceStrings.qxPIIU9vrg(32) };

            // The JSON pass runs only if the trimmed text does not end with the resource string or
            // errorPointer is over 1000; otherwise the default array is returned.
            var _se = ppsv; if (ppsv.Substring(ppsv.Length - 1) != ResourceStrings.qxPIIU9vrg(66) || errorPointer > 1000)
            {
                var reg = new Regex(ResourceStrings.qxPIIU9vrg(72));
                // Keeps everything up to 14 characters past the start of the last match; a last
                // match at index 50 keeps the first 64 characters.
                var matches = reg.Matches(ppsv); _se = ppsv.Substring(0, matches[matches.Count - 1].Index + 7 + 7);
                _se += ResourceStrings.qxPIIU9vrg(106); _se = ResourceStrings.qxPIIU9vrg(114) + _se + ResourceStrings.qxPIIU9vrg(120);
                //解析后放到result中
                try
                {
                    // Each array element is stored in its ToString form, in the same order as in
                    // the array.
                    var rawData = JsonConvert.DeserializeObject<JArray>(_se); result = new string[rawData.Count]; var xxx = 0; foreach (var item in rawData)
                    {
                        result[xxx++] = item.ToString();                        //转换为string类型数据
                    }
                }
                catch (JsonReaderException)
                {
                    // Text that does not parse as JSON yields the default one-element array.
                    return result;
                }
            }
            return result;
        }
        #endregion
    }
}

/*
 * One question-and-answer entry. FindQA measures how many of Q's characters appear in a chat line,
 * and returns A when the share is high enough.
 */
namespace 智能聊天
{
    /// <summary>
    /// 问答条目：问题与回答
    /// </summary>
    public class QA
    {
        public string Q { get; set; }
        public string A { get; set; }
    }
}

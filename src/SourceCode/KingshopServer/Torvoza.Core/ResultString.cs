/*
 * Carries a numeric code, a message and a string result together.
 */
namespace Torvoza.Core
{
    /// <summary>
    /// 返回结果（字符串）
    /// </summary>
    public class ResultString
    {
        public int Code { get; set; }

        public string Message { get; set; }

        public string Result { get; set; }
    }
}

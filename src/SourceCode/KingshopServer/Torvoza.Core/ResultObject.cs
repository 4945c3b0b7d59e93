/*
 * Carries a numeric code, a message and an untyped result together.
 */
namespace Torvoza.Core
{
    /// <summary>
    /// 返回结果（对象）
    /// </summary>
    public class ResultObject
    {
        public int Code { get; set; }

        public string Message { get; set; }

        public object Result { get; set; }
    }
}

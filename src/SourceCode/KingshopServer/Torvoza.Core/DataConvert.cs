/*
 * Culture-invariant conversions that treat null and DBNull as empty text; the number and boolean
 * conversions parse that text.
 */
using System;
using System.Globalization;

namespace Torvoza.Core
{
    /// <summary>
    /// 数据转换
    /// </summary>
    public static class DataConvert
    {
        /// <summary>
        /// 转为字符串，null/DBNull 为空串
        /// </summary>
        public static string ToString(object value)
        {
            return value == null || value == DBNull.Value ? "" : Convert.ToString(value, CultureInfo.InvariantCulture);
        }

        public static DateTime ToDateTime(object value)
        {
            // Convert gives DateTime.MinValue for null but throws InvalidCastException for DBNull.
            return Convert.ToDateTime(value, CultureInfo.InvariantCulture);
        }

        public static string ConvertToString(this object value)
        {
            return ToString(value);
        }

        /// <summary>
        /// 转为整数，空值或非数字为 0
        /// </summary>
        public static int ConvertToInt(this object value)
        {
            decimal number;
            // NumberStyles.Any accepts separators and exponents, and the cast truncates toward
            // zero: "12.9" gives 12, "-3.7" gives -3. A value beyond the int range throws
            // OverflowException.
            return decimal.TryParse(ToString(value).Trim(), NumberStyles.Any, CultureInfo.InvariantCulture, out number) ? (int)number : 0;
        }

        /// <summary>
        /// true、1、"1"、"true"（不分大小写）为真
        /// </summary>
        public static bool ConvertToBool(this object value)
        {
            string text = ToString(value).Trim();
            // A boolean true becomes "True" and matches; " 1 " matches after trimming; "yes" is
            // false.
            return text == "1" || text.Equals("true", StringComparison.OrdinalIgnoreCase);
        }
    }
}

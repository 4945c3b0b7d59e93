/*
 * Builds a select-list fragment that sums the numbered size columns S1 to Sn, each under an
 * aliased name.
 */
using System.Collections.Generic;

namespace Torvoza.Common.Dal
{
    /// <summary>
    /// 尺码字段
    /// </summary>
    public static class SizeField
    {
        /// <summary>
        /// SUM(prefixS1) aliasS1, … , SUM(prefixSn) aliasSn
        /// </summary>
        public static string GetSizeSinglSumField(int sizeCount, string prefix, string alias)
        {
            List<string> fields = new List<string>();
            // Numbering starts at 1: count 2, prefix "A." and alias "T" give SUM(A.S1) TS1,
            // SUM(A.S2) TS2, and a count below 1 adds no fields.
            for (int i = 1; i <= sizeCount; i++)
                fields.Add("SUM(" + prefix + "S" + i + ") " + alias + "S" + i);
            return string.Join(", ", fields);
        }
    }
}

/*
 * Appends exception records to a daily text file and swallows its own failures, so logging never
 * hides the error being logged.
 */
using System;
using System.IO;

namespace Torvoza.Core
{
    /// <summary>
    /// 日志：按日写入程序目录下的 Log/yyyyMMdd.log
    /// </summary>
    public class Log
    {
        public static readonly Log Instance = new Log();

        /// <summary>
        /// 记录异常及其SQL，本身不抛出异常
        /// </summary>
        public void SaveLog(string source, Exception ex, string sql)
        {
            // Any directory or file error is dropped here, so callers can log and then rethrow
            // their own exception.
            try
            {
                string folder = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Log");
                Directory.CreateDirectory(folder);
                // Example file name: 20260105.log. Each entry is a timestamp, the source, the
                // exception with its stack trace and the SQL.
                File.AppendAllText(Path.Combine(folder, DateTime.Now.ToString("yyyyMMdd") + ".log"),
                    DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") + " " + source + Environment.NewLine
                    + ex + Environment.NewLine + sql + Environment.NewLine);
            }
            catch
            {
            }
        }
    }
}

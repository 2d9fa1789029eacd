/*
 * Delegate types, a file-name lookup giving empty text for a missing file, and a Unix-milliseconds
 * DateTime extension.
 */
using System;

namespace Tools
{
    public delegate T FuncDelegate<T>();

    public delegate TResult FuncDelegate<TResult, T>(T arg);

    /// <summary>
    /// Inside namespace Tools this class hides System.IO.File, so code there names the system class
    /// in full.
    /// </summary>
    public static class File
    {
        // 文件存在时返回文件名, 否则返回空
        public static string GetFileName(string strPath)
        {
            return System.IO.File.Exists(strPath) ? System.IO.Path.GetFileName(strPath) : "";
        }
    }

    public static class DateTimeExtension
    {
        public static long GetTimestampMs(this DateTime dtTime)
        {
            return new DateTimeOffset(dtTime).ToUnixTimeMilliseconds();
        }
    }
}

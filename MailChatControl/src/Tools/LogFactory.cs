/*
 * Appends a timestamped exception dump to error.log in the application's base folder, under a lock
 * so writers in this process don't interleave.
 */
using System;

namespace Tools
{
    public static class LogFactory
    {
        private static object mLockObject = new object();

        public static void WriteError(Exception ex)
        {
            lock (mLockObject)
                System.IO.File.AppendAllText(System.IO.Path.Combine(AppContext.BaseDirectory, "error.log"), string.Format("{0:yyyy-MM-dd HH:mm:ss.fff} {1}\n", DateTime.Now, ex));
        }
    }
}

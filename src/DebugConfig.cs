/*
 * Writes a message to the debug output, prefixed with the local time to the millisecond.
 */
using System;
using System.Diagnostics;

namespace WelriDor
{
    public static class DebugConfig
    {
        public static void Log(string message)
        {
            Debug.WriteLine(DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fff") + " " + message);
        }
    }
}

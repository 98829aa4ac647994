// Stand-in for the host: the one log of the stand-in world - BepInEx log lines, Unity's logged exceptions and host notes.
using System;
using System.Collections.Generic;

namespace ValheimStandIn
{
    public static class HostLog
    {
        public static readonly List<string> Lines = new List<string>();
        public static event Action<string> Written;
        public static int ExceptionCount { get; private set; }

        public static void Write(string line)
        {
            Lines.Add(line);
            Written?.Invoke(line);
        }

        public static void Exception(Exception e, string where)
        {
            ExceptionCount++;
            Write("[Error  : Unity Log] " + e.GetType().Name + " in " + where + ": " + e.Message + Environment.NewLine + e.StackTrace);
        }
    }
}

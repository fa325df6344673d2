// Stand-in for the maker's Velletra.Base.Core: debug output, its file logger, the time and file helpers.
using System;
using System.Collections.Generic;
using System.IO;
using Velletra.Base.Collections;

namespace Velletra.Base.Core
{
    public static class DebugOutput
    {
        public delegate void MessageEventDelegate(string category, string message);

        static readonly object sync = new object();
        static MessageEventDelegate handlers;
        // messages from the start, handed to each handler added until the first is removed
        static List<Pair<string, string>> early = new List<Pair<string, string>>();

        public static event MessageEventDelegate MessageEvent
        {
            add
            {
                lock (sync)
                {
                    handlers += value;
                    early?.ForEach(p => value(p.A, p.B));
                }
            }
            remove
            {
                lock (sync)
                {
                    handlers -= value;
                    early = null;
                }
            }
        }

        public static void Log(string message) { Raise("log", message); }
        public static void Info(string message) { Raise("info", message); }
        public static void Warning(string message) { Raise("warning", message); }
        public static void Error(string message) { Raise("error", message); }

        static void Raise(string category, string message)
        {
            MessageEventDelegate h;
            lock (sync)
            {
                early?.Add(new Pair<string, string>(category, message));
                h = handlers;
            }
            h?.Invoke(category, message);
        }
    }

    public class DebugOutputLogger
    {
        readonly HashSet<string> categories = new HashSet<string>();

        public DebugOutputLogger(string path, bool append)
        {
            if (!append)
                File.WriteAllText(path, "");
            DebugOutput.MessageEvent += (c, m) =>
            {
                lock (categories)
                    if (categories.Contains(c))
                        File.AppendAllText(path, $"{DateTime.Now:s} {c}: {m}\n");
            };
        }

        public void LogCategory(string category)
        {
            lock (categories)
                categories.Add(category);
        }
    }

    public static class DateTimeCache
    {
        public static DateTime UtcNow => DateTime.UtcNow;
    }

    public static class FileHelpers
    {
        public static string FindNextIncrementalFile(string folder, string prefix, string suffix, string extension)
        {
            for (int i = 1; ; i++)
            {
                var path = Path.Combine(folder, prefix + i + suffix + extension);
                if (!File.Exists(path))
                    return path;
            }
        }

        public static void EnsureDirectoryExists(string folder)
        {
            Directory.CreateDirectory(folder);
        }
    }
}

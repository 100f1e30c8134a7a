/*
 * Reads and writes small JSON objects on disk so separate processes can share them. Reads retry
 * briefly and return null for anything that is not a JSON object, and writes go to a temporary
 * file that is then swapped in, so a reader never sees a half-written file. The typed getters turn
 * a parsed map's values into text, numbers, flags or string lists, using a fallback when the key
 * is absent or null.
 */
using System;
using System.Collections.Generic;
using System.Collections;
using System.Diagnostics;
using System.IO;
using System.Text;
using System.Threading;
using System.Web.Script.Serialization;

namespace RalneTec
{
    internal static class Json
    {
        public static Dictionary<string, object> Read(string path)
        {
            // A file being rewritten can be unreadable for an instant, so try a few times.
            const int tries = 5;
            // Up to five reads about 15 ms apart; a missing folder returns at once, but a missing
            // file in an existing folder still costs all five tries.
            for (int attempt = 0; ; attempt++)
            {
                var map = ReadOnce(path);
                if (map != null || attempt == tries - 1 || !Directory.Exists(Path.GetDirectoryName(path))) return map;
                Thread.Sleep(15);
            }
        }

        private static Dictionary<string, object> ReadOnce(string path)
        {
            string text;
            try
            {
                // A leading byte order mark is removed so the serializer sees the JSON itself.
                text = File.ReadAllText(path, Encoding.UTF8).TrimStart('\uFEFF');
            }
            catch (IOException) { return null; }
            catch (UnauthorizedAccessException) { return null; }
            catch (ArgumentException) { return null; }
            // Valid JSON that is an array or a plain value gives null through the cast, the same
            // as unparsable text.
            try { return new JavaScriptSerializer().DeserializeObject(text) as Dictionary<string, object>; }
            catch (ArgumentException) { return null; }
            catch (InvalidOperationException) { return null; }
        }

        public static void Write(string path, object value)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            // The process id in the temporary name keeps two processes writing the same file from
            // sharing one temporary file.
            var tmp = path + "." + Process.GetCurrentProcess().Id + ".tmp";
            File.WriteAllText(tmp, new JavaScriptSerializer().Serialize(value), new UTF8Encoding(false));
            // A reader holding the file open can make the swap fail for a moment.
            // Brief contention is the normal case, not an error.
            for (int attempt = 0; ; attempt++)
            {
                try
                {
                    // Replace needs an existing target; the first write of a file moves the
                    // temporary file into place instead.
                    if (File.Exists(path)) File.Replace(tmp, path, null);
                    else File.Move(tmp, path);
                    return;
                }
                catch (IOException) { if (attempt == 50) throw; }
                catch (UnauthorizedAccessException) { if (attempt == 50) throw; }
                // The swap is tried 51 times, 20 ms apart, before the last error is thrown.
                Thread.Sleep(20);
            }
        }

        public static string Text(IDictionary<string, object> map, string key, string fallback = null)
        {
            object v;
            return map != null && map.TryGetValue(key, out v) && v != null ? Convert.ToString(v) : fallback;
        }

        public static long Number(IDictionary<string, object> map, string key, long fallback = 0)
        {
            object v;
            // Convert.ToInt64 throws on text that is not a number, so only a missing or null value
            // takes the fallback.
            return map != null && map.TryGetValue(key, out v) && v != null ? Convert.ToInt64(v) : fallback;
        }

        public static bool Flag(IDictionary<string, object> map, string key, bool fallback)
        {
            object v;
            // Only a real boolean counts; a string such as "true" gives the fallback.
            return map == null || !map.TryGetValue(key, out v) || !(v is bool) ? fallback : (bool)v;
        }

        public static List<string> Strings(IDictionary<string, object> map, string key)
        {
            var list = new List<string>();
            object v;
            // A string is itself enumerable, so it is excluded to avoid splitting it into
            // characters; a missing key gives an empty list.
            if (map != null && map.TryGetValue(key, out v) && v is IEnumerable && !(v is string))
                foreach (var item in (IEnumerable)v) list.Add(Convert.ToString(item));
            return list;
        }
    }
}

/*
 * Reads an INI file into a dictionary of sections, each mapping keys to values, with
 * case-insensitive section and key names. Load reads the whole file with sharing allowed and
 * retries if the file is locked. It then assigns each key=value line to the most recent [section]
 * header. Get and SectionNames read the result.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;

namespace DranoNix
{
    // Minimal INI reader.
    internal class Ini
    {
        public readonly Dictionary<string, Dictionary<string, string>> Sections
            = new Dictionary<string, Dictionary<string, string>>(StringComparer.OrdinalIgnoreCase);

        public Ini() { }

        public static Ini Load(string path)
        {
            Ini ini = new Ini();
            if (!File.Exists(path)) return ini;
            // Keys that come before any header go into the section named by the empty string.
            string cur = string.Empty;
            // Share with anything else holding the file rather than
            // failing on a file lock.
            foreach (string raw in ReadLinesShared(path))
            {
                string line = raw.Trim();
                // Lines that start with ';' or '#' are whole-line comments. A ';' after a value
                // stays part of the value.
                if (line.Length == 0 || line.StartsWith(";") || line.StartsWith("#")) continue;
                if (line.StartsWith("[") && line.EndsWith("]"))
                {
                    cur = line.Substring(1, line.Length - 2).Trim();
                    continue;
                }
                int eq = line.IndexOf('=');
                // Lines with no '=', or with '=' as the first character (an empty key), are
                // skipped.
                if (eq <= 0) continue;
                // A section is created only when it gets its first key, so headers with no keys
                // never show up in Sections or SectionNames.
                if (!ini.Sections.ContainsKey(cur))
                    ini.Sections[cur] = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
                // A repeated key in the same section overwrites the earlier value.
                ini.Sections[cur][line.Substring(0, eq).Trim()] = line.Substring(eq + 1).Trim();
            }
            return ini;
        }

        private static IEnumerable<string> ReadLinesShared(string path)
        {
            for (int i = 0; ; i++)
            {
                try
                {
                    // ReadWrite | Delete sharing lets the file be opened while another handle has
                    // it open for writing or deleting.
                    using (FileStream fs = new FileStream(path, FileMode.Open, FileAccess.Read,
                        FileShare.ReadWrite | FileShare.Delete))
                    using (StreamReader sr = new StreamReader(fs, Encoding.Default))
                    {
                        List<string> lines = new List<string>();
                        string ln;
                        while ((ln = sr.ReadLine()) != null) lines.Add(ln);
                        // All lines are collected before returning, so the file is closed before
                        // Load starts parsing.
                        return lines;
                    }
                }
                catch (IOException)
                {
                    // On the first six IOExceptions (i = 0 to 5) it sleeps 100 ms and retries. The
                    // seventh failure is rethrown.
                    if (i > 5) throw;
                    System.Threading.Thread.Sleep(100);
                }
            }
        }

        /// <summary>
        /// Returns def when either the section or the key is missing.
        /// </summary>
        public string Get(string section, string key, string def = "")
        {
            Dictionary<string, string> sec;
            string val;
            if (Sections.TryGetValue(section, out sec) && sec.TryGetValue(key, out val))
                return val;
            return def;
        }

        public IEnumerable<string> SectionNames { get { return Sections.Keys; } }
    }
}

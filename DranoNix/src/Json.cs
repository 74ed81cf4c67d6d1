/*
 * Builds a flat JSON object as text from string, int and bool members, kept in the order they were
 * added. Keys are not checked for duplicates, and ToString wraps the comma-joined members in
 * braces.
 */
using System.Collections.Generic;
using System.Globalization;
using System.Text;

namespace DranoNix
{
    // Minimal JSON object writer.
    internal class Json
    {
        private readonly List<string> parts = new List<string>();

        public void Add(string k, string v) { parts.Add(Q(k) + ":" + Q(v)); }
        public void Add(string k, int v) { parts.Add(Q(k) + ":" + v.ToString(CultureInfo.InvariantCulture)); }
        public void Add(string k, bool v) { parts.Add(Q(k) + ":" + (v ? "true" : "false")); }

        public override string ToString() { return "{" + string.Join(",", parts) + "}"; }

        private static string Q(string s)
        {
            StringBuilder sb = new StringBuilder("\"");
            foreach (char c in s ?? string.Empty)
            {
                if (c == '"' || c == '\\') sb.Append('\\').Append(c);
                else if (c < 0x20) sb.AppendFormat("\\u{0:x4}", (int)c);
                else sb.Append(c);
            }
            return sb.Append('"').ToString();
        }
    }
}

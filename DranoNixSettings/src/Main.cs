/*
 * Runs the settings window and supplies its helpers: reading and rewriting settings.ini, launching
 * the companion executable, and storing a light or dark theme choice in the current user's
 * registry. The ini is parsed into [RouteN] sections held as RuleRow objects, and every other line
 * is kept verbatim so saving can put it back. SaveIni, SetSection and SetValue each re-read the
 * file before writing, so they work on the current disk contents rather than on what the caller
 * last loaded. The process helpers share one argument-quoting rule and differ in whether they
 * capture output, wait, or open a console.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Diagnostics;
using System.Text;
using System.Text.RegularExpressions;
using System.Windows.Forms;
using Microsoft.Win32;

namespace DranoNixSettings
{
    /// <summary>
    /// One [RouteN] section. Flags stay as the raw strings "0"/"1", and the initializers are the
    /// values used when a key is missing. Unrecognised keys go into Extra so that SaveIni writes
    /// them back.
    /// </summary>
    internal class RuleRow
    {
        public string Name = "", Sender = "", Recipients = "", SubjectFormat = "";
        public string ReadWorkOrder = "0", Fallback = "0", Enabled = "1";
        public Dictionary<string, string> Extra = new Dictionary<string, string>();
    }

    static class App
    {
        public static string ProgDir = AppDomain.CurrentDomain.BaseDirectory;
        /// <summary>
        /// The WOM_DATA environment variable, when set, replaces the shared application-data
        /// folder.
        /// </summary>
        public static string DataDir = Environment.GetEnvironmentVariable("WOM_DATA")
            ?? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "WO Mailer");
        /// <summary>
        /// Recomputed on each access, so assigning DataDir later redirects every read and write.
        /// </summary>
        public static string IniPath { get { return Path.Combine(DataDir, "settings.ini"); } }
        public static string Exe { get { return Path.Combine(ProgDir, "DranoNix.exe"); } }

        [STAThread]
        static void Main()
        {
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
            Application.Run(new MainForm());
        }

        public static List<string> ReadLines()
        {
            // A missing file reads as empty, so ReadIni then yields no routes and no globals.
            if (!File.Exists(IniPath)) return new List<string>();
            // FileShare.ReadWrite lets the file be read while another process still holds it open
            // for writing.
            using (var fs = new FileStream(IniPath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
            using (var r = new StreamReader(fs, Encoding.Default))
            {
                var o = new List<string>();
                string l;
                while ((l = r.ReadLine()) != null) o.Add(l);
                return o;
            }
        }

        /// <summary>
        /// Sorts each line into exactly one bucket: it becomes part of the current route, or it is
        /// kept verbatim in other. Key/value lines outside routes are also copied into global.
        /// </summary>
        public static void ReadIni(out List<string> other, out List<RuleRow> rules,
                                   out Dictionary<string, string> global)
        {
            other = new List<string>();
            rules = new List<RuleRow>();
            global = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            RuleRow cur = null;
            foreach (var line in ReadLines())
            {
                var hdr = Regex.Match(line, @"^\s*\[(.+?)\]\s*$");
                if (hdr.Success)
                {
                    // The match is case-sensitive and needs digits, so "[route1]" or "[Route]"
                    // counts as an ordinary section.
                    if (Regex.IsMatch(hdr.Groups[1].Value, @"^Route\d+$"))
                    {
                        cur = new RuleRow(); rules.Add(cur);
                    }
                    else { cur = null; other.Add(line); }
                    // Header lines of routes are dropped, since SaveIni regenerates them.
                    continue;
                }
                // Key and value are trimmed; "  Name = Night shift  " gives key "Name" and value
                // "Night shift".
                var kv = Regex.Match(line, @"^\s*([A-Za-z0-9_]+)\s*=\s*(.*?)\s*$");
                if (cur != null)
                {
                    // Blank or comment lines inside a route are not kept anywhere, so they vanish
                    // on the next save.
                    if (!kv.Success) continue;
                    string k = kv.Groups[1].Value, v = kv.Groups[2].Value;
                    switch (k)
                    {
                        case "Name": cur.Name = v; break;
                        case "Sender": cur.Sender = v; break;
                        case "Recipients": cur.Recipients = v; break;
                        case "SubjectFormat": cur.SubjectFormat = v; break;
                        case "ReadWorkOrder": cur.ReadWorkOrder = v; break;
                        case "Fallback": cur.Fallback = v; break;
                        case "Enabled": cur.Enabled = v; break;
                        default: cur.Extra[k] = v; break;
                    }
                }
                else
                {
                    other.Add(line);
                    // Keys from every non-route section share this one dictionary, compared
                    // case-insensitively, and a later occurrence overwrites an earlier one.
                    if (kv.Success) global[kv.Groups[1].Value] = kv.Groups[2].Value;
                }
            }
            // migration: old single-route ini
            string rec; global.TryGetValue("Recipients", out rec);
            // Only when the file has no route sections and a non-empty global Recipients, a single
            // enabled route is built from the global keys with ReadWorkOrder on.
            if (rules.Count == 0 && !string.IsNullOrEmpty(rec))
            {
                string ws, sf;
                global.TryGetValue("WatchSender", out ws); global.TryGetValue("SubjectFormat", out sf);
                rules.Add(new RuleRow
                {
                    Name = "Work Orders", Sender = ws ?? "", Recipients = rec,
                    SubjectFormat = sf ?? "", ReadWorkOrder = "1"
                });
            }
        }

        // Rewrites settings.ini preserving other sections; routes are renumbered.
        public static void SaveIni(List<RuleRow> rules)
        {
            List<string> other; List<RuleRow> old; Dictionary<string, string> g;
            // Reloads from disk to get the non-route lines; the routes read here are discarded in
            // favour of the caller's list.
            ReadIni(out other, out old, out g);
            // These global keys are dropped because the route sections now carry them. The filter
            // applies to every kept line, including lines in other sections.
            var keep = other.Where(l => !Regex.IsMatch(l,
                @"^\s*(WatchSender|Recipients|SubjectFormat)\s*=")).ToList();
            while (keep.Count > 0 && keep[keep.Count - 1].Trim() == "") keep.RemoveAt(keep.Count - 1);
            // Routes are numbered from 1 in list order, so routes read from [Route2] and [Route7]
            // are saved as [Route1] and [Route2].
            int n = 0;
            foreach (var r in rules)
            {
                n++;
                keep.Add("");
                keep.Add("[Route" + n + "]");
                keep.Add("Name=" + r.Name);
                keep.Add("Sender=" + r.Sender);
                keep.Add("Recipients=" + r.Recipients);
                keep.Add("SubjectFormat=" + r.SubjectFormat);
                keep.Add("ReadWorkOrder=" + r.ReadWorkOrder);
                keep.Add("Fallback=" + r.Fallback);
                keep.Add("Enabled=" + r.Enabled);
                // Extra keys follow the fixed keys in dictionary enumeration order.
                foreach (var kv in r.Extra) keep.Add(kv.Key + "=" + kv.Value);
            }
            // Written with the system default code page it was read with, so no character is lost.
            File.WriteAllLines(IniPath, keep, Encoding.Default);
        }

        // Replaces (or adds) a whole section, written at the end of the file.
        public static void SetSection(string section, params KeyValuePair<string, string>[] values)
        {
            var lines = new List<string>();
            bool in_ = false;
            foreach (var l in ReadLines())
            {
                var h = Regex.Match(l, @"^\s*\[(.+?)\]\s*$");
                // Ordinal, case-sensitive comparison. Every section with this name is skipped,
                // including repeated ones, while lines before the first header are always kept.
                if (h.Success) in_ = h.Groups[1].Value == section;
                if (!in_) lines.Add(l);
            }
            while (lines.Count > 0 && lines[lines.Count - 1].Trim() == "") lines.RemoveAt(lines.Count - 1);
            // Trailing blanks were trimmed first, so exactly one blank line separates the new
            // section from the rest.
            lines.Add("");
            lines.Add("[" + section + "]");
            foreach (var kv in values) lines.Add(kv.Key + "=" + kv.Value);
            File.WriteAllLines(IniPath, lines, Encoding.Default);
        }

        // Touches ONE setting in one section — never rewrites/reorders the ini.
        public static void SetValue(string section, string key, string value)
        {
            var lines = new List<string>();
            bool in_ = false, done = false;
            foreach (var l in ReadLines())
            {
                var h = Regex.Match(l, @"^\s*\[(.+?)\]\s*$");
                if (h.Success)
                {
                    // The section ended without the key, so it is inserted just before the next
                    // header and stays inside its section.
                    if (in_ && !done) { lines.Add(key + "=" + value); done = true; }
                    in_ = h.Groups[1].Value == section;
                }
                else if (in_ && Regex.IsMatch(l, @"^\s*" + Regex.Escape(key) + @"\s*="))
                {
                    // Only the first matching line is replaced. Later duplicates of the key in the
                    // same section are skipped, so one line remains.
                    if (!done) { lines.Add(key + "=" + value); done = true; }
                    continue;
                }
                lines.Add(l);
            }
            if (!done)
            {
                // If in_ is still true, the target section was last in the file and the key is
                // appended to it. Otherwise the section is created.
                if (!in_) { lines.Add(""); lines.Add("[" + section + "]"); }
                lines.Add(key + "=" + value);
            }
            File.WriteAllLines(IniPath, lines, Encoding.Default);
        }

        public static Dictionary<string, object> RunJson(params string[] args)
        {
            // Start failure, an exception while reading output, or a deserialisation error all
            // come back as null.
            try
            {
                var psi = new ProcessStartInfo(Exe, Quote(args))
                {
                    UseShellExecute = false, CreateNoWindow = true,
                    RedirectStandardOutput = true, RedirectStandardError = true
                };
                using (var p = Process.Start(psi))
                {
                    // Standard error is drained alongside, so a child that fills that pipe cannot
                    // block while standard output is read.
                    p.ErrorDataReceived += (s, e) => { }; p.BeginErrorReadLine();
                    string outp = p.StandardOutput.ReadToEnd();
                    // ReadToEnd already returns at end of stream. The bounded wait keeps a child
                    // that closed its output but did not exit from hanging the caller.
                    p.WaitForExit(30000);
                    // Anything printed before the first brace is ignored, and the JSON is assumed
                    // to run from there to the end of the output.
                    int i = outp.IndexOf('{');
                    if (i < 0) return null;
                    return new System.Web.Script.Serialization.JavaScriptSerializer()
                        .Deserialize<Dictionary<string, object>>(outp.Substring(i));
                }
            }
            catch { return null; }
        }

        public static int RunHidden(params string[] args)
        {
            var psi = new ProcessStartInfo(Exe, Quote(args))
            { UseShellExecute = false, CreateNoWindow = true, WindowStyle = ProcessWindowStyle.Hidden };
            // Blocks the calling thread until the child exits. Exceptions from starting the
            // process reach the caller.
            using (var p = Process.Start(psi)) { p.WaitForExit(); return p.ExitCode; }
        }

        public static void RunConsole(params string[] args)
        {
            // Does not wait and does not capture output, so the child's window shows its own
            // console.
            Process.Start(new ProcessStartInfo(Exe, Quote(args)) { UseShellExecute = true });
        }

        public static string Quote(string[] args)
        {
            // An argument is quoted when it contains a space or is empty: {"-x", "a b", ""}
            // becomes -x "a b" "".
            return string.Join(" ", args.Select(a => a.Contains(" ") || a.Length == 0 ? "\"" + a + "\"" : a));
        }

        public static string S(Dictionary<string, object> j, string k)
        {
            object v;
            // A null dictionary, a missing key and a null value all give "", so callers can chain
            // lookups on a failed RunJson result.
            return j != null && j.TryGetValue(k, out v) && v != null ? Convert.ToString(v) : "";
        }

        public const string BuyUrl = "https://vendor.example/wo-mailer.html";

        public static void OpenUrl(string url)
        {
            string[] cand = {
                Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles),
                    @"Google\Chrome\Application\chrome.exe"),
                Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86),
                    @"Google\Chrome\Application\chrome.exe"),
                Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                    @"Google\Chrome\Application\chrome.exe")
            };
            // The candidates are tried in array order, and the first executable that exists is
            // used.
            string chrome = cand.FirstOrDefault(File.Exists);
            try
            {
                // With no browser found, the shell opens the URL with its default handler. Any
                // start failure is ignored.
                if (chrome != null) Process.Start(chrome, url);
                else Process.Start(new ProcessStartInfo(url) { UseShellExecute = true });
            }
            catch { }
        }
    }

    class Palette
    {
        public Color Bg, Panel, Edit, Text, Dim, Gold, Teal, Red, Border, Log, OnAccent;
        static Color H(string s) { return ColorTranslator.FromHtml(s); }
        public static Palette Dark()
        {
            return new Palette {
                Bg = H("#0F1722"), Panel = H("#16212F"), Edit = H("#1B2638"),
                Text = H("#E6EDF5"), Dim = H("#9FB0C4"), Gold = H("#F5B301"),
                Teal = H("#36CFC9"), Red = H("#FF6B6B"), Border = H("#2A3A52"),
                Log = H("#070B11"), OnAccent = H("#0F1722") };
        }
        public static Palette Light()
        {
            return new Palette {
                Bg = H("#F3F5F8"), Panel = H("#FFFFFF"), Edit = H("#FFFFFF"),
                Text = H("#17202B"), Dim = H("#5B6B7E"), Gold = H("#A06F00"),
                Teal = H("#0E7C77"), Red = H("#C62828"), Border = H("#C9D2DE"),
                Log = H("#FAFBFC"), OnAccent = H("#FFFFFF") };
        }
        public static string Load()
        {
            try
            {
                // Only the exact string "light" selects the light palette. A missing key, another
                // value or a registry error all give "dark".
                using (var k = Registry.CurrentUser.OpenSubKey(@"Software\WO Mailer"))
                    if (k != null && (k.GetValue("Theme") as string) == "light") return "light";
            }
            catch { }
            return "dark";
        }
        public static void Save(string n)
        {
            // Failures to create or write the key are ignored, so the choice just isn't
            // remembered.
            try { using (var k = Registry.CurrentUser.CreateSubKey(@"Software\WO Mailer"))
                    k.SetValue("Theme", n); } catch { }
        }
    }
}

/*
 * Loads a mail router's configuration and logging, and parses raw e-mail text. Cfg.Load merges
 * built-in defaults with settings.ini, builds the [RouteN] rules and clips the enabled ones to the
 * RulesLimit from License.GetState. It also decrypts any SmtpPasswordEnc or ClientSecretEnc
 * values. Matching then picks the rules for a sender, and Protect rewrites settings.ini so those
 * secrets are stored DPAPI-encrypted. Mime splits a message into headers and body and walks its
 * multipart tree to pull out the first plain-text body and every picture part as raw bytes. Logger
 * is a shared static sink that writes to disk only once DataDir is set; decryption and picture
 * failures are reported through it rather than thrown.
 */
using System;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using System.Text.RegularExpressions;
using System.Collections.Generic;
using System.Security.Cryptography;

namespace DranoNix
{
    // =====================================================================
    // Logger — appends to <DataDir>\Logs\DranoNix_yyyy-MM.log (one file per
    // month). Best-effort; logging must never break the mail flow.
    static class Logger
    {
        /// <summary>
        /// Root folder for the Logs subfolder; while it is null, Write only echoes to the console
        /// (when Echo is set) and writes nothing to disk.
        /// </summary>
        public static string DataDir;
        public static bool Echo;                       // true: mirror each line to the console as well.
        /// <summary>
        /// Serialises file appends between threads of this process; other processes are tolerated
        /// through FileShare.ReadWrite and the retry loop.
        /// </summary>
        static readonly object gate = new object();

        public static void Write(string level, string msg)
        {
            // The level is padded to five characters so messages line up, e.g. "INFO " and
            // "ERROR".
            string line = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") + "  " + level.PadRight(5) + "  " + msg;
            if (Echo) {
                try {
                    // The previous colour is restored after each line so later console output is
                    // unaffected; any console failure, such as having no console, is swallowed.
                    ConsoleColor prev = Console.ForegroundColor;
                    Console.ForegroundColor = level == "ERROR" ? ConsoleColor.Red
                                            : level == "WARN"  ? ConsoleColor.Yellow : ConsoleColor.Gray;
                    Console.WriteLine(line);
                    Console.ForegroundColor = prev;
                } catch { }
            }
            if (DataDir == null) return;
            lock (gate)
            {
                string dir = Path.Combine(DataDir, "Logs");
                // The name is recomputed on every call, so the first write in a new month opens a
                // new yyyy-MM file.
                string file = Path.Combine(dir, "DranoNix_" + DateTime.Now.ToString("yyyy-MM") + ".log");
                // Up to five attempts with 150 ms pauses while the file is locked; after the fifth
                // IOException the line is dropped silently. A permission error gives up at once
                // since retrying cannot help.
                for (int attempt = 0; attempt < 5; attempt++)
                {
                    try {
                        Directory.CreateDirectory(dir);
                        using (FileStream fs = new FileStream(file, FileMode.Append, FileAccess.Write, FileShare.ReadWrite))
                        { byte[] b = Encoding.UTF8.GetBytes(line + "\r\n"); fs.Write(b, 0, b.Length); }
                        return;
                    } catch (IOException) { Thread.Sleep(150); }
                    catch (UnauthorizedAccessException) { return; }
                }
            }
        }
    }

    // =====================================================================
    // Settings — flat key=value INI + the [Route1..n] rule sections.
    class Rule
    {
        /// <summary>
        /// Section keeps the INI header text (e.g. Route3); Name starts equal to it and is replaced
        /// by a name= key.
        /// </summary>
        public string Section = "";
        public string Name = "";
        public string Sender = "";          // ';'-separated, wildcards ok, matched against the sender's address
        public string Recipients = "";      // ';'-separated this rule's mail goes to
        public string SubjectFormat = "";   // optional per-rule override; blank = use the global one
        public bool   ReadWorkOrder;
        public bool   Fallback;              // true = the catch-all rule. Does NOT fire on top of
                                             // a more specific match; only used when nothing else matched.
        public bool   Enabled = true;
        public bool   OverLimit;              // set true when this rule is beyond the licensed rule count — runtime state, not saved

        /// <summary>
        /// Split on ; , or whitespace, then lower-cased; an empty Sender yields no patterns, so the
        /// rule matches no sender.
        /// </summary>
        public string[] Patterns { get { return Cfg.Split(Sender).Select(delegate(string x) { return x.ToLowerInvariant(); }).ToArray(); } }
        /// <summary>
        /// Entries without an '@' are dropped, so stray words in Recipients never become addresses.
        /// </summary>
        public string[] To       { get { return Cfg.Split(Recipients).Where(delegate(string x) { return x.Contains("@"); }).ToArray(); } }

        /// <summary>
        /// True when any pattern matches the whole address; a null sender is treated as empty,
        /// which only a pattern such as * can match.
        /// </summary>
        public bool Matches(string sender)
        {
            string s = (sender ?? "").ToLowerInvariant();
            foreach (string pat in Patterns) if (Cfg.Like(s, pat)) return true;
            return false;
        }
    }

    class Cfg
    {
        /// <summary>
        /// Global keys are case-insensitive, so SmtpPort and smtpport are the same entry and later
        /// assignments overwrite earlier ones.
        /// </summary>
        public readonly Dictionary<string, string> G = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        public readonly List<Rule> Rules = new List<Rule>();
        public string DataDir;

        /// <summary>
        /// Missing keys read as an empty string rather than null, so callers can test .Length
        /// directly.
        /// </summary>
        public string this[string k] { get { string v; return G.TryGetValue(k, out v) ? v : ""; } }

        public static string[] Split(string s)
        {
            return (s ?? "").Split(new[]{';', ',', ' ', '\t', '\r', '\n'}, StringSplitOptions.RemoveEmptyEntries)
                            .Select(delegate(string x) { return x.Trim(); }).Where(delegate(string x) { return x.Length > 0; }).ToArray();
        }
        public static bool Like(string s, string pattern)
        {
            string rx = "^" + Regex.Escape(pattern).Replace("\\*", ".*").Replace("\\?", ".") + "$";
            return Regex.IsMatch(s, rx, RegexOptions.IgnoreCase);
        }

        public static Cfg Load(string dataDir)
        {
            Cfg c = new Cfg { DataDir = dataDir };
            // Defaults go in first so that any key present in settings.ini overwrites them.
            var defaults = new Dictionary<string, string>
            {
                {"FromName", "Plant Work Orders"},
                {"SmtpServer", "127.0.0.1"}, {"SmtpPort", "25"}, {"SmtpSsl", "0"},
                {"SubjectFormat", "Work Order {WO} - {TS}"}, {"KeepDays", "30"}
            };
            foreach (var kv in defaults) c.G[kv.Key] = kv.Value;

            string ini = Path.Combine(dataDir, "settings.ini");
            // The rule being filled; null sends key=value lines to the global map, which covers
            // lines before the first section and inside any section not named RouteN.
            Rule cur = null;
            if (File.Exists(ini))
            {
                foreach (string raw in ReadShared(ini))
                {
                    string line = raw.Trim();
                    Match sec = Regex.Match(line, @"^\[(.+?)\]$");
                    if (sec.Success) {
                        // Only headers of the form Route plus digits (case-sensitive) start a
                        // rule; rules keep file order, which later decides which ones survive the
                        // licence clip.
                        if (Regex.IsMatch(sec.Groups[1].Value, @"^Route\d+$")) { cur = new Rule { Section = sec.Groups[1].Value, Name = sec.Groups[1].Value }; c.Rules.Add(cur); }
                        else cur = null;
                        continue;
                    }
                    // Lines that are not key=value, such as ; comments or blank lines, are
                    // skipped; the value is trimmed on both sides.
                    Match m = Regex.Match(line, @"^([A-Za-z0-9_]+)\s*=\s*(.*?)\s*$");
                    if (!m.Success) continue;
                    string key = m.Groups[1].Value, val = m.Groups[2].Value;
                    if (cur == null) c.G[key] = val;
                    else switch (key.ToLowerInvariant())
                    {
                        case "name": cur.Name = val; break;         case "sender": cur.Sender = val; break;
                        case "recipients": cur.Recipients = val; break; case "subjectformat": cur.SubjectFormat = val; break;
                        // The flags differ in default: ReadWorkOrder and Fallback are on only for
                        // exactly "1", while Enabled is off only for exactly "0", so a missing or
                        // odd value leaves a rule enabled.
                        case "readworkorder": cur.ReadWorkOrder = val == "1"; break;
                        case "enabled": cur.Enabled = val != "0"; break;
                        case "fallback": cur.Fallback = val == "1"; break;
                    }
                }
            }
            // No route sections but a global recipient list: seed one rule from the
            // global keys so that setup keeps delivering.
            if (c.Rules.Count == 0 && c["Recipients"].Length > 0)
                c.Rules.Add(new Rule { Section = "Route1", Name = "Work Orders", Sender = c["WatchSender"],
                                        Recipients = c["Recipients"], SubjectFormat = c["SubjectFormat"], ReadWorkOrder = true });
            // Tier gating: clip the enabled rules to the licensed count, in order, and flag the
            // rest. Only the in-memory copy changes — nothing is written back to settings.ini.
            int allowed = License.GetState(dataDir).RulesLimit;
            int usedSoFar = 0;
            // Example with a limit of 2 and rules A (on), B (off), C (on), D (on): A counts 1, B
            // is skipped, C counts 2, D counts 3 and is disabled and flagged OverLimit. A limit of
            // 0 or less clips nothing.
            if (allowed > 0)
                foreach (Rule r in c.Rules)
                {
                    if (!r.Enabled) continue;
                    if (++usedSoFar > allowed) { r.Enabled = false; r.OverLimit = true; }
                }
            // Decryption runs after parsing, so a decrypted value replaces the blank SmtpPassword=
            // or ClientSecret= line that Protect leaves behind; LocalMachine scope ties the blob
            // to this machine.
            foreach (string plainKey in new[] { "SmtpPassword", "ClientSecret" })
            {
                if (c[plainKey + "Enc"].Length == 0) continue;    // no encrypted value stored
                // On bad base64 or a blob that cannot be unprotected, the error is logged and the
                // plain key keeps the value read from settings.ini, or "" if there was none.
                try
                {
                    byte[] blob = Convert.FromBase64String(c[plainKey + "Enc"]);
                    byte[] clear = ProtectedData.Unprotect(blob, null, DataProtectionScope.LocalMachine);
                    c.G[plainKey] = Encoding.UTF8.GetString(clear);
                }
                catch (Exception ex) { Logger.Write("ERROR", "Could not decrypt " + plainKey + "Enc: " + ex.Message); }
            }
            return c;
        }

        // Read the file while another process may be writing it: shared access, with a few
        // retries when it is locked.
        public static List<string> ReadShared(string path)
        {
            // Up to twelve opens are tried (attempts 0 to 11) with 100 ms pauses; the IOException
            // from the twelfth is rethrown. Any IOException is retried, including a missing file.
            for (int attempt = 0; ; attempt++)
            {
                try {
                    // The share flags let the open succeed while another process holds the file
                    // for writing or deleting; lines are read with Encoding.Default.
                    using (FileStream fs = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete))
                    using (StreamReader sr = new StreamReader(fs, Encoding.Default))
                    { var lines = new List<string>(); string l; while ((l = sr.ReadLine()) != null) lines.Add(l); return lines; }
                } catch (IOException) { if (attempt > 10) throw; Thread.Sleep(100); }
            }
        }

        // Which enabled rules apply to this sender. Specific matches always win; the
        // fallback rules are only used when nothing else matched at all.
        public List<Rule> Matching(string sender)
        {
            var all = Rules.Where(delegate(Rule r) { return r.Enabled && r.Matches(sender); }).ToList();
            var specific = all.Where(delegate(Rule r) { return !r.Fallback; }).ToList();
            return specific.Count > 0 ? specific : all.Where(delegate(Rule r) { return r.Fallback; }).ToList();
        }

        // Encrypt plaintext passwords with DPAPI/LocalMachine and store them as <key>Enc.
        public static void Protect(string dataDir)
        {
            // Rewrites settings.ini in place and does nothing when the file is missing or holds no
            // non-blank plaintext value.
            string ini = Path.Combine(dataDir, "settings.ini");
            if (!File.Exists(ini)) return;
            foreach (string key in new[] { "SmtpPassword", "ClientSecret" })
            {
                // The file is re-read for each key so the second pass sees the first key's
                // rewrite.
                List<string> lines = File.ReadAllLines(ini, Encoding.Default).ToList();
                string plain = null;
                // If the key appears more than once, the last line with a non-blank value is the
                // one encrypted.
                foreach (string l in lines) { Match m = Regex.Match(l, @"^\s*" + key + @"\s*=\s*(.+?)\s*$"); if (m.Success) plain = m.Groups[1].Value; }
                if (string.IsNullOrEmpty(plain)) continue;
                string b64 = Convert.ToBase64String(ProtectedData.Protect(Encoding.UTF8.GetBytes(plain), null, DataProtectionScope.LocalMachine));
                var outp = new List<string>();
                foreach (string l in lines)
                {
                    if (Regex.IsMatch(l, @"^\s*" + key + @"Enc\s*=")) continue;
                    // Example: SmtpPassword=secret becomes SmtpPassword= followed by
                    // SmtpPasswordEnc=<base64>, and old Enc lines are dropped; the blank key means
                    // the next run finds nothing to encrypt. This pattern does not match
                    // SmtpPasswordEnc lines because whitespace or = must follow the key.
                    if (Regex.IsMatch(l, @"^\s*" + key + @"\s*=")) { outp.Add(key + "="); outp.Add(key + "Enc=" + b64); }
                    else outp.Add(l);
                }
                File.WriteAllLines(ini, outp, Encoding.Default);
            }
        }
    }

    // =====================================================================
    // Mime — small MIME/RFC-2822 reader: headers + decoded text (base64 /
    // quoted-printable, charset-aware) + embedded picture parts (image/* or a
    // picture file name), decoded back to raw bytes.
    class MimePart
    {
        /// <summary>
        /// Split lower-cases header names and keeps only the first occurrence of each; Hdr returns
        /// "" for a missing header.
        /// </summary>
        public Dictionary<string, string> H = new Dictionary<string, string>();
        public string Body = "";
        public string Hdr(string k) { string v; return H.TryGetValue(k, out v) ? v : ""; }
    }

    /// <summary>
    /// Bytes holds the decoded payload; Name and ContentType are copied from the part's headers and
    /// may be empty.
    /// </summary>
    class Picture { public byte[] Bytes; public string Name = ""; public string ContentType = ""; }

    static class Mime
    {
        // MIME encoded-words (=?charset?B/Q?...?=) in a header are decoded back to text.
        public static string DecodeWords(string text)
        {
            // Each encoded word is decoded on its own and text between words is left as is. The Q
            // form turns _ into a space and =XX into byte XX, e.g. =?iso-8859-1?Q?a_b?= becomes "a
            // b". An unknown charset or malformed payload returns the word unchanged.
            return Regex.Replace(text ?? "", @"=\?([^?]+)\?([BbQq])\?([^?]*)\?=", delegate(Match m)
            {
                try
                {
                    Encoding enc = Encoding.GetEncoding(m.Groups[1].Value);
                    if (m.Groups[2].Value.ToUpperInvariant() == "B")
                        return enc.GetString(Convert.FromBase64String(m.Groups[3].Value));
                    string q = m.Groups[3].Value.Replace('_', ' ');
                    var bytes = new List<byte>();
                    for (int i = 0; i < q.Length; i++)
                    {
                        if (q[i] == '=' && i + 2 < q.Length) { bytes.Add(Convert.ToByte(q.Substring(i + 1, 2), 16)); i += 2; }
                        else bytes.Add((byte)q[i]);
                    }
                    return enc.GetString(bytes.ToArray());
                }
                catch { return m.Value; }
            });
        }

        /// <summary>
        /// Turns body characters back into bytes one for one for code points up to 255, so
        /// quoted-printable and raw binary bodies survive the string round trip.
        /// </summary>
        public static readonly Encoding Latin1 = Encoding.GetEncoding(28591); // 1:1 byte<->char
        /// <summary>
        /// The first blank line ends the headers, and folded header lines are joined with a single
        /// space, so "Subject: a\r\n b" gives "a b". With no blank line the result has no headers
        /// and an empty body.
        /// </summary>
        public static MimePart Split(string text)
        {
            MimePart p = new MimePart();
            Match m = Regex.Match(text, @"\r?\n\r?\n");
            if (!m.Success) return p;
            string head = Regex.Replace(text.Substring(0, m.Index), @"\r?\n[ \t]+", " ");
            p.Body = text.Substring(m.Index + m.Length);
            foreach (string line in Regex.Split(head, @"\r?\n"))
            {
                Match h = Regex.Match(line, @"^([^:\s]+)\s*:\s*(.*)$");
                if (h.Success) { string k = h.Groups[1].Value.ToLowerInvariant(); if (!p.H.ContainsKey(k)) p.H[k] = h.Groups[2].Value; }
            }
            return p;
        }

        // Raw (undecoded) header block of a whole message.
        public static string HeaderPart(string raw)
        {
            // Uses the same header/body boundary as Split but does no unfolding; a message with no
            // blank line is returned whole.
            Match m = Regex.Match(raw, @"\r?\n\r?\n");
            return m.Success ? raw.Substring(0, m.Index) : raw;
        }

        // Split a multipart body back into its own sub-part strings.
        static IEnumerable<string> Parts(MimePart e, string ct)
        {
            // The boundary may be quoted or bare. With boundary=XYZ the body is cut at each --XYZ:
            // piece 0 is the preamble and skipped, a piece starting with -- follows the closing
            // --XYZ-- and ends the walk, and each kept piece loses the line break ending its
            // boundary line.
            Match bm = Regex.Match(ct, @"boundary\s*=\s*""?([^"";]+)""?", RegexOptions.IgnoreCase);
            if (!bm.Success) yield break;
            string[] parts = e.Body.Split(new[] { "--" + bm.Groups[1].Value.Trim() }, StringSplitOptions.None);
            for (int i = 1; i < parts.Length; i++)
            {
                if (parts[i].StartsWith("--")) yield break;      // closing boundary
                yield return Regex.Replace(parts[i], @"^[ \t]*\r?\n", "");
            }
        }

        // Walk every leaf part of a message's MIME tree and return just the picture
        // attachments/inline images, decoded to raw bytes. Latin-1 maps each char to exactly
        // one byte, so a non-base64 binary payload comes back unchanged.
        public static List<Picture> Images(string text) { var list = new List<Picture>(); Images(text, 0, list); return list; }
        /// <summary>
        /// Depth is capped so nested multiparts or forwarded messages stop after nine levels.
        /// </summary>
        static void Images(string text, int depth, List<Picture> outp)
        {
            if (depth > 8) return;
            MimePart p = Split(text);
            string ct = p.Hdr("content-type"), disp = p.Hdr("content-disposition");
            string name = "";
            // Disposition is searched before content-type, and "name" also matches inside
            // "filename", so a Content-Disposition filename wins over a Content-Type name.
            Match nm = Regex.Match(disp + ";" + ct, @"name\*?\s*=\s*""?([^"";]+)""?", RegexOptions.IgnoreCase);
            if (nm.Success) name = nm.Groups[1].Value.Trim();
            // Containers are never pictures themselves: multipart pieces are walked in order and a
            // message/rfc822 body is parsed as a message of its own.
            if (Regex.IsMatch(ct, @"^\s*multipart/", RegexOptions.IgnoreCase))
                { foreach (string pt in Parts(p, ct)) Images(pt, depth + 1, outp); return; }
            if (Regex.IsMatch(ct, @"^\s*message/rfc822", RegexOptions.IgnoreCase)) { Images(p.Body, depth + 1, outp); return; }
            bool isPic = Regex.IsMatch(ct, @"^\s*image/", RegexOptions.IgnoreCase)
                      || Regex.IsMatch(name, @"\.(png|jpe?g|bmp|gif|tiff?)$", RegexOptions.IgnoreCase);
            if (!isPic) return;
            string enc = p.Hdr("content-transfer-encoding").Trim().ToLowerInvariant();
            try
            {
                // Base64 bodies are stripped of line breaks and other non-alphabet characters
                // before decoding; any other encoding is taken as raw Latin-1 octets. A decoding
                // failure drops only this part and logs a warning.
                byte[] b = enc == "base64" ? Convert.FromBase64String(Regex.Replace(p.Body, @"[^A-Za-z0-9+/=]", ""))
                                            : Latin1.GetBytes(p.Body);
                outp.Add(new Picture { Name = name, ContentType = ct, Bytes = b });
            }
            catch (Exception ex) { Logger.Write("WARN", "Skipped an unreadable picture part (" + name + "): " + ex.Message); }
        }

        /// <summary>
        /// Returns the first non-empty text/plain body found depth-first, or null when there is
        /// none, so an HTML-only message gives null.
        /// </summary>
        public static string Text(string text, int depth = 0)
        {
            if (depth > 8) return null;
            MimePart p = Split(text);
            string ct = p.Hdr("content-type");
            if (Regex.IsMatch(ct, @"^\s*multipart/", RegexOptions.IgnoreCase))
            {
                foreach (string pt in Parts(p, ct)) { string r = Text(pt, depth + 1); if (!string.IsNullOrEmpty(r)) return r; }
                return null;
            }
            // A part with no Content-Type is treated as text/plain with utf-8 as the default
            // charset; any other explicit type yields null so the caller moves on to the next
            // part.
            if (ct.Length > 0 && !Regex.IsMatch(ct, @"^\s*text/plain", RegexOptions.IgnoreCase)) return null;
            string charset = "utf-8";
            Match cm = Regex.Match(ct, @"charset\s*=\s*""?([^"";\s]+)", RegexOptions.IgnoreCase);
            if (cm.Success) charset = cm.Groups[1].Value;
            string enc = p.Hdr("content-transfer-encoding").Trim().ToLowerInvariant();
            try {
                Encoding e = Encoding.GetEncoding(charset);
                if (enc == "base64") return e.GetString(Convert.FromBase64String(Regex.Replace(p.Body, @"[^A-Za-z0-9+/=]", "")));
                string body = p.Body;
                // Soft line breaks (= at line end) are removed before decoding, so "ab=\r\ncd"
                // reads as abcd.
                if (enc == "quoted-printable") body = Regex.Replace(body, @"=\r?\n", "");
                byte[] raw = Latin1.GetBytes(body);     // raw octets first so =XX runs decode correctly
                if (enc == "quoted-printable")
                {
                    var outb = new List<byte>();
                    for (int i = 0; i < raw.Length; i++)
                    {
                        // Example: =3D becomes byte 0x3D, which the charset then turns into text;
                        // an = not followed by two hex digits is kept as a literal byte.
                        if (raw[i] == '=' && i + 2 < raw.Length)
                        {
                            try { outb.Add(Convert.ToByte(Encoding.ASCII.GetString(raw, i + 1, 2), 16)); i += 2; continue; }
                            catch { }
                        }
                        outb.Add(raw[i]);
                    }
                    raw = outb.ToArray();
                }
                // An unknown charset or bad base64 falls through to the catch, which returns the
                // still-encoded body rather than null.
                return e.GetString(raw);
            } catch { return p.Body; }
        }
        public static string AddressOnly(string header)
        {
            Match m = Regex.Match(header ?? "", @"<([^>]+)>");
            return m.Success ? m.Groups[1].Value.Trim() : (header ?? "").Trim().Trim('"');
        }
    }
}

/*
 * Validates signed license keys and turns the result plus trial data into a status JSON that the
 * rest of the program reads back. Check strips the key to letters and digits, checks its prefix,
 * base32-decodes it into an 18-byte body and a 64-byte Ed25519 signature, verifies the signature
 * with the embedded public key, and then reads fields from the body. StatusJson reports either the
 * license, checked against a fixed release date, or a 14-day trial counted from TrialStart.
 * GetState parses that JSON into a State and caches it for ten seconds for each data directory.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Web.Script.Serialization;

namespace DranoNix
{
    internal class LicenseInfo
    {
        public bool Valid;
        public int EditionCode;
        public int Seats;
        public uint Serial;
        public string Issued = string.Empty;
        public string UpdatesUntil = string.Empty;
        public string LicensedTo = string.Empty;
        public string Reason = string.Empty;
        public string Edition = string.Empty;
    }

    internal static class License
    {
        private const string B32 = "ABCDEFGHIJKLMNOPQRSTUVWXYZ234567";
        /// <summary>
        /// Issue and update-until dates in a key are stored as a day count from this epoch.
        /// </summary>
        private static readonly DateTime Epoch = new DateTime(2020, 1, 1, 0, 0, 0, DateTimeKind.Utc);
        /// <summary>
        /// The index is the edition code found in byte 1 of the key body.
        /// </summary>
        public static readonly string[] EditionNames = { "", "personal", "pro", "site", "enterprise" };

        /// <summary>
        /// Lowercases the name, replaces every character that is not a letter, digit, underscore or
        /// whitespace with a space, and collapses whitespace. For example, "  J. Smith-Jones "
        /// becomes "j smith jones".
        /// </summary>
        public static string Normalize(string name)
        {
            string s = (name ?? string.Empty).ToLowerInvariant();
            s = Regex.Replace(s, @"[^\p{L}\p{N}_\s]", " ");
            string[] parts = s.Split(new char[] { ' ', '\t', '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries);
            return string.Join(" ", parts);
        }

        /// <summary>
        /// Decodes 5 bits per character and emits a byte whenever at least 8 bits are buffered.
        /// Fewer than 8 bits left at the end are dropped. For example, "BA" gives buffer 1 and then
        /// 32 with 10 bits, which emits 32 &gt;&gt; 2 = 0x08. Any character outside the alphabet
        /// throws FormatException.
        /// </summary>
        private static byte[] B32Dec(string s)
        {
            int buffer = 0, bits = 0;
            List<byte> outList = new List<byte>();
            foreach (char c in s)
            {
                int v = B32.IndexOf(c);
                if (v < 0) throw new FormatException("bad character");
                buffer = (buffer << 5) | v;
                bits += 5;
                if (bits >= 8)
                {
                    outList.Add((byte)((buffer >> (bits - 8)) & 0xFF));
                    bits -= 8;
                }
                // Masks the buffer to 16 bits so repeated shifting cannot overflow the int. At
                // most 12 bits are ever live.
                buffer &= 0x0000ffff;
            }
            return outList.ToArray();
        }

        private static byte[] Hex(string h)
        {
            // Each pair of hex digits makes one byte. An odd final digit is ignored.
            byte[] b = new byte[h.Length / 2];
            for (int i = 0; i < b.Length; i++) b[i] = Convert.ToByte(h.Substring(i * 2, 2), 16);
            return b;
        }

        private static string Day(int n)
        {
            // 0xffff means "no date" and gives an empty string.
            return n == 0xffff ? string.Empty : Epoch.AddDays(n).ToString("yyyy-MM-dd");
        }

        public static LicenseInfo Check(string name, string key)
        {
            LicenseInfo info = new LicenseInfo();
            info.LicensedTo = (name ?? string.Empty).Trim();
            string clean = Regex.Replace((key ?? string.Empty).ToUpperInvariant(), @"[^A-Z0-9]", string.Empty);
            if (clean.Length == 0) { info.Reason = "No license key entered."; return info; }
            if (!clean.StartsWith("WM1")) { info.Reason = "This is not a WO Mailer key (WO Mailer keys start with WM1-)."; return info; }
            byte[] raw;
            try { raw = B32Dec(clean.Substring(3)); }
            catch { info.Reason = "The key has a typing mistake."; return info; }
            // 82 bytes means an 18-byte signed body followed by a 64-byte signature.
            if (raw.Length != 82) { info.Reason = "The key is incomplete - paste the whole key."; return info; }
            byte[] body = raw.Take(18).ToArray();
            byte[] sig = raw.Skip(18).ToArray();
            if (!Ed25519.Verify(Hex("bfe35341d7cb046c79bb1c536260481b5b20090ed1d0c69a03df318d16d33241"), body, sig))
            {
                info.Reason = "The key is not valid.";
                return info;
            }
            info.EditionCode = body[1];
            // The multi-byte fields are big-endian: bytes 2-3 hold seats, 4-7 the serial, 8-9 the
            // issue day, and 10-11 the updates-until day. Byte 0 is not read.
            info.Seats = (body[2] << 8) | body[3];
            info.Serial = ((uint)body[4] << 24) | ((uint)body[5] << 16) | ((uint)body[6] << 8) | body[7];
            info.Issued = Day((body[8] << 8) | body[9]);
            info.UpdatesUntil = Day((body[10] << 8) | body[11]);
            // An edition code of 0 or one beyond the table falls back to "pro".
            info.Edition = (info.EditionCode > 0 && info.EditionCode < EditionNames.Length) ? EditionNames[info.EditionCode] : "pro";
            byte[] h;
            // Bytes 12-17 must equal the first six bytes of SHA-256 of a fixed prefix plus the
            // normalized name, so the name check ignores case, punctuation and spacing.
            using (SHA256 sha = SHA256.Create()) h = sha.ComputeHash(Encoding.UTF8.GetBytes("dranonix|" + Normalize(name)));
            for (int i = 0; i < 6; i++)
                if (h[i] != body[12 + i])
                { info.Reason = "The Licensed to name does not match this key. Type it exactly as shown on your license e-mail."; return info; }
            info.Valid = true;
            return info;
        }

        public class State
        {
            public string StateName = string.Empty;
            public string Edition = string.Empty;
            public string LicensedTo = string.Empty;
            public string Message = string.Empty;
            public int RulesLimit;
            public bool M365 = true;
            public bool CanSend = true;
        }

        private static State cached;
        private static string cachedFor;
        private static DateTime cachedAt;

        public static State GetState(string dataDir)
        {
            // The EditionNames array acts as the lock object that makes cache reads and writes
            // atomic.
            lock (EditionNames)
            {
                if (cached != null && cachedFor == dataDir && (DateTime.UtcNow - cachedAt).TotalSeconds < 10)
                    return cached;
                State s = new State();
                try
                {
                    string json = StatusJson(dataDir);
                    var d = new JavaScriptSerializer().Deserialize<Dictionary<string, object>>(json);
                    // JavaScriptSerializer returns JSON booleans as bool, and Convert.ToString
                    // turns them into "True" or "False". That is why the checks below turn a flag
                    // off only when the value is exactly "False". A missing flag stays true.
                    Func<string, string> G = k =>
                        d.ContainsKey(k) && d[k] != null
                            ? Convert.ToString(d[k], System.Globalization.CultureInfo.InvariantCulture)
                            : string.Empty;
                    s.StateName = G("state");
                    s.Edition = G("edition");
                    s.LicensedTo = G("licensedTo");
                    s.Message = G("message");
                    // A missing or non-numeric rulesLimit leaves it at 0.
                    int rl; int.TryParse(G("rulesLimit"), out rl); s.RulesLimit = rl;
                    s.M365 = G("m365") != "False";
                    s.CanSend = G("canSend") != "False";
                }
                catch (Exception ex)
                {
                    // On any failure, the State keeps its default true flags and gets an "unknown"
                    // state with the exception text.
                    s.StateName = "unknown";
                    s.Message = "License check failed: " + ex.Message;
                }
                // Failed results are cached as well, so the next attempt waits for the ten-second
                // window to pass.
                cached = s; cachedFor = dataDir; cachedAt = DateTime.UtcNow;
                return s;
            }
        }

        public static string StatusJson(string dataDir)
        {
            Ini ini = Ini.Load(Path.Combine(dataDir, "settings.ini"));
            string lic = ini.Get("License", "LicensedTo", string.Empty);
            string key = ini.Get("License", "Key", string.Empty);
            // With no key, info stays null, and the trial branch runs without a keyProblem member.
            LicenseInfo info = key.Length > 0 ? Check(lic, key) : null;
            Json j = new Json();
            if (info != null && info.Valid)
            {
                // Both dates are yyyy-MM-dd, so an ordinal string comparison orders them by date.
                // An empty updates-until date means updates never end.
                bool underUpdates = info.UpdatesUntil == string.Empty || string.CompareOrdinal("2026-10-31", info.UpdatesUntil) <= 0;
                j.Add("state", underUpdates ? "licensed" : "updates_ended");
                j.Add("edition", info.Edition);
                j.Add("licensedTo", info.LicensedTo);
                j.Add("serial", info.Serial.ToString());
                j.Add("seats", info.Seats);
                j.Add("updatesUntil", info.UpdatesUntil);
                j.Add("rulesLimit", RulesLimit(info.Edition));
                j.Add("m365", info.Edition != "personal");
                j.Add("canSend", underUpdates);
                j.Add("message", underUpdates
                    ? Title(info.Edition) + " - licensed to " + info.LicensedTo + (info.UpdatesUntil != string.Empty ? " - updates until " + info.UpdatesUntil : string.Empty)
                    : "Your updates ended " + info.UpdatesUntil + ", before this version (2026-10-31) was released. Renew updates, or reinstall the version you had.");
                return j.ToString();
            }
            DateTime start = TrialStart(dataDir);
            // Counts whole calendar days since the trial start. For example, a start 3 days ago
            // leaves 11 days, and 14 or more days leaves 0, which gives "expired".
            int used = (int)Math.Floor((DateTime.Now.Date - start.Date).TotalDays);
            int left = Math.Max(0, 14 - used);
            j.Add("state", left > 0 ? "trial" : "expired");
            j.Add("edition", "trial");
            j.Add("daysLeft", left);
            j.Add("trialStarted", start.ToString("yyyy-MM-dd"));
            j.Add("rulesLimit", 0);
            j.Add("m365", true);
            j.Add("canSend", left > 0);
            // Reports why a key that was entered did not validate, while the trial still applies.
            if (info != null) j.Add("keyProblem", info.Reason);
            j.Add("message", left > 0 ? "Free trial - " + left + " day" + (left == 1 ? string.Empty : "s") + " left (all Pro features)" : "The 14-day trial has ended. Enter a license key to keep sending e-mails.");
            return j.ToString();
        }

        private static string Title(string ed)
        {
            return ed == "personal" ? "Personal" : ed == "site" ? "Site" : ed == "enterprise" ? "Enterprise" : "Pro";
        }

        public static int RulesLimit(string ed)
        {
            // Enterprise and any unrecognized edition get 0.
            return ed == "personal" ? 3 : ed == "pro" ? 100 : ed == "site" ? 1000 : 0;
        }

        private static DateTime TrialStart(string dataDir)
        {
            try
            {
                // A TrialStart value stored as yyyy-MM-dd under a fixed HKLM subkey in the 64-bit
                // registry view takes precedence.
                using (Microsoft.Win32.RegistryKey k = Microsoft.Win32.RegistryKey.OpenBaseKey(Microsoft.Win32.RegistryHive.LocalMachine, Microsoft.Win32.RegistryView.Registry64).OpenSubKey(@"SOFTWARE\WO Mailer"))
                {
                    if (k != null)
                    {
                        string v = k.GetValue("TrialStart") as string;
                        DateTime dt;
                        if (v != null && DateTime.TryParseExact(v, "yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture, DateTimeStyles.None, out dt)) return dt;
                    }
                }
            }
            catch { }
            try
            {
                string f = Path.Combine(dataDir, "settings.ini");
                // Without a registry value, the creation time of settings.ini is used.
                if (File.Exists(f)) return File.GetCreationTime(f);
            }
            catch { }
            // If both sources fail, the start is now, which gives a full 14 days.
            return DateTime.Now;
        }
    }
}

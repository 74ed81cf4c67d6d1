/*
 * Keeps an append-only, hash-chained audit ledger of monthly JSON-lines files and checks it
 * afterwards. Each line is a JSON object, a tab and a SHA-256 hex hash. The hash covers the
 * previous line's hash, a newline and the JSON, and the JSON also stores that previous hash as
 * "prev" and a running "seq" number. Append finds the current last hash under a machine-wide mutex
 * plus an exclusive lock file, so concurrent writers cannot fork the chain. Verify walks every
 * file in name order and re-derives each link. AddFacts and AddFromFile add file hashes and sizes
 * before calling Append.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Web.Script.Serialization;

namespace DranoNix
{
    // A permanent, append-only record of what left the building.
    // One JSON object per line; every line carries its own hash and the hash of the line
    // before it. Change anything in a line afterwards and ledger-verify says so.
    internal class LedgerRecord
    {
        /// <summary>
        /// Zero-based index into the name-ordered file list built by Verify.
        /// </summary>
        public int File;            // which ledger file the record is in
        /// <summary>
        /// Counts only non-empty lines, because ReadLines drops blank ones.
        /// </summary>
        public int Line;            // 1-based line number in that file
        /// <summary>
        /// The part of the line before the last tab; it is what the stored hash was computed over.
        /// </summary>
        public string Json;         // exactly as written, tab not included
        /// <summary>
        /// Trimmed text after the last tab; null when the line had no tab.
        /// </summary>
        public string Hash;         // what the line says
        public string Prev;         // what the line says the previous record was
        /// <summary>
        /// Parsed fields; stays null when the JSON could not be deserialized, and then S returns
        /// empty and B returns false.
        /// </summary>
        public Dictionary<string, object> F;

        /// <summary>
        /// Gives an invariant-culture string for a field, or an empty string when there is no
        /// parsed object, no such key or a null value; a seq of 12 reads "12".
        /// </summary>
        public string S(string k) { object v; return F != null && F.TryGetValue(k, out v) && v != null ? Convert.ToString(v, CultureInfo.InvariantCulture) : string.Empty; }
        /// <summary>
        /// True only when the field holds an actual boolean true; a string "true" gives false.
        /// </summary>
        public bool B(string k) { object v; return F != null && F.TryGetValue(k, out v) && v is bool && (bool)v; }
    }

    internal class VerifyResult
    {
        public int Count;
        /// <summary>
        /// Starts true and is cleared by the first Fail; later problems never overwrite it.
        /// </summary>
        public bool Ok = true;
        /// <summary>
        /// Stays the genesis value when no records exist.
        /// </summary>
        public string Head = Ledger.Genesis;
        public string Problem = string.Empty;
        public List<string> Files = new List<string>();
        public List<LedgerRecord> Records = new List<LedgerRecord>();
    }

    internal static class Ledger
    {
        /// <summary>
        /// Stands in as the "prev" of the first record, and LastHash returns it when no ledger
        /// lines exist.
        /// </summary>
        public const string Genesis = "0000000000000000000000000000000000000000000000000000000000000000";
        /// <summary>
        /// Lifts the serializer's default length limit so large records still round-trip.
        /// </summary>
        private static readonly JavaScriptSerializer Js = new JavaScriptSerializer { MaxJsonLength = int.MaxValue };

        public static string Dir(string data) { return Path.Combine(data, "Ledger"); }

        /// <summary>
        /// Lowercase hex, two digits per byte, so a SHA-256 digest becomes 64 characters.
        /// </summary>
        public static string Sha256Hex(byte[] b) { using (SHA256 h = SHA256.Create()) { return Hex(h.ComputeHash(b)); } }
        public static string Sha256Hex(string s) { return Sha256Hex(Encoding.UTF8.GetBytes(s)); }
        /// <summary>
        /// ReadWrite sharing lets a file that another process still has open for writing be hashed.
        /// </summary>
        public static string FileSha256(string path) { using (SHA256 h = SHA256.Create()) using (FileStream s = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite)) { return Hex(h.ComputeHash(s)); } }
        private static string Hex(byte[] h) { StringBuilder sb = new StringBuilder(); foreach (byte x in h) { sb.Append(x.ToString("x2")); } return sb.ToString(); }

        /// <summary>
        /// Runs f while holding two locks: a named mutex across processes and sessions, then an
        /// exclusive handle on a ".lock" file in the ledger folder. The file lock is retried every
        /// 100 ms and its IOException is rethrown after about 100 retries.
        /// </summary>
        private static T Locked<T>(string data, Func<T> f)
        {
            Mutex m = null; bool got = false;
            try
            {
                // Falls back to a session-local mutex when the global namespace cannot be used;
                // with no mutex at all, only the lock file serializes callers.
                try { m = new Mutex(false, @"Global\DranoNixLedger"); } catch { try { m = new Mutex(false, "DranoNixLedger"); } catch { m = null; } }
                // Waits up to 30 s; an abandoned mutex still counts as owned. On a timeout the
                // code goes on to the lock file, and got stays false so ReleaseMutex is skipped.
                if (m != null) { try { got = m.WaitOne(30000); } catch (AbandonedMutexException) { got = true; } }
                Directory.CreateDirectory(Dir(data));
                string lock_ = Path.Combine(Dir(data), ".lock");
                for (int tries = 0; ; tries++)
                {
                    // FileShare.None makes a second opener fail with IOException, which is what
                    // the retry loop waits out; f runs while the handle is held.
                    try { using (new FileStream(lock_, FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None)) { return f(); } }
                    catch (IOException) { if (tries > 100) { throw; } Thread.Sleep(100); }
                }
            }
            finally { if (m != null) { if (got) { m.ReleaseMutex(); } m.Dispose(); } }
        }

        private static List<string> LedgerFiles(string data)
        {
            string d = Dir(data);
            if (!Directory.Exists(d)) { return new List<string>(); }
            // Ordinal name order equals chronological order because the names embed a zero-padded
            // year-month.
            return Directory.GetFiles(d, "DranoNix_Ledger_*.jsonl").OrderBy(x => Path.GetFileName(x), StringComparer.Ordinal).ToList();
        }
        private static List<string> ReadLines(string path)
        {
            List<string> lines = new List<string>();
            // ReadWrite sharing allows reading while Append holds the file open for writing.
            using (FileStream fs = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
            using (StreamReader r = new StreamReader(fs, new UTF8Encoding(false)))
            { string x; while ((x = r.ReadLine()) != null) { if (x.Length > 0) { lines.Add(x); } } }
            return lines;
        }

        // Hash of the last line anywhere in the ledger, and its sequence number.
        private static string LastHash(string data, out long seq)
        {
            seq = 0;
            List<string> files = LedgerFiles(data);
            // Walks from the newest file back, so an empty newest file falls through to the
            // previous month's last line.
            for (int fi = files.Count - 1; fi >= 0; fi--)
            {
                List<string> lines = ReadLines(files[fi]);
                if (lines.Count == 0) { continue; }
                string l = lines[lines.Count - 1];
                int t = l.LastIndexOf('\t');
                // A last line without a tab stops Append rather than letting it chain onto an
                // unknown hash.
                if (t < 0) { throw new InvalidDataException("The last ledger line in " + Path.GetFileName(files[fi]) + " has no hash."); }
                try
                {
                    Dictionary<string, object> o = Js.Deserialize<Dictionary<string, object>>(l.Substring(0, t));
                    object s;
                    if (o.TryGetValue("seq", out s)) { seq = Convert.ToInt64(s, CultureInfo.InvariantCulture); }
                }
                catch { }
                return l.Substring(t + 1).Trim();
            }
            // No files, or only empty ones, means the chain starts from genesis.
            return Genesis;
        }

        public static string Head(string data) { long s; return LastHash(data, out s); }

        // Append one record. Returns the record's own hash.
        public static string Append(string data, IDictionary<string, object> rec)
        {
            // The last hash is read inside the lock, so no other writer can append between reading
            // prev and writing the new line.
            return Locked(data, () =>
            {
                long n; string prev = LastHash(data, out n);
                // Ordinal sorted keys make the serialized JSON byte-stable, and Verify hashes
                // exactly these bytes.
                SortedDictionary<string, object> o = new SortedDictionary<string, object>(StringComparer.Ordinal);
                foreach (KeyValuePair<string, object> kv in rec) { o[kv.Key] = kv.Value; }
                // These overwrite any caller-supplied seq or prev; after a last record with seq
                // 41, the new one gets 42.
                o["seq"] = n + 1; o["prev"] = prev;
                if (!o.ContainsKey("loggedUtc")) { o["loggedUtc"] = DateTime.UtcNow.ToString("yyyy-MM-ddTHH:mm:ss.fffZ", CultureInfo.InvariantCulture); }
                string json = Js.Serialize(o);
                // A record whose prev is P and whose JSON is J is stored with hash SHA-256 of
                // "P\nJ".
                string hash = Sha256Hex(prev + "\n" + json);
                // The file is chosen by local-time month, so the first append of a month starts a
                // new file. The chain still continues from the previous file's last line.
                string file = Path.Combine(Dir(data), "DranoNix_Ledger_" + DateTime.Now.ToString("yyyy-MM", CultureInfo.InvariantCulture) + ".jsonl");
                byte[] bytes = new UTF8Encoding(false).GetBytes(json + "\t" + hash + "\r\n");
                using (FileStream fs = new FileStream(file, FileMode.Append, FileAccess.Write, FileShare.Read))
                { fs.Write(bytes, 0, bytes.Length); fs.Flush(true); }
                return hash;
            });
        }

        public static VerifyResult Verify(string data)
        {
            VerifyResult r = new VerifyResult();
            // The first record must have prev equal to genesis and seq 1.
            string prev = Genesis; long seq = 1;
            List<string> files = LedgerFiles(data);
            for (int fi = 0; fi < files.Count; fi++)
            {
                r.Files.Add(Path.GetFileName(files[fi]));
                List<string> lines = ReadLines(files[fi]);
                for (int li = 0; li < lines.Count; li++)
                {
                    LedgerRecord rec = new LedgerRecord { File = fi, Line = li + 1 };
                    // The last tab is used, so tabs inside the JSON part still split correctly.
                    string l = lines[li]; int t = l.LastIndexOf('\t');
                    string where = Path.GetFileName(files[fi]) + " line " + (li + 1);
                    // A line without a hash does not advance seq or Count, and prev is left as it
                    // was.
                    if (t < 0) { Fail(r, where + ": no hash on the line"); rec.Json = l; r.Records.Add(rec); continue; }
                    rec.Json = l.Substring(0, t); rec.Hash = l.Substring(t + 1).Trim();
                    try { rec.F = Js.Deserialize<Dictionary<string, object>>(rec.Json); } catch { Fail(r, where + ": the record is not readable"); }
                    rec.Prev = rec.S("prev");
                    // After the first failure the checks stop, but every record is still parsed
                    // and collected for the caller.
                    if (r.Ok)
                    {
                        // The checks run in a fixed order: the link first, then the content hash,
                        // then the number. Deleting a record makes the next one's prev differ from
                        // the running hash.
                        if (rec.Prev != prev) { Fail(r, where + " (record " + rec.S("seq") + "): it does not follow the record before it - a record was removed, added or moved"); }
                        else if (Sha256Hex(prev + "\n" + rec.Json) != rec.Hash) { Fail(r, where + " (record " + rec.S("seq") + "): its contents were changed after it was written"); }
                        else if (rec.S("seq") != seq.ToString(CultureInfo.InvariantCulture)) { Fail(r, where + ": record number " + rec.S("seq") + " where " + seq + " was expected"); }
                    }
                    // The chain moves to the line's stated hash even after a failure, so Head is
                    // the last stored hash.
                    prev = rec.Hash ?? prev; seq++; r.Records.Add(rec); r.Count++;
                }
            }
            r.Head = prev;
            return r;
        }
        private static void Fail(VerifyResult r, string why) { if (r.Ok) { r.Ok = false; r.Problem = why; } }

        // Record the facts about a send, with the hashes and sizes of the files it names.
        public static string AddFacts(string data, IDictionary<string, object> facts)
        {
            Dictionary<string, object> o = new Dictionary<string, object>(StringComparer.Ordinal);
            // Null values are dropped before anything is hashed or serialized.
            foreach (KeyValuePair<string, object> kv in facts) { if (kv.Value != null) { o[kv.Key] = kv.Value; } }
            // Each pair maps a path field to the prefix of its derived fields; sentPath naming an
            // existing file adds sentSha256 and sentBytes.
            foreach (string[] pair in new[] { new[] { "inboundPath", "inbound" }, new[] { "sentPath", "sent" } })
            {
                // Paths that are not strings or whose file does not exist are kept as given, but
                // with no hash or size added.
                object p; if (o.TryGetValue(pair[0], out p) && p is string && File.Exists((string)p))
                { o[pair[1] + "Sha256"] = FileSha256((string)p); o[pair[1] + "Bytes"] = new FileInfo((string)p).Length; }
            }
            // Records without an explicit type are logged as sends.
            if (!o.ContainsKey("type")) { o["type"] = "send"; }
            return Append(data, o);
        }

        // From a key=value file, so another process can write the facts and let this one hash them.
        public static string AddFromFile(string data, string kvFile)
        {
            Dictionary<string, object> o = new Dictionary<string, object>(StringComparer.Ordinal);
            foreach (string raw in File.ReadAllLines(kvFile, Encoding.UTF8))
            {
                int q = raw.IndexOf('=');
                // Skips lines with no '=' or with '=' first; only the first '=' splits, so values
                // may contain '='.
                if (q <= 0) { continue; }
                string k = raw.Substring(0, q).Trim(); string v = raw.Substring(q + 1).Trim();
                if (k.Length == 0) { continue; }
                // These two keys become string arrays; "a; b;;" gives ["a","b"]. A repeated key
                // keeps its last value.
                if (k == "to" || k == "rcptReplies") { o[k] = v.Split(new[] { ';' }, StringSplitOptions.RemoveEmptyEntries).Select(x => x.Trim()).Where(x => x.Length > 0).ToArray(); }
                else if (v == "true" || v == "false") { o[k] = v == "true"; }
                else { o[k] = v; }
            }
            foreach (string[] pair in new[] { new[] { "inboundPath", "inbound" }, new[] { "sentPath", "sent" } })
            {
                // Every value parsed here is a string or array; an array under a path key cannot
                // be cast to string.
                object p; if (o.TryGetValue(pair[0], out p) && File.Exists((string)p))
                { o[pair[1] + "Sha256"] = FileSha256((string)p); o[pair[1] + "Bytes"] = new FileInfo((string)p).Length; }
            }
            if (!o.ContainsKey("type")) { o["type"] = "send"; }
            return Append(data, o);
        }
    }
}

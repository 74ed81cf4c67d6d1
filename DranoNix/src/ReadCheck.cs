using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;

namespace DranoNix
{
    // Read tracking: looks each e-mail sent through Microsoft 365 up in its recipients' mailboxes
    // and records in the ledger when it was delivered and when it was read. Works only for
    // recipients in the sender's own Microsoft 365, and needs the Mail.Read permission.
    internal static class ReadCheck
    {
        /// <summary>
        /// One line on what the last Run did, or why it did nothing.
        /// </summary>
        public static string LastNote = string.Empty;

        public static int Run(string data, bool force, TextWriter log)
        {
            Cfg cfg = Cfg.Load(data);
            if (!cfg["SendMethod"].Equals("graph", StringComparison.OrdinalIgnoreCase)) { LastNote = "Read tracking needs sending through Microsoft 365; nothing checked."; return 0; }
            if (cfg["ReadTracking"] == "0") { LastNote = "Read tracking is switched off; nothing checked."; return 0; }
            // The time of the last check is kept in a small file, so the receiver, the hMailServer
            // hook and the report share one 15-minute rhythm.
            string stamp = Path.Combine(data, "readcheck.last");
            DateTime last;
            if (!force && File.Exists(stamp)
                && DateTime.TryParseExact(File.ReadAllText(stamp).Trim(), "yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture, DateTimeStyles.None, out last)
                && (DateTime.Now - last).TotalMinutes < 15)
            {
                LastNote = "Not due yet: the last read check was at " + last.ToString("HH:mm:ss") + ".";
                return 0;
            }
            File.WriteAllText(stamp, DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture));

            string token = Graph.Token(cfg["TenantId"], cfg["ClientId"], cfg["ClientSecret"]);
            VerifyResult v = Ledger.Verify(data);
            Dictionary<string, string> known = States(v);
            DateTime since = DateTime.UtcNow.AddDays(-30);
            int sends = 0, delivered = 0, read = 0, outside = 0;
            foreach (LedgerRecord rec in v.Records)
            {
                DateTime sent;
                if (rec.S("type") != "send" || rec.S("result") != "SENT" || rec.S("method") != "graph" || rec.S("messageId").Length == 0) { continue; }
                if (!DateTime.TryParse(rec.S("sentUtc"), CultureInfo.InvariantCulture, DateTimeStyles.AdjustToUniversal, out sent) || sent < since) { continue; }
                sends++;
                foreach (string to in Recipients(rec))
                {
                    string was;
                    known.TryGetValue(Key(rec.S("id"), to), out was);
                    if (was == "read") { continue; }
                    string url = Engine.GraphBase + "/v1.0/users/" + Uri.EscapeDataString(to) + "/messages?$filter="
                        + Uri.EscapeDataString("internetMessageId eq '" + rec.S("messageId").Replace("'", "''") + "'") + "&$select=isRead,receivedDateTime";
                    Graph.Resp r = Graph.Get(url, token);
                    // A mailbox that is not in this Microsoft 365 cannot be looked into.
                    if (r.Status == 404) { outside++; if (log != null) { log.WriteLine(to + ": not in this Microsoft 365 (" + r.Error + ")"); } continue; }
                    if (r.Status != 200) { throw new Exception("Microsoft 365 refused the read check for " + to + ": " + r.Error); }
                    object value; IDictionary msg = null;
                    if (r.Json.TryGetValue("value", out value) && value is IEnumerable) { msg = ((IEnumerable)value).OfType<IDictionary>().FirstOrDefault(); }
                    if (msg == null) { continue; }
                    bool isRead = msg["isRead"] is bool && (bool)msg["isRead"];
                    string state = isRead ? "read" : "delivered";
                    if (state == was) { continue; }
                    Ledger.AddFacts(data, new Dictionary<string, object>
                    {
                        { "type", "read" }, { "sendId", rec.S("id") }, { "messageId", rec.S("messageId") }, { "recipient", to },
                        { "state", state }, { "receivedDateTime", Convert.ToString(msg["receivedDateTime"], CultureInfo.InvariantCulture) ?? string.Empty },
                        { "checkedUtc", DateTime.UtcNow.ToString("yyyy-MM-ddTHH:mm:ss.fffZ", CultureInfo.InvariantCulture) }
                    });
                    if (isRead) { read++; } else { delivered++; }
                    if (log != null) { log.WriteLine(to + ": " + state + " - '" + rec.S("subject") + "' (" + rec.S("id") + ")"); }
                }
            }
            LastNote = "Checked " + sends + " e-mail(s) sent through Microsoft 365 in the last 30 days: " + read + " newly read, " + delivered + " newly delivered"
                + (outside > 0 ? ", " + outside + " recipient(s) outside this Microsoft 365" : string.Empty) + ".";
            return read;
        }

        private static string Key(string sendId, string recipient) { return sendId + "\n" + recipient.ToLowerInvariant(); }

        // The recipients of a send record; "to" is a list.
        public static List<string> Recipients(LedgerRecord rec)
        {
            object v;
            if (rec.F != null && rec.F.TryGetValue("to", out v) && v is IEnumerable && !(v is string)) { return ((IEnumerable)v).Cast<object>().Select(x => Convert.ToString(x)).ToList(); }
            return Cfg.Split(rec.S("to")).ToList();
        }

        /// <summary>
        /// What the read records say of each send and recipient: "delivered" or "read". Read wins
        /// over delivered, whatever the order of the records.
        /// </summary>
        public static Dictionary<string, string> States(VerifyResult v)
        {
            Dictionary<string, string> d = new Dictionary<string, string>();
            foreach (LedgerRecord rec in v.Records.Where(x => x.S("type") == "read"))
            {
                string k = Key(rec.S("sendId"), rec.S("recipient")), was;
                if (!d.TryGetValue(k, out was) || was != "read") { d[k] = rec.S("state"); }
            }
            return d;
        }

        public static string State(Dictionary<string, string> states, LedgerRecord send, string recipient)
        {
            string s; return states.TryGetValue(Key(send.S("id"), recipient), out s) ? s : string.Empty;
        }
    }
}

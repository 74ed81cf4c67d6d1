/*
 * Builds the send report from the ledger. Ledger.Verify supplies the records and the chain check,
 * and ReadCheck.States supplies the read states. Each send record whose local date falls in the
 * range becomes one row of strings, with cells in the same order as Columns. The same rows are
 * then written as an HTML table and as a CSV file. A ledger that fails its check still gives a
 * report, with the problem shown in red.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;

namespace DranoNix
{
    // The send report: every e-mail sent in a date range, straight from the ledger, as an HTML
    // page and a CSV copy for Excel.
    internal static class Report
    {
        /// <summary>
        /// These 15 headings must stay in the same order as the 15 cells built in rows.Add below.
        /// </summary>
        private static readonly string[] Columns = { "When", "Result", "Rule", "HMI sender", "HMI IP", "Work order", "Subject", "Recipients", "Read receipt asked",
                                                     "Sent via", "Server's answer", "Image SHA-256", "Inbound SHA-256", "Sent SHA-256", "Ledger record" };

        /// <summary>
        /// Only the dates of from and to are used. Their times of day are ignored.
        /// </summary>
        public static void Create(string data, DateTime from, DateTime to, string htmlFile, string csvFile)
        {
            VerifyResult v = Ledger.Verify(data);
            Dictionary<string, string> states = ReadCheck.States(v);
            List<string[]> rows = new List<string[]>();
            int sent = 0, failed = 0;
            foreach (LedgerRecord r in v.Records)
            {
                DateTime day;
                // sentLocal starts with the local date, yyyy-MM-dd; both ends of the range count.
                if (r.S("type") != "send" || r.S("sentLocal").Length < 10
                    || !DateTime.TryParseExact(r.S("sentLocal").Substring(0, 10), "yyyy-MM-dd", CultureInfo.InvariantCulture, DateTimeStyles.None, out day)
                    || day < from.Date || day > to.Date) { continue; }
                // Any result other than SENT counts as failed, whatever else it says.
                if (r.S("result") == "SENT") { sent++; } else { failed++; }
                string rcpts = string.Join("; ", ReadCheck.Recipients(r).Select(x =>
                {
                    string st = ReadCheck.State(states, r, x);
                    return st.Length > 0 ? x + " (" + st + ")" : x;
                }));
                string via = r.S("method") == "graph" ? "Microsoft 365 (" + r.S("account") + ")"
                           : r.S("server").Length > 0 ? r.S("server") + ":" + r.S("port") + " (" + r.S("security") + ")" : string.Empty;
                rows.Add(new[]
                {
                    r.S("sentLocal"), r.S("result") + (r.S("error").Length > 0 ? ": " + r.S("error") : string.Empty), r.S("rule"), r.S("hmiSender"), r.S("hmiIp"),
                    r.S("workOrder").Length > 0 ? r.S("workOrder") : (r.S("readOk") == "no" ? "(not readable)" : string.Empty), r.S("subject"), rcpts, r.B("readReceiptRequested") ? "yes" : "no", via, r.S("finalReply"),
                    r.S("imageSha256"), r.S("inboundSha256"), r.S("sentSha256"),
                    v.Files[r.File] + " line " + r.Line + " " + r.Hash
                });
            }

            // The ledger's own verdict, shown above the table.
            string check = v.Ok ? "OK - " + v.Count + " records, head " + v.Head : "BROKEN - " + v.Problem;
            StringBuilder h = new StringBuilder();
            // Every value taken from data goes through Engine.Html, so a subject such as "first
            // <day>" shows as text instead of markup.
            h.Append("<!DOCTYPE html>\r\n<html><head><meta charset=\"utf-8\"><title>WO Mailer send report</title>\r\n")
             .Append("<style>body{font:13px Segoe UI,Arial,sans-serif;color:#17202b}table{border-collapse:collapse}td,th{border:1px solid #c9d2de;padding:4px;vertical-align:top}th{background:#f3f5f8}.bad{color:#c62828}</style></head><body>\r\n")
             .Append("<h1>WO Mailer send report</h1>\r\n")
             .Append("<p>From ").Append(from.ToString("yyyy-MM-dd")).Append(" to ").Append(to.ToString("yyyy-MM-dd"))
             .Append(": ").Append(rows.Count).Append(" e-mail(s), ").Append(sent).Append(" sent, ").Append(failed).Append(" failed.</p>\r\n")
             .Append("<p").Append(v.Ok ? string.Empty : " class=\"bad\"").Append(">Ledger check: ").Append(Engine.Html(check)).Append("</p>\r\n<table>\r\n<tr>");
            foreach (string c in Columns) { h.Append("<th>").Append(Engine.Html(c)).Append("</th>"); }
            h.Append("</tr>\r\n");
            foreach (string[] row in rows)
            {
                h.Append("<tr>");
                foreach (string cell in row) { h.Append("<td>").Append(Engine.Html(cell)).Append("</td>"); }
                h.Append("</tr>\r\n");
            }
            h.Append("</table>\r\n</body></html>\r\n");

            StringBuilder csv = new StringBuilder();
            csv.Append(string.Join(",", Columns.Select(Csv))).Append("\r\n");
            foreach (string[] row in rows) { csv.Append(string.Join(",", row.Select(Csv))).Append("\r\n"); }

            // The output folders may not exist yet, so they are created first.
            Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(htmlFile)));
            Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(csvFile)));
            // The HTML is written as UTF-8 without a byte order mark. Only the CSV gets one.
            File.WriteAllText(htmlFile, h.ToString(), new UTF8Encoding(false));
            // The byte order mark tells Excel the file is UTF-8.
            File.WriteAllText(csvFile, csv.ToString(), new UTF8Encoding(true));
        }

        /// <summary>
        /// Every field is quoted and inner quotes are doubled, so last "day" becomes "last
        /// ""day""". Commas and line breaks then stay inside their field.
        /// </summary>
        private static string Csv(string s) { return "\"" + (s ?? string.Empty).Replace("\"", "\"\"") + "\""; }

        // Opens the file with the system's default program; a failure to open is ignored.
        public static void Open(string file)
        {
            // UseShellExecute is needed to open a document by its file association rather than run
            // it as a program.
            try { Process.Start(new ProcessStartInfo(file) { UseShellExecute = true }); }
            catch { }
        }
    }
}

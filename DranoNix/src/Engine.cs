/*
 * Turns each inbound e-mail file into one outgoing message per matching sender rule, and records
 * every send attempt as a set of facts in a ledger. ProcessFile parses the file, drops loops and
 * unmatched senders, gathers delivery details and picks the largest picture, then calls Job once
 * per rule. Job converts the picture to PNG and can read a work order number and timestamp from it
 * by OCR; Build then assembles the message and Send delivers it by SMTP or the Graph sendMail
 * endpoint. A file moves to Processed on success or to Failed on any rule error, and RetryFailed
 * runs Failed files through the same path with Resending set.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Text.RegularExpressions;
using System.Web.Script.Serialization;

namespace DranoNix {
    internal class Engine {
        /// <summary>
        /// Root data folder; the subfolders and every License, Ledger and Cfg call are based on it.
        /// </summary>
        private readonly string data;
        public readonly string QueueDir, DoneDir, FailDir, WorkDir, SentDir;
        /// <summary>
        /// Set only while RetryFailed runs its loop; Job reads it only to choose the "trigger"
        /// fact.
        /// </summary>
        public bool Resending;

        // Test hooks: point sending at a local mock instead of the real services.
        internal static readonly string GraphBase = Environment.GetEnvironmentVariable("WOM_TEST_GRAPH") ?? "https://graph.microsoft.com";
        /// <summary>
        /// When this is null, TokenFor gets tokens through Graph.Token; when set, tokens are
        /// requested from this base instead.
        /// </summary>
        internal static readonly string LoginBase = Environment.GetEnvironmentVariable("WOM_TEST_LOGIN");

        /// <summary>
        /// Also sets the static Logger.DataDir, which is shared by every Engine. CreateDirectory
        /// leaves folders that already exist as they are.
        /// </summary>
        public Engine(string dataDir) {
            data = dataDir;
            Logger.DataDir = dataDir;
            QueueDir = Path.Combine(data, "Queue");
            DoneDir = Path.Combine(data, "Processed");
            FailDir = Path.Combine(data, "Failed");
            WorkDir = Path.Combine(data, "Work");
            SentDir = Path.Combine(data, "Sent");
            foreach (string d in new string[] { QueueDir, DoneDir, FailDir, WorkDir, SentDir, Path.Combine(data, "Logs") }) Directory.CreateDirectory(d);
        }

        // fact values must be single-line text
        private static void Set(Dictionary<string, object> f, string k, object v) {
            // A null dictionary makes the call do nothing, so callers need no null check, and a
            // null value leaves the key unset (a null work order adds no "workOrder" fact).
            if (f == null || v == null) return;
            // Line breaks collapse to one space, so "A\r\n\r\nB " is stored as "A B"; non-string
            // values are stored as they are.
            if (v is string) f[k] = Regex.Replace((string)v, @"[\r\n]+", " ").Trim(); else f[k] = v;
        }

        /// <summary>
        /// Only IPv4 addresses are kept, and any lookup failure gives an empty string so fact
        /// gathering never stops a send.
        /// </summary>
        private static string PcIps() {
            try {
                return string.Join(", ", Dns.GetHostAddresses(Environment.MachineName)
                    .Where(a => a.AddressFamily == System.Net.Sockets.AddressFamily.InterNetwork)
                    .Select(a => a.ToString()).ToArray());
            } catch { return string.Empty; }
        }

        private static string Sha(byte[] b) { return Ledger.Sha256Hex(b); }

        // ------------------- rendering -------------------
        internal static string Html(string s) { return WebUtility.HtmlEncode(s ?? string.Empty); }

        /// <summary>
        /// Saves the image as PNG at png, plus a copy enlarged three times with bicubic
        /// interpolation at ocr for the OCR step. It returns the original size, so an 800x600
        /// picture gives a 2400x1800 OCR file but returns 800x600. Bytes that are not an image
        /// throw, and Job records that as FAILED.
        /// </summary>
        private static System.Drawing.Size ToPng(byte[] bytes, string png, string ocr) {
            using (MemoryStream ms = new MemoryStream(bytes))
            using (System.Drawing.Image img = System.Drawing.Image.FromStream(ms)) {
                img.Save(png, System.Drawing.Imaging.ImageFormat.Png);
                using (System.Drawing.Bitmap up = new System.Drawing.Bitmap(img.Width * 3, img.Height * 3)) {
                    using (System.Drawing.Graphics g = System.Drawing.Graphics.FromImage(up)) {
                        g.InterpolationMode = System.Drawing.Drawing2D.InterpolationMode.HighQualityBicubic;
                        g.DrawImage(img, 0, 0, up.Width, up.Height);
                    }
                    up.Save(ocr, System.Drawing.Imaging.ImageFormat.Png);
                }
                return img.Size;
            }
        }

        /// <summary>
        /// Both checks throw before any fact is set, so a rule without recipients fails with no
        /// subject or message id in the ledger.
        /// </summary>
        private OutMessage Build(Cfg cfg, Rule rule, byte[] png, int width, string wo, string ts, DateTime received,
                string origSubject, string sender, string origText, Dictionary<string, object> facts) {
            string[] to = rule.To;
            if (to.Length == 0) throw new Exception("Sender rule '" + rule.Name + "' has no recipients. Open WO Mailer (desktop icon) and add them.");
            string fromAddr = cfg["FromAddress"].Trim();
            if (fromAddr.Length == 0) throw new Exception("No send-as address is set. Run WO Mailer setup again.");

            bool isWO = rule.ReadWorkOrder;
            string woV = wo ?? "UNREADABLE";
            string tsV = ts ?? received.ToString("HH:mm:ss MM/dd/yy");
            string subj = string.IsNullOrEmpty(origSubject) ? "(no subject)" : origSubject;
            string fmt = rule.SubjectFormat;
            // An empty format falls back to a work order subject for OCR rules and "rule name -
            // original subject" otherwise.
            if (string.IsNullOrEmpty(fmt)) fmt = isWO ? "Work Order {WO} - {TS}" : "{NAME} - {SUBJECT}";
            // Tokens are replaced in order. With the default work order format, no OCR result and
            // no timestamp, the subject is "Work Order UNREADABLE - " followed by the received
            // time as HH:mm:ss MM/dd/yy.
            string sendSubject = fmt.Replace("{WO}", woV).Replace("{TS}", tsV).Replace("{NAME}", rule.Name)
                                    .Replace("{SUBJECT}", subj).Replace("{SENDER}", sender).Replace("{DATE}", received.ToString("yyyy-MM-dd HH:mm"));
            // The part after the last '@' becomes the Message-ID domain; an address with no '@' is
            // used whole.
            string domain = fromAddr.Split('@').Last();

            OutMessage m = new OutMessage { FromAddress = fromAddr, FromName = cfg["FromName"], Subject = sendSubject, MessageId = "<" + Guid.NewGuid().ToString("N") + "@" + domain + ">" };
            m.To.AddRange(to);
            if (facts != null) {
                // Requires facts to hold a string "id"; Job always sets one before calling Build.
                m.Extra.Add(new KeyValuePair<string, string>("X-WO-Mailer-Id", (string)facts["id"]));
                object h;
                // The ledger head header is added only when Job managed to read a non-empty head.
                if (facts.TryGetValue("anchorHead", out h) && Convert.ToString(h).Length > 0)
                    m.Extra.Add(new KeyValuePair<string, string>("X-WO-Ledger-Head", (string)h));
            }
            // Only the exact value "1" turns read receipts on.
            bool rr = cfg["RequestReadReceipt"] == "1";
            if (rr) {
                m.Extra.Add(new KeyValuePair<string, string>("Disposition-Notification-To", fromAddr));
                m.Extra.Add(new KeyValuePair<string, string>("Return-Receipt-To", fromAddr));
            }
            Set(facts, "messageId", m.MessageId); Set(facts, "subject", sendSubject); Set(facts, "fromAddress", fromAddr);
            // "to" is stored directly as the string array; the null check is needed because the
            // indexer is used here, not Set.
            Set(facts, "fromName", cfg["FromName"]); if (facts != null) facts["to"] = to; Set(facts, "readReceiptRequested", rr);
            // readOk is "off" when the rule does not read work orders, "yes" when OCR found a
            // number, and "no" otherwise.
            Set(facts, "workOrder", wo); Set(facts, "hmiTimestamp", ts); Set(facts, "readOk", !isWO ? "off" : (wo != null ? "yes" : "no"));

            string rec = received.ToString("yyyy-MM-dd HH:mm:ss");
            string headA, headB, plainMeta;
            if (isWO) {
                headA = "Work Order # " + woV;
                // headB is inserted into the HTML as is, so each variable part is encoded here;
                // the received time is built only from digits and separators.
                headB = "HMI timestamp: <b>" + Html(tsV) + "</b> &nbsp;&#124;&nbsp; Received: " + rec;
                plainMeta = "Work Order #: " + woV + "\r\nHMI timestamp: " + tsV + "\r\nReceived: " + rec + "\r\n";
            } else {
                headA = rule.Name;
                headB = "From: " + Html(sender) + " &nbsp;&#124;&nbsp; Subject: " + Html(subj) + " &nbsp;&#124;&nbsp; Received: " + rec;
                plainMeta = "From: " + sender + "\r\nSubject: " + subj + "\r\nReceived: " + rec + "\r\n";
            }

            string middle;
            // The table is at least 480px wide, while the img tag keeps the picture's own width,
            // so a 320px picture sits at 320px inside a 480px table.
            int w = Math.Max(width, 480);
            if (png != null) {
                middle = "<tr><td><img src=\"cid:woimage\" width=\"" + width + "\" alt=\"" + Html(headA)
                       + "\" style=\"display:block;max-width:100%;height:auto;border:1px solid #9aa3ad\"></td></tr>";
                plainMeta = plainMeta + "\r\n(The picture is in the HTML version of this e-mail.)";
                m.Png = png;
                // The attachment name uses the work order text, or UNREADABLE when OCR found
                // nothing.
                m.PngName = isWO ? ("WorkOrder_" + woV + ".png") : "picture.png";
            } else {
                // Without a picture, the original text is HTML-encoded and shown in a monospace
                // cell that keeps its line breaks.
                middle = "<tr><td style=\"font:13px Consolas,monospace;color:#1b2430;white-space:pre-wrap\">" + Html(origText) + "</td></tr>";
                plainMeta = plainMeta + "\r\n" + origText;
            }
            m.Plain = plainMeta;
            m.Html = "<!DOCTYPE html><html><body style=\"margin:0;padding:16px;background:#ffffff\">\r\n"
                + "<table cellpadding=\"0\" cellspacing=\"0\" border=\"0\" style=\"max-width:" + w + "px\">\r\n"
                + "<tr><td style=\"font:bold 20px Segoe UI,Arial,sans-serif;color:#0f1722;padding:0 0 4px 0\">" + Html(headA) + "</td></tr>\r\n"
                + "<tr><td style=\"font:13px Segoe UI,Arial,sans-serif;color:#33404f;padding:0 0 12px 0\">" + headB + "</td></tr>\r\n"
                + middle + "\r\n</table></body></html>\r\n";
            return m;
        }

        // ------------------- sending -------------------
        public static string SmtpSecurity(Cfg c) {
            // An explicit setting wins. "1" counts as starttls, and any other value falls back to
            // the port: 465 gives ssl, 587 gives starttls, and 2525 or an unparsable port gives
            // none.
            switch (c["SmtpSsl"].Trim().ToLowerInvariant()) {
                case "ssl": return "ssl";
                case "starttls": case "1": return "starttls";
                case "none": return "none";
                default: int p; int.TryParse(c["SmtpPort"], out p); return p == 465 ? "ssl" : (p == 587 ? "starttls" : "none");
            }
        }

        private void Send(Cfg cfg, OutMessage msg, Dictionary<string, object> facts) {
            // The license is checked on every send, before any MIME is built or saved.
            License.State ls = License.GetState(data);
            if (!ls.CanSend) throw new Exception("Not sent - " + ls.Message);
            bool graph = cfg["SendMethod"].Equals("graph", StringComparison.OrdinalIgnoreCase);
            if (graph && !ls.M365) throw new Exception("Microsoft 365 app sign-in needs WO Mailer Pro, Site or Enterprise. The Personal edition sends through an SMTP server (run setup again to switch).");

            // The MIME copy goes to Sent/yyyy-MM/<id>.eml before delivery is tried, so a copy
            // exists even when delivery then fails.
            string mime = msg.ToMime();
            if (facts != null) {
                string dir = Path.Combine(SentDir, DateTime.Now.ToString("yyyy-MM")); Directory.CreateDirectory(dir);
                string p = Path.Combine(dir, facts["id"] + ".eml");
                File.WriteAllBytes(p, Encoding.ASCII.GetBytes(mime)); facts["sentPath"] = p;
            }
            if (graph) { SendGraph(cfg, msg.FromAddress, mime, facts); return; }

            string sec = SmtpSecurity(cfg);
            // An unparsable or zero port falls back to 25.
            int port; int.TryParse(cfg["SmtpPort"], out port); if (port == 0) port = 25;
            Set(facts, "method", "smtp"); Set(facts, "server", cfg["SmtpServer"]); Set(facts, "port", port.ToString()); Set(facts, "security", sec);
            Set(facts, "account", cfg["SmtpUser"]);
            using (SmtpSession s = new SmtpSession(cfg["SmtpServer"], port, sec, cfg["SmtpUser"], cfg["SmtpPassword"], facts)) {
                s.Command("MAIL FROM:<" + msg.FromAddress + ">", 250);
                List<string> rcpts = new List<string>();
                // The last line of each recipient's reply is kept as "address: reply", one entry
                // per recipient.
                foreach (string to in msg.To) { List<string> r = s.Command("RCPT TO:<" + to + ">", 250, 251); rcpts.Add(to + ": " + r.Last()); }
                if (facts != null) facts["rcptReplies"] = rcpts.ToArray();
                s.Command("DATA", 354);
                // Dot-stuffing: every line that starts with '.' gets a second dot, so no body line
                // can be read as the end-of-data marker.
                string body = Regex.Replace(mime, @"(?m)^\.", "..");
                // The terminator must be CRLF.CRLF, so the body has to end with CRLF before
                // ".\r\n" is added.
                if (!body.EndsWith("\r\n")) body += "\r\n";
                s.Raw(body + ".\r\n");
                // After the data, the server's final reply is expected with code 250 and is kept
                // as the delivery proof.
                Set(facts, "finalReply", string.Join(" ", s.Reply(250)));
            }
        }

        private void SendGraph(Cfg cfg, string from, string mime, Dictionary<string, object> facts) {
            string url = GraphBase + "/v1.0/users/" + Uri.EscapeDataString(from) + "/sendMail";
            // The server fact always names graph.microsoft.com, even when GraphBase points at a
            // test mock.
            Set(facts, "method", "graph"); Set(facts, "server", "graph.microsoft.com"); Set(facts, "port", "443"); Set(facts, "security", "https");
            Set(facts, "tlsProtocol", "TLS 1.2 or newer"); Set(facts, "endpoint", url);
            Set(facts, "tenantId", cfg["TenantId"]); Set(facts, "appId", cfg["ClientId"]);
            Set(facts, "account", from);
            string tok = TokenFor(cfg);
            string reqId = Guid.NewGuid().ToString();
            Set(facts, "graphClientRequestId", reqId);
            // Resolving the server IP is optional; a lookup failure leaves the fact unset.
            try { Set(facts, "serverIp", string.Join(", ", Dns.GetHostAddresses("graph.microsoft.com").Select(a => a.ToString()))); } catch { }
            // sendMail takes the whole MIME message as base64 text/plain. The client-request-id is
            // also recorded so the request can be matched in service logs.
            Graph.Resp r = Graph.Post(url, Convert.ToBase64String(Encoding.ASCII.GetBytes(mime)), "text/plain", tok,
                new Dictionary<string, string> { { "client-request-id", reqId }, { "return-client-request-id", "true" } });
            if (r.Headers != null) { Set(facts, "graphRequestId", r.Headers["request-id"]); Set(facts, "graphDate", r.Headers["Date"]); }
            // Both 202 and 200 count as accepted; the status facts are set only after that check.
            if (r.Status != 202 && r.Status != 200) throw new Exception("Microsoft 365 did not accept the e-mail: " + r.Error);
            Set(facts, "graphStatus", r.Status.ToString()); Set(facts, "finalReply", "HTTP " + r.Status + " " + r.StatusText);
        }

        private static string TokenFor(Cfg cfg) {
            if (LoginBase == null) return Graph.Token(cfg["TenantId"], cfg["ClientId"], cfg["ClientSecret"]);
            // In test mode only the grant type is posted, and the token is read from the JSON
            // reply.
            Graph.Resp r = Graph.Post(LoginBase + "/" + cfg["TenantId"] + "/oauth2/v2.0/token", "grant_type=client_credentials", "application/x-www-form-urlencoded", null, null);
            return (string)r.Json["access_token"];
        }

        // ------------------- the job: picture in, sent to everyone it goes to -------------------
        public void Job(Cfg cfg, Rule rule, byte[] image, string tag,
                DateTime received, string origSubject, string sender, string origText, Dictionary<string, object> inbound) {
            // The timestamp plus six random hex characters keep work file names from colliding
            // between jobs.
            string work = DateTime.Now.ToString("yyyyMMdd_HHmmss") + "_" + Guid.NewGuid().ToString("N").Substring(0, 6);
            string png = Path.Combine(WorkDir, work + ".png");
            string ocrpng = Path.Combine(WorkDir, work + "-ocr.png");
            License.State ls = License.GetState(data);

            Dictionary<string, object> f = new Dictionary<string, object>(StringComparer.Ordinal);
            Set(f, "type", "send");
            // The id, "WM-" plus local time and six hex characters, names the saved .eml and goes
            // out in the X-WO-Mailer-Id header.
            Set(f, "id", "WM-" + DateTime.Now.ToString("yyyyMMdd-HHmmss") + "-" + Guid.NewGuid().ToString("N").Substring(0, 6));
            // A ledger that cannot be read only leaves anchorHead out.
            try { Set(f, "anchorHead", Ledger.Head(data)); } catch { }
            // A TEST tag takes precedence, then a resend, then the configured receive mode.
            Set(f, "trigger", tag == "TEST" ? "test e-mail" : (Resending ? "resend of a failed e-mail" : (cfg["ReceiveMode"] == "hmailserver" ? "hMailServer hook" : "built-in receiver")));
            Set(f, "rule", rule.Name); Set(f, "hmiSender", sender); Set(f, "origSubject", origSubject);
            Set(f, "pc", Environment.MachineName); Set(f, "pcIps", PcIps());
            try { Set(f, "windowsAccount", System.Security.Principal.WindowsIdentity.GetCurrent().Name); }
            catch { Set(f, "windowsAccount", Environment.UserDomainName + "\\" + Environment.UserName); }
            Set(f, "appVersion", DranoNix.Build.Version);
            Set(f, "edition", ls.Edition); Set(f, "licensedTo", ls.LicensedTo);
            // Inbound facts are copied last, so they overwrite any earlier key with the same name.
            if (inbound != null) foreach (KeyValuePair<string, object> kv in inbound) Set(f, kv.Key, kv.Value);
            // The hash is of the received bytes, not of the converted PNG.
            if (image != null) { Set(f, "imageBytes", image.Length.ToString()); Set(f, "imageSha256", Sha(image)); }

            try {
                // Without an image, pngBytes stays null and width 0, so Build uses the text body.
                string wo = null, ts = null; byte[] pngBytes = null; int width = 0;
                if (image != null) {
                    System.Drawing.Size sz = ToPng(image, png, ocrpng);
                    pngBytes = File.ReadAllBytes(png);
                    width = sz.Width;
                    if (rule.ReadWorkOrder) {
                        // An OCR error is only logged; wo and ts stay null and the message still
                        // goes out marked UNREADABLE.
                        try {
                            List<OcrLine> lines = WinOcr.Read(ocrpng);
                            wo = ScreenReader.WorkOrder(lines); ts = ScreenReader.Timestamp(lines);
                            if (wo == null) Logger.Write("WARN", tag + " - could not read the Work Order # off the picture. OCR text: " + string.Join(" | ", lines.Select(l => l.Text)));
                        } catch (Exception ex) { Logger.Write("WARN", tag + " - OCR failed: " + ex.Message); }
                    }
                }
                OutMessage msg = Build(cfg, rule, pngBytes, width, wo, ts, received, origSubject, sender, origText, f);
                Send(cfg, msg, f);
                DateTime done = DateTime.Now;
                Set(f, "sentLocal", done.ToString("yyyy-MM-dd HH:mm:ss zzz"));
                Set(f, "sentUtc", done.ToUniversalTime().ToString("yyyy-MM-ddTHH:mm:ss.fffZ", CultureInfo.InvariantCulture));
                Set(f, "result", "SENT");
                // Recorded only after every send fact is set, so the ledger entry is complete.
                Record(f);
                Logger.Write("INFO", tag + " - [" + rule.Name + "] SENT  '" + msg.Subject + "'  to " + string.Join("; ", msg.To) + "  (ledger " + f["id"] + ")");
            } catch (Exception ex) {
                DateTime at = DateTime.Now;
                Set(f, "sentLocal", at.ToString("yyyy-MM-dd HH:mm:ss zzz"));
                Set(f, "sentUtc", at.ToUniversalTime().ToString("yyyy-MM-ddTHH:mm:ss.fffZ", CultureInfo.InvariantCulture));
                Set(f, "result", "FAILED"); Set(f, "error", ex.Message);
                // Fills in recipients when Build failed before it could store "to".
                if (!f.ContainsKey("to")) f["to"] = rule.To;
                Record(f);
                // Rethrown so ProcessFile can collect the error for this rule and still run the
                // other rules.
                throw;
            } finally {
                // Both work images are deleted on either outcome; RemoveOld clears any left over
                // after a day.
                try { File.Delete(png); } catch { }
                try { File.Delete(ocrpng); } catch { }
            }
        }

        private void Record(Dictionary<string, object> f) {
            // A ledger write failure is logged but never changes the job's result.
            try { Ledger.AddFacts(data, f); } catch (Exception ex) { Logger.Write("ERROR", "LEDGER - could not record " + f["id"] + ": " + ex.Message); }
        }

        // ------------------- one inbound e-mail -------------------
        public void ProcessFile(string path) {
            string name = Path.GetFileName(path);
            try {
                // Config is reloaded for every file, so changes apply without a restart.
                Cfg cfg = Cfg.Load(data);
                // Latin-1 maps each byte to one char, so raw keeps the file's exact bytes for MIME
                // parsing.
                string raw = Mime.Latin1.GetString(File.ReadAllBytes(path));
                MimePart msg = Mime.Split(raw);
                string sender = Mime.AddressOnly(msg.Hdr("from"));
                string origSubject = Mime.DecodeWords(msg.Hdr("subject"));
                DateTime received = DateTime.Now;
                DateTime parsed;
                // A trailing comment such as "(UTC)" is removed before parsing; if the date cannot
                // be parsed, the local time now is used.
                if (msg.Hdr("date").Length > 0 && DateTime.TryParse(Regex.Replace(msg.Hdr("date"), @"\s*\(.*\)\s*$", string.Empty), CultureInfo.InvariantCulture, DateTimeStyles.None, out parsed)) received = parsed;

                // mail WO Mailer sent itself - never resend it (loop guard)
                string hdrBlock = Mime.HeaderPart(raw);
                bool isSelf = Regex.IsMatch(hdrBlock, @"(?im)^X-WO-Mailer:\s*1\s*$");
                // One receiver hop is normal for any inbound mail; more than one means the message
                // came back through the receiver a second time.
                int hops = Regex.Matches(hdrBlock, @"(?im)^\s+by\s+\S+\s+\(WO Mailer receiver").Count;
                if (isSelf || hops > 1) {
                    Logger.Write("WARN", name + " - from " + sender + " - this is an e-mail WO Mailer sent itself coming back in; not sent again (loop prevented)");
                    MoveTo(path, DoneDir);
                    return;
                }

                List<Rule> matched = cfg.Matching(sender);
                if (matched.Count == 0) {
                    // Explains why nothing was sent when the sender matches only rules beyond the
                    // edition's rule limit.
                    List<Rule> capped = cfg.Rules.Where(r => r.OverLimit && r.Matches(sender)).ToList();
                    if (capped.Count > 0) Logger.Write("WARN", name + " - from " + sender + " - rule '" + capped[0].Name + "' is beyond your edition's " + License.GetState(data).RulesLimit + "-rule limit, not sent on (upgrade for more rules)");
                    else Logger.Write("INFO", name + " - from " + sender + " - no enabled sender rule matches, not sent on");
                    MoveTo(path, DoneDir);
                    return;
                }

                Dictionary<string, object> inbound = new Dictionary<string, object>(StringComparer.Ordinal);
                inbound["inboundFile"] = name; inbound["inboundPath"] = path; inbound["hmiDateHeader"] = msg.Hdr("date");
                // Takes the first Received header, including its folded lines, up to the next line
                // that starts without whitespace.
                Match rcvd = Regex.Match(raw, @"(?ims)^Received:\s*(.*?)(?=^\S)");
                if (rcvd.Success) {
                    string line = Regex.Replace(rcvd.Groups[1].Value, @"\s+", " ").Trim();
                    // The bracketed IP, the name after "from", the part after "by" and the time
                    // after ';' become separate facts.
                    Match x = Regex.Match(line, @"\[([0-9a-fA-F:.]+)\]"); if (x.Success) inbound["hmiIp"] = x.Groups[1].Value;
                    x = Regex.Match(line, @"^from\s+(\S+)"); if (x.Success) inbound["hmiHelo"] = x.Groups[1].Value;
                    x = Regex.Match(line, @"\bby\s+(.+?)(?:\s+for\s|;|$)"); if (x.Success) inbound["receivedBy"] = x.Groups[1].Value.Trim();
                    x = Regex.Match(line, @";\s*(.+)$"); if (x.Success) inbound["receivedAt"] = x.Groups[1].Value.Trim();
                }
                Match env = Regex.Match(raw, @"(?im)^X-WO-Envelope-From:\s*<?([^>\r\n]*)"); if (env.Success) inbound["envelopeFrom"] = env.Groups[1].Value;
                Match sec = Regex.Match(raw, @"(?im)^X-WO-Received-Security:\s*([^\r\n]*)"); if (sec.Success) inbound["hmiSecurity"] = sec.Groups[1].Value.Trim();
                // The first four and next two characters of the file name name the archive folder,
                // so "abcdef.eml" is looked for in Inbox/abcd-ef.
                if (name.Length >= 6) {
                    string arch = Path.Combine(data, "Inbox", name.Substring(0, 4) + "-" + name.Substring(4, 2), name);
                    if (File.Exists(arch)) inbound["inboxCopy"] = arch;
                }

                List<Picture> imgs = Mime.Images(raw);
                // Only the largest picture is used; other images in the mail are ignored.
                Picture pic = imgs.OrderByDescending(i => i.Bytes.Length).FirstOrDefault();
                if (pic != null) { Logger.Write("INFO", name + " - from " + sender + ", '" + origSubject + "', picture '" + pic.Name + "' (" + (pic.Bytes.Length / 1024) + " KB)"); inbound["imageName"] = pic.Name; }
                else Logger.Write("INFO", name + " - from " + sender + ", '" + origSubject + "', no picture");
                // Body text is extracted only when there is no picture; otherwise origText is
                // empty.
                string origText = (pic == null ? Mime.Text(raw, 0) : null) ?? string.Empty;

                List<string> errors = new List<string>();
                foreach (Rule rule in matched) {
                    // Each rule gets its own copy of the inbound facts so Job's additions never
                    // carry over to the next rule. One rule failing does not stop the rest.
                    try { Job(cfg, rule, pic != null ? pic.Bytes : null, name, received, origSubject, sender, origText, new Dictionary<string, object>(inbound)); }
                    catch (Exception ex) { errors.Add("[" + rule.Name + "] " + ex.Message); }
                }
                // Any rule error sends the whole file to Failed, so a resend runs every matched
                // rule again, including those that already sent.
                if (errors.Count > 0) throw new Exception(string.Join(" ; ", errors));
                MoveTo(path, DoneDir);
            } catch (Exception ex) {
                Logger.Write("ERROR", name + " - FAILED: " + ex.Message + "  (kept in Failed folder; use 'WO Mailer - Resend Failed')");
                // A file resent from Failed stays there instead of being moved onto itself.
                if (!string.Equals(Path.GetDirectoryName(Path.GetFullPath(path)), Path.GetFullPath(FailDir), StringComparison.OrdinalIgnoreCase))
                    MoveTo(path, FailDir);
            }
        }

        private void MoveTo(string path, string dir) {
            try {
                string dest = Path.Combine(dir, Path.GetFileName(path));
                // An existing file with the same name at the destination is replaced.
                if (File.Exists(dest)) File.Delete(dest);
                File.Move(path, dest);
            } catch (Exception ex) {
                Logger.Write("ERROR", Path.GetFileName(path) + " - could not be moved to " + dir + ": " + ex.Message);
                // A handled file left where it was would be handled, and sent, again by the next
                // drain or resend, so it is removed when it cannot go to Processed.
                if (dir == DoneDir) { try { File.Delete(path); } catch { } }
            }
        }

        // ------------------- queue -------------------
        public int DrainQueue(int minAgeSeconds = 0) {
            int n = 0;
            foreach (string f in Directory.GetFiles(QueueDir, "*.eml").OrderBy(Path.GetFileName, StringComparer.Ordinal)) {
                // Files newer than minAgeSeconds are skipped and left for a later drain; the count
                // includes only files processed.
                if (minAgeSeconds > 0 && (DateTime.Now - File.GetLastWriteTime(f)).TotalSeconds < minAgeSeconds) continue;
                ProcessFile(f); n++;
            }
            return n;
        }

        public void RemoveOld() {
            try {
                // TryParse leaves days at 0 on bad input, so an unparsable or non-positive
                // KeepDays falls back to 30.
                int days = 30; int.TryParse(Cfg.Load(data)["KeepDays"], out days); if (days <= 0) days = 30;
                foreach (string f in Directory.GetFiles(DoneDir))
                    if (File.GetLastWriteTime(f) < DateTime.Now.AddDays(-days)) { try { File.Delete(f); } catch { } }
                foreach (string f in Directory.GetFiles(WorkDir))
                    if (File.GetLastWriteTime(f) < DateTime.Now.AddDays(-1)) { try { File.Delete(f); } catch { } }
            } catch { }
        }

        // send again, straight from the Failed folder
        public int RetryFailed() {
            // Returns the number of files tried, not the number that sent; files that fail again
            // stay in Failed.
            List<string> files = Directory.GetFiles(FailDir, "*.eml").OrderBy(x => x, StringComparer.Ordinal).ToList();
            if (files.Count == 0) { Logger.Write("INFO", "Nothing in the Failed folder."); return 0; }
            Resending = true;
            foreach (string f in files) ProcessFile(f);
            Resending = false;
            return files.Count;
        }

        // ------------------- test -------------------
        public bool TestImage(string imagePath, string ruleName) {
            // A failure in Cfg.Protect is ignored so the test can still run.
            try { Cfg.Protect(data); } catch { }
            Cfg cfg = Cfg.Load(data);
            // An unknown rule name falls back to the first rule.
            Rule rule = cfg.Rules.FirstOrDefault(r => r.Name == ruleName) ?? cfg.Rules.FirstOrDefault();
            if (rule == null) { Logger.Write("ERROR", "TEST - FAILED: no sender rules are set up"); return false; }
            Logger.Write("INFO", "TEST - [" + rule.Name + "] sending a test e-mail from picture " + imagePath);
            // The rule's first pattern stands in as the sender; no inbound facts are passed.
            string sender = (rule.Patterns.FirstOrDefault() ?? string.Empty);
            try { Job(cfg, rule, File.ReadAllBytes(imagePath), "TEST", DateTime.Now, "TEST", sender, string.Empty, null); return true; }
            catch (Exception ex) { Logger.Write("ERROR", "TEST - [" + rule.Name + "] FAILED: " + ex.Message); return false; }
        }
    }
}

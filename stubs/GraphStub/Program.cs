// Stand-in for Microsoft's sign-in (login.microsoftonline.com) and Microsoft Graph, for machines
// that cannot reach them. It serves only what DranoNix.exe calls: the app's client-credentials
// token, sendMail, the message lookup by internetMessageId, and marking a message read. Mail is
// kept in a folder, one subfolder per mailbox of its tenant's domain.
//
//   mono GraphStub.exe --port 8765 --mail DIR --client ID --secret S [--roles Mail.Send,Mail.Read] [--domain office.local]
//
// Point DranoNix.exe at it with WOM_TEST_LOGIN=http://127.0.0.1:8765 and WOM_TEST_GRAPH=http://127.0.0.1:8765.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Text.RegularExpressions;
using System.Web.Script.Serialization;

namespace GraphStub
{
    internal static class Program
    {
        private static readonly JavaScriptSerializer Js = new JavaScriptSerializer { MaxJsonLength = int.MaxValue };
        private static readonly Dictionary<string, string[]> Issued = new Dictionary<string, string[]>();
        private static readonly object Gate = new object();
        private static string mailDir, clientId, secret, domain;
        private static string[] roles;

        private static string Arg(string[] a, string name, string def)
        {
            for (int i = 0; i < a.Length - 1; i++) { if (a[i] == name) { return a[i + 1]; } }
            return def;
        }

        private static int Main(string[] args)
        {
            string port = Arg(args, "--port", "8765");
            mailDir = Path.GetFullPath(Arg(args, "--mail", "graph-mail"));
            clientId = Arg(args, "--client", string.Empty);
            secret = Arg(args, "--secret", string.Empty);
            domain = Arg(args, "--domain", "office.local").ToLowerInvariant();
            roles = Arg(args, "--roles", "Mail.Send,Mail.Read").Split(new[] { ',', ';' }, StringSplitOptions.RemoveEmptyEntries);
            Directory.CreateDirectory(mailDir);
            HttpListener l = new HttpListener();
            l.Prefixes.Add("http://127.0.0.1:" + port + "/");
            l.Start();
            Console.WriteLine("Graph stand-in on http://127.0.0.1:" + port + "/ (mail in " + mailDir + ")");
            while (true)
            {
                HttpListenerContext c = l.GetContext();
                try { Handle(c); }
                catch (Exception ex) { Reply(c, 500, Error("InternalServerError", ex.Message)); }
            }
        }

        private static Dictionary<string, object> Error(string code, string message)
        {
            return new Dictionary<string, object> { { "error", new Dictionary<string, object> { { "code", code }, { "message", message } } } };
        }

        private static void Reply(HttpListenerContext c, int status, object json)
        {
            c.Response.StatusCode = status;
            c.Response.Headers["request-id"] = Guid.NewGuid().ToString();
            c.Response.Headers["Date"] = DateTime.UtcNow.ToString("r");
            byte[] b = json == null ? new byte[0] : Encoding.UTF8.GetBytes(Js.Serialize(json));
            if (json != null) { c.Response.ContentType = "application/json"; }
            c.Response.ContentLength64 = b.Length;
            c.Response.OutputStream.Write(b, 0, b.Length);
            c.Response.Close();
        }

        private static void Handle(HttpListenerContext c)
        {
            string body;
            using (StreamReader r = new StreamReader(c.Request.InputStream, Encoding.UTF8)) { body = r.ReadToEnd(); }
            string path = c.Request.Url.AbsolutePath, method = c.Request.HttpMethod;
            Match m;
            if (method == "POST" && Regex.IsMatch(path, @"^/[^/]+/oauth2/v2\.0/token$")) { Token(c, body); return; }
            // Unlike Graph, which answers 401 without a valid bearer token, this stub applies a
            // PATCH with no Authorization check at all.
            if (method == "PATCH" && (m = Regex.Match(path, @"^/v1\.0/users/([^/]+)/messages/([^/]+)$")).Success)
            {
                // Marks a message read, as the recipient's mail program would.
                string file = Path.Combine(Mailbox(Uri.UnescapeDataString(m.Groups[1].Value)), Path.GetFileName(Uri.UnescapeDataString(m.Groups[2].Value)) + ".json");
                if (!File.Exists(file)) { Reply(c, 404, Error("ErrorItemNotFound", "The specified object was not found in the store.")); return; }
                Dictionary<string, object> msg = Js.Deserialize<Dictionary<string, object>>(File.ReadAllText(file));
                Dictionary<string, object> change = Js.Deserialize<Dictionary<string, object>>(body);
                if (change.ContainsKey("isRead")) { msg["isRead"] = change["isRead"]; }
                File.WriteAllText(file, Js.Serialize(msg));
                Reply(c, 200, msg);
                return;
            }
            string[] granted;
            string auth = c.Request.Headers["Authorization"] ?? string.Empty;
            lock (Gate)
            {
                if (!auth.StartsWith("Bearer ") || !Issued.TryGetValue(auth.Substring(7), out granted))
                { Reply(c, 401, Error("InvalidAuthenticationToken", "Access token is empty or invalid.")); return; }
            }
            if (method == "POST" && (m = Regex.Match(path, @"^/v1\.0/users/([^/]+)/sendMail$")).Success)
            {
                if (!granted.Contains("Mail.Send")) { Reply(c, 403, Error("ErrorAccessDenied", "Access is denied. Check credentials and try again.")); return; }
                SendMail(c, body);
                return;
            }
            // The stub ignores $select and returns every stored field. Without a matching
            // internetMessageId filter it returns every message in the box, whereas Graph applies
            // other filters.
            if (method == "GET" && (m = Regex.Match(path, @"^/v1\.0/users/([^/]+)/messages$")).Success)
            {
                if (!granted.Contains("Mail.Read")) { Reply(c, 403, Error("ErrorAccessDenied", "Access is denied. Check credentials and try again.")); return; }
                string user = Uri.UnescapeDataString(m.Groups[1].Value);
                if (!InTenant(user)) { Reply(c, 404, Error("ErrorInvalidUser", "The requested user '" + user + "' is invalid.")); return; }
                Match f = Regex.Match(c.Request.QueryString["$filter"] ?? string.Empty, @"^\s*internetMessageId\s+eq\s+'(.*)'\s*$");
                string wanted = f.Success ? f.Groups[1].Value.Replace("''", "'") : null;
                List<object> found = new List<object>();
                string box = Mailbox(user);
                // An address in the tenant's domain with no mailbox folder gets an empty list
                // here, where Graph answers 404 for a user that does not exist.
                if (Directory.Exists(box))
                {
                    foreach (string file in Directory.GetFiles(box, "*.json"))
                    {
                        Dictionary<string, object> msg = Js.Deserialize<Dictionary<string, object>>(File.ReadAllText(file));
                        if (wanted == null || Convert.ToString(msg["internetMessageId"]) == wanted) { found.Add(msg); }
                    }
                }
                Reply(c, 200, new Dictionary<string, object> { { "value", found } });
                return;
            }
            Reply(c, 400, Error("BadRequest", "Unsupported request: " + method + " " + path));
        }

        // Client credentials: a wrong client id or secret is refused, as the real sign-in does.
        // A request with neither is DranoNix.exe's own test hook and is served.
        private static void Token(HttpListenerContext c, string body)
        {
            Dictionary<string, string> form = body.Split('&').Where(p => p.Contains("="))
                .ToDictionary(p => Uri.UnescapeDataString(p.Substring(0, p.IndexOf('=')).Replace('+', ' ')), p => Uri.UnescapeDataString(p.Substring(p.IndexOf('=') + 1).Replace('+', ' ')));
            string cid, sec;
            form.TryGetValue("client_id", out cid); form.TryGetValue("client_secret", out sec);
            if ((cid != null || sec != null) && cid != clientId)
            { Reply(c, 400, new Dictionary<string, object> { { "error", "unauthorized_client" }, { "error_description", "AADSTS700016: Application with identifier '" + cid + "' was not found in the directory." } }); return; }
            if ((cid != null || sec != null) && sec != secret)
            { Reply(c, 401, new Dictionary<string, object> { { "error", "invalid_client" }, { "error_description", "AADSTS7000215: Invalid client secret provided." } }); return; }
            Func<object, string> part = o => Convert.ToBase64String(Encoding.UTF8.GetBytes(Js.Serialize(o))).TrimEnd('=').Replace('+', '-').Replace('/', '_');
            // The token is unsigned ("alg": "none"). Real Microsoft access tokens are signed.
            string token = part(new Dictionary<string, object> { { "alg", "none" }, { "typ", "JWT" } }) + "."
                + part(new Dictionary<string, object> { { "appid", clientId }, { "roles", roles }, { "jti", Guid.NewGuid().ToString() } }) + ".";
            // Issued tokens are never removed, so they never expire here, despite expires_in.
            // Graph refuses an expired token.
            lock (Gate) { Issued[token] = roles; }
            Reply(c, 200, new Dictionary<string, object> { { "token_type", "Bearer" }, { "expires_in", 3599 }, { "access_token", token } });
        }

        // The MIME comes base64-encoded; each To recipient of this tenant gets an unread copy.
        private static void SendMail(HttpListenerContext c, string body)
        {
            string mime;
            try { mime = Encoding.ASCII.GetString(Convert.FromBase64String(body.Trim())); }
            catch (FormatException) { Reply(c, 400, Error("ErrorMimeContentInvalidBase64String", "Invalid base64 string for MIME content.")); return; }
            Match split = Regex.Match(mime, @"\r?\n\r?\n");
            string head = Regex.Replace(split.Success ? mime.Substring(0, split.Index) : mime, @"\r?\n[ \t]+", " ");
            Func<string, string> header = n => { Match h = Regex.Match(head, @"(?im)^" + n + @":\s*(.*)$"); return h.Success ? h.Groups[1].Value.Trim() : string.Empty; };
            string messageId = header("Message-ID");
            // Only To recipients get a copy. Graph delivers to Cc and Bcc recipients as well.
            foreach (string to in header("To").Split(',').Select(a => { Match am = Regex.Match(a, "<([^>]+)>"); return (am.Success ? am.Groups[1].Value : a).Trim(); }))
            {
                if (!InTenant(to)) { continue; }
                string id = Guid.NewGuid().ToString("N"), box = Mailbox(to);
                Directory.CreateDirectory(box);
                File.WriteAllText(Path.Combine(box, id + ".eml"), mime);
                File.WriteAllText(Path.Combine(box, id + ".json"), Js.Serialize(new Dictionary<string, object>
                {
                    { "id", id }, { "internetMessageId", messageId }, { "subject", header("Subject") }, { "isRead", false },
                    { "receivedDateTime", DateTime.UtcNow.ToString("yyyy-MM-ddTHH:mm:ssZ") }
                }));
            }
            Reply(c, 202, null);
        }

        private static bool InTenant(string address) { return address.ToLowerInvariant().EndsWith("@" + domain); }

        private static string Mailbox(string address) { return Path.Combine(mailDir, Path.GetFileName(address.ToLowerInvariant())); }
    }
}

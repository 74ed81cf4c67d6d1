/*
 * Signs the app in to Microsoft 365 with client credentials and sends plain HTTP requests to
 * Graph. Every request that gets an answer becomes a Resp holding the status, the headers and the
 * JSON body, so callers read Status themselves instead of catching exceptions. Token and Get build
 * on Send through Post and Get. Token posts the sign-in form and throws with Resp.Error when no
 * access_token comes back. Roles reads a token's payload locally, with no network call. The one
 * shared serializer Js parses both the replies and the token payloads.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Web.Script.Serialization;

namespace DranoNix
{
    // Microsoft 365: the app's sign-in (client credentials) and plain HTTP calls to Graph.
    internal static class Graph
    {
        /// <summary>
        /// The length limit is raised to int.MaxValue so that a large reply is not rejected by the
        /// serializer's default limit.
        /// </summary>
        private static readonly JavaScriptSerializer Js = new JavaScriptSerializer { MaxJsonLength = int.MaxValue };

        /// <summary>
        /// The outcome of one answered request, whatever its status.
        /// </summary>
        internal class Resp
        {
            /// <summary>
            /// The numeric HTTP status, for example 200, 202 or 404.
            /// </summary>
            public int Status;
            public string StatusText = string.Empty;
            /// <summary>
            /// The response headers; a missing header reads as null.
            /// </summary>
            public WebHeaderCollection Headers;
            /// <summary>
            /// Starts empty rather than null, so callers can use TryGetValue even when the body was
            /// not a JSON object.
            /// </summary>
            public Dictionary<string, object> Json = new Dictionary<string, object>();

            /// <summary>
            /// Graph's error.message, else the sign-in's error_description, else the HTTP status.
            /// </summary>
            public string Error
            {
                // Graph errors put an object under "error", while the sign-in puts a plain string
                // there, such as "invalid_client". That string is not an IDictionary, so the
                // sign-in falls through to error_description.
                get
                {
                    object e;
                    if (Json.TryGetValue("error", out e) && e is IDictionary && ((IDictionary)e)["message"] != null) { return Convert.ToString(((IDictionary)e)["message"]); }
                    if (Json.TryGetValue("error_description", out e) && e != null) { return Convert.ToString(e); }
                    return "HTTP " + Status + " " + StatusText;
                }
            }
        }

        public static Resp Post(string url, string body, string contentType, string token, Dictionary<string, string> headers)
        {
            return Send("POST", url, body, contentType, token, headers);
        }

        public static Resp Get(string url, string token)
        {
            return Send("GET", url, null, null, token, null);
        }

        // An error status still gives a Resp, read from the error's response; only a request
        // that got no answer at all throws.
        private static Resp Send(string method, string url, string body, string contentType, string token, Dictionary<string, string> headers)
        {
            // Sets method, timeout, authorization, extra headers and body, then reads the answer,
            // whether it succeeded or failed, into a Resp.
            HttpWebRequest q = (HttpWebRequest)WebRequest.Create(url);
            q.Method = method;
            // 60000 ms is 60 seconds.
            q.Timeout = 60000;
            // A null token sends no Authorization header, which is how Token signs in.
            if (token != null) { q.Headers["Authorization"] = "Bearer " + token; }
            // These headers are applied after Authorization, so one named Authorization replaces
            // the bearer token.
            if (headers != null) { foreach (KeyValuePair<string, string> kv in headers) { q.Headers[kv.Key] = kv.Value; } }
            if (body != null)
            {
                // ContentLength counts UTF-8 bytes, not characters: "é" is one character but two
                // bytes.
                byte[] b = Encoding.UTF8.GetBytes(body);
                q.ContentType = contentType;
                q.ContentLength = b.Length;
                using (Stream s = q.GetRequestStream()) { s.Write(b, 0, b.Length); }
            }
            HttpWebResponse w;
            try { w = (HttpWebResponse)q.GetResponse(); }
            catch (WebException ex)
            {
                // For 4xx and 5xx statuses, HttpWebRequest throws, but the server's reply is still
                // in ex.Response.
                w = ex.Response as HttpWebResponse;
                if (w == null) { throw new Exception("No answer from " + new Uri(url).Host + ": " + ex.Message); }
            }
            using (w)
            {
                Resp r = new Resp { Status = (int)w.StatusCode, StatusText = w.StatusDescription, Headers = w.Headers };
                string text;
                using (StreamReader sr = new StreamReader(w.GetResponseStream(), Encoding.UTF8)) { text = sr.ReadToEnd(); }
                // A reply that is not a JSON object (202 has no body at all) leaves Json empty.
                try { if (text.TrimStart().StartsWith("{")) { r.Json = Js.Deserialize<Dictionary<string, object>>(text); } }
                catch { }
                return r;
            }
        }

        // An app-only access token for Graph.
        public static string Token(string tenant, string clientId, string secret)
        {
            string body = "grant_type=client_credentials&client_id=" + Uri.EscapeDataString(clientId ?? string.Empty)
                + "&client_secret=" + Uri.EscapeDataString(secret ?? string.Empty)
                + "&scope=" + Uri.EscapeDataString("https://graph.microsoft.com/.default");
            // Engine.LoginBase, when set, replaces the public sign-in host. The tenant is escaped
            // into the path.
            Resp r = Post((Engine.LoginBase ?? "https://login.microsoftonline.com") + "/" + Uri.EscapeDataString(tenant ?? string.Empty) + "/oauth2/v2.0/token",
                body, "application/x-www-form-urlencoded", null, null);
            object t;
            // Only a non-empty string counts as a token. Anything else ends in the exception
            // below.
            if (r.Json.TryGetValue("access_token", out t) && t is string && ((string)t).Length > 0) { return (string)t; }
            throw new Exception("Microsoft 365 sign-in failed: " + r.Error);
        }

        // The application permissions granted to the token: the "roles" claim of its payload.
        public static string[] Roles(string token)
        {
            // A JWT reads header.payload.signature, so the payload is the second part.
            string[] parts = (token ?? string.Empty).Split('.');
            if (parts.Length < 2) { return new string[0]; }
            // The payload is base64url without padding.
            string b = parts[1].Replace('-', '+').Replace('_', '/');
            // Pads the length to a multiple of 4. A length of 10 gives (4 - 2) % 4 = 2 '=' signs,
            // while a length of 12 gives (4 - 0) % 4 = 0.
            b = b.PadRight(b.Length + (4 - b.Length % 4) % 4, '=');
            try
            {
                Dictionary<string, object> claims = Js.Deserialize<Dictionary<string, object>>(Encoding.UTF8.GetString(Convert.FromBase64String(b)));
                object roles;
                // A string is IEnumerable too (of its characters), so it is excluded to accept
                // only a JSON array of roles.
                if (claims.TryGetValue("roles", out roles) && roles is IEnumerable && !(roles is string))
                {
                    return ((IEnumerable)roles).Cast<object>().Select(x => Convert.ToString(x)).ToArray();
                }
            }
            catch { }
            // Bad base64, a payload that is not JSON, or no roles claim all give an empty list.
            return new string[0];
        }
    }
}

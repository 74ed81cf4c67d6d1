/*
 * Builds an outgoing e-mail as MIME text and speaks SMTP to deliver it. OutMessage.ToMime writes
 * the headers and a multipart/alternative body: plain text first, then either a bare HTML part or,
 * when a PNG is set, a multipart/related part holding the HTML and the image. SmtpSession does the
 * whole setup in its constructor: connecting, switching to TLS if asked, sending EHLO and logging
 * in. A session that constructs without an exception is ready for Command, Raw and Reply, and
 * Dispose sends QUIT. Connection and TLS details are written into a dictionary the caller supplies
 * as the session goes along.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net.Security;
using System.Net.Sockets;
using System.Security.Authentication;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Text.RegularExpressions;

namespace DranoNix
{
    // An outgoing e-mail; a picture, if there is one, goes into the mail as an inline image.
    internal class OutMessage
    {
        public string FromAddress, FromName;
        /// <summary>
        /// Recipients are written into one To header exactly as given, joined with a comma and a
        /// space.
        /// </summary>
        public List<string> To = new List<string>();
        public string Subject;
        public string MessageId;
        /// <summary>
        /// These headers are appended after the fixed ones in list order, each as "Key: Value".
        /// Being a list rather than a dictionary, it lets the same name appear more than once.
        /// </summary>
        public List<KeyValuePair<string, string>> Extra = new List<KeyValuePair<string, string>>();
        public string Plain, Html;
        public byte[] Png;                  // the image itself (null for a text-only test message)
        public string PngName = "picture.png";

        /// <summary>
        /// A value whose characters are all printable ASCII (32 to 126) is returned unchanged.
        /// Anything else becomes one RFC 2047 encoded-word holding the UTF-8 bytes in base64, so
        /// one accented letter turns the whole value into =?utf-8?B?...?=.
        /// </summary>
        static string Q(string s)
        {
            if (s.All(c => c >= 32 && c < 127)) return s;
            return "=?utf-8?B?" + Convert.ToBase64String(Encoding.UTF8.GetBytes(s)) + "?=";
        }
        /// <summary>
        /// Base64 broken into lines of at most 76 characters, the MIME limit, each ending in CRLF.
        /// For example, 100 bytes give 136 characters, written as a 76-character line and a
        /// 60-character line.
        /// </summary>
        static string B64(byte[] b)
        {
            string s = Convert.ToBase64String(b);
            var sb = new StringBuilder();
            for (int i = 0; i < s.Length; i += 76) sb.Append(s, i, Math.Min(76, s.Length - i)).Append("\r\n");
            return sb.ToString();
        }
        /// <summary>
        /// A fresh GUID on each call keeps the outer and inner boundaries apart and unlikely to
        /// turn up inside the base64 content.
        /// </summary>
        static string Bnd() { return "----=_DranoNix_" + Guid.NewGuid().ToString("N"); }

        /// <summary>
        /// Returns the whole message with CRLF line ends. The Date header takes the local clock at
        /// the moment of the call.
        /// </summary>
        public string ToMime()
        {
            var m = new StringBuilder();
            // Double quotes in the name become apostrophes so they cannot close the quoted display
            // name early.
            string nm = (FromName ?? "").Replace("\"", "'");
            // An ASCII name is quoted, any other name goes through Q, and an empty or null name
            // leaves the bare address.
            m.Append("From: ").Append(nm.Length > 0 ? (nm.All(c => c >= 32 && c < 127) ? "\"" + nm + "\"" : Q(nm)) + " <" + FromAddress + ">" : FromAddress).Append("\r\n");
            m.Append("To: ").Append(string.Join(", ", To)).Append("\r\n");
            m.Append("Subject: ").Append(Q(Subject)).Append("\r\n");
            // The invariant culture keeps day and month names in English. The zzz offset, such as
            // +02:00, loses its colon and becomes +0200.
            m.Append("Date: ").Append(DateTime.Now.ToString("ddd, dd MMM yyyy HH:mm:ss ", CultureInfo.InvariantCulture))
             .Append(DateTimeOffset.Now.ToString("zzz").Replace(":", "")).Append("\r\n");
            m.Append("Message-ID: ").Append(MessageId).Append("\r\n");
            m.Append("MIME-Version: 1.0\r\n");
            m.Append("X-WO-Mailer: 1\r\n");
            foreach (var h in Extra) m.Append(h.Key).Append(": ").Append(h.Value).Append("\r\n");

            string alt = Bnd();
            // The blank line after this header ends the header block, and everything that follows
            // is body.
            m.Append("Content-Type: multipart/alternative; boundary=\"").Append(alt).Append("\"\r\n\r\n");
            m.Append("This is a multi-part message in MIME format.\r\n\r\n");
            // Plain text comes first because in multipart/alternative the last part is the
            // preferred one. Readers that can show HTML therefore pick the part that follows.
            m.Append("--").Append(alt).Append("\r\nContent-Type: text/plain; charset=utf-8\r\nContent-Transfer-Encoding: base64\r\n\r\n")
             .Append(B64(Encoding.UTF8.GetBytes(Plain))).Append("\r\n");
            // With a picture, the HTML and the PNG are grouped in multipart/related so the HTML
            // can show the image inline. Without one, the HTML is a direct sibling of the plain
            // part.
            if (Png != null)
            {
                string rel = Bnd();
                m.Append("--").Append(alt).Append("\r\nContent-Type: multipart/related; type=\"text/html\"; boundary=\"").Append(rel).Append("\"\r\n\r\n");
                m.Append("--").Append(rel).Append("\r\nContent-Type: text/html; charset=utf-8\r\nContent-Transfer-Encoding: base64\r\n\r\n")
                 .Append(B64(Encoding.UTF8.GetBytes(Html))).Append("\r\n");
                // Content-ID <woimage> is the name an HTML part uses in a cid: reference to show
                // this image inline.
                m.Append("--").Append(rel).Append("\r\nContent-Type: image/png; name=\"").Append(PngName).Append("\"\r\nContent-Transfer-Encoding: base64\r\n")
                 .Append("Content-ID: <woimage>\r\nContent-Disposition: inline; filename=\"").Append(PngName).Append("\"\r\n\r\n")
                 .Append(B64(Png)).Append("\r\n");
                // The related part has to be closed before the outer alternative part is closed.
                m.Append("--").Append(rel).Append("--\r\n\r\n");
            }
            else m.Append("--").Append(alt).Append("\r\nContent-Type: text/html; charset=utf-8\r\nContent-Transfer-Encoding: base64\r\n\r\n")
                 .Append(B64(Encoding.UTF8.GetBytes(Html))).Append("\r\n");
            m.Append("--").Append(alt).Append("--\r\n");
            return m.ToString();
        }
    }

    // A basic SMTP (RFC 5321) conversation: EHLO, optional STARTTLS, optional
    // AUTH PLAIN/LOGIN; QUIT when disposed.
    internal class SmtpSession : IDisposable
    {
        TcpClient tcp;
        /// <summary>
        /// This starts as the network stream and is replaced by the SslStream once TLS is up. Raw
        /// always writes to whichever stream is current.
        /// </summary>
        Stream stream;
        /// <summary>
        /// The reader is recreated after each TLS switch, so replies are read from the encrypted
        /// stream and not through a reader tied to the plain one.
        /// </summary>
        StreamReader reader;
        readonly string server;
        /// <summary>
        /// This dictionary may be null, in which case Fact records nothing.
        /// </summary>
        readonly Dictionary<string, object> facts;

        /// <summary>
        /// security takes "ssl" for TLS from the first byte and "starttls" for an upgrade after the
        /// greeting; any other value leaves the link unencrypted. A null or empty user skips the
        /// login step.
        /// </summary>
        public SmtpSession(string server, int port, string security, string user, string password, Dictionary<string, object> facts)
        {
            this.server = server;
            this.facts = facts;
            tcp = new TcpClient();
            // Connecting asynchronously lets the wait be capped at 20 seconds instead of the
            // socket's own connect timeout.
            var ar = tcp.BeginConnect(server, port, null, null);
            if (!ar.AsyncWaitHandle.WaitOne(20000)) { tcp.Close(); throw new Exception("Could not reach " + server + " on port " + port + " (no answer in 20 s)."); }
            // EndConnect rethrows the socket error from the attempt, which is turned here into a
            // message that names the server and port.
            try { tcp.EndConnect(ar); }
            catch (SocketException e) { tcp.Close(); throw new Exception("Could not reach " + server + " on port " + port + ": " + e.Message); }
            try { Fact("serverIp", ((System.Net.IPEndPoint)tcp.Client.RemoteEndPoint).Address.ToString()); } catch { }
            tcp.ReceiveTimeout = 60000; tcp.SendTimeout = 60000;
            stream = tcp.GetStream();
            // With implicit TLS the handshake has to finish before the server's 220 greeting can
            // be read.
            if (security == "ssl") Tls();
            reader = new StreamReader(stream, Encoding.ASCII);
            Fact("banner", string.Join(" ", Reply(220)));
            // The EHLO reply lines are kept so the AUTH capability line can be searched for below.
            var caps = Command("EHLO " + Environment.MachineName, 250);
            if (security == "starttls")
            {
                // After the 220 answer to STARTTLS, the stream is wrapped in TLS, a new reader is
                // made and EHLO is sent again. The capabilities announced before encryption no
                // longer apply.
                Command("STARTTLS", 220);
                Tls();
                reader = new StreamReader(stream, Encoding.ASCII);
                caps = Command("EHLO " + Environment.MachineName, 250);
            }
            if (!string.IsNullOrEmpty(user))
            {
                // Every EHLO line announcing AUTH, whether written "250-AUTH ..." or "250
                // AUTH=...", is joined into one string for the mechanism checks.
                string authLine = string.Join(" ", caps.Where(l => Regex.IsMatch(l, @"^250[ -]AUTH[ =]", RegexOptions.IgnoreCase)));
                // PLAIN is used when it is listed, or when LOGIN is not listed, which includes a
                // server announcing no AUTH at all. PLAIN sends one base64 string made of an empty
                // authorization identity, NUL, the user, NUL and the password, and expects 235.
                if (Regex.IsMatch(authLine, @"\bPLAIN\b", RegexOptions.IgnoreCase) || !Regex.IsMatch(authLine, @"\bLOGIN\b", RegexOptions.IgnoreCase))
                    Secret("AUTH PLAIN " + Convert.ToBase64String(Encoding.UTF8.GetBytes("\0" + user + "\0" + password)), 235);
                else
                {
                    // LOGIN takes three steps: the server answers 334 to the command, 334 to the
                    // base64 user name and 235 to the base64 password. A null password is sent as
                    // an empty one.
                    Command("AUTH LOGIN", 334);
                    Secret(Convert.ToBase64String(Encoding.UTF8.GetBytes(user)), 334);
                    Secret(Convert.ToBase64String(Encoding.UTF8.GetBytes(password ?? "")), 235);
                }
            }
        }

        /// <summary>
        /// A fact is written only when there is a dictionary and the value is not null. A repeated
        /// key overwrites the earlier value.
        /// </summary>
        void Fact(string k, object v) { if (facts != null && v != null) facts[k] = v; }

        // Records what the connection ended up being - the plain facts that are fine to put in
        // the message. The password itself never touches these.
        void Tls()
        {
            // leaveInnerStreamOpen is false, so disposing the SslStream also disposes the network
            // stream beneath it.
            var ssl = new SslStream(stream, false);
            // The server name is the host the certificate is checked against. No client
            // certificates are offered, only TLS 1.2 is allowed and revocation is not checked. A
            // failed handshake throws.
            ssl.AuthenticateAsClient(server, null, SslProtocols.Tls12, false);
            stream = ssl;
            // Reading the negotiated details is kept apart from the handshake, so an error here
            // loses only facts, not the connection.
            try
            {
                Fact("tlsProtocol", ssl.SslProtocol.ToString());
                Fact("tlsCipher", ssl.CipherAlgorithm.ToString());
                Fact("tlsCipherBits", ssl.CipherStrength.ToString());
                Fact("tlsHash", ssl.HashAlgorithm.ToString());
                Fact("tlsKeyExchange", ssl.KeyExchangeAlgorithm.ToString());
                var cert = new X509Certificate2(ssl.RemoteCertificate);
                Fact("certSubject", cert.Subject);
                Fact("certIssuer", cert.Issuer);
                Fact("certThumbprint", cert.Thumbprint);
                Fact("certExpires", cert.NotAfter.ToString("yyyy-MM-dd HH:mm:ss"));
            }
            catch { }
        }

        /// <summary>
        /// Text is sent as ASCII bytes and flushed at once. Encoding.ASCII writes any character
        /// outside ASCII as a question mark.
        /// </summary>
        public void Raw(string text)
        {
            byte[] b = Encoding.ASCII.GetBytes(text);
            stream.Write(b, 0, b.Length);
            stream.Flush();
        }

        /// <summary>
        /// A line whose fourth character is a hyphen continues the reply, so "250-SIZE", "250-AUTH
        /// PLAIN" and "250 OK" are read as one reply with code 250. The code is taken from the last
        /// line's first three characters. If they do not parse, the code stays 0, and any code not
        /// in expect throws with all the lines in the message.
        /// </summary>
        public List<string> Reply(params int[] expect)
        {
            var lines = new List<string>();
            string l;
            do
            {
                l = reader.ReadLine();
                // A null line means end of stream. Throwing here stops the loop from reading past
                // it.
                if (l == null) throw new Exception("The mail server closed the connection.");
                lines.Add(l);
            } while (l.Length >= 4 && l[3] == '-');
            int code; int.TryParse(lines.Last().Substring(0, Math.Min(3, lines.Last().Length)), out code);
            if (!expect.Contains(code)) throw new Exception("Mail server said: " + string.Join(" / ", lines));
            return lines;
        }

        public List<string> Command(string cmd, params int[] expect) { Raw(cmd + "\r\n"); return Reply(expect); }

        /// <summary>
        /// This is the same exchange as Command, but a rejection is reported as a login failure.
        /// The thrown message carries only the server's lines, not the encoded credentials that
        /// were sent.
        /// </summary>
        void Secret(string cmd, int expect)
        {
            Raw(cmd + "\r\n");
            try { Reply(expect); }
            catch (Exception e) { throw new Exception("Login rejected - check the user name and password. " + e.Message); }
        }

        /// <summary>
        /// Each step is tried on its own, so a dead connection still gets its stream and socket
        /// closed. The reply to QUIT is not read.
        /// </summary>
        public void Dispose()
        {
            try { Raw("QUIT\r\n"); } catch { }
            try { stream.Dispose(); } catch { }
            try { tcp.Close(); } catch { }
        }
    }
}

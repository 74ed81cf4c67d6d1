/*
 * Holds the one-shot helpers the installer and command line call: sign-in tests for SMTP and
 * Graph, guesses of the local networks and of an existing mail client's server settings, access
 * grants and a machine certificate for the Receiver service, a local test sender and a status
 * printout. The installer-facing methods take their inputs as arguments and write a small result
 * file that the caller reads back afterwards. Some of these are INI-style sections, and some are a
 * single line that is either OK, an error text or a thumbprint. SimulateHmi and Status write to
 * the console instead. They read the data folder's configuration, the Receiver's status file and
 * its logs.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Security.AccessControl;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Security.Principal;
using System.ServiceProcess;
using System.Text;
using System.Text.RegularExpressions;

namespace DranoNix
{
    internal static class Tools
    {
        // try to sign in to a mail server; writes OK or the error to the result file
        public static int TestSmtp(string server, int port, string security,
                                   string user, string passFile, string outFile)
        {
            // The password comes through a file, not an argument. The file is deleted as soon as
            // it is read. Only trailing CR/LF is removed, so spaces inside or at the ends of the
            // password are kept.
            string pass = string.Empty;
            if (!string.IsNullOrEmpty(passFile) && File.Exists(passFile))
            {
                pass = File.ReadAllText(passFile).TrimEnd('\r', '\n');
                File.Delete(passFile);
            }
            try
            {
                // Success is defined as constructing and disposing the session without an
                // exception; the empty block sends nothing.
                using (SmtpSession s = new SmtpSession(server, port, security, user, pass, null))
                { }
                File.WriteAllText(outFile, "OK");
                return 0;
            }
            catch (Exception ex)
            {
                // Line breaks in the message are collapsed to single spaces, so the caller always
                // reads a one-line result.
                File.WriteAllText(outFile, Regex.Replace(ex.Message, "[\r\n]+", " "));
                return 1;
            }
        }

        // try to sign in with a 365 account and check it may send mail
        public static int TestGraph(string tenant, string client, string passFile, string outFile)
        {
            string secret = string.Empty;
            if (!string.IsNullOrEmpty(passFile) && File.Exists(passFile))
            {
                // Unlike the SMTP password, the client secret is trimmed of whitespace on both
                // sides.
                secret = File.ReadAllText(passFile).Trim();
                File.Delete(passFile);
            }
            try
            {
                string token = Graph.Token(tenant, client, secret);
                // A valid token alone is not enough. The sign-in only counts as OK when the role
                // list obtained from the token contains the send permission.
                if (!Graph.Roles(token).Contains("Mail.Send"))
                    throw new Exception("Signed in, but the app does not have the Mail.Send permission yet. " +
                        "In the app registration: API permissions > Add Microsoft Graph > Application permissions > Mail.Send, " +
                        "then click 'Grant admin consent'. (It can take a few minutes to apply.)");
                File.WriteAllText(outFile, "OK");
                return 0;
            }
            catch (Exception ex)
            {
                File.WriteAllText(outFile, Regex.Replace(ex.Message, "[\r\n]+", " "));
                return 1;
            }
        }

        // list this PC's network addresses and guess its own network range (used when installing)
        public static void FindNetworks(string outFile)
        {
            List<string> ips = new List<string>();
            List<string> nets = new List<string>();
            try
            {
                foreach (NetworkInterface ni in NetworkInterface.GetAllNetworkInterfaces())
                {
                    // Interfaces that are down and loopback adapters are skipped. Only IPv4
                    // unicast addresses are considered further.
                    if (ni.OperationalStatus != OperationalStatus.Up || ni.NetworkInterfaceType == NetworkInterfaceType.Loopback) continue;
                    foreach (UnicastIPAddressInformation ua in ni.GetIPProperties().UnicastAddresses)
                    {
                        if (ua.Address.AddressFamily != AddressFamily.InterNetwork) continue;
                        string ip = ua.Address.ToString();
                        // Link-local 169.254.x.x and loopback 127.x.x.x addresses are dropped. The
                        // loopback range is added once at the end instead.
                        if (ip.StartsWith("169.254.") || ip.StartsWith("127.")) continue;
                        ips.Add(ip);
                        // The prefix length starts at 24 and is kept if the mask is missing or
                        // reading it throws.
                        int len = 24;
                        try
                        {
                            if (ua.IPv4Mask != null)
                                len = ua.IPv4Mask.GetAddressBytes().Sum(
                                    delegate(byte b) { return Convert.ToString(b, 2).Count(delegate(char ch) { return ch == '1'; }); });
                        }
                        catch { }
                        string n = NetworkCidr(ip, len);
                        // Networks are de-duplicated, but addresses are not, so an address listed
                        // by two adapters appears twice in Ips.
                        if (!nets.Contains(n)) nets.Add(n);
                    }
                }
            }
            catch { }
            // This entry is appended even when enumeration failed, so Nets is never empty.
            nets.Add("127.0.0.1/32");
            File.WriteAllLines(outFile, new string[] {
                "[NET]",
                "Ips=" + string.Join(", ", ips.ToArray()),
                "Nets=" + string.Join("; ", nets.ToArray()) }, Encoding.ASCII);
        }

        public static string NetworkCidr(string ip, int len)
        {
            byte[] b = IPAddress.Parse(ip).GetAddressBytes();
            uint addr = (uint)((b[0] << 24) | (b[1] << 16) | (b[2] << 8) | b[3]);
            uint mask = len <= 0 ? 0u : 0xFFFFFFFFu << (32 - len);
            addr = addr & mask;
            return (addr >> 24) + "." + ((addr >> 16) & 255) + "." + ((addr >> 8) & 255) + "." + (addr & 255) + "/" + len;
        }

        // look for Thunderbird and, if found, take its mail server settings (used when installing)
        public static void FindThunderbird(string domain, string outFile)
        {
            // All outputs start empty. If no profile yields a server, the file is still written
            // with empty values and Method=smtp.
            string server = string.Empty, port = string.Empty, security = string.Empty,
                   user = string.Empty, from = string.Empty;

            List<string> profiles = new List<string>();
            foreach (string p in new string[] {
                Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "Thunderbird", "Profiles") })
            {
                if (Directory.Exists(p))
                    profiles.AddRange(Directory.GetDirectories(p).Where(d => File.Exists(Path.Combine(d, "prefs.js"))));
            }
            // Profiles are tried newest prefs.js first, and the loop stops at the first one where
            // a server is picked.
            foreach (string prof in profiles.OrderByDescending(d => File.GetLastWriteTime(Path.Combine(d, "prefs.js"))))
            {
                Dictionary<string, string> prefs = new Dictionary<string, string>();
                foreach (string line in File.ReadAllLines(Path.Combine(prof, "prefs.js")))
                {
                    // Captures the preference name and its value, with optional surrounding quotes
                    // stripped, so quoted strings, numbers and booleans are all kept as text. A
                    // later line for the same name overwrites an earlier one.
                    Match m = Regex.Match(line, "^user_pref\\(\"([^\"]+)\",\\s*\"?(.*?)\"?\\);\\s*$");
                    if (m.Success) prefs[m.Groups[1].Value] = m.Groups[2].Value;
                }
                // Looks up a preference and returns an empty string when it is missing, so the
                // string building below never meets null.
                Func<string, string> P = delegate(string k) { string v; return prefs.TryGetValue(k, out v) ? v : string.Empty; };

                // Collects the server ids, taken from keys of the form
                // mail.smtpserver.<id>.hostname.
                List<string> idsAll = prefs.Keys.Select(k => Regex.Match(k, "^mail\\.smtpserver\\.([^.]+)\\.hostname$"))
                    .Where(m => m.Success).Select(m => m.Groups[1].Value).ToList();
                string pick = null; string accountWithFrom = null;
                if (!string.IsNullOrEmpty(domain))
                {
                    // With a domain, the first server whose hostname or username mentions it is
                    // picked, along with the first identity whose address ends in @domain. The two
                    // are chosen independently of each other.
                    pick = idsAll.FirstOrDefault(i => Regex.IsMatch(P("mail.smtpserver." + i + ".hostname") + " " + P("mail.smtpserver." + i + ".username"), Regex.Escape(domain), RegexOptions.IgnoreCase));
                    accountWithFrom = prefs.Keys.FirstOrDefault(k => Regex.IsMatch(k, "^mail\\.identity\\.([^.]+)\\.useremail$") && Regex.IsMatch(prefs[k], "@" + Regex.Escape(domain) + "$", RegexOptions.IgnoreCase));
                }
                else
                {
                    // Without a domain, a Microsoft 365 host is preferred, otherwise the first
                    // server is used. The sender is the first identity that uses that server and
                    // has a non-empty address; its smtpServer key is rewritten to the useremail
                    // key.
                    pick = idsAll.FirstOrDefault(i => Regex.IsMatch(P("mail.smtpserver." + i + ".hostname"), "office365|outlook\\.com", RegexOptions.IgnoreCase)) ?? idsAll.FirstOrDefault();
                    accountWithFrom = prefs.Keys.Where(k => Regex.IsMatch(k, "^mail\\.identity\\.([^.]+)\\.smtpServer$") && prefs[k] == pick).Select(k => Regex.Replace(k, "smtpServer$", "useremail")).FirstOrDefault(k => P(k).Length > 0);
                }
                if (accountWithFrom != null)
                {
                    from = P(accountWithFrom);
                    // Index 2 of the dotted key is the identity id. For example,
                    // mail.identity.id3.useremail gives id3.
                    string id2 = accountWithFrom.Split('.')[2];
                    // When only the domain matched an identity, the server that identity points to
                    // is used.
                    if (pick == null && P("mail.identity." + id2 + ".smtpServer").Length > 0) pick = P("mail.identity." + id2 + ".smtpServer");
                }
                if (pick != null)
                {
                    server = P("mail.smtpserver." + pick + ".hostname");
                    user = P("mail.smtpserver." + pick + ".username");
                    string tls = P("mail.smtpserver." + pick + ".try_ssl");
                    // try_ssl 3 maps to ssl, 1 or 2 to starttls, and anything else, including
                    // missing, to none.
                    security = tls == "3" ? "ssl" : (tls == "2" || tls == "1" ? "starttls" : "none");
                    port = P("mail.smtpserver." + pick + ".port");
                    // A missing port is filled from the security: ssl 465, starttls 587, none 25.
                    if (port.Length == 0) port = security == "ssl" ? "465" : (security == "starttls" ? "587" : "25");
                    break;
                }
            }

            // The text form is empty when no server was found, because security then stays empty.
            string secText = security == "ssl" ? "SSL/TLS" : (security == "starttls" ? "STARTTLS" : (security == "none" ? "None" : string.Empty));
            bool is365 = Regex.IsMatch(server, "office365|outlook\\.com", RegexOptions.IgnoreCase);
            File.WriteAllLines(outFile, new string[] {
                "[TB]",
                "Method=" + (is365 ? "graph" : "smtp"),
                "Server=" + server,
                "Port=" + port,
                "Security=" + secText,
                "User=" + user,
                "From=" + from }, Encoding.ASCII);
        }

        /*
         * A Windows service gets an identity that Windows itself derives from its
         * name ("service SID"). The folder the Receiver service writes to and the
         * key of its certificate grant access to that identity explicitly. The
         * identity is the well-known prefix S-1-5-80 followed by five numbers
         * calculated from the service name by a published algorithm.
         */
        public static string ServiceSid(string service)
        {
            byte[] hash;
            // The name is upper-cased with invariant rules and encoded as UTF-16, so different
            // casings of the name give the same SID.
            byte[] input = Encoding.Unicode.GetBytes(service.ToUpperInvariant());
            using (SHA1 sha = SHA1.Create()) hash = sha.ComputeHash(input);
            List<string> parts = new List<string>();
            parts.Add("S-1-5-80");
            // The 20-byte SHA-1 hash is read as five 32-bit unsigned words in the machine's byte
            // order, bytes 0-3 first. Each word is written in invariant decimal.
            for (int i = 0; i < 5; i++) parts.Add(BitConverter.ToUInt32(hash, i * 4).ToString(CultureInfo.InvariantCulture));
            return string.Join("-", parts.ToArray());
        }

        // let the Receiver service create its files inside this folder
        public static void GrantData(string dataDir, string service)
        {
            // Creating the folder does nothing if it already exists, so a repeated install is fine
            // here.
            Directory.CreateDirectory(dataDir);
            SecurityIdentifier sid = new SecurityIdentifier(ServiceSid(service));
            DirectoryInfo d = new DirectoryInfo(dataDir);
            DirectorySecurity ds = d.GetAccessControl();
            // Modify access is added alongside the existing rules rather than replacing them. It
            // is inherited by both subfolders and files, so the files the service creates later
            // get it too.
            ds.AddAccessRule(new FileSystemAccessRule(sid, FileSystemRights.Modify,
                InheritanceFlags.ContainerInherit | InheritanceFlags.ObjectInherit,
                PropagationFlags.None, AccessControlType.Allow));
            d.SetAccessControl(ds);
        }

        // create a self-signed certificate the Receiver can use for encrypted connections
        public static int MakeCert(string outFile, string service)
        {
            try
            {
                // Creates a COM object from its ProgID. The throwOnError flag makes an unknown
                // ProgID throw, which ends up as an ERROR line in the result file.
                Func<string, object> create = delegate(string prog)
                {
                    return Activator.CreateInstance(Type.GetTypeFromProgID(prog, true));
                };
                string name = Environment.MachineName;
                dynamic dn = create("X509Enrollment.CX500DistinguishedName");
                dynamic k;
                // to drive the CertEnroll COM objects as plain .NET objects
                dn.Encode("CN=" + name + ", O=WO Mailer Receiver", 0);
                // The key is created in the machine store, at 2048 bits, and cannot be exported.
                // Its security descriptor adds an entry for the Receiver's service SID, so the
                // service account can reach the private key.
                k = create("X509Enrollment.CX509PrivateKey");
                k.ProviderName = "Microsoft Enhanced RSA and AES Cryptographic Provider";
                k.MachineContext = true;
                k.Length = 2048;
                k.KeySpec = 1;               // key exchange
                k.ExportPolicy = 0;           // the private key cannot be exported
                k.SecurityDescriptor = "D:PAI(A;;0xd01f01ff;;;SY)(A;;0xd01f01ff;;;BA)(A;;0x80120089;;;" + ServiceSid(service) + ")";
                k.Create();
                dynamic oid = create("X509Enrollment.CObjectId");
                // This single OID is the only enhanced key usage the certificate carries.
                oid.InitializeFromValue("1.3.6.1.5.5.7.3.1");
                dynamic oids = create("X509Enrollment.CObjectIds");
                oids.Add(oid);
                dynamic eku = create("X509Enrollment.CX509ExtensionEnhancedKeyUsage");
                eku.InitializeEncode(oids);
                // name the certificate for every address this PC answers to, so a
                // client using the dotted address rather than the machine name is
                // still told the certificate really is for this PC
                dynamic altnames = create("X509Enrollment.CAlternativeNames");
                dynamic altname = create("X509Enrollment.CAlternativeName");
                // The machine name goes in first, then one entry for each IPv4 address the name
                // resolves to.
                altname.InitializeFromString(3, name);
                altnames.Add(altname);
                foreach (IPAddress ip in Dns.GetHostAddresses(name).Where(x => x.AddressFamily == AddressFamily.InterNetwork))
                {
                    dynamic ipname = create("X509Enrollment.CAlternativeName");
                    ipname.InitializeFromRawData(8, 1, Convert.ToBase64String(ip.GetAddressBytes()));
                    altnames.Add(ipname);
                }
                dynamic altext = create("X509Enrollment.CX509ExtensionAlternativeNames");
                altext.InitializeEncode(altnames);
                dynamic cert = create("X509Enrollment.CX509CertificateRequestCertificate");
                cert.InitializeFromPrivateKey(2, k, string.Empty);
                cert.Subject = dn;
                // Subject and issuer are the same name, which makes the certificate self-signed.
                cert.Issuer = dn;
                // The validity starts a day in the past and runs for ten years from now.
                cert.NotBefore = DateTime.Now.AddDays(-1);
                cert.NotAfter = DateTime.Now.AddYears(10);
                cert.X509Extensions.Add(eku);
                cert.X509Extensions.Add(altext);
                dynamic hash = create("X509Enrollment.CObjectId");
                hash.InitializeFromAlgorithmName(1, 0, 0, "SHA256");
                cert.HashAlgorithm = hash;
                cert.Encode();
                dynamic enroll = create("X509Enrollment.CX509Enrollment");
                enroll.InitializeFromRequest(cert);
                // give the certificate a name so a client can recognise it
                enroll.CertificateFriendlyName = "WO Mailer Receiver";
                string response = (string)enroll.CreateRequest(1);
                // The request is installed as its own response. The certificate object is then
                // looked up in the store instead of being taken from the enrollment.
                enroll.InstallResponse(2, response, 1, string.Empty);
                X509Store store = new X509Store(StoreName.My, StoreLocation.LocalMachine);
                store.Open(OpenFlags.ReadOnly);
                // The search is by friendly name and private key. The one with the latest
                // NotBefore wins, so certificates left by earlier runs do not get picked.
                X509Certificate2 found = store.Certificates.Cast<X509Certificate2>()
                    .Where(c => c.FriendlyName == "WO Mailer Receiver" && c.HasPrivateKey)
                    .OrderByDescending(c => c.NotBefore).FirstOrDefault();
                store.Close();
                if (found == null) throw new Exception("the new certificate was not found in the computer's certificate store");
                // On success, the result file holds only the thumbprint; on failure it starts with
                // ERROR.
                File.WriteAllText(outFile, found.Thumbprint);
                return 0;
            }
            catch (Exception ex)
            {
                File.WriteAllText(outFile, "ERROR " + Regex.Replace(ex.Message, "[\r\n]+", " "));
                return 1;
            }
        }

        // send test e-mails to the local Receiver so the HMI connection can be checked
        public static void SimulateHmi(string dataDir)
        {
            Cfg c = Cfg.Load(dataDir);
            Ini rini = Ini.Load(Path.Combine(dataDir, "settings.ini"));
            int port;
            // The Receiver port comes from settings.ini and falls back to 25 if it is missing or
            // not a number.
            if (!int.TryParse(rini.Get("Receiver", "Port", "25"), out port)) port = 25;
            Rule r = c.Rules.FirstOrDefault(x => x.Enabled);
            string sender = "hmi-test@plant.local";
            if (r != null)
            {
                string p = r.Patterns.FirstOrDefault();
                if (p != null) sender = p.Replace("*", "hmi-test");
            }
            string png = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "sample-wo.png");
            string enc = string.Empty;
            try
            {
                // If Encryption appears more than once, the last line wins. A missing file leaves
                // it empty.
                foreach (string line in File.ReadAllLines(Path.Combine(dataDir, "Receiver", "status.ini")))
                    if (line.StartsWith("Encryption=")) enc = line.Substring("Encryption=".Length);
            }
            catch { }
            Say(ConsoleColor.Cyan, "Sending test e-mails to the WO Mailer receiver on this PC (port " + port + ") as " + sender + " ...\n");
            List<string[]> tests = new List<string[]> {
                new string[] { "1  Screenshot as an attachment (most HMIs)", "attach" },
                new string[] { "2  Screenshot inside the message (inline)", "inline" },
                new string[] { "3  Text only, no picture", "text" },
                new string[] { "4  Older panel style (bare line feeds, HELO)", "raw" }
            };
            // The STARTTLS test is added only when the Receiver reports encryption that is neither
            // empty nor off.
            if (enc.Length > 0 && enc != "off")
                tests.Add(new string[] { "5  Encrypted (STARTTLS), for panels that require it", "tls" });
            int ok = 0;
            byte[] img = File.Exists(png) ? File.ReadAllBytes(png) : null;
            foreach (string[] t in tests)
            {
                try
                {
                    string kind = t[1];
                    string body;
                    // A new random boundary is made for every message, so it cannot collide with
                    // the body text.
                    string b = "WOTEST" + Guid.NewGuid().ToString("N");
                    // The number is the first character of the label and the title starts at index
                    // 3. For example, "3  Text only, no picture" gives "3 - Text only, no
                    // picture". The offset +02:00 becomes +0200.
                    string head = "From: <" + sender + ">\r\nTo: <wo-mailer@plant.local>\r\nSubject: WO Mailer test " + t[0].Substring(0, 1) + " - " + t[0].Substring(3).Trim() + "\r\n" +
                        "Date: " + DateTime.Now.ToString("ddd, dd MMM yyyy HH:mm:ss ", CultureInfo.InvariantCulture) + DateTimeOffset.Now.ToString("zzz").Replace(":", "") + "\r\n" + "MIME-Version: 1.0\r\n";
                    // Base64 is wrapped after every 76 characters with CRLF.
                    string imgb64 = img != null ? Regex.Replace(Convert.ToBase64String(img), ".{76}", "$0\r\n") : string.Empty;
                    // When the sample image is missing, the attach and inline tests fall through
                    // to the plain-text body with the dotted line.
                    if (kind == "attach" && img != null)
                        body = head + "Content-Type: multipart/mixed; boundary=\"" + b + "\"\r\n\r\n--" + b + "\r\nContent-Type: text/plain\r\n\r\nScreen capture attached.\r\n--" + b + "\r\nContent-Type: image/png; name=\"sample-wo.png\"\r\nContent-Disposition: attachment; filename=\"sample-wo.png\"\r\nContent-Transfer-Encoding: base64\r\n\r\n" + imgb64 + "\r\n--" + b + "--\r\n";
                    else if (kind == "inline" && img != null)
                        body = head + "Content-Type: multipart/related; boundary=\"" + b + "\"\r\n\r\n--" + b + "\r\nContent-Type: text/html\r\n\r\n<p>Screen:</p><img src=\"cid:shot\">\r\n--" + b + "\r\nContent-Type: image/png\r\nContent-ID: <shot>\r\nContent-Transfer-Encoding: base64\r\n\r\n" + imgb64 + "\r\n--" + b + "--\r\n";
                    else if (kind == "tls")
                        body = head + "Content-Type: text/plain\r\n\r\nEncrypted test from the WO Mailer receiver test.\r\n";
                    else
                        body = head + "Content-Type: text/plain\r\n\r\nTest alarm text from an HMI.\r\n.Line starting with a dot\r\nEnd.\r\n";
                    SendRaw(port, sender, body, kind == "raw", kind == "tls");
                    Say(ConsoleColor.Green, "  OK    " + t[0]);
                    ok++;
                }
                catch (Exception ex) { Say(ConsoleColor.Red, "  FAIL  " + t[0] + " - " + ex.Message); }
            }
            Console.WriteLine();
            // A partial result prints no summary line; only the per-test lines show what failed.
            if (ok == tests.Count)
                Say(ConsoleColor.Green, "All " + ok + " accepted. Watch the WO Mailer window: each one is processed by your sender rules within a few seconds.");
            else if (ok == 0)
                Say(ConsoleColor.Yellow, "The receiver did not answer. Open WO Mailer: the status line shows whether the receiver is running.");
        }

        private static void Say(ConsoleColor c, string s)
        {
            // Setting the colour can throw, for example when there is no console. The text is
            // still written, and the colour is reset to gray rather than to the earlier colour.
            try { Console.ForegroundColor = c; } catch { }
            Console.WriteLine(s);
            try { Console.ForegroundColor = ConsoleColor.Gray; } catch { }
        }

        /// <summary>
        /// Runs one SMTP dialogue against the local Receiver: greeting, HELO/EHLO, optional
        /// STARTTLS, MAIL, RCPT, DATA, QUIT. Any reply with an unexpected code throws, and the
        /// caller counts that as a failure.
        /// </summary>
        private static void SendRaw(int port, string from, string body, bool oldStyle, bool tls)
        {
            using (TcpClient client = new TcpClient("127.0.0.1", port))
            {
                Stream st = client.GetStream();
                // Each read waits at most 20 seconds.
                client.ReceiveTimeout = 20000;
                // The reader is built from whatever st currently is, so it can be recreated once
                // the stream is wrapped in TLS.
                Func<StreamReader> rdr = delegate { return new StreamReader(st, Encoding.ASCII); };
                StreamReader rd = rdr();
                string lineEnd = oldStyle ? "\n" : "\r\n";
                Action<string> send = delegate(string x) { byte[] b = Encoding.ASCII.GetBytes(x); st.Write(b, 0, b.Length); st.Flush(); };
                Action<string> expect = delegate(string code)
                {
                    string l = rd.ReadLine();
                    while (l != null && Regex.IsMatch(l, "^\\d{3}-")) l = rd.ReadLine();
                    if (l == null || !l.StartsWith(code)) throw new Exception("receiver answered: " + l);
                };
                expect("220");
                send((oldStyle ? "HELO testpanel" : "EHLO testpanel") + lineEnd);
                expect("250");
                if (tls)
                {
                    send("STARTTLS" + lineEnd);
                    expect("220");
                    System.Net.Security.SslStream ssl = new System.Net.Security.SslStream(st, false,
                        delegate { return true; });
                    ssl.AuthenticateAsClient("localhost", null,
                        System.Security.Authentication.SslProtocols.Tls12, false);
                    // Later sends and reads must go through the TLS stream. The old reader is
                    // bound to the plain stream, so it is replaced, and EHLO is sent again over
                    // the encrypted channel.
                    st = ssl;
                    rd = rdr();
                    send("EHLO testpanel" + lineEnd);
                    expect("250");
                }
                send("MAIL FROM:<" + from + ">" + lineEnd);
                expect("250");
                send("RCPT TO:<wo-mailer@plant.local>" + lineEnd);
                expect("250");
                send("DATA" + lineEnd);
                expect("354");
                // Dot-stuffing: every line starting with "." gets a second dot. For example,
                // ".Line starting with a dot" is sent as "..Line starting with a dot", so the
                // receiver does not read it as the end of data.
                string data = Regex.Replace(body, "(?m)^\\.", "..");
                // The old style converts all CRLF to bare LF, including inside the data. Since the
                // body ends with a line end, the terminator comes out as "\n.\n".
                if (oldStyle) data = data.Replace("\r\n", "\n");
                send(data + "." + lineEnd);
                expect("250");
                // The reply to QUIT is not read; disposing the client closes the connection.
                send("QUIT" + lineEnd);
            }
        }

        // show what the service did: status, license and recent activity
        public static void Status(string dataDir)
        {
            Cfg c = Cfg.Load(dataDir);
            Console.WriteLine("Sends as     : " + c["FromName"] + " <" + c["FromAddress"] + ">");
            foreach (Rule r in c.Rules)
            {
                List<string> why = new List<string>();
                if (!r.Enabled) why.Add("OFF");
                if (r.Fallback) why.Add("catch-all");
                if (r.ReadWorkOrder) why.Add("reads WO #");
                // Flags in parentheses are added only when a rule is off, a catch-all or reads
                // work order numbers.
                Console.WriteLine("Rule         : " + r.Name + " | " + r.Sender + " -> " + r.Recipients + (why.Count > 0 ? " (" + string.Join(", ", why.ToArray()) + ")" : string.Empty));
            }
            if (c["SendMethod"] == "graph")
                Console.WriteLine("Sends via    : Microsoft 365 (app " + c["ClientId"] + ")");
            else
                Console.WriteLine("Mail server  : " + c["SmtpServer"] + " port " + c["SmtpPort"] + " (" + Engine.SmtpSecurity(c) + ") as " + c["SmtpUser"]);
            Console.WriteLine("License      : " + License.GetState(dataDir).Message);
            // Counts the files directly inside the Failed folder.
            Console.WriteLine("Failed items : " + Directory.GetFiles(Path.Combine(dataDir, "Failed")).Length);
            Console.WriteLine();

            string logDir = Path.Combine(dataDir, "Logs");
            // Log files are sorted by name, and the last one is shown.
            string log = Directory.Exists(logDir) ? Directory.GetFiles(logDir, "DranoNix_*.log").OrderBy(x => x).LastOrDefault() : null;
            if (log == null) { Console.WriteLine("No activity logged yet."); return; }
            Say(ConsoleColor.Cyan, "Last 25 log lines (" + log + "):");
            var lines = Cfg.ReadShared(log);
            // Shows at most the last 25 lines, or all of them if the log is shorter.
            foreach (string l in lines.Skip(Math.Max(0, lines.Count - 25))) Console.WriteLine(l);
        }
    }
}

/*
 * Accepts SMTP connections from configured IPv4 networks and from IPv6 loopback, and runs a
 * command loop on a separate thread for each connection, with optional STARTTLS, implicit TLS and
 * login. Each accepted message is written to the Queue folder with trace headers added in front.
 * Start loads settings.ini, opens the listeners and then starts the accept threads and a status
 * thread that rewrites Receiver/status.ini every 30 seconds. When launchEngine is set, it also
 * starts an engine thread that drains the queue whenever the shared work event is signalled.
 * LineIO reads CRLF lines and dot-terminated DATA from the plain or TLS stream, and
 * ReceiverService hosts the receiver as a Windows service.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Security;
using System.Net.Sockets;
using System.Security.Authentication;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Threading;
using System.Text.RegularExpressions;
using System.ServiceProcess;

namespace DranoNix
{
    /// <summary>
    /// A small SMTP listener. Anything on the allowed networks can hand over a mail
    /// over SMTP; we accept it, save the message in the queue, and the normal engine
    /// delivers it.
    /// </summary>
    internal class Receiver
    {
        private readonly string dataDir;
        private readonly string programDir;
        /// <summary>
        /// When true, this process also runs the delivery engine thread and the periodic read
        /// check, and each saved message wakes the engine.
        /// </summary>
        private readonly bool launchEngine;
        private TcpListener listener;
        /// <summary>
        /// Set only by Stop, and polled by the accept, status and engine loops on their own
        /// threads, which is why it is volatile.
        /// </summary>
        private volatile bool stopping;
        private Thread acceptThread;
        private Thread statusThread;

        /// <summary>
        /// Incremented with Interlocked from concurrent session threads and read with
        /// Interlocked.Read in WriteStatus.
        /// </summary>
        private long received;
        /// <summary>
        /// These last-message fields are overwritten by whichever session saves or fails most
        /// recently, and are only reported in status.ini.
        /// </summary>
        private string lastAt = string.Empty;
        private string lastFrom = string.Empty;
        private string lastError = string.Empty;
        private string state = "Starting";
        private readonly object logLock = new object();

        int port;
        /// <summary>
        /// A positive value passed to the constructor replaces the Port setting from settings.ini.
        /// </summary>
        readonly int portOverride;
        string bindAddr;
        /// <summary>
        /// Each entry is (network, mask) with the network already masked, so an address matches
        /// when (address &amp; mask) equals the network.
        /// </summary>
        List<Tuple<uint, uint>> allowed = new List<Tuple<uint, uint>>();
        bool allowAllIpv6Local;
        /// <summary>
        /// Byte limit for DATA, also advertised in the EHLO SIZE line.
        /// </summary>
        long maxBytes;
        bool keepInbox;
        bool requireAuth;
        string authUser;
        string authPass;
        string hostName;
        X509Certificate2 cert;
        bool tlsWanted;
        int sslPort;
        TcpListener sslListener;
        Thread sslThread;

        /// <summary>
        /// The constructor only stores its arguments; nothing is read or opened until Start.
        /// </summary>
        public Receiver(string dataDir, string programDir, bool launchEngine, int portOverride)
        {
            this.dataDir = dataDir;
            this.programDir = programDir;
            this.launchEngine = launchEngine;
            this.portOverride = portOverride;
        }

        /// <summary>
        /// Reads the Receiver section of settings.ini; any missing or non-numeric value falls back
        /// to the default shown in each call.
        /// </summary>
        void LoadSettings()
        {
            var ini = Ini.Load(Path.Combine(dataDir, "settings.ini"));
            int p;
            // A non-numeric Port becomes 25.
            port = int.TryParse(ini.Get("Receiver", "Port", "25"), out p) ? p : 25;
            if (portOverride > 0) port = portOverride;
            bindAddr = ini.Get("Receiver", "Bind", "0.0.0.0");
            string nets = ini.Get("Receiver", "AllowedNetworks", "10.0.0.0/8; 172.16.0.0/12; 192.168.0.0/16; 127.0.0.1/32");
            allowed = new List<Tuple<uint, uint>>();
            foreach (var s in nets.Split(new[] { ';', ',', ' ' }, StringSplitOptions.RemoveEmptyEntries))
            {
                var t = ParseCidr(s.Trim());
                if (t != null) allowed.Add(t);
                else Log("WARN", "Receiver: ignored AllowedNetworks entry '" + s + "' (use the form 10.10.1.0/24)");
            }
            // Always true here, so IPv6 loopback connections are admitted even though
            // AllowedNetworks cannot express IPv6.
            allowAllIpv6Local = true;
            int m;
            // Values below 1 are raised to 1, and the product is computed in long; for example 10
            // gives 10 * 1024 * 1024 = 10485760 bytes.
            maxBytes = (int.TryParse(ini.Get("Receiver", "MaxMessageMB", "25"), out m) ? Math.Max(1, m) : 25) * 1024L * 1024L;
            keepInbox = ini.Get("Receiver", "KeepInbox", "1") != "0";
            requireAuth = ini.Get("Receiver", "RequireLogin", "0") == "1";
            authUser = ini.Get("Receiver", "LoginUser", string.Empty);
            authPass = ini.Get("Receiver", "LoginPassword", string.Empty);
            // Used in the greeting, the EHLO reply and the Received header.
            hostName = Environment.MachineName.ToLowerInvariant();
            tlsWanted = ini.Get("Receiver", "Tls", "0") == "1";
            int sp;
            sslPort = int.TryParse(ini.Get("Receiver", "SslPort", "0"), out sp) ? sp : 0;
            cert = null;
            // Every TLS feature checks cert != null, so a load failure is logged and the receiver
            // keeps running with plain SMTP only.
            if (tlsWanted)
                try { cert = LoadCert(ini.Get("Receiver", "CertThumbprint", string.Empty), ini.Get("Receiver", "CertFile", string.Empty), ini.Get("Receiver", "CertPassword", string.Empty)); }
                catch (Exception ex) { Log("ERROR", "Receiver: encryption is turned on but the certificate could not be loaded: " + ex.Message + " - run WO Mailer setup again"); }
        }

        /// <summary>
        /// A certificate file takes priority over the thumbprint. The thumbprint is stripped of
        /// every non-hex character (spaces, colons) and uppercased, then looked up in the local
        /// machine's personal store. Each failure throws with a readable message, which
        /// LoadSettings logs.
        /// </summary>
        static X509Certificate2 LoadCert(string thumb, string file, string pw)
        {
            // MachineKeySet places the private key in the machine key store rather than the
            // current user's profile, so a service account can use it.
            if (file.Length > 0) return new X509Certificate2(file, pw, X509KeyStorageFlags.MachineKeySet);
            thumb = Regex.Replace(thumb ?? string.Empty, "[^0-9A-Fa-f]", string.Empty).ToUpperInvariant();
            if (thumb.Length == 0) throw new Exception("no certificate is set (CertThumbprint)");
            var store = new X509Store(StoreName.My, StoreLocation.LocalMachine);
            store.Open(OpenFlags.ReadOnly);
            try
            {
                // Passing false for validOnly means expired or untrusted certificates are still
                // returned.
                var found = store.Certificates.Find(X509FindType.FindByThumbprint, thumb, false);
                if (found.Count == 0) throw new Exception("certificate " + thumb + " is not in the computer's certificate store");
                if (!found[0].HasPrivateKey) throw new Exception("certificate " + thumb + " has no private key");
                return found[0];
            }
            finally { store.Close(); }
        }

        static Tuple<uint, uint> ParseCidr(string s)
        {
            int bits = 32;
            string addr = s;
            int slash = s.IndexOf('/');
            if (slash > 0)
            {
                addr = s.Substring(0, slash);
                if (!int.TryParse(s.Substring(slash + 1), out bits) || bits < 0 || bits > 32) return null;
            }
            IPAddress ip;
            if (!IPAddress.TryParse(addr, out ip) || ip.AddressFamily != AddressFamily.InterNetwork) return null;
            // /0 is handled separately because C# uses only the low five bits of a uint shift
            // count, so shifting by 32 would leave 0xFFFFFFFF instead of 0.
            uint mask = bits == 0 ? 0 : 0xFFFFFFFFu << (32 - bits);
            return Tuple.Create(ToUInt(ip) & mask, mask);
        }

        /// <summary>
        /// Packs the four IPv4 octets big-endian, with the first octet in the top byte, matching
        /// the masks from ParseCidr.
        /// </summary>
        static uint ToUInt(IPAddress a) { var b = a.GetAddressBytes(); return ((uint)b[0] << 24) | ((uint)b[1] << 16) | ((uint)b[2] << 8) | b[3]; }

        bool IsAllowed(IPAddress ip)
        {
            if (ip.IsIPv4MappedToIPv6) ip = ip.MapToIPv4();
            if (ip.AddressFamily == AddressFamily.InterNetworkV6)
                return allowAllIpv6Local && IPAddress.IsLoopback(ip);
            uint v = ToUInt(ip);
            foreach (Tuple<uint, uint> net in allowed) if ((v & net.Item2) == net.Item1) return true;
            return false;
        }

        /// <summary>
        /// Creates the data folders and loads settings before binding. If the main port cannot be
        /// bound, Start records the Error state, writes status.ini and rethrows so the caller sees
        /// the failure. No thread is started in that case.
        /// </summary>
        public void Start()
        {
            Directory.CreateDirectory(Path.Combine(dataDir, "Queue"));
            Directory.CreateDirectory(Path.Combine(dataDir, "Logs"));
            Directory.CreateDirectory(Path.Combine(dataDir, "Receiver"));
            LoadSettings();
            IPAddress addr;
            // An unparsable Bind value listens on all IPv4 interfaces.
            if (!IPAddress.TryParse(bindAddr, out addr)) addr = IPAddress.Any;
            try
            {
                listener = new TcpListener(addr, port);
                listener.Start(50);
                state = "Running";
                Log("INFO", "Receiver started on port " + port + " (" + addr + "), version " + Build.Version);
            }
            catch (SocketException se)
            {
                state = "Error";
                lastError = se.SocketErrorCode == SocketError.AddressAlreadyInUse
                    ? "Port " + port + " is already in use by another program (often a mail server such as hMailServer). Stop that program or choose another port in setup."
                    : "Could not open port " + port + ": " + se.Message;
                Log("ERROR", "Receiver: " + lastError);
                WriteStatus();
                throw;
            }
            // Cleared before the loops start, so their while conditions hold.
            stopping = false;
            acceptThread = new Thread(() => AcceptLoop(listener, false)) { IsBackground = true, Name = "accept" };
            acceptThread.Start();
            if (cert != null)
            {
                Log("INFO", "Receiver encryption on: STARTTLS on port " + port + (sslPort > 0 ? ", SSL/TLS on port " + sslPort : string.Empty) + " (certificate " + cert.Thumbprint + ", expires " + cert.NotAfter.ToString("yyyy-MM-dd") + ")");
                // The implicit-TLS listener is opened only when its port differs from the main
                // port. If it fails to open, the error is recorded and Start carries on without
                // it.
                if (sslPort > 0 && sslPort != port)
                    try { sslListener = new TcpListener(addr, sslPort); sslListener.Start(50); sslThread = new Thread(() => AcceptLoop(sslListener, true)) { IsBackground = true, Name = "accept-ssl" }; sslThread.Start(); }
                    catch (SocketException se) { lastError = "SSL/TLS port " + sslPort + " could not be opened (" + se.Message + "); STARTTLS on port " + port + " still works."; Log("ERROR", "Receiver: " + lastError); }
            }
            statusThread = new Thread(StatusLoop) { IsBackground = true, Name = "status" };
            statusThread.Start();
            if (launchEngine)
            {
                engineThread = new Thread(EngineLoop) { IsBackground = true, Name = "engine" };
                engineThread.Start();
                // deliver anything queued before we were running
                work.Set();
            }
            WriteStatus();
        }

        /// <summary>
        /// AutoResetEvent: several Sets before the engine waits collapse into a single wake, and a
        /// timed wait still wakes the engine every minute.
        /// </summary>
        readonly AutoResetEvent work = new AutoResetEvent(false);
        Thread engineThread;

        /// <summary>
        /// Threads are not joined. Closing the listeners makes the blocked AcceptTcpClient calls
        /// throw, so the accept loops see stopping and exit. Setting work lets the engine notice
        /// stopping at once. Open sessions are background threads and are not closed here.
        /// </summary>
        public void Stop()
        {
            stopping = true;
            work.Set();
            try { if (listener != null) listener.Stop(); } catch { }
            try { if (sslListener != null) sslListener.Stop(); } catch { }
            state = "Stopped";
            WriteStatus();
            Log("INFO", "Receiver stopped");
        }

        void StatusLoop()
        {
            // tick counts 30-second rounds, and the check runs when tick % 30 == 2: first at tick
            // 2 (about one minute after start), then at ticks 32, 62 and so on.
            int tick = 0;
            while (!stopping)
            {
                Thread.Sleep(30000);
                if (stopping) break;
                WriteStatus();
                // every fifteen minutes, see if anyone has read a message we delivered
                if (launchEngine && (++tick % 30 == 2)) { try { int n = ReadCheck.Run(dataDir, false, null); if (n > 0) Log("INFO", "READ " + ReadCheck.LastNote); } catch (Exception ex) { Log("WARN", "READ check: " + ex.Message); } }
            }
        }

        /// <summary>
        /// Writes the file under a .tmp name and then moves it into place, so a reader never sees a
        /// half-written file. The existing file is deleted first because File.Move fails when the
        /// target exists. Any failure is ignored and status stays as it was.
        /// </summary>
        void WriteStatus()
        {
            try
            {
                var lines = new[]
                {
                    "[Receiver]",
                    "State=" + state,
                    "Port=" + port,
                    "Version=" + Build.Version,
                    "Updated=" + DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"),
                    "Received=" + Interlocked.Read(ref received),
                    "LastAt=" + lastAt,
                    "LastFrom=" + lastFrom,
                    "LastError=" + lastError,
                    "Encryption=" + (cert != null ? ("STARTTLS" + (sslListener != null ? ", SSL port " + sslPort : string.Empty)) : "off")
                };
                string path = Path.Combine(dataDir, "Receiver", "status.ini");
                File.WriteAllLines(path + ".tmp", lines, Encoding.ASCII);
                if (File.Exists(path)) File.Delete(path);
                File.Move(path + ".tmp", path);
            }
            catch { }
        }

        /// <summary>
        /// Each accepted client gets its own background thread. Accept errors while running pause
        /// 200 ms and retry, and an error after Stop ends the loop.
        /// </summary>
        void AcceptLoop(TcpListener l, bool implicitTls)
        {
            while (!stopping)
            {
                TcpClient c;
                try { c = l.AcceptTcpClient(); }
                catch { if (stopping) break; Thread.Sleep(200); continue; }
                var t = new Thread(() => Session(c, implicitTls)) { IsBackground = true, Name = "smtp" };
                t.Start();
            }
        }

        // wrap an existing connection in TLS, as a server
        SslStream StartTls(Stream inner)
        {
            // With false for leaveInnerStreamOpen, disposing the SslStream also closes the network
            // stream.
            var ssl = new SslStream(inner, false);
            // No client certificate is requested and revocation is not checked; TLS 1.0 to 1.2 may
            // be negotiated.
            ssl.AuthenticateAsServer(cert, false, SslProtocols.Tls | SslProtocols.Tls11 | SslProtocols.Tls12, false);
            return ssl;
        }

        /// <summary>
        /// Maps the protocol enum names to readable labels, and passes any other value through as
        /// its enum name.
        /// </summary>
        static string TlsName(SslStream s)
        {
            switch (s.SslProtocol.ToString()) { case "Tls": return "TLS 1.0"; case "Tls11": return "TLS 1.1"; case "Tls12": return "TLS 1.2"; default: return s.SslProtocol.ToString(); }
        }

        void Session(TcpClient client, bool implicitTls)
        {
            var remote = (IPEndPoint)client.Client.RemoteEndPoint;
            // The unmapped address is used for the allow check, log lines and the Received header.
            IPAddress ip = remote.Address.IsIPv4MappedToIPv6 ? remote.Address.MapToIPv4() : remote.Address;
            using (client)
            {
                var raw = client.GetStream();
                // A client silent for five minutes makes a read throw IOException, which ends the
                // session without logging.
                raw.ReadTimeout = 300000; raw.WriteTimeout = 60000;
                Stream s = raw;
                string tlsInfo = string.Empty;
                LineIO io = null;
                try
                {
                    if (implicitTls)
                    {
                        // On the implicit-TLS port the allow check runs before the handshake, so a
                        // refused client gets no TLS and no SMTP reply, only a closed connection.
                        if (!IsAllowed(ip)) { Log("WARN", "RECV refused SSL connection from " + ip + " (not in AllowedNetworks)"); return; }
                        var ssl = StartTls(raw); s = ssl; tlsInfo = TlsName(ssl) + ", SSL port " + sslPort;
                    }
                    io = new LineIO(s);
                    // On the plain port a refused client receives a 554 reply before the
                    // connection closes.
                    if (!IsAllowed(ip))
                    {
                        io.Write("554 5.7.1 " + hostName + " WO Mailer: your address " + ip + " is not on the allowed list");
                        Log("WARN", "RECV refused connection from " + ip + " (not in AllowedNetworks)");
                        return;
                    }
                    io.Write("220 " + hostName + " WO Mailer ESMTP ready");

                    string helo = string.Empty;
                    string envFrom = null;
                    var rcpts = new List<string>();
                    // When login is not required, every session starts authorised.
                    bool authed = !requireAuth;

                    while (true)
                    {
                        // Lines are capped at 4096 bytes and longer lines are silently cut; null
                        // means the client disconnected.
                        string line = io.ReadLine(4096);
                        if (line == null) return;
                        // The verb is the first four characters uppercased, and the argument is
                        // the trimmed remainder; for example "ehlo host" gives "EHLO" and "host".
                        // Inputs shorter than four characters reach the default case.
                        string up = line.Length >= 4 ? line.Substring(0, 4).ToUpperInvariant() : line.ToUpperInvariant();
                        string arg = line.Length > 4 ? line.Substring(4).Trim() : string.Empty;

                        // STARTTLS is matched before the switch because its first four letters,
                        // "STAR", match no case.
                        if (line.ToUpperInvariant().StartsWith("STARTTLS"))
                        {
                            if (cert == null) { io.Write("454 4.7.0 TLS not available"); continue; }
                            if (tlsInfo.Length > 0) { io.Write("503 5.5.1 Already using TLS"); continue; }
                            io.Write("220 2.0.0 Ready to start TLS");
                            var ssl = StartTls(raw);        // the client's hello comes after the handshake; RFC 3207: discard state, re-EHLO
                            // A new LineIO is needed because the old one reads the plain stream;
                            // any bytes it had buffered are dropped.
                            s = ssl; tlsInfo = TlsName(ssl) + ", STARTTLS"; io = new LineIO(s);
                            // All session state from before TLS is cleared, so the client must
                            // greet again before MAIL.
                            helo = string.Empty; envFrom = null; rcpts.Clear();
                            continue;
                        }

                        switch (up)
                        {
                            case "EHLO":
                                // A greeting cancels any open transaction.
                                helo = arg; envFrom = null; rcpts.Clear();
                                io.Write("250-" + hostName + " Hello " + (arg.Length > 0 ? arg : "there") + " [" + ip + "]");
                                io.Write("250-SIZE " + maxBytes);
                                io.Write("250-8BITMIME");
                                // STARTTLS is offered only while the connection is still
                                // unencrypted and a certificate is loaded.
                                if (cert != null && tlsInfo.Length == 0) io.Write("250-STARTTLS");
                                io.Write("250-AUTH PLAIN LOGIN");
                                // Repeats the mechanisms in the AUTH= form that some older clients
                                // look for.
                                io.Write("250-AUTH=PLAIN LOGIN");
                                io.Write("250 HELP");
                                break;
                            case "HELO":
                                helo = arg; envFrom = null; rcpts.Clear();
                                io.Write("250 " + hostName + " Hello " + (arg.Length > 0 ? arg : "there"));
                                break;
                            case "AUTH":
                                // When login is not required, a failed AUTH still leaves the
                                // session authorised.
                                authed = DoAuth(io, arg) || !requireAuth;
                                break;
                            case "MAIL":
                                if (!authed) { io.Write("530 5.7.0 Authentication required"); break; }
                                var mm = Regex.Match(line, @"^MAIL\s+FROM\s*:\s*<?([^>\s]*)>?", RegexOptions.IgnoreCase);
                                if (!mm.Success) { io.Write("501 5.5.4 Syntax: MAIL FROM:<address>"); break; }
                                // A new MAIL starts a new transaction, so earlier recipients are
                                // dropped.
                                envFrom = mm.Groups[1].Value; rcpts.Clear();
                                io.Write("250 2.1.0 Sender OK");
                                break;
                            case "RCPT":
                                if (envFrom == null) { io.Write("503 5.5.1 MAIL first"); break; }
                                var rm = Regex.Match(line, @"^RCPT\s+TO\s*:\s*<?([^>\s]*)>?", RegexOptions.IgnoreCase);
                                if (!rm.Success || rm.Groups[1].Value.Length == 0) { io.Write("501 5.5.4 Syntax: RCPT TO:<address>"); break; }
                                // The 452 is a temporary refusal, so a client can send the
                                // remaining recipients in a later transaction.
                                if (rcpts.Count >= 100) { io.Write("452 4.5.3 Too many recipients"); break; }
                                rcpts.Add(rm.Groups[1].Value);
                                io.Write("250 2.1.5 Recipient OK");
                                break;
                            case "DATA":
                                if (envFrom == null || rcpts.Count == 0) { io.Write("503 5.5.1 MAIL and RCPT first"); break; }
                                io.Write("354 End data with <CR><LF>.<CR><LF>");
                                bool big;
                                // A null body means the client disconnected during DATA, so the
                                // session ends without a reply. When big is set the data was read
                                // to the terminator but discarded.
                                byte[] body = io.ReadData(maxBytes, out big);
                                if (body == null) return;
                                if (big)
                                {
                                    io.Write("552 5.3.4 Message too big (limit " + (maxBytes / 1048576) + " MB)");
                                    Log("WARN", "RECV message from " + envFrom + " refused: larger than " + (maxBytes / 1048576) + " MB");
                                }
                                else
                                {
                                    string saved = SaveMessage(body, ip, helo, envFrom, rcpts, tlsInfo);
                                    // The 451 is temporary, so the client may retry after a disk
                                    // or queue failure.
                                    io.Write(saved != null ? "250 2.0.0 OK queued" : "451 4.3.0 Could not save the message, try again later");
                                }
                                // After DATA, whatever the outcome, the client must send MAIL
                                // again.
                                envFrom = null; rcpts.Clear();
                                break;
                            case "RSET":
                                envFrom = null; rcpts.Clear();
                                io.Write("250 2.0.0 OK");
                                break;
                            case "NOOP":
                                io.Write("250 2.0.0 OK");
                                break;
                            case "VRFY":
                                io.Write("252 2.5.2 Cannot VRFY user, but will accept message");
                                break;
                            case "HELP":
                                io.Write("214 2.0.0 WO Mailer receiver: HELO EHLO MAIL RCPT DATA RSET NOOP QUIT");
                                break;
                            case "QUIT":
                                io.Write("221 2.0.0 Bye");
                                return;
                            default:
                                io.Write("500 5.5.2 Command not recognised");
                                break;
                        }
                    }
                }
                catch (AuthenticationException aex) { Log("WARN", ("RECV encrypted connection from " + ip + " failed: " + aex.Message + (aex.InnerException != null ? " - " + aex.InnerException.Message : string.Empty)).Replace("\r", " ").Replace("\n", " ")); }
                catch (IOException) { /* client went away */ }
                catch (Exception ex) { Log("WARN", "RECV session with " + ip + " ended: " + ex.Message); }
            }
        }

        /// <summary>
        /// Returns true and sends 235 when the decoded credentials match, or for any credentials
        /// when login is not required. PLAIN uses the initial response if given, otherwise prompts
        /// with an empty 334. LOGIN prompts for whichever parts are missing. Undecodable input,
        /// including a "*" cancel, produces 501 and false.
        /// </summary>
        bool DoAuth(LineIO io, string arg)
        {
            string user = string.Empty, pass = string.Empty;
            string[] p = arg.Split(new[] { ' ' }, 2, StringSplitOptions.RemoveEmptyEntries);
            string mech = p.Length > 0 ? p[0].ToUpperInvariant() : string.Empty;
            try
            {
                if (mech == "PLAIN")
                {
                    string b64 = p.Length > 1 ? p[1] : null;
                    if (b64 == null) { io.Write("334 "); b64 = io.ReadLine(4096); }
                    string plain = Encoding.UTF8.GetString(Convert.FromBase64String(b64 ?? string.Empty));
                    string[] f = plain.Split('\0');   // [authzid, user, pass]
                    // A PLAIN value with fewer than three NUL-separated fields leaves user and
                    // password empty.
                    if (f.Length >= 3) { user = f[1]; pass = f[2]; }
                }
                else if (mech == "LOGIN")
                {
                    if (p.Length > 1) user = Encoding.UTF8.GetString(Convert.FromBase64String(p[1]));
                    else { io.Write("334 " + Convert.ToBase64String(Encoding.UTF8.GetBytes("Username:"))); user = Encoding.UTF8.GetString(Convert.FromBase64String(io.ReadLine(4096) ?? string.Empty)); }
                    io.Write("334 " + Convert.ToBase64String(Encoding.UTF8.GetBytes("Password:")));
                    pass = Encoding.UTF8.GetString(Convert.FromBase64String(io.ReadLine(4096) ?? string.Empty));
                }
                else { io.Write("504 5.5.4 Use AUTH PLAIN or AUTH LOGIN"); return false; }
            }
            catch (FormatException) { io.Write("501 5.5.2 Bad base64"); return false; }
            // An exact, case-sensitive comparison against the LoginUser and LoginPassword
            // settings.
            if (requireAuth && (user != authUser || pass != authPass)) { io.Write("535 5.7.8 Login rejected"); return false; }
            io.Write("235 2.7.0 Authentication successful");
            return true;
        }

        /// <summary>
        /// Prepends trace headers and adds missing From and Date headers. The message is then
        /// written to the queue under a .part name and renamed, so the queue never holds a
        /// half-written .eml. Returns the queue path, or null after logging if anything fails.
        /// </summary>
        string SaveMessage(byte[] body, IPAddress ip, string helo, string from, List<string> rcpts, string tls)
        {
            try
            {
                // turn the body into text (lossless 8-bit) so we can add a Received: line
                string text = Mime.Latin1.GetString(body);
                // Headers end at the first blank line; with none, the whole text counts as headers
                // for the From and Date checks.
                int split = text.IndexOf("\r\n\r\n", StringComparison.Ordinal);
                string head = split >= 0 ? text.Substring(0, split) : text;
                var sb = new StringBuilder();
                // The Received header names only the first recipient. Its time zone comes from
                // "zzz" with the colon removed, so "+01:00" becomes "+0100".
                sb.Append("Received: from " + (helo.Length > 0 ? helo : "unknown") + " ([" + ip + "])\r\n"
                    + "\tby " + hostName + " (WO Mailer receiver" + (tls.Length > 0 ? ", " + tls : string.Empty)
                    + ")\r\n\tfor <" + rcpts[0] + ">; " + DateTime.Now.ToString("ddd, dd MMM yyyy HH:mm:ss ", CultureInfo.InvariantCulture)
                    + DateTimeOffset.Now.ToString("zzz").Replace(":", string.Empty) + "\r\n");
                sb.Append("X-WO-Envelope-From: <" + from + ">\r\n");
                sb.Append("X-WO-Received-Security: " + (tls.Length > 0 ? tls : "none (plain SMTP)") + "\r\n");
                sb.Append("X-WO-Envelope-To: " + string.Join(", ", rcpts.Select(x => "<" + x + ">")) + "\r\n");
                // A From header is added only when the message lacks one and the envelope sender
                // is not empty.
                if (!Regex.IsMatch(head, @"(^|\r\n)From\s*:", RegexOptions.IgnoreCase) && from.Length > 0) sb.Append("From: <" + from + ">\r\n");
                if (!Regex.IsMatch(head, @"(^|\r\n)Date\s*:", RegexOptions.IgnoreCase))
                    sb.Append("Date: " + DateTime.Now.ToString("ddd, dd MMM yyyy HH:mm:ss ", CultureInfo.InvariantCulture) + DateTimeOffset.Now.ToString("zzz").Replace(":", string.Empty) + "\r\n");
                // ReadData ends every line with CRLF, so adding another CRLF creates a blank line,
                // making the whole message headers with an empty body.
                if (split < 0) text = text + "\r\n";

                byte[] full = Mime.Latin1.GetBytes(sb.ToString() + text);
                // The name is the local timestamp as yyyyMMdd_HHmmss, an underscore, six random
                // digits and ".eml".
                string qName = DateTime.Now.ToString("yyyyMMdd_HHmmss") + "_" + RandomDigits(6) + ".eml";
                string qPath = Path.Combine(dataDir, "Queue", qName);
                File.WriteAllBytes(qPath + ".part", full);
                // If the target name already exists, Move throws, and the catch turns it into a
                // null result and a 451 reply.
                File.Move(qPath + ".part", qPath);

                // The inbox copy goes into a yyyy-MM subfolder. A failure there is only logged,
                // and the message still counts as queued.
                if (keepInbox)
                {
                    try
                    {
                        string dir = Path.Combine(dataDir, "Inbox", DateTime.Now.ToString("yyyy-MM"));
                        Directory.CreateDirectory(dir);
                        File.Copy(qPath, Path.Combine(dir, qName), true);
                    }
                    catch (Exception ex) { Log("WARN", "RECV could not keep an inbox copy: " + ex.Message); }
                }

                Interlocked.Increment(ref received);
                lastAt = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss");
                lastFrom = from;
                Log("INFO", "RECV " + ip + " " + from + " -> " + qName + " (" + (full.Length / 1024) + " KB)");
                WriteStatus();
                // StartEngine does not use the path; it only signals the engine thread.
                if (launchEngine) StartEngine(qPath);
                return qPath;
            }
            catch (Exception ex)
            {
                lastError = "Could not save a message: " + ex.Message;
                Log("ERROR", "RECV " + lastError);
                return null;
            }
        }

        static readonly Random rnd = new Random();
        /// <summary>
        /// With n = 6 the range is 100000 to 999998, so the result always has six digits. The lock
        /// is needed because one Random instance is shared by concurrent session threads.
        /// </summary>
        static string RandomDigits(int n)
        {
            lock (rnd) { return rnd.Next((int)Math.Pow(10, n - 1), (int)Math.Pow(10, n) - 1).ToString(); }
        }

        void StartEngine(string emlPath)
        {
            // the engine runs on its own thread, woken by this event
            work.Set();
        }

        /// <summary>
        /// Wakes on the work event or after 60 seconds. It waits 300 ms, then drains the queue.
        /// Maintenance runs on the first wake, since lastMaint starts at MinValue, and then
        /// whenever more than six hours have passed. Exceptions are logged and the loop continues.
        /// </summary>
        void EngineLoop()
        {
            var eng = new Engine(dataDir);
            DateTime lastMaint = DateTime.MinValue;
            while (!stopping)
            {
                work.WaitOne(60000);
                if (stopping) break;
                try
                {
                    Thread.Sleep(300);
                    eng.DrainQueue(0);
                    if ((DateTime.Now - lastMaint).TotalHours > 6) { eng.RemoveOld(); lastMaint = DateTime.Now; }
                }
                catch (Exception ex) { Log("ERROR", "ENGINE " + ex.Message); }
            }
        }

        public void Log(string level, string msg)
        {
            // The static logger is pointed at this data folder on every call before writing.
            Logger.DataDir = dataDir; Logger.Echo = Program.ConsoleMode;
            Logger.Write(level, msg);
        }
    }

    /// <summary>
    /// Reads through a 64 KB buffer of its own, so each stream needs exactly one reader at a time.
    /// Write sends ASCII lines ending in CRLF and flushes at once.
    /// </summary>
    internal class LineIO
    {
        private readonly Stream s;
        private int pos;
        private int len;
        private readonly byte[] buf = new byte[65536];
        public LineIO(Stream s) { this.s = s; }

        public void Write(string line)
        {
            byte[] b = Encoding.ASCII.GetBytes(line + "\r\n");
            s.Write(b, 0, b.Length);
            s.Flush();
        }

        private int ReadByte()
        {
            // Refills the buffer only when it is used up, and returns -1 when the stream reports
            // end of data.
            if (pos >= len)
            {
                len = s.Read(buf, 0, buf.Length);
                pos = 0;
                if (len <= 0) return -1;
            }
            return buf[pos++];
        }

        // one line, without the CRLF. Bytes beyond 'max' are dropped and flagged as overflow.
        private byte[] ReadRawLine(int max, out bool overflow)
        {
            // LF ends a line, so bare-LF clients also work, and a single trailing CR is removed.
            // Example: bytes "AB\r\n" give {A, B}. At end of stream, a partial line is returned,
            // or null if nothing was read.
            overflow = false;
            var ms = new MemoryStream();
            while (true)
            {
                int b = ReadByte();
                if (b < 0) return ms.Length > 0 ? ms.ToArray() : null;
                if (b == 10) break;
                // Bytes past max are dropped but still consumed, so the next read starts at the
                // next line.
                if (ms.Length < max) ms.WriteByte((byte)b); else overflow = true;
            }
            byte[] a = ms.ToArray();
            if (a.Length > 0 && a[a.Length - 1] == 13) Array.Resize(ref a, a.Length - 1);
            return a;
        }

        /// <summary>
        /// The overflow flag is ignored, so lines longer than max are silently truncated.
        /// </summary>
        public string ReadLine(int max)
        {
            bool o;
            byte[] b = ReadRawLine(max, out o);
            return b == null ? null : Mime.Latin1.GetString(b);
        }

        // message data up to the "." line, dot-unstuffed. tooBig if it grew past the limit.
        public byte[] ReadData(long maxBytes, out bool tooBig)
        {
            // Each line is capped at 1 MB and ends the data when it is a single dot. A leading dot
            // is removed, so "..x" is stored as ".x".
            tooBig = false;
            var ms = new MemoryStream();
            while (true)
            {
                bool ov;
                byte[] l = ReadRawLine(1048576, out ov);
                if (l == null) return null;                                  // connection dropped
                if (l.Length == 1 && l[0] == '.') break;
                int take = (l.Length > 0 && l[0] == '.') ? 1 : 0;            // dot unstuffing
                // The check counts the full line plus CRLF. After the limit is hit, later lines
                // are still read so the stream stays in step with the client.
                if (ms.Length + l.Length + 2 > maxBytes) { tooBig = true; continue; }   // skip, keep reading until the terminator
                ms.Write(l, take, l.Length - take);
                ms.WriteByte(13);
                ms.WriteByte(10);
            }
            // An empty array, not null, signals "too big", so the caller can tell it from a
            // dropped connection.
            return tooBig ? new byte[0] : ms.ToArray();
        }
    }

    /// <summary>
    /// Hosts the receiver as a Windows service with the engine enabled and no port override.
    /// </summary>
    internal class ReceiverService : ServiceBase
    {
        private Receiver rx;
        public ReceiverService()
        {
            ServiceName = Build.ServiceName;
            CanStop = true; CanShutdown = true; AutoLog = false;
        }
        protected override void OnStart(string[] args)
        {
            rx = new Receiver(Program.DataDir(null), AppDomain.CurrentDomain.BaseDirectory, true, 0);
            try { rx.Start(); }
            catch { ExitCode = 1064; throw; }   // e.g. port already in use
        }
        protected override void OnStop() { if (rx != null) rx.Stop(); }
        /// <summary>
        /// System shutdown is handled exactly like a stop request.
        /// </summary>
        protected override void OnShutdown() { OnStop(); }
    }
}

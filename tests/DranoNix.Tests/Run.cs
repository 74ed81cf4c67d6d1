/*
 * Helpers shared by every test class. They start DranoNix.exe and the stubs under mono with
 * redirected pipes and optional environment variables. They also make temporary data folders
 * holding a settings.ini and choose free loopback ports. Other helpers poll until a condition
 * holds, list .eml files and read the ledger through Ledger.Verify. Short commands go through Exe,
 * which waits for exit. Receivers and stubs go through Start, which returns once their port
 * accepts connections and leaves them running until Stop.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;

namespace DranoNix.Tests
{
    // Runs the built programs as their users do: mono bin/DranoNix.exe COMMAND ...
    internal static class Run
    {
        /// <summary>
        /// The repository root, found by walking up from the test binaries until a folder holds a
        /// DranoNix directory. Bin is its bin folder.
        /// </summary>
        public static readonly string Root = FindRoot();
        public static readonly string Bin = Path.Combine(Root, "bin");

        private static string FindRoot()
        {
            string d = AppDomain.CurrentDomain.BaseDirectory;
            // The trailing slash is trimmed first, so GetDirectoryName removes one whole level on
            // each pass.
            while (!Directory.Exists(Path.Combine(d, "DranoNix"))) { d = Path.GetDirectoryName(d.TrimEnd('/')); }
            return d;
        }

        public static string Data(string ini)
        {
            // A new temporary folder per call, named wom- plus the first 10 hex digits of a GUID.
            string d = Path.Combine(Path.GetTempPath(), "wom-" + Guid.NewGuid().ToString("N").Substring(0, 10));
            Directory.CreateDirectory(d);
            // settings.ini is written even when ini is empty, so every data folder has one.
            File.WriteAllText(Path.Combine(d, "settings.ini"), ini);
            return d;
        }

        private static ProcessStartInfo Info(string exe, string args, Dictionary<string, string> env)
        {
            // The program runs under mono, with the exe path quoted because paths can contain
            // spaces.
            ProcessStartInfo psi = new ProcessStartInfo("mono", "\"" + exe + "\" " + args)
            {
                UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardError = true, RedirectStandardInput = true
            };
            if (env != null) { foreach (KeyValuePair<string, string> kv in env) { psi.EnvironmentVariables[kv.Key] = kv.Value; } }
            return psi;
        }

        public static int Exe(string args, out string output, Dictionary<string, string> env = null)
        {
            using (Process p = Process.Start(Info(Path.Combine(Bin, "DranoNix.exe"), args, env)))
            {
                // Closing stdin means a command that reads input sees end of input instead of
                // waiting.
                p.StandardInput.Close();
                // stderr is read at the same time as stdout, so neither pipe can fill and block
                // the child. Stderr is added after stdout once the process ends.
                System.Threading.Tasks.Task<string> err = p.StandardError.ReadToEndAsync();
                output = p.StandardOutput.ReadToEnd();
                // A command still running after 120 seconds is killed, and the test fails with the
                // arguments in the message.
                if (!p.WaitForExit(120000)) { p.Kill(); throw new TimeoutException(args); }
                output += err.Result;
                return p.ExitCode;
            }
        }

        public static string Exe(string args, Dictionary<string, string> env = null) { string o; Exe(args, out o, env); return o; }

        // A program that runs until the test ends: a receiver or the Graph stand-in.
        public static Process Start(string exe, string args, int port, Dictionary<string, string> env = null)
        {
            Process p = Process.Start(Info(exe, args, env));
            // Empty handlers with asynchronous reads keep draining both pipes, so a long-running
            // child never blocks on full output buffers.
            p.OutputDataReceived += delegate { }; p.ErrorDataReceived += delegate { };
            p.BeginOutputReadLine(); p.BeginErrorReadLine();
            // Start returns only after a TCP connect to the port succeeds, or throws after Wait's
            // 30 seconds.
            Wait(() => { try { using (new TcpClient("127.0.0.1", port)) { return true; } } catch { return false; } }, "port " + port);
            return p;
        }

        public static Process Receiver(string data, int port, bool engine)
        {
            // --no-engine makes a receiver that only queues what it accepts.
            return Start(Path.Combine(Bin, "DranoNix.exe"), "console --data \"" + data + "\" --port " + port + (engine ? string.Empty : " --no-engine"), port);
        }

        /// <summary>
        /// Kill throws if the process has already exited. That is ignored, and the Process object
        /// is always disposed.
        /// </summary>
        public static void Stop(Process p) { try { p.Kill(); p.WaitForExit(5000); } catch { } p.Dispose(); }

        public static int FreePort()
        {
            // Port 0 lets the system pick a free loopback port. The listener is stopped at once so
            // the program under test can bind it.
            TcpListener l = new TcpListener(IPAddress.Loopback, 0);
            l.Start(); int port = ((IPEndPoint)l.LocalEndpoint).Port; l.Stop();
            return port;
        }

        public static void Wait(Func<bool> done, string what, int seconds = 30)
        {
            DateTime end = DateTime.Now.AddSeconds(seconds);
            // The condition is polled every 100 ms until it holds or the deadline passes.
            while (!done()) { if (DateTime.Now > end) { throw new TimeoutException("waited for " + what); } Thread.Sleep(100); }
        }

        public static string[] Files(string data, string folder)
        {
            string d = Path.Combine(data, folder);
            // Only .eml files count, and a folder that does not exist yet gives an empty array.
            return Directory.Exists(d) ? Directory.GetFiles(d, "*.eml") : new string[0];
        }

        // The ledger's records, parsed.
        public static List<LedgerRecord> Ledger(string data) { return DranoNix.Ledger.Verify(data).Records; }

        public static string Sent(string ini, int relay)
        {
            return "[Mail]\nFromAddress=wo@plant.local\nSmtpServer=127.0.0.1\nSmtpPort=" + relay + "\n\n" + ini;
        }

        public const string OvenRule = "[Route1]\nName=Oven\nSender=*@plant.local\nRecipients=a@office.local; b@office.local\nReadWorkOrder=1\n";

        public static string Hmi(string from, string subject, string body = "Alarm text from the HMI.")
        {
            return "From: <" + from + ">\r\nTo: <wo@plant.local>\r\nSubject: " + subject + "\r\nMIME-Version: 1.0\r\nContent-Type: text/plain\r\n\r\n" + body + "\r\n";
        }
    }
}

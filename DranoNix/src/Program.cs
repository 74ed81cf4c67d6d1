/*
 * Command-line entry point. With no arguments it runs the receiver as a Windows service; otherwise
 * the lowercased first argument picks a command, and options are read as "--name value" pairs by
 * Arg. Commands reach the engine, receiver, read check, report, licence, tool and ledger code,
 * with a data folder that defaults to a shared application-data folder unless --data is given. Any
 * exception prints its message and exits with 3, and an unknown command exits with 2. The checking
 * commands exit with 1 when their check fails.
 */
using System;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.ServiceProcess;
using System.Threading;

namespace DranoNix
{
    internal static class Program
    {
        /// <summary>
        /// Set before the receiver or interactive tools run, so other code can tell it is running
        /// in a console rather than as a service.
        /// </summary>
        public static bool ConsoleMode;

        /// <summary>
        /// An empty or missing override counts as no override.
        /// </summary>
        public static string DataDir(string over)
        {
            if (!string.IsNullOrEmpty(over)) { return over; }
            return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "WO Mailer");
        }

        private static void Interactive(string title)
        {
            ConsoleMode = true;
            // Turns on log echoing so an interactive command shows log output in the window as
            // well.
            Logger.Echo = true;
            // Console property calls can throw when there is no real console window, such as with
            // redirected output, so failures are ignored and the command still runs.
            try
            {
                Console.BackgroundColor = ConsoleColor.Black;
                Console.ForegroundColor = ConsoleColor.Gray;
                Console.Title = "WO Mailer - " + title;
                Console.Clear();
            }
            catch { }
            try
            {
                Console.ForegroundColor = ConsoleColor.Cyan;
                Console.WriteLine("WO Mailer " + Build.Version + " - " + title);
                Console.ForegroundColor = ConsoleColor.Gray;
                Console.WriteLine();
            }
            catch { }
        }

        // Interactive windows stay open until the operator has read them.
        private static void Pause(string[] args)
        {
            // Only waits when --pause is given, so scripted calls never block on input.
            if (!args.Contains("--pause", StringComparer.OrdinalIgnoreCase)) { return; }
            Console.WriteLine();
            Console.Write("Press Enter to close");
            // Reading can fail without an attached console; the command then ends without waiting.
            try { Console.ReadLine(); } catch { }
        }

        private static string Arg(string[] a, string name)
        {
            // Stops one short of the end, so a flag given as the last argument has no value and
            // yields null. The first case-insensitive match wins, so ["report","--days","7"] gives
            // "7".
            for (int i = 0; i < a.Length - 1; i++) { if (string.Equals(a[i], name, StringComparison.OrdinalIgnoreCase)) { return a[i + 1]; } }
            return null;
        }

        private static int Main(string[] args)
        {
            // Only the command name is lowercased; option values keep their case.
            string command = args.Length > 0 ? args[0].ToLowerInvariant() : string.Empty;
            try
            {
                switch (command)
                {
                    // Blocks until the service control manager stops the service.
                    case "": { ServiceBase.Run(new ReceiverService()); return 0; }
                    case "console":
                        {
                            ConsoleMode = true;
                            // A missing or unparsable --port leaves port at 0.
                            int port; int.TryParse(Arg(args, "--port") ?? "0", out port);
                            // The engine is on unless --no-engine is present; the program's own
                            // folder is passed as the second argument.
                            Receiver r = new Receiver(DataDir(Arg(args, "--data")), AppDomain.CurrentDomain.BaseDirectory, !args.Contains("--no-engine", StringComparer.OrdinalIgnoreCase), port);
                            r.Start();
                            Console.WriteLine("WO Mailer receiver running - press Ctrl+C to stop.");
                            ManualResetEvent done = new ManualResetEvent(false);
                            // Cancelling the Ctrl+C event stops the process from being killed, so
                            // the wait ends and Stop runs.
                            Console.CancelKeyPress += delegate(object s2, ConsoleCancelEventArgs e2) { e2.Cancel = true; done.Set(); };
                            done.WaitOne();
                            r.Stop();
                            return 0;
                        }
                    case "license-check":
                        {
                            LicenseInfo li = License.Check(Arg(args, "--name") ?? string.Empty, Arg(args, "--key") ?? string.Empty);
                            Json o = new Json();
                            o.Add("valid", li.Valid); o.Add("reason", li.Reason); o.Add("edition", li.Edition); o.Add("seats", li.Seats);
                            o.Add("serial", li.Serial.ToString()); o.Add("issued", li.Issued); o.Add("updatesUntil", li.UpdatesUntil);
                            // True when no updates-until date is set, or when it is on or after
                            // the fixed date. This uses an ordinal string comparison, which
                            // matches date order only for the same zero-padded year-month-day
                            // form.
                            o.Add("updatesCoverThisVersion", li.UpdatesUntil == string.Empty || string.CompareOrdinal("2026-10-31", li.UpdatesUntil) <= 0);
                            Console.WriteLine(o.ToString());
                            // The same JSON that was printed is written to the --out file.
                            string outPath = Arg(args, "--out"); if (outPath != null) { File.WriteAllText(outPath, o.ToString()); }
                            // Exit 1 lets a calling script detect an invalid licence without
                            // parsing the JSON.
                            return li.Valid ? 0 : 1;
                        }
                    case "license-status":
                        {
                            string json = License.StatusJson(DataDir(Arg(args, "--data"))); Console.WriteLine(json); return 0;
                        }
                    case "version": Console.WriteLine(Build.Version + " (" + Build.Date + ")"); return 0;
                    case "process":
                        {
                            // The interactive way to read pending e-mails without the service: one
                            // pass over everything, then wait briefly so queued sends go out.
                            string data = DataDir(Arg(args, "--data"));
                            // Builds an engine over the data folder for one pass instead of
                            // running the receiver.
                            Engine e = new Engine(data);
                            Thread.Sleep(500);
                            string eml = Arg(args, "--eml");
                            // The --eml file is processed only if it exists; a wrong path is
                            // skipped without a message.
                            if (eml != null && File.Exists(eml)) { e.ProcessFile(eml); }
                            e.DrainQueue(300);
                            e.RemoveOld();
                            try
                            {
                                Ini settings = Ini.Load(Path.Combine(data, "settings.ini"));
                                // The read check runs only for this particular send/receive
                                // combination, and any failure in settings or the check is
                                // ignored.
                                if (settings.Get("Mail", "SendMethod", string.Empty) == "graph" && settings.Get("Mail", "ReceiveMode", string.Empty) == "hmailserver") { ReadCheck.Run(data, false, null); }
                            }
                            catch { }
                            return 0;
                        }
                    case "retry-failed": { Interactive("Resend failed e-mails"); string data = DataDir(Arg(args, "--data")); new Engine(data).RetryFailed(); Pause(args); return 0; }
                    case "status": { Interactive("Status"); Tools.Status(DataDir(Arg(args, "--data"))); Pause(args); return 0; }
                    case "test-image":
                        {
                            Interactive("Send a test e-mail");
                            string data = DataDir(Arg(args, "--data"));
                            Engine e = new Engine(data);
                            // Without --image, the sample picture next to the executable is sent;
                            // --rule may be null.
                            bool ok = e.TestImage(Arg(args, "--image") ?? Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "sample-wo.png"), Arg(args, "--rule"));
                            if (ok) { Console.WriteLine("\nTest e-mail sent. Check the recipients' inboxes."); }
                            Pause(args);
                            return ok ? 0 : 1;
                        }
                    case "simulate-hmi":
                        {
                            Interactive("Test the receiver");
                            string data = DataDir(Arg(args, "--data")); Tools.SimulateHmi(data); Pause(args); return 0;
                        }
                    case "protect": { Cfg.Protect(DataDir(Arg(args, "--data"))); return 0; }
                    case "find-networks":
                        {
                            Tools.FindNetworks(Arg(args, "--out"));
                            return 0;
                        }
                    case "find-thunderbird":
                        {
                            Tools.FindThunderbird(Arg(args, "--domain") ?? string.Empty, Arg(args, "--out"));
                            return 0;
                        }
                    case "test-smtp":
                        {
                            // A missing or unparsable --port gives 25, or 0 when the text is
                            // present but not a number.
                            int port; int.TryParse(Arg(args, "--port") ?? "25", out port);
                            string outf = Arg(args, "--out");
                            // The security mode is lowercased and defaults to "none"; the password
                            // comes from the --pass-file path, never from the command line.
                            return Tools.TestSmtp(Arg(args, "--server") ?? string.Empty, port, (Arg(args, "--security") ?? "none").ToLowerInvariant(),
                                Arg(args, "--user") ?? string.Empty, Arg(args, "--pass-file"), outf);
                        }
                    case "test-graph": { return Tools.TestGraph(Arg(args, "--tenant") ?? string.Empty, Arg(args, "--client") ?? string.Empty, Arg(args, "--pass-file"), Arg(args, "--out")); }
                    case "make-cert": { return Tools.MakeCert(Arg(args, "--out"), Build.ServiceName); }
                    case "grant-data":
                        {
                            string data = DataDir(Arg(args, "--data"));
                            Tools.GrantData(data, Build.ServiceName);
                            return 0;
                        }
                    case "service-sid": { Console.WriteLine(Tools.ServiceSid(Build.ServiceName)); return 0; }
                    case "ledger-add":
                        {
                            string data = DataDir(Arg(args, "--data"));
                            // Prints the hash of the newly appended record, which is now the
                            // ledger head.
                            string head = Ledger.AddFromFile(data, Arg(args, "--file"));
                            Console.WriteLine(head);
                            return 0;
                        }
                    case "ledger-head":
                        {
                            Console.WriteLine(Ledger.Head(DataDir(Arg(args, "--data"))));
                            return 0;
                        }
                    case "ledger-verify":
                        {
                            VerifyResult v = Ledger.Verify(DataDir(Arg(args, "--data")));
                            // Prints one line such as "OK  records=12  head=<hash>", and adds the
                            // first problem when the chain is broken.
                            Console.WriteLine((v.Ok ? "OK" : "BROKEN") + "  records=" + v.Count + "  head=" + v.Head + (v.Ok ? string.Empty : "  problem=" + v.Problem));
                            return v.Ok ? 0 : 1;
                        }
                    case "check-read":
                        {
                            string data = DataDir(Arg(args, "--data"));
                            // Without --if-due the check is forced; with it, the check decides
                            // whether it is due.
                            ReadCheck.Run(data, !args.Contains("--if-due", StringComparer.OrdinalIgnoreCase), Console.Out);
                            Console.WriteLine(ReadCheck.LastNote);
                            return 0;
                        }
                    case "report":
                        {
                            string data = DataDir(Arg(args, "--data"));
                            DateTime to = DateTime.Today;
                            // Dates must be exactly yyyy-MM-dd; ParseExact throws otherwise, which
                            // ends with exit 3.
                            if (Arg(args, "--to") != null) { to = DateTime.ParseExact(Arg(args, "--to"), "yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture); }
                            DateTime from;
                            if (Arg(args, "--from") != null) { from = DateTime.ParseExact(Arg(args, "--from"), "yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture); }
                            else
                            {
                                int days;
                                // The range includes both ends: with --days 30 the start is 29
                                // days before the end date. An unparsable --days falls back to 30.
                                from = to.AddDays(-((int.TryParse(Arg(args, "--days") ?? "30", out days) ? days : 30) - 1));
                            }
                            // The read check runs first unless --no-check is given.
                            if (!args.Contains("--no-check", StringComparer.OrdinalIgnoreCase))
                            {
                                // A failed read check is only reported, so the report is still
                                // produced.
                                try { ReadCheck.Run(data, true, null); }
                                catch (Exception cex) { Console.WriteLine("Read check skipped: " + cex.Message); }
                            }
                            // The default name embeds both dates under the data folder's Reports
                            // subfolder.
                            string outFile = Arg(args, "--out") ?? Path.Combine(data, "Reports", "WO Mailer Send Report " + from.ToString("yyyy-MM-dd") + " to " + to.ToString("yyyy-MM-dd") + ".html");
                            // The CSV sits beside the HTML file with the same name.
                            string csv = Path.ChangeExtension(outFile, ".csv");
                            Report.Create(data, from, to, outFile, csv);
                            Console.WriteLine(outFile);
                            if (args.Contains("--open", StringComparer.OrdinalIgnoreCase)) { Report.Open(outFile); }
                            return 0;
                        }
                }
                Console.Error.WriteLine("Unknown command. Use: console | process | retry-failed | status | test-image | simulate-hmi | report | check-read | license-check | license-status | version");
                return 2;
            }
            catch (Exception ex) { Console.Error.WriteLine(ex.Message); return 3; }
        }
    }
}

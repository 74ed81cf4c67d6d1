/*
 * Runs the receiver, process, retry-failed, test-image, simulate-hmi, test-smtp and the
 * mono-service host as separate processes. A second receiver started with --no-engine stands in
 * for the SMTP server outgoing mail is relayed through. Mail sent by the program under test
 * therefore ends up in that relay's Queue folder, where the tests read it. Settings come from
 * Run.Sent, which points SmtpServer and SmtpPort at the relay. Tests that need the relay call
 * StartRelay, and Dispose stops it only if it was started.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net.Mail;
using System.Net.Sockets;
using Xunit;

namespace DranoNix.Tests
{
    // The receiver and the sending jobs, with another receiver (console --no-engine) as the SMTP
    // server that the mail is sent through.
    public class ReceiverTests : IDisposable
    {
        /// <summary>
        /// xUnit makes a new instance for each test, so each test gets its own relay port and queue
        /// folder.
        /// </summary>
        private readonly int relayPort = Run.FreePort();
        private readonly string relay = Run.Data(string.Empty);
        private Process relayProcess;

        private void StartRelay() { relayProcess = Run.Receiver(relay, relayPort, false); }

        public void Dispose() { if (relayProcess != null) { Run.Stop(relayProcess); } }

        [Fact]
        public void ConsoleReceiverQueuesMatchesSendsAndRecords()
        {
            StartRelay();
            int port = Run.FreePort();
            string data = Run.Data(Run.Sent(Run.OvenRule, relayPort));
            // This receiver runs the engine, so a mail it accepts is matched, sent on through the
            // relay and recorded.
            Process rx = Run.Receiver(data, port, true);
            try
            {
                using (SmtpClient c = new SmtpClient("127.0.0.1", port)) { c.Send(new MailMessage("oven3@plant.local", "wo@plant.local", "Door alarm", "Door open")); }
                // The send happens in the background, so the test polls until both the ledger
                // record and the processed file exist before stopping the receiver.
                Run.Wait(() => Run.Ledger(data).Count == 1 && Run.Files(data, "Processed").Length == 1, "the ledger record and the processed file");
            }
            finally { Run.Stop(rx); }
            LedgerRecord rec = Run.Ledger(data).Single();
            Assert.Equal("SENT", rec.S("result"));
            Assert.Equal("Oven", rec.S("rule"));
            Assert.Equal("oven3@plant.local", rec.S("hmiSender"));
            // The address of the SMTP client that delivered the HMI mail is recorded.
            Assert.Equal("127.0.0.1", rec.S("hmiIp"));
            Assert.Single(Run.Files(data, "Processed"));
            // The relay only queues: --no-engine.
            string sent = File.ReadAllText(Run.Files(relay, "Queue").Single());
            Assert.Contains("To: a@office.local, b@office.local", sent);
            // This header marks mail the program sent itself. The loop guard in RuleTests skips a
            // mail that carries it.
            Assert.Contains("X-WO-Mailer: 1", sent);
        }

        [Fact]
        public void SimulateHmiSendsFourTestMailsToTheReceiver()
        {
            int port = Run.FreePort();
            // The receiver's port in settings.ini matches the --port it is started with.
            string data = Run.Data("[Receiver]\nPort=" + port + "\n\n" + Run.OvenRule);
            Process rx = Run.Receiver(data, port, false);
            string output;
            try { Assert.Equal(0, Run.Exe("simulate-hmi --data \"" + data + "\"", out output)); }
            finally { Run.Stop(rx); }
            Assert.Contains("All 4 accepted", output);
            string[] queued = Run.Files(data, "Queue").Select(File.ReadAllText).ToArray();
            Assert.Equal(4, queued.Length);
            Assert.All(queued, q => Assert.Contains("X-WO-Envelope-From: <hmi-test@plant.local>", q));
            // Of the four test mails, two carry a picture, either as sample-wo.png or as an inline
            // part with Content-ID shot.
            Assert.Equal(2, queued.Count(q => q.Contains("sample-wo.png") || q.Contains("Content-ID: <shot>")));
        }

        [Fact]
        public void ServiceListensOnTheDefaultDataFoldersPortAndStopsOnSigterm()
        {
            // This uses the fixed default data folder. An existing settings.ini is saved so it can
            // be put back, and the folder is deleted afterwards only if this test created it.
            string dir = "/usr/share/WO Mailer", ini = Path.Combine(dir, "settings.ini");
            string before = File.Exists(ini) ? File.ReadAllText(ini) : null;
            bool made = !Directory.Exists(dir);
            int port = Run.FreePort();
            string lockFile = Path.Combine(relay, "service.lock");
            Directory.CreateDirectory(dir);
            File.WriteAllText(ini, "[Receiver]\nPort=" + port + "\n");
            try
            {
                // The -l lock file is where mono-service writes the service's process id, which
                // the kill further down reads.
                Process.Start(new ProcessStartInfo("mono-service", "-l:\"" + lockFile + "\" \"" + Path.Combine(Run.Bin, "DranoNix.exe") + "\"") { UseShellExecute = false }).WaitForExit();
                Run.Wait(() => { try { using (new TcpClient("127.0.0.1", port)) { return true; } } catch { return false; } }, "the service's port");
                using (TcpClient c = new TcpClient("127.0.0.1", port))
                using (StreamReader r = new StreamReader(c.GetStream())) { Assert.StartsWith("220 ", r.ReadLine()); }
                // mono-service takes SIGTERM only once OnStart has returned and it waits for
                // signals; before that the signal ends it at once.
                Run.Wait(() => File.Exists(Path.Combine(dir, "Receiver", "status.ini")), "the service's status");
                // A further pause after status.ini appears, so the signal arrives after OnStart
                // has returned.
                System.Threading.Thread.Sleep(2000);
                Process.Start("kill", "-TERM " + File.ReadAllText(lockFile).Trim()).WaitForExit();
                // IOException is treated as not yet, because the status file may be in the middle
                // of being rewritten.
                Run.Wait(() => { try { return File.ReadAllText(Path.Combine(dir, "Receiver", "status.ini")).Contains("State=Stopped"); } catch (IOException) { return false; } }, "the service to stop");
            }
            finally
            {
                if (made) { Directory.Delete(dir, true); }
                else if (before != null) { File.WriteAllText(ini, before); }
            }
        }

        [Fact]
        public void ProcessSendsTheHookFileOnAndMovesItToProcessed()
        {
            StartRelay();
            string data = Run.Data(Run.Sent("ReceiveMode=hmailserver\n\n" + Run.OvenRule, relayPort));
            string eml = Path.Combine(relay, "hook.eml");
            File.WriteAllText(eml, Run.Hmi("press2@plant.local", "Pressure"));
            Assert.Equal(0, Run.Exe("process --data \"" + data + "\" --eml \"" + eml + "\"", out string _));
            // The hook file is taken from where hMailServer left it, so it no longer exists there
            // afterwards.
            Assert.False(File.Exists(eml));
            Assert.Single(Run.Files(data, "Processed"));
            Assert.Single(Run.Files(relay, "Queue"));
            Assert.Equal("hMailServer hook", Run.Ledger(data).Single().S("trigger"));
        }

        [Fact]
        public void ProcessSendsAQueuedMailOnceEvenWhenItCannotBeMovedToProcessed()
        {
            StartRelay();
            string data = Run.Data(Run.Sent(Run.OvenRule, relayPort));
            // A queued file the receiver would have written, put in place by hand so process picks
            // it up from Queue.
            string queued = Path.Combine(data, "Queue", "20261213_100000_1.eml");
            Directory.CreateDirectory(Path.Combine(data, "Queue"));
            // A folder of the same name in Processed makes the move fail.
            Directory.CreateDirectory(Path.Combine(data, "Processed", "20261213_100000_1.eml"));
            File.WriteAllText(queued, Run.Hmi("press2@plant.local", "Pressure"));
            File.SetLastWriteTime(queued, DateTime.Now.AddMinutes(-10));
            // Two runs: if the failed move left the file to be sent again, the relay would hold
            // two mails.
            Run.Exe("process --data \"" + data + "\"");
            Run.Exe("process --data \"" + data + "\"");
            // One relay mail and an emptied Queue show that the mail was sent once and then
            // cleared from the queue, although Processed was blocked.
            Assert.Single(Run.Files(relay, "Queue"));
            Assert.False(File.Exists(queued));
        }

        [Fact]
        public void RetryFailedSendsTheFailedMailAgain()
        {
            // The relay is not running yet, so the first send fails.
            string data = Run.Data(Run.Sent(Run.OvenRule, relayPort));
            string eml = Path.Combine(relay, "hook.eml");
            File.WriteAllText(eml, Run.Hmi("press2@plant.local", "Pressure"));
            // The relay port is still closed, so the send fails. The mail goes to Failed, and the
            // ledger records a reach error.
            Run.Exe("process --data \"" + data + "\" --eml \"" + eml + "\"");
            Assert.Single(Run.Files(data, "Failed"));
            Assert.Contains("Could not reach", Run.Ledger(data).Single().S("error"));

            StartRelay();
            Run.Exe("retry-failed --data \"" + data + "\"");
            Assert.Empty(Run.Files(data, "Failed"));
            Assert.Single(Run.Files(data, "Processed"));
            Assert.Single(Run.Files(relay, "Queue"));
            // The ledger keeps the failed attempt, so the resend is the last record rather than
            // the only one.
            LedgerRecord again = Run.Ledger(data).Last();
            Assert.Equal("SENT", again.S("result"));
            Assert.Equal("resend of a failed e-mail", again.S("trigger"));
        }

        [Fact]
        public void TestImageSendsTheSamplePictureToTheRulesRecipients()
        {
            StartRelay();
            // With work order reading off, the subject is the rule name plus TEST.
            string data = Run.Data(Run.Sent(Run.OvenRule.Replace("ReadWorkOrder=1", "ReadWorkOrder=0"), relayPort));
            Assert.Equal(0, Run.Exe("test-image --data \"" + data + "\" --rule Oven", out string _));
            string sent = File.ReadAllText(Run.Files(relay, "Queue").Single());
            Assert.Contains("Content-Type: image/png; name=\"picture.png\"", sent);
            Assert.Contains("Subject: Oven - TEST", sent);
            // The ledger's imageSha256 must be the hash of bin/sample-wo.png, the picture that was
            // sent.
            Assert.Equal(Ledger.Sha256Hex(File.ReadAllBytes(Path.Combine(Run.Bin, "sample-wo.png"))), Run.Ledger(data).Single().S("imageSha256"));
        }

        [Fact]
        public void TestSmtpSignsInOrWritesTheServersError()
        {
            int port = Run.FreePort();
            // This receiver demands a login as panel with password right.
            string data = Run.Data("[Receiver]\nRequireLogin=1\nLoginUser=panel\nLoginPassword=right\n");
            Process rx = Run.Receiver(data, port, false);
            try
            {
                string pass = Path.Combine(data, "pass"), result = Path.Combine(data, "result");
                string args = "test-smtp --server 127.0.0.1 --port " + port + " --security none --user panel --pass-file \"" + pass + "\" --out \"" + result + "\"";
                // A trailing newline in the pass file still signs in.
                File.WriteAllText(pass, "right\n");
                Assert.Equal(0, Run.Exe(args, out string _));
                Assert.Equal("OK", File.ReadAllText(result));
                // The pass file is gone after the run.
                Assert.False(File.Exists(pass));
                File.WriteAllText(pass, "wrong");
                Assert.Equal(1, Run.Exe(args, out string _));
                Assert.Contains("Login rejected", File.ReadAllText(result));
                // 535 is the SMTP reply code for rejected authentication, and it is passed through
                // in the result text.
                Assert.Contains("535", File.ReadAllText(result));
            }
            finally { Run.Stop(rx); }
        }
    }
}

/*
 * Drives the Microsoft 365 features end to end: the test-graph command, sending through Graph, and
 * read tracking with check-read and report. Each test starts a GraphStub process through Stub,
 * which points the program's sign-in and Graph addresses at it through environment variables.
 * Run.Exe passes those variables to every command. Mail the stub takes in lands under the shared
 * mail folder, one subfolder per mailbox, and the tests read those files directly. Dispose stops
 * every stub that was started, including a second one started in the same test.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using Xunit;

namespace DranoNix.Tests
{
    // Microsoft 365 sending, test-graph and read tracking against the sign-in and Graph stand-in.
    public class GraphTests : IDisposable
    {
        /// <summary>
        /// Every stub started by this test instance, so Dispose can stop all of them, even when
        /// Stub is called more than once.
        /// </summary>
        private readonly List<Process> stubs = new List<Process>();
        /// <summary>
        /// Folder the stub is given with --mail; each mailbox it accepts mail for becomes a
        /// subfolder named after the address.
        /// </summary>
        private readonly string mail = Run.Data(string.Empty);
        private Dictionary<string, string> env;

        /// <summary>
        /// Starts a stub that accepts client app-1 with secret s3cret, grants the given app roles
        /// and owns the office.local domain.
        /// </summary>
        private void Stub(string roles = "Mail.Send,Mail.Read")
        {
            int port = Run.FreePort();
            stubs.Add(Run.Start(Path.Combine(Run.Root, "stubs", "GraphStub", "bin", "GraphStub.exe"),
                "--port " + port + " --mail \"" + mail + "\" --client app-1 --secret s3cret --roles " + roles + " --domain office.local", port));
            string url = "http://127.0.0.1:" + port;
            // Both the sign-in and the Graph address point at the same stub. A later Stub call
            // replaces this dictionary, so later commands talk only to the newest stub.
            env = new Dictionary<string, string> { { "WOM_TEST_LOGIN", url }, { "WOM_TEST_GRAPH", url } };
        }

        public void Dispose() { stubs.ForEach(Run.Stop); }

        private const string GraphIni = "[Mail]\nSendMethod=graph\nFromAddress=wo@office.local\nTenantId=contoso\nClientId=app-1\nClientSecret=s3cret\n{0}\n"
            + "[Route1]\nName=Oven\nSender=*@plant.local\nRecipients=alice@office.local; bob@office.local; carl@partner.local\n";

        /// <summary>
        /// Runs test-graph with the secret written to a pass file, and returns the exit code
        /// together with the text the command wrote to its --out file.
        /// </summary>
        private int TestGraph(string secret, out string result)
        {
            string dir = Run.Data(string.Empty), pass = Path.Combine(dir, "pass"), outFile = Path.Combine(dir, "out");
            File.WriteAllText(pass, secret);
            int code = Run.Exe("test-graph --tenant contoso --client app-1 --pass-file \"" + pass + "\" --out \"" + outFile + "\"", out string _, env);
            // The out file is read whatever the exit code, so this relies on test-graph writing it
            // on failure as well.
            result = File.ReadAllText(outFile);
            return code;
        }

        [Fact]
        public void TestGraphChecksTheSignInAndTheMailSendPermission()
        {
            Stub();
            Assert.Equal(0, TestGraph("s3cret", out string ok));
            Assert.Equal("OK", ok);
            Assert.Equal(1, TestGraph("wrong", out string wrong));
            Assert.Equal("Microsoft 365 sign-in failed: AADSTS7000215: Invalid client secret provided.", wrong);
            // A second stub that lacks Mail.Send. Sign-in still succeeds, but the permission check
            // fails.
            Stub("Mail.Read");
            Assert.Equal(1, TestGraph("s3cret", out string noSend));
            Assert.StartsWith("Signed in, but the app does not have the Mail.Send permission yet.", noSend);
        }

        [Fact]
        public void HmiMailSentThroughMicrosoft365ReachesEveryMailboxAndIsRecorded()
        {
            Stub();
            string data = Run.Data(string.Format(GraphIni, "ReceiveMode=hmailserver"));
            string eml = Path.Combine(data, "in.eml");
            File.WriteAllText(eml, Run.Hmi("oven3@plant.local", "Door"));
            Assert.Equal(0, Run.Exe("process --data \"" + data + "\" --eml \"" + eml + "\"", out string _, env));
            LedgerRecord rec = Run.Ledger(data).First();
            Assert.Equal("SENT", rec.S("result"));
            Assert.Equal("graph", rec.S("method"));
            // Graph accepts the send with HTTP 202, and the ledger keeps that status and both
            // request ids.
            Assert.Equal("202", rec.S("graphStatus"));
            Assert.NotEqual(string.Empty, rec.S("graphRequestId"));
            Assert.NotEqual(string.Empty, rec.S("graphClientRequestId"));
            foreach (string box in new[] { "alice@office.local", "bob@office.local" })
            {
                // Each in-office mailbox must hold exactly one .eml, and its Message-ID must match
                // the one recorded in the ledger.
                string copy = File.ReadAllText(Directory.GetFiles(Path.Combine(mail, box), "*.eml").Single());
                Assert.Contains("Message-ID: " + rec.S("messageId"), copy);
            }
            Assert.False(Directory.Exists(Path.Combine(mail, "carl@partner.local")));
            // process runs the read check itself when it is the hMailServer hook for graph sending.
            Assert.Equal(new[] { "alice@office.local", "bob@office.local" },
                Run.Ledger(data).Where(r => r.S("type") == "read").Select(r => r.S("recipient")).OrderBy(x => x).ToArray());
        }

        [Fact]
        public void CheckReadRecordsWhatWasReadAndTheReportShowsIt()
        {
            Stub();
            string data = Run.Data(string.Format(GraphIni, string.Empty));
            Assert.Equal(0, Run.Exe("test-image --data \"" + data + "\"", out string _, env));
            // The stub stores alice's message as a .json file named after its message id, so the
            // file name is the id used in the PATCH below.
            string alice = Path.GetFileNameWithoutExtension(Directory.GetFiles(Path.Combine(mail, "alice@office.local"), "*.json").Single());
            // Marks alice's copy as read straight on the stub, the same way a mail client would
            // through Graph.
            HttpWebRequest q = (HttpWebRequest)WebRequest.Create(env["WOM_TEST_GRAPH"] + "/v1.0/users/alice@office.local/messages/" + alice);
            q.Method = "PATCH"; q.ContentType = "application/json";
            byte[] b = Encoding.UTF8.GetBytes("{\"isRead\":true}");
            using (Stream s = q.GetRequestStream()) { s.Write(b, 0, b.Length); }
            q.GetResponse().Dispose();

            // First check: alice is read, bob counts as delivered only, and carl is outside the
            // tenant, which gives the 1/1/1 tally.
            string first = Run.Exe("check-read --data \"" + data + "\"", env);
            Assert.Contains("alice@office.local: read", first);
            Assert.Contains("carl@partner.local: not in this Microsoft 365", first);
            Assert.Contains("1 newly read, 1 newly delivered, 1 recipient(s) outside", first);
            // A second run finds nothing new, because the earlier states are already recorded.
            Assert.Contains("0 newly read, 0 newly delivered", Run.Exe("check-read --data \"" + data + "\"", env));
            // Right after a run, --if-due skips the check.
            Assert.Contains("Not due yet", Run.Exe("check-read --if-due --data \"" + data + "\"", env));
            // Repeated runs must not write a second read record for alice.
            Assert.Single(Run.Ledger(data), r => r.S("state") == "read");

            string html = Path.Combine(data, "r.html");
            Run.Exe("report --data \"" + data + "\" --days 1 --out \"" + html + "\"", env);
            // The report also writes a CSV beside the HTML file, with the same name and a .csv
            // extension.
            Assert.Contains("alice@office.local (read); bob@office.local (delivered); carl@partner.local", File.ReadAllText(Path.ChangeExtension(html, ".csv")));
        }
    }
}

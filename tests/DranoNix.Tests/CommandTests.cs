/*
 * Runs the program's report, check and setup commands as separate processes through Run.Exe and
 * checks their printed output, exit codes and written files. Each test makes its own data folder
 * with Run.Data, so no test depends on another's files. Some tests also read the result back
 * in-process, through Cfg.Load, Run.Ledger and ReadCheck.Recipients, to confirm what the command
 * stored.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Xunit;

namespace DranoNix.Tests
{
    // The commands that report, check and help with setup, run as processes.
    public class CommandTests
    {
        /// <summary>
        /// One file in Failed must show as a count of 1. The log's last line, "line two", must
        /// appear in the output.
        /// </summary>
        [Fact]
        public void StatusShowsSettingsRulesRouteLicenceFailedCountAndLog()
        {
            string data = Run.Data(Run.Sent(Run.OvenRule, 2526));
            Directory.CreateDirectory(Path.Combine(data, "Failed"));
            File.WriteAllText(Path.Combine(data, "Failed", "x.eml"), "x");
            Directory.CreateDirectory(Path.Combine(data, "Logs"));
            File.WriteAllText(Path.Combine(data, "Logs", "DranoNix_2026-12.log"), "line one\r\nline two\r\n");
            string o = Run.Exe("status --data \"" + data + "\"");
            Assert.Contains("Sends as     : Plant Work Orders <wo@plant.local>", o);
            Assert.Contains("Rule         : Oven | *@plant.local -> a@office.local; b@office.local (reads WO #)", o);
            Assert.Contains("Mail server  : 127.0.0.1 port 2526 (none)", o);
            Assert.Contains("License      : Free trial - 14 days left", o);
            Assert.Contains("Failed items : 1", o);
            Assert.Contains("line two", o);
        }

        /// <summary>
        /// A fresh data folder starts a trial with all 14 days left and sending allowed.
        /// </summary>
        [Fact]
        public void VersionAndLicenseStatus()
        {
            Assert.Equal("2.3.0 (2026-10-31)", Run.Exe("version").Trim());
            string data = Run.Data(string.Empty);
            string o = Run.Exe("license-status --data \"" + data + "\"");
            Assert.Contains("\"state\":\"trial\"", o);
            Assert.Contains("\"daysLeft\":14", o);
            Assert.Contains("\"canSend\":true", o);
        }

        /// <summary>
        /// A key of the right form, WM1- followed by 132 letters, is still refused. The command
        /// exits with 1 and writes the same verdict to the --out file.
        /// </summary>
        [Fact]
        public void LicenseCheckWritesTheVerdictAndFailsForAnInvalidKey()
        {
            string data = Run.Data(string.Empty), outFile = Path.Combine(data, "verdict.json");
            Assert.Equal(1, Run.Exe("license-check --name \"Acme Plant\" --key WM1-" + new string('A', 132) + " --out \"" + outFile + "\"", out string o));
            Assert.Contains("\"valid\":false", o);
            Assert.Contains("\"reason\":\"The key is not valid.\"", File.ReadAllText(outFile));
        }

        /// <summary>
        /// Moving settings.ini's write time back 20 days, past the 14-day trial, makes the licence
        /// expired. A send attempt then exits with 1 and is still recorded in the ledger as FAILED.
        /// </summary>
        [Fact]
        public void ExpiredTrialStopsSending()
        {
            string data = Run.Data(Run.Sent(Run.OvenRule, Run.FreePort()));
            File.SetLastWriteTime(Path.Combine(data, "settings.ini"), DateTime.Now.AddDays(-20));
            Assert.Contains("\"state\":\"expired\"", Run.Exe("license-status --data \"" + data + "\""));
            Assert.Equal(1, Run.Exe("test-image --data \"" + data + "\"", out string o));
            Assert.Contains("Not sent - The 14-day trial has ended", o);
            Assert.Equal("FAILED", Run.Ledger(data).Single().S("result"));
        }

        /// <summary>
        /// After protect, the plain values are gone from settings.ini and encrypted ones take their
        /// place. Cfg.Load still returns the originals, and the non-ASCII FromName must survive the
        /// rewrite unchanged.
        /// </summary>
        [Fact]
        public void ProtectMovesSecretsIntoEncryptedValuesThatLoadDecrypts()
        {
            string data = Run.Data("[Mail]\nFromName=Usine Bâtiment Sud\nSmtpPassword=pw-123\nClientSecret=cs-456\n");
            Assert.Equal(0, Run.Exe("protect --data \"" + data + "\"", out string _));
            string ini = File.ReadAllText(Path.Combine(data, "settings.ini"));
            Assert.DoesNotContain("pw-123", ini);
            Assert.DoesNotContain("cs-456", ini);
            Assert.Contains("SmtpPasswordEnc=", ini);
            Cfg c = Cfg.Load(data);
            Assert.Equal("pw-123", c["SmtpPassword"]);
            Assert.Equal("cs-456", c["ClientSecret"]);
            Assert.Equal("Usine Bâtiment Sud", c["FromName"]);
        }

        /// <summary>
        /// The first line must be the [NET] section and the third must end with the loopback
        /// network.
        /// </summary>
        [Fact]
        public void FindNetworksListsThisPcsNetworksEndingWithLoopback()
        {
            string outFile = Path.Combine(Run.Data(string.Empty), "net.ini");
            Run.Exe("find-networks --out \"" + outFile + "\"");
            string[] lines = File.ReadAllLines(outFile);
            Assert.Equal("[NET]", lines[0]);
            Assert.EndsWith("127.0.0.1/32", lines[2]);
        }

        /// <summary>
        /// XDG_CONFIG_HOME points the command at the fake profile. The identity's smtpServer names
        /// smtp2, whose try_ssl value of 2 must come out as Security=STARTTLS.
        /// </summary>
        [Fact]
        public void FindThunderbirdTakesTheSmtpSettingsOfAProfile()
        {
            string home = Run.Data(string.Empty), prof = Path.Combine(home, "Thunderbird", "Profiles", "x1.default");
            Directory.CreateDirectory(prof);
            File.WriteAllText(Path.Combine(prof, "prefs.js"), string.Join("\n",
                "user_pref(\"mail.smtpserver.smtp1.hostname\", \"mail.plant.local\");",
                "user_pref(\"mail.smtpserver.smtp2.hostname\", \"smtp.office365.com\");",
                "user_pref(\"mail.smtpserver.smtp2.try_ssl\", 2);",
                "user_pref(\"mail.smtpserver.smtp2.username\", \"wo@contoso.com\");",
                "user_pref(\"mail.identity.id1.useremail\", \"wo@contoso.com\");",
                "user_pref(\"mail.identity.id1.smtpServer\", \"smtp2\");"));
            string outFile = Path.Combine(home, "tb.ini");
            Run.Exe("find-thunderbird --out \"" + outFile + "\"", new Dictionary<string, string> { { "XDG_CONFIG_HOME", home } });
            // The Microsoft 365 server is preferred; no stored port means the STARTTLS port.
            Assert.Equal(new[] { "[TB]", "Method=graph", "Server=smtp.office365.com", "Port=587", "Security=STARTTLS", "User=wo@contoso.com", "From=wo@contoso.com" },
                File.ReadAllLines(outFile));
        }

        /// <summary>
        /// The expected SID is fixed, so any change to the service name breaks this test.
        /// </summary>
        [Fact]
        public void ServiceSidIsDerivedFromTheServiceName()
        {
            Assert.Equal("S-1-5-80-629759004-388409224-700670068-484836228-1330382697", Run.Exe("service-sid").Trim());
        }

        /// <summary>
        /// The same facts are added twice. The second ledger-add's printed output must equal
        /// ledger-head, and verify must count 2 records. Changing A1 to A2 in the first line must
        /// be reported as changed contents. Keeping only the second line must be reported as not
        /// following the record before it.
        /// </summary>
        [Fact]
        public void LedgerAddHeadAndVerifyFindTampering()
        {
            string data = Run.Data(string.Empty), kv = Path.Combine(data, "facts.txt");
            File.WriteAllText(kv, "id=A1\nto=a@x.local; b@x.local\nreadReceiptRequested=true\n");
            string first = Run.Exe("ledger-add --data \"" + data + "\" --file \"" + kv + "\"").Trim();
            string second = Run.Exe("ledger-add --data \"" + data + "\" --file \"" + kv + "\"").Trim();
            Assert.Equal(second, Run.Exe("ledger-head --data \"" + data + "\"").Trim());
            Assert.Equal(0, Run.Exe("ledger-verify --data \"" + data + "\"", out string ok));
            Assert.StartsWith("OK  records=2  head=" + second, ok);
            LedgerRecord r = Run.Ledger(data)[0];
            Assert.Equal(new[] { "a@x.local", "b@x.local" }, ReadCheck.Recipients(r));
            Assert.True(r.B("readReceiptRequested"));

            string file = Directory.GetFiles(Ledger.Dir(data)).Single(f => f.EndsWith(".jsonl"));
            string[] lines = File.ReadAllLines(file);
            File.WriteAllLines(file, new[] { lines[0].Replace("\"A1\"", "\"A2\""), lines[1] });
            Assert.Equal(1, Run.Exe("ledger-verify --data \"" + data + "\"", out string changed));
            Assert.Contains("BROKEN", changed);
            Assert.Contains("line 1 (record 1): its contents were changed", changed);
            File.WriteAllLines(file, new[] { lines[1] });
            Assert.Contains("it does not follow the record before it", Run.Exe("ledger-verify --data \"" + data + "\""));
        }

        /// <summary>
        /// Writes the facts of one SMTP send on the given day at 10:00 and adds them with
        /// ledger-add. The id is WM- followed by the day.
        /// </summary>
        private static void Send(string data, string day, string subject, string result = "SENT")
        {
            string kv = Path.Combine(data, "facts.txt");
            File.WriteAllText(kv, "id=WM-" + day + "\nsentLocal=" + day + " 10:00:00 +00:00\nresult=" + result + "\nrule=Oven\nsubject=" + subject
                + "\nto=a@office.local\nmethod=smtp\nserver=127.0.0.1\nport=25\nsecurity=none\nfinalReply=250 OK\n");
            Run.Exe("ledger-add --data \"" + data + "\" --file \"" + kv + "\"");
        }

        /// <summary>
        /// --to 2026-01-03 with --days 2 must cover 01-02 through 01-03, so 01-01 and 01-04 stay
        /// out. The ledger check still counts all 4 records. The CSV holds a header and 2 rows in
        /// ledger order, so csv[1] is the 01-02 send and csv[2] the failed 01-03 one. Its byte
        /// order mark is stripped before comparing.
        /// </summary>
        [Fact]
        public void ReportHoldsTheSendsOfTheRangeWithBothEnds()
        {
            string data = Run.Data(string.Empty);
            Send(data, "2026-01-01", "before");
            Send(data, "2026-01-02", "first <day>");
            Send(data, "2026-01-03", "last \"day\"", "FAILED");
            Send(data, "2026-01-04", "after");
            string html = Path.Combine(data, "out", "r.html");
            Assert.Equal(0, Run.Exe("report --data \"" + data + "\" --to 2026-01-03 --days 2 --no-check --out \"" + html + "\"", out string o));
            Assert.Contains(html, o);
            string page = File.ReadAllText(html);
            Assert.Contains("From 2026-01-02 to 2026-01-03: 2 e-mail(s), 1 sent, 1 failed.", page);
            Assert.Contains("Ledger check: OK - 4 records", page);
            Assert.Contains("first &lt;day&gt;", page);
            Assert.DoesNotContain("before", page);
            Assert.DoesNotContain("after", page);
            string[] csv = File.ReadAllLines(Path.ChangeExtension(html, ".csv"));
            Assert.Equal(3, csv.Length);
            Assert.StartsWith("\"When\",\"Result\"", csv[0].TrimStart('\uFEFF'));
            Assert.Contains("\"last \"\"day\"\"\"", csv[2]);
            Assert.Contains("\"127.0.0.1:25 (none)\",\"250 OK\"", csv[1]);
        }
    }
}

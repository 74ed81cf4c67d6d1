/*
 * Unit tests that call the program's classes in-process instead of starting it. They cover route
 * matching from settings.ini, MIME parsing, the loop guard in Engine.DrainQueue, licence key
 * reasons, and when ReadCheck runs. Each configuration is written to a fresh folder with Run.Data
 * and loaded from there. No relay is started, so none of these tests sends any mail.
 */
using System;
using System.IO;
using System.Linq;
using System.Text;
using Xunit;

namespace DranoNix.Tests
{
    // The rules the jobs rest on: sender rules, MIME reading, the loop guard, licence keys and
    // the read check's branches.
    public class RuleTests
    {
        [Fact]
        public void SpecificRulesWinAndTheCatchAllOnlyTakesTheRest()
        {
            // ? stands for exactly one character and * for any run of characters. The catch-all
            // route has Fallback=1, and route 3 is switched off.
            Cfg c = Cfg.Load(Run.Data(
                "[Route1]\nName=Ovens\nSender=oven?@plant.local; press*@plant.local\nRecipients=a@office.local\n" +
                "[Route2]\nName=All\nSender=*@*\nRecipients=b@office.local\nFallback=1\n" +
                "[Route3]\nName=Off\nSender=oven1@plant.local\nRecipients=c@office.local; not-an-address\nEnabled=0\n"));
            // Matching ignores case. The disabled route also lists oven1 but is left out.
            Assert.Equal(new[] { "Ovens" }, c.Matching("OVEN1@Plant.Local").Select(r => r.Name));
            Assert.Equal(new[] { "Ovens" }, c.Matching("press-12@plant.local").Select(r => r.Name));
            // oven12 has two characters where ? allows one, so only the catch-all takes it.
            Assert.Equal(new[] { "All" }, c.Matching("oven12@plant.local").Select(r => r.Name));
            // The entry that is not an address is dropped from the recipient list.
            Assert.Equal(new[] { "c@office.local" }, c.Rules[2].To);
            // Without a fallback route, an unmatched sender gets no rule at all.
            Assert.Empty(Cfg.Load(Run.Data("[Route1]\nName=Only\nSender=oven@plant.local\nRecipients=a@office.local\n")).Matching("x@plant.local"));
        }

        [Fact]
        public void AGlobalRecipientListWithoutRoutesBecomesOneRule()
        {
            // [Mail] WatchSender and Recipients with no [RouteN] sections give one rule, which
            // reads work orders.
            Rule r = Cfg.Load(Run.Data("[Mail]\nWatchSender=hmi@plant.local\nRecipients=a@office.local\n")).Rules.Single();
            Assert.True(r.ReadWorkOrder);
            Assert.True(r.Matches("hmi@plant.local"));
        }

        [Fact]
        public void MimeFindsNestedPicturesAndDecodesTextAndHeaders()
        {
            // The part below is typed application/octet-stream and named screen.PNG. The bytes
            // begin with the PNG signature.
            byte[] png = { 0x89, 0x50, 0x4E, 0x47, 1, 2, 3 };
            // The subject has a Q-encoded word followed by a B-encoded one. The soft line break
            // "=\r\n" in the quoted-printable body joins its two lines.
            string mail = "From: \"Oven\" <oven@plant.local>\r\nSubject: =?utf-8?Q?Gr=C3=BC=C3=9Fe_aus?= =?utf-8?B?T2Zlbg==?=\r\n" +
                "Content-Type: multipart/mixed; boundary=\"A\"\r\n\r\npreamble\r\n--A\r\n" +
                "Content-Type: text/plain; charset=utf-8\r\nContent-Transfer-Encoding: quoted-printable\r\n\r\nT=C3=BCr =\r\noffen\r\n--A\r\n" +
                "Content-Type: multipart/related; boundary=\"B\"\r\n\r\n--B\r\nContent-Type: application/octet-stream; name=\"screen.PNG\"\r\n" +
                "Content-Transfer-Encoding: base64\r\n\r\n" + Convert.ToBase64String(png) + "\r\n--B--\r\n--A--\r\nepilogue\r\n";
            // The picture is found inside a multipart/related part that is nested in
            // multipart/mixed.
            Picture p = Mime.Images(mail).Single();
            Assert.Equal("screen.PNG", p.Name);
            Assert.Equal(png, p.Bytes);
            Assert.Equal("Tür offen\r\n", Mime.Text(mail));
            MimePart head = Mime.Split(mail);
            Assert.Equal("Grüße aus Ofen", Mime.DecodeWords(head.Hdr("subject")));
            Assert.Equal("oven@plant.local", Mime.AddressOnly(head.Hdr("from")));
        }

        [Fact]
        public void MailTheProgramSentItselfIsNotSentAgain()
        {
            string data = Run.Data(Run.Sent(Run.OvenRule, Run.FreePort()));
            Engine e = new Engine(data);
            string self = Path.Combine(e.QueueDir, "1.eml"), twice = Path.Combine(e.QueueDir, "2.eml");
            // Header names are case-insensitive, so a lowercase x-wo-mailer header still marks the
            // mail as the program's own.
            File.WriteAllText(self, "x-wo-mailer: 1\r\n" + Run.Hmi("oven@plant.local", "echo"));
            // A Received line added by the program's own receiver. The second file carries it
            // twice, which shows the mail has already come through once.
            string hop = "Received: from panel ([10.0.0.5])\r\n\tby pc1 (WO Mailer receiver)\r\n\tfor <wo@plant.local>; Mon, 1 Jan 2026 10:00:00 +0000\r\n";
            File.WriteAllText(twice, hop + hop + Run.Hmi("oven@plant.local", "echo"));
            // Both files count as handled and are moved to Processed, but neither is sent or
            // recorded.
            Assert.Equal(2, e.DrainQueue());
            Assert.Equal(2, Run.Files(data, "Processed").Length);
            Assert.Empty(Run.Ledger(data));
        }

        [Fact]
        public void LicenceKeysAreRejectedWithTheirReason()
        {
            Assert.Equal("No license key entered.", License.Check("Acme", " - ").Reason);
            Assert.StartsWith("This is not a WO Mailer key", License.Check("Acme", "XX1-AAAA").Reason);
            Assert.Equal("The key has a typing mistake.", License.Check("Acme", "wm1-aaa8").Reason);
            Assert.Equal("The key is incomplete - paste the whole key.", License.Check("Acme", "WM1-AAAA").Reason);
            // A key of full length with the right prefix gets past the form checks but still
            // fails, with the plain "not valid" reason.
            LicenseInfo forged = License.Check("Acme", "WM1-" + new string('B', 132));
            Assert.False(forged.Valid);
            Assert.Equal("The key is not valid.", forged.Reason);
        }

        [Fact]
        public void ReadCheckOnlyRunsForGraphSendingAndWhenDue()
        {
            string smtp = Run.Data(Run.Sent(Run.OvenRule, 25));
            // With SMTP sending the check does nothing, returns 0 and leaves a note. Nothing
            // connects to port 25.
            Assert.Equal(0, ReadCheck.Run(smtp, true, null));
            Assert.Contains("needs sending through Microsoft 365", ReadCheck.LastNote);
            // Not due: no sign-in is tried, though no server answers.
            string graph = Run.Data("[Mail]\nSendMethod=graph\n");
            // A last run 14 minutes ago is still too recent, so the check stops before any
            // sign-in.
            File.WriteAllText(Path.Combine(graph, "readcheck.last"), DateTime.Now.AddMinutes(-14).ToString("yyyy-MM-dd HH:mm:ss"));
            Assert.Equal(0, ReadCheck.Run(graph, false, null));
            Assert.StartsWith("Not due yet", ReadCheck.LastNote);
        }
    }
}

/*
 * Tests that what the settings app writes (rules, mail values, theme) reads back the same through
 * Cfg, Ini, ReadCheck and Palette, and that the main window and licence check show the expected
 * text. Three of the four tests first point App.DataDir at a folder that Run.Data builds from INI
 * text. The main-window test reads private controls by name through Field and clicks a button
 * through its protected OnClick.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;
using DranoNixSettings;
using Xunit;

namespace DranoNix.Tests
{
    // The settings window's jobs. App.DataDir is one static folder, so they run one at a time
    // in this class.
    public class SettingsTests
    {
        /// <summary>
        /// Reads a private instance field through reflection; a wrong name makes GetField return
        /// null, so the test fails with a NullReferenceException rather than an assertion message.
        /// </summary>
        private static T Field<T>(object o, string name) { return (T)o.GetType().GetField(name, BindingFlags.Instance | BindingFlags.NonPublic).GetValue(o); }

        [Fact]
        public void SavedRulesAreWhatTheMailerReads()
        {
            App.DataDir = Run.Data("; plant settings\n[Mail]\nFromAddress=wo@plant.local\nWatchSender=old@plant.local\nRecipients=old@office.local\n\n[Route7]\nName=Old\nSender=x@plant.local\n");
            // Only these two rows load back, so the old [Route7] section is gone; the rows get new
            // section names Route1 and Route2 in list order.
            App.SaveIni(new List<RuleRow>
            {
                new RuleRow { Name = "Four à pain", Sender = "*@plant.local", Recipients = "a@office.local; b@office.local", ReadWorkOrder = "1" },
                new RuleRow { Name = "Rest", Sender = "*@*", Recipients = "c@office.local", Fallback = "1", Enabled = "0" }
            });
            Cfg c = Cfg.Load(App.DataDir);
            Assert.Equal(new[] { "Four à pain", "Rest" }, c.Rules.Select(r => r.Name));
            Assert.Equal(new[] { "Route1", "Route2" }, c.Rules.Select(r => r.Section));
            Assert.Equal(new[] { "a@office.local", "b@office.local" }, c.Rules[0].To);
            // The string flags map as "1" to true and "0" to false.
            Assert.True(c.Rules[0].ReadWorkOrder);
            Assert.True(c.Rules[1].Fallback);
            Assert.False(c.Rules[1].Enabled);
            Assert.Equal("wo@plant.local", c["FromAddress"]);
            // Saving rules empties the old WatchSender key but keeps FromAddress.
            Assert.Equal(string.Empty, c["WatchSender"]);
            // The comment line at the top of the file survives the rewrite.
            Assert.StartsWith("; plant settings", File.ReadAllText(App.IniPath));
        }

        [Fact]
        public void LicenceDialogShowsWhyTheCheckerRejectedTheKey()
        {
            // The checker's JSON gives valid as the text "False" and a reason meant for the user.
            Dictionary<string, object> r = App.RunJson("license-check", "--name", "Acme Plant", "--key", "WM1-ABCD");
            Assert.Equal("False", App.S(r, "valid"));
            Assert.Equal("The key is incomplete - paste the whole key.", App.S(r, "reason"));
        }

        [Fact]
        public void ReportDialogsChoicesReachTheMailer()
        {
            App.DataDir = Run.Data("[Mail]\nSendMethod=graph\nFromName=Usine Bâtiment Sud\n\n[License]\nKey=x\n");
            App.SetValue("Mail", "ReadTracking", "0");
            App.SetValue("Mail", "RequestReadReceipt", "1");
            // Reading the file directly shows that SetValue wrote both keys and left FromName,
            // with its non-ASCII text, unchanged.
            Ini ini = Ini.Load(App.IniPath);
            Assert.Equal("0", ini.Get("Mail", "ReadTracking"));
            Assert.Equal("1", ini.Get("Mail", "RequestReadReceipt"));
            Assert.Equal("Usine Bâtiment Sud", ini.Get("Mail", "FromName"));
            // With ReadTracking=0 the check still returns 0 and records a note that tracking is
            // switched off.
            Assert.Equal(0, ReadCheck.Run(App.DataDir, true, null));
            Assert.Contains("switched off", ReadCheck.LastNote);
        }

        [Fact]
        public void MainWindowShowsLicenceReceiverRulesAndActivityAndRemembersTheTheme()
        {
            App.DataDir = Run.Data(Run.Sent(Run.OvenRule, 2526));
            Directory.CreateDirectory(Path.Combine(App.DataDir, "Receiver"));
            // The receiver label is built from this file: port 2525 and the count of 3 appear in
            // the text checked below.
            File.WriteAllText(Path.Combine(App.DataDir, "Receiver", "status.ini"), "[Receiver]\nState=Running\nPort=2525\nReceived=3\nUpdated=" + DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") + "\n");
            Directory.CreateDirectory(Path.Combine(App.DataDir, "Logs"));
            File.WriteAllText(Path.Combine(App.DataDir, "Logs", "DranoNix_2026-12.log"), "2026-12-13 10:00:00  INFO   TEST - [Oven] SENT\r\n");
            // The theme is read before any click; a click must change it and a second click must
            // restore it.
            string before = Palette.Load();
            using (MainForm f = new MainForm())
            {
                Assert.StartsWith("License: Free trial - 14 days left", Field<Label>(f, "lblLic").Text);
                Assert.StartsWith("Mail receiver: running on port 2525  -  3 received", Field<Label>(f, "lblRx").Text);
                Assert.Equal(new object[] { "Oven" }, Field<ListBox>(f, "list").Items.Cast<object>());
                Assert.Equal("a@office.local\r\nb@office.local", Field<TextBox>(f, "tRcpt").Text);
                Assert.Contains("TEST - [Oven] SENT", Field<TextBox>(f, "tLog").Text);
                // OnClick is protected, so reflection is used to raise Click.
                MethodInfo click = typeof(Button).GetMethod("OnClick", BindingFlags.Instance | BindingFlags.NonPublic);
                click.Invoke(Field<Button>(f, "btnTheme"), new object[] { EventArgs.Empty });
                Assert.NotEqual(before, Palette.Load());
                click.Invoke(Field<Button>(f, "btnTheme"), new object[] { EventArgs.Empty });
                Assert.Equal(before, Palette.Load());
            }
        }
    }
}

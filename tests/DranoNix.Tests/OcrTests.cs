/*
 * Tests how a work order number and a timestamp are read from HMI screens. One test draws a screen
 * with System.Drawing and sends it through test-image to a relay that only queues. It then checks
 * the subject line and the ledger. The other tests feed hand-built OcrLine lists to
 * ScreenReader.WorkOrder, Digits and Timestamp. They cover placement of the number under the
 * banner, OCR letter-for-digit fixes and the two timestamp orders.
 */
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Linq;
using Xunit;

namespace DranoNix.Tests
{
    // Reading the work order number and timestamp off an HMI picture.
    public class OcrTests
    {
        [Fact]
        public void TestImageReadsTheWorkOrderAndTimeOffADrawnHmiScreen()
        {
            int relayPort = Run.FreePort();
            // relay is the queue folder of the receiving relay. data holds settings that send
            // through that relay's port with the Oven rule, which reads work orders.
            string relay = Run.Data(string.Empty), data = Run.Data(Run.Sent(Run.OvenRule, relayPort));
            string png = Path.Combine(data, "hmi.png");
            // A 480x272 screen with distractors: a line label, a batch number, and the work order
            // drawn under its banner.
            using (Bitmap b = new Bitmap(480, 272))
            using (Graphics g = Graphics.FromImage(b))
            using (Font big = new Font("DejaVu Sans", 22, FontStyle.Bold))
            using (Font small = new Font("DejaVu Sans", 14))
            {
                g.Clear(Color.FromArgb(223, 228, 234));
                g.DrawString("Line 7", small, Brushes.Black, 10, 10);
                g.DrawString("Work Order #", big, Brushes.Black, 140, 40);
                g.DrawString("482913", big, Brushes.Black, 180, 90);
                g.DrawString("Batch 5561", small, Brushes.Black, 340, 160);
                g.DrawString("10:16:06 17/07/25", small, Brushes.Black, 150, 220);
                b.Save(png, System.Drawing.Imaging.ImageFormat.Png);
            }
            // Started without the engine, so every mail sent to it stays in its Queue folder,
            // where the assertion finds it.
            Process rx = Run.Receiver(relay, relayPort, false);
            try { Assert.Equal(0, Run.Exe("test-image --data \"" + data + "\" --image \"" + png + "\" --rule Oven", out string _)); }
            finally { Run.Stop(rx); }
            Assert.Contains("Subject: Work Order 482913 - 10:16:06 17/07/25", File.ReadAllText(Run.Files(relay, "Queue").Single()));
            LedgerRecord rec = Run.Ledger(data).Single();
            Assert.Equal("yes", rec.S("readOk"));
            Assert.Equal("482913", rec.S("workOrder"));
        }

        /// <summary>
        /// Builds an OcrLine whose Text is its words joined by single spaces, matching the word
        /// boxes it carries.
        /// </summary>
        private static OcrLine Line(params OcrWord[] words) { return new OcrLine { Text = string.Join(" ", words.Select(w => w.Text)), Words = words.ToList() }; }

        [Fact]
        public void WorkOrderIsTheNearestNumberInTheWindowUnderTheBanner()
        {
            // Banner from x=100 to 300, y=50 to 70.
            List<OcrLine> lines = new List<OcrLine>
            {
                Line(new OcrWord("77", 190, 20, 20, 20)),                                   // above the window
                Line(new OcrWord("Work", 100, 50, 80, 20), new OcrWord("Order", 190, 50, 80, 20), new OcrWord("#", 280, 50, 20, 20)),
                Line(new OcrWord("555", 560, 75, 40, 20)),                                  // beside it, too far right
                Line(new OcrWord("4O7l", 170, 80, 60, 20)),                                 // OCR letters for digits
                Line(new OcrWord("123", 180, 120, 40, 20))                                  // further down
            };
            // The four numbers are text, x, y, width and height. "4O7l" sits just under the banner
            // and closest to it, and its letters become digits, giving 4071.
            Assert.Equal("4071", ScreenReader.WorkOrder(lines));
            // With the misread word removed, 123 further down is the nearest number left in the
            // window.
            lines.RemoveAt(3);
            Assert.Equal("123", ScreenReader.WorkOrder(lines));
            // With no number in the window, the text fallback takes the number on the next line.
            lines.RemoveAt(3);
            Assert.Equal("555", ScreenReader.WorkOrder(lines));
        }

        [Fact]
        public void DigitsFixesOcrLettersAndRejectsWordsAndLongNumbers()
        {
            // l becomes 1, O becomes 0 and B becomes 8, and the trailing dot is dropped, giving
            // 1058.
            Assert.Equal("1058", ScreenReader.Digits("lO5B."));
            Assert.Null(ScreenReader.Digits("SOS"));
            // Ten digits is too long to be a work order. A letter with no digit lookalike, such as
            // 'a', rejects the whole word.
            Assert.Null(ScreenReader.Digits("1234567890"));
            Assert.Null(ScreenReader.Digits("12a"));
        }

        [Fact]
        public void WorkOrderFallsBackToTheTextWhenThereAreNoWordBoxes()
        {
            // These lines carry no Words, so only the text after the banner line is searched. The
            // first token on the next line, 2O48, becomes 2048.
            List<OcrLine> lines = new List<OcrLine> { new OcrLine { Text = "Work Order #:" }, new OcrLine { Text = "2O48 ready" } };
            Assert.Equal("2048", ScreenReader.WorkOrder(lines));
        }

        [Fact]
        public void TimestampReadsTimeThenDateAndDateThenTime()
        {
            // Spaces around the colons and an O in the hour are tolerated. Time then date is kept
            // in that order.
            Assert.Equal("10:16:06 17/07/25", ScreenReader.Timestamp(new List<OcrLine> { new OcrLine { Text = "1O : 16 : 06 17/07/25" } }));
            // Date then time is turned around to time then date, and the hour is padded to two
            // digits.
            Assert.Equal("09:05:01 7/1/2025", ScreenReader.Timestamp(new List<OcrLine> { new OcrLine { Text = "Date" }, new OcrLine { Text = "7/1/2025 9:05:01" } }));
            // Without seconds and a year there is no timestamp.
            Assert.Null(ScreenReader.Timestamp(new List<OcrLine> { new OcrLine { Text = "10:16 17/07" } }));
        }
    }
}

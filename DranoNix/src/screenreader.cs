/*
 * Pulls a work order number and a timestamp out of OCR text from a machine's on-screen display.
 * WorkOrder works from word positions first: it finds the header words and takes the closest
 * number level with or below them. Only when that finds nothing does it fall back to a regular
 * expression over the joined line texts. Digits cleans up single words for both paths, and
 * Timestamp uses the joined text alone. Each method returns null when nothing fits.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;

namespace DranoNix
{
    // Works out what is on a machine's on-screen display.
    internal static class ScreenReader
    {
        // Turns an OCR'd word into digits (O -> 0, I / l / | -> 1, S -> 5, B -> 8); null unless
        // the result is a whole number of up to nine digits.
        public static string Digits(string t)
        {
            // Strips spaces and punctuation that OCR often attaches, so "1O5." becomes "1O5".
            t = (t ?? "").Trim().Trim('.', ',', ':', ';', '|');
            // At least one real digit is required, so a word like "OIS" is not taken as a number.
            // Any other letter rejects the word.
            if (!Regex.IsMatch(t, @"\d") || !Regex.IsMatch(t, @"^[0-9OoIlSB|]+$")) return null;
            // Lowercase o is accepted, but lowercase s and b are not, as the character class above
            // shows.
            t = Regex.Replace(t, @"[Oo]", "0");
            t = Regex.Replace(t, @"[Il|]", "1");
            t = t.Replace("S", "5").Replace("B", "8");
            // Ten or more digits give null, and nine digits always fit in an int.
            return Regex.IsMatch(t, @"^\d{1,9}$") ? t : null;
        }

        // "Work Order #" banner, then the number under it.
        public static string WorkOrder(List<OcrLine> lines)
        {
            // These hold the header's box, with ax and ay the top-left corner and ex and ey the
            // bottom-right.
            float ax = 0, ay = 0, ex = 0, ey = 0;
            bool found = false;
            foreach (OcrLine l in lines)
            {
                // Only the first line mentioning Work Order counts. Its box covers just the header
                // words, not the whole line.
                if (!Regex.IsMatch(l.Text, @"Work\s*Order", RegexOptions.IgnoreCase)) continue;
                List<OcrWord> a = l.Words.Where(w => Regex.IsMatch(w.Text, @"^(Work|Order|Order#|#)$", RegexOptions.IgnoreCase)).ToList();
                if (a.Count == 0) continue;
                ax = a.Min(w => w.X); ay = a.Min(w => w.Y);
                ex = a.Max(w => w.X + w.W); ey = a.Max(w => w.Y + w.H);
                found = true;
                break;
            }
            if (found)
            {
                // For example, header words spanning x 100 to 300 and y 50 to 70 give bw 200 and
                // bh 20. A number is then taken if its centre lies between 20 and 380 and its top
                // between 64 and 150.
                float bw = ex - ax, bh = ey - ay;
                string best = null;
                double bd = double.MaxValue;
                foreach (OcrLine l in lines)
                {
                    foreach (OcrWord w in l.Words)
                    {
                        string d = Digits(w.Text); if (d == null) continue;
                        float cx = w.X + w.W / 2f;
                        if (cx < ax - bw * 0.4 || cx > ex + bw * 0.4) continue;
                        if (w.Y < ey - bh * 0.3 || w.Y > ey + bh * 4f) continue;
                        // The distance can be negative, down to -0.3 header heights, so a number
                        // level with the header beats one below it. On equal distances the first
                        // one found is kept.
                        double dist = w.Y - ey;           // the match just under the header
                        if (dist < bd) { bd = dist; best = d; }
                    }
                }
                if (best != null) return best;
            }
            string all = string.Join("\n", lines.Select(l => l.Text));
            // The number may sit on the same line or the next one. Digits still rejects a match
            // with no real digit.
            Match m = Regex.Match(all, @"Work\s*Order\s*#?\s*[:\-]?\s*\n?\s*([0-9OoIl]{1,9})\b", RegexOptions.IgnoreCase);
            return m.Success ? Digits(m.Groups[1].Value) : null;
        }

        // Time then date, e.g. "10 : 16 : 06 17/07/25"; date then time is accepted too.
        public static string Timestamp(List<OcrLine> lines)
        {
            // Lines are joined with newlines, which \s in the patterns also matches, so a time and
            // date split across lines are still found.
            string all = string.Join("\n", lines.Select(l => l.Text));
            // An O or o next to a digit becomes 0, so "1O:16" reads as "10:16".
            all = Regex.Replace(all, @"(?<=\d)[Oo]|[Oo](?=\d)", "0");
            // In "9.16.06 17/07/25" the time may use dots or colons, and the result is "09:16:06
            // 17/07/25". Only the hour is zero-padded.
            Match m = Regex.Match(all, @"(\d{1,2})\s*[:.]\s*(\d{2})\s*[:.]\s*(\d{2})\s*(\d{1,2})\s*/\s*(\d{1,2})\s*/\s*(\d{2,4})");
            if (m.Success)
                return m.Groups[1].Value.PadLeft(2, '0') + ":" + m.Groups[2].Value + ":" + m.Groups[3].Value + " " + m.Groups[4].Value + "/" + m.Groups[5].Value + "/" + m.Groups[6].Value;
            // Date-first text needs whitespace before the time and colons only. The result is
            // reordered to put the time first, so both forms come out alike.
            m = Regex.Match(all, @"(\d{1,2})\s*/\s*(\d{1,2})\s*/\s*(\d{2,4})\s+(\d{1,2})\s*:\s*(\d{2})\s*:\s*(\d{2})");
            if (m.Success)
                return m.Groups[4].Value.PadLeft(2, '0') + ":" + m.Groups[5].Value + ":" + m.Groups[6].Value + " " + m.Groups[1].Value + "/" + m.Groups[2].Value + "/" + m.Groups[3].Value;
            return null;
        }
    }
}

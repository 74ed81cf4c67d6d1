/*
 * Provides a Windows Forms settings window for mail-forwarding sender rules. The constructor reads
 * the INI through App.ReadIni into a list of RuleRow objects and a general settings dictionary,
 * and builds every control. The list box is kept index-aligned with that rule list. Edits flow
 * from the text boxes and check boxes into the selected RuleRow through StoreFields, and the
 * loading flag stops this while code is filling the controls. SaveAll validates with CheckRules
 * before App.SaveIni writes the rules. License state, test sends, reports and the receiver
 * simulation are run through App helpers, and two timers refresh the log and receiver status and
 * animate the logo.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text.RegularExpressions;
using System.Windows.Forms;

namespace DranoNixSettings
{
    class MainForm : Form
    {
        /// <summary>
        /// Current palette, rebuilt on each theme toggle; PaintCtl, SetStatus and the dialog
        /// builders read it at the moment they run, so an open dialog keeps the colours it was
        /// created with.
        /// </summary>
        Palette c;
        /// <summary>
        /// Only the exact value "light" selects the light palette at construction; any other stored
        /// value gives the dark one.
        /// </summary>
        string theme = Palette.Load();
        /// <summary>
        /// Rules in INI order; FillList adds exactly one list item per rule in the same order, so
        /// list.SelectedIndex is used directly as an index into this list.
        /// </summary>
        List<RuleRow> rules;
        /// <summary>
        /// General INI settings; read through G, which returns an empty string for a missing key
        /// instead of throwing.
        /// </summary>
        Dictionary<string, string> g;
        /// <summary>
        /// Parsed result of the license-status call, or the fallback built in GetLic when that call
        /// yields null.
        /// </summary>
        Dictionary<string, object> lic;
        /// <summary>
        /// loading is raised while code fills controls, so change events do not write back or
        /// reload; dirty is set by every stored edit, add or remove, cleared only by a successful
        /// save, and checked when the window closes.
        /// </summary>
        bool loading, dirty;

        readonly Font fBase = new Font("Segoe UI", 10);
        readonly Font fSmall = new Font("Segoe UI", 8.5f);
        readonly Font fHead = new Font("Segoe UI Semibold", 18);
        readonly Font fBold = new Font("Segoe UI Semibold", 10);
        readonly Font fMono = new Font("Consolas", 9);

        // everything we colour, keyed by role
        readonly List<KeyValuePair<Control, string>> themed = new List<KeyValuePair<Control, string>>();

        Image logoImg;
        Panel logoBox;
        Button btnTheme, btnLic, btnRx, btnAdd, btnDel, btnSave, btnTest, btnRep;
        Label lblLic, lblRx, lblLimit, lblStatus;
        ListBox list;
        TextBox tName, tSender, tRcpt, tSubj, tLog;
        CheckBox chkRead, chkFall, chkOn;

        /// <summary>
        /// Time origin for the logo animation; PaintLogo measures seconds elapsed since this
        /// moment.
        /// </summary>
        DateTime logoT0 = DateTime.Now;
        /// <summary>
        /// Remembers the last status colour kind so ApplyTheme can recolour lblStatus in the new
        /// palette; empty means there is nothing to re-apply.
        /// </summary>
        string statusKind = string.Empty;
        /// <summary>
        /// The 5-second timer re-reads the log and receiver status, and the 50 ms timer repaints
        /// the logo, about 20 frames per second.
        /// </summary>
        readonly Timer timer = new Timer { Interval = 5000 };
        readonly Timer anim = new Timer { Interval = 50 };

        public MainForm()
        {
            c = theme == "light" ? Palette.Light() : Palette.Dark();
            Text = "WO Mailer";
            ClientSize = new Size(980, 860);
            StartPosition = FormStartPosition.CenterScreen;
            FormBorderStyle = FormBorderStyle.FixedSingle;
            MaximizeBox = false;
            Font = fBase;
            // A missing or unreadable icon file is ignored and the window keeps the default icon.
            try { Icon = new Icon(Path.Combine(App.ProgDir, "DranoNix.ico")); } catch { }

            List<string> ghost;
            // Must run before any control that calls G, because the route label built a few lines
            // later reads the send settings from g.
            App.ReadIni(out ghost, out rules, out g);

            // ---- header ----
            logoBox = new Panel { Location = new Point(16, 10), Size = new Size(168, 60), BackColor = Color.Transparent };
            // DoubleBuffered is protected on Control, so it is set through reflection; without it
            // the panel would flicker when it is repainted every 50 ms.
            typeof(Control).GetProperty("DoubleBuffered", BindingFlags.Instance | BindingFlags.NonPublic).SetValue(logoBox, true, null);
            Controls.Add(logoBox);
            // If the image cannot be loaded, logoImg stays null and PaintLogo draws nothing.
            try { logoImg = Image.FromFile(Path.Combine(App.ProgDir, "brand.png")); } catch { }
            logoBox.Paint += PaintLogo;

            Lbl("WO Mailer", 196, 8, 300, fHead).Height = 38;
            Lbl("Developed by Ellezo Automation LLC", 198, 46, 300, fSmall, "dim");

            // Text is left empty here; ApplyTheme fills it according to the current theme.
            btnTheme = Btn(string.Empty, 818, 16, 142, false, 30);

            // With SendMethod "graph" the route reads "via Microsoft 365"; otherwise it shows
            // server and port from g, which come out empty, as "  via :", when those keys are
            // missing.
            string route = G("SendMethod") == "graph" ? "  via Microsoft 365" : "  via " + G("SmtpServer") + ":" + G("SmtpPort");
            Lbl("Sends as " + G("FromName") + " <" + G("FromAddress") + ">" + route, 20, 80, 940, fSmall, "dim");

            // Both status labels start empty and are filled when the constructor calls ApplyTheme,
            // which runs UpdateLicense and UpdateReceiver.
            lblLic = Lbl(string.Empty, 20, 104, 700, fBold, "status");
            btnLic = Btn("Enter license key...", 770, 99, 190, false, 30);
            lblRx = Lbl(string.Empty, 20, 138, 700, fBold, "status");
            btnRx = Btn("Test the receiver", 770, 133, 190, false, 30);

            // Vertical baseline of the rules and detail sections; every control below is placed at
            // an offset from it.
            const int top = 182;

            // ---- rules list ----
            Lbl("Sender rules", 20, top, 300, fBold, "gold");
            // IntegralHeight is off so the box keeps exactly 380 pixels instead of shrinking to a
            // whole number of rows.
            list = new ListBox { Location = new Point(20, top + 24), Size = new Size(300, 380),
                BorderStyle = BorderStyle.FixedSingle, Font = fBase, IntegralHeight = false };
            Controls.Add(list); Reg(list, "list");
            btnAdd = Btn("Add sender", 20, top + 414, 145);
            btnDel = Btn("Remove", 175, top + 414, 145);
            // Filled by UpdateLicense, and only when the edition reports a rule limit above zero.
            lblLimit = Lbl(string.Empty, 20, top + 452, 300, fSmall, "dim");

            // ---- detail ----
            const int x = 345;
            Lbl("Name (shown in the list and the e-mail heading)", x, top, 600);
            tName = Txt(x, top + 22, 610);

            Lbl("Incoming sender address", x, top + 58, 600);
            Lbl("Exact address (oven3@plant.local), or *@plant.local for every sender on that domain. Several: separate with ;", x, top + 78, 610, fSmall, "dim");
            tSender = Txt(x, top + 100, 610);

            Lbl("Recipients - one e-mail address per line", x, top + 136, 600);
            // One address per line is only the display form; StoreFields re-joins the addresses
            // with "; " and LoadFields splits them back into lines.
            tRcpt = Txt(x, top + 158, 610, 110, true);

            Lbl("Subject line", x, top + 278, 600);
            tSubj = Txt(x, top + 300, 610);
            Lbl("{WO} work order #   {TS} HMI timestamp   {NAME} rule name   {SUBJECT} original subject   {SENDER}   {DATE}", x, top + 329, 610, fSmall, "dim");

            chkRead = Chk("Read the Work Order # and timestamp off the picture (HMI screen)", x, top + 356);
            chkFall = Chk("Catch-all: only use this rule when no other rule matches the sender", x, top + 384);
            chkOn = Chk("Enabled", x, top + 412);

            btnSave = Btn("Save", x, top + 456, 150, true);
            btnTest = Btn("Send test e-mail", x + 162, top + 456, 170);
            lblStatus = Lbl(string.Empty, x + 345, top + 463, 270, fBold, "status");
            Lbl("The test uses the sample HMI picture and goes to this rule's recipients.", x, top + 496, 610, fSmall, "dim");

            // ---- activity ----
            Lbl("Recent activity", 20, top + 528, 300, fBold, "gold");
            btnRep = Btn("Send report...", 770, top + 520, 185, false, 28);
            // The last 40 log lines are shown here in a fixed-width font with both scroll bars and
            // no wrapping, so long lines stay on one row.
            tLog = Txt(20, top + 552, 935, 118, true);
            tLog.ReadOnly = true; tLog.Font = fMono; tLog.WordWrap = false; tLog.ScrollBars = ScrollBars.Both;
            Reg(tLog, "log");

            // ---- events ----
            list.SelectedIndexChanged += (s, e) => { if (!loading) LoadFields(); };
            // Every edit box and check box writes into the selected RuleRow on each change, so
            // switching rules never loses typed text; StoreFields ignores these events while
            // loading is set.
            foreach (TextBox box in new TextBox[] { tName, tSender, tRcpt, tSubj }) box.TextChanged += (s, e) => StoreFields();
            foreach (CheckBox box in new CheckBox[] { chkRead, chkFall, chkOn }) box.CheckedChanged += (s, e) => StoreFields();
            // The list item text changes only when the name box loses focus, not on every
            // keystroke; loading is raised while the item is replaced so the SelectedIndexChanged
            // handler skips LoadFields.
            tName.Leave += (s, e) => { if (dirty) { loading = true; int i = list.SelectedIndex; if (i >= 0) list.Items[i] = tName.Text; loading = false; } };

            btnAdd.Click += (s, e) => AddRule();
            btnDel.Click += (s, e) => DelRule();
            btnSave.Click += (s, e) => SaveAll();
            btnTest.Click += (s, e) => SendTest();
            // After a successful registration the license is queried again so lic reflects the new
            // key, and the list is rebuilt because its over-limit markers depend on RulesLimit.
            btnLic.Click += (s, e) => { if (LicenseDialog()) { GetLic(); UpdateLicense(); FillList(); SetStatus("License registered", "ok"); } };
            // Only starts the console program; the receiver label picks up any change on the next
            // 5-second tick.
            btnRx.Click += (s, e) => App.RunConsole(new[] { "simulate-hmi", "--pause" });
            btnRep.Click += (s, e) => ReportDialog();
            // The theme choice is saved at once, then every registered control is recoloured from
            // the new palette.
            btnTheme.Click += (s, e) =>
            {
                theme = theme == "dark" ? "light" : "dark";
                Palette.Save(theme);
                c = theme == "light" ? Palette.Light() : Palette.Dark();
                ApplyTheme();
            };

            // On close with unsaved edits, Yes runs SaveAll, and a failed validation or write
            // cancels the close so the edits stay on screen; No closes without saving.
            FormClosing += (s, e) => { if (dirty && Ask("You have changes that are not saved. Save them now?")) { if (!SaveAll()) e.Cancel = true; } };

            // Each tick reloads the log tail and the receiver status file, so both follow activity
            // from other processes.
            timer.Tick += (s, e) => { ShowLog(); UpdateReceiver(); };
            timer.Start();
            anim.Tick += (s, e) => logoBox.Invalidate();
            anim.Start();

            // Order matters: GetLic fills lic before ApplyTheme runs UpdateLicense, and FillList
            // selects a rule and loads its fields; the dirty flag and status are then cleared so
            // the window opens with nothing marked unsaved.
            GetLic();
            ApplyTheme();
            FillList();
            ShowLog();
            dirty = false;
            lblStatus.Text = string.Empty;
            statusKind = string.Empty;
        }

        /// <summary>
        /// Missing keys give an empty string, so callers compare against literals without null
        /// checks.
        /// </summary>
        string G(string k) { string v; return g.TryGetValue(k, out v) ? v : string.Empty; }

        // ---------- header logo animation ----------

        void PaintLogo(object sender, PaintEventArgs e)
        {
            // Without a loaded image the panel stays blank, showing only the transparent
            // background.
            if (logoImg == null) return;
            double t = (DateTime.Now - logoT0).TotalSeconds;
            // The swing angle runs between -150 and 0 degrees with an 18-second period; for
            // example, at t = 2 s, sin(2π·2/18) ≈ 0.643 gives an angle of about -26.8 degrees.
            double angle = -75.0 + 75.0 * Math.Sin(2 * Math.PI * t / 18.0);       // every 18 s
            // pulse goes from 0 up to 1 and back every 4 seconds, peaking at t = 2 s, where cos(π)
            // = -1 gives (1 + 1) / 2 = 1.
            double pulse = (1 - Math.Cos(2 * Math.PI * t / 4.0)) / 2;             // pulse every 4 s
            // At the peak pulse, sx = 1.07 and sy = 0.82; sx scales the drawn width and height,
            // while sy is placed on the alpha diagonal of the colour matrix.
            double sx = 1.0 + 0.07 * pulse, sy = 1.0 - 0.18 * pulse;

            // rotate the hue by the swing angle
            double rad = angle * Math.PI / 180.0, co = Math.Cos(rad), si = Math.Sin(rad);
            // Rows are multipliers for red, green, blue, alpha and a constant offset; the fourth
            // row multiplies alpha by sy, so at the peak pulse the logo is drawn at 82% opacity.
            ColorMatrix m = new ColorMatrix(new[]
            {
                new[] { (float)(0.213 + co*0.787 - si*0.213), (float)(0.213 - co*0.213 + si*0.143), (float)(0.213 - co*0.213 - si*0.787), 0f, 0f },
                new[] { (float)(0.715 - co*0.715 - si*0.715), (float)(0.715 + co*0.285 + si*0.140), (float)(0.715 - co*0.715 + si*0.715), 0f, 0f },
                new[] { (float)(0.072 - co*0.072 + si*0.928), (float)(0.072 - co*0.072 - si*0.283), (float)(0.072 + co*0.928 + si*0.072), 0f, 0f },
                new[] { 0f, 0f, 0f, (float)sy, 0f },
                new[] { 0f, 0f, 0f, 0f, 1f }
            });
            using (ImageAttributes attr = new ImageAttributes())
            {
                attr.SetColorMatrix(m);
                // The 150×50 base size is scaled by sx and centred in the 168×60 panel; at sx =
                // 1.07 this gives 160.5×53.5, placed at (3, 3) after the casts to int.
                float w = (float)(150.0 * sx), h = (float)(50.0 * sx);
                e.Graphics.InterpolationMode = InterpolationMode.HighQualityBicubic;
                e.Graphics.DrawImage(logoImg, new Rectangle((int)((logoBox.Width - w) / 2f), (int)((logoBox.Height - h) / 2f), (int)w, (int)h),
                                     0, 0, logoImg.Width, logoImg.Height, GraphicsUnit.Pixel, attr);
            }
        }

        // ---------- theme ----------

        Control Reg(Control ctl, string role) { themed.Add(new KeyValuePair<Control, string>(ctl, role)); PaintCtl(ctl, role); return ctl; }

        /// <summary>
        /// An unknown role, such as "status", changes nothing, so those labels get their colours
        /// from UpdateLicense, UpdateReceiver and SetStatus instead. The "btn" and "accent" roles
        /// cast to Button, so they must only be registered for buttons.
        /// </summary>
        void PaintCtl(Control x, string r)
        {
            switch (r)
            {
                case "text": case "check": x.ForeColor = c.Text; break;
                case "dim": x.ForeColor = c.Dim; break;
                case "gold": x.ForeColor = c.Gold; break;
                case "edit": x.BackColor = c.Edit; x.ForeColor = c.Text; break;
                case "list": x.BackColor = c.Panel; x.ForeColor = c.Text; break;
                case "log": x.BackColor = c.Log; x.ForeColor = c.Text; break;
                case "btn": { Button b = (Button)x; b.BackColor = c.Panel; b.ForeColor = c.Text; b.FlatAppearance.BorderColor = c.Border; break; }
                case "accent": { Button b = (Button)x; b.BackColor = c.Gold; b.ForeColor = c.OnAccent; b.FlatAppearance.BorderColor = c.Gold; break; }
            }
        }

        /// <summary>
        /// Recolours the form and every registered control, then re-runs the methods that choose
        /// state-dependent colours, since PaintCtl leaves the "status" labels untouched.
        /// </summary>
        void ApplyTheme()
        {
            BackColor = c.Bg; ForeColor = c.Text;
            foreach (KeyValuePair<Control, string> pair in themed) PaintCtl(pair.Key, pair.Value);
            btnTheme.Text = theme == "dark" ? "☀  Light mode" : "☾  Dark mode";
            UpdateLicense();
            UpdateReceiver();
            // Re-applies the same status text so its colour is taken from the new palette.
            if (statusKind != string.Empty) SetStatus(lblStatus.Text, statusKind);
            // Invalidating with children set to true repaints every control, including the logo
            // panel.
            Invalidate(true);
        }

        // ---------- controls ----------

        Label Lbl(string text, int x, int y, int w = 600, Font f = null, string role = "text")
        {
            // The height is fixed at 22 pixels; AutoEllipsis cuts text that does not fit at the
            // given width and adds an ellipsis, and the transparent background lets the form
            // colour show through.
            Label l = new Label { Text = text, Location = new Point(x, y), Size = new Size(w, 22), Font = f ?? fBase, BackColor = Color.Transparent, AutoEllipsis = true };
            Controls.Add(l); Reg(l, role); return l;
        }
        TextBox Txt(int x, int y, int w, int h = 26, bool multi = false)
        {
            TextBox t = new TextBox { Location = new Point(x, y), Size = new Size(w, h), Multiline = multi, BorderStyle = BorderStyle.FixedSingle, Font = fBase };
            // Multiline boxes scroll vertically and take Enter as a new line.
            if (multi) { t.ScrollBars = ScrollBars.Vertical; t.AcceptsReturn = true; }
            Controls.Add(t); Reg(t, "edit"); return t;
        }
        Button Btn(string text, int x, int y, int w = 150, bool accent = false, int h = 34)
        {
            Button b = new Button { Text = text, Location = new Point(x, y), Size = new Size(w, h), FlatStyle = FlatStyle.Flat, Font = fBold, Cursor = Cursors.Hand };
            Controls.Add(b); Reg(b, accent ? "accent" : "btn"); return b;
        }
        CheckBox Chk(string text, int x, int y)
        {
            CheckBox k = new CheckBox { Text = text, Location = new Point(x, y), Size = new Size(610, 24), Font = fBase, BackColor = Color.Transparent };
            Controls.Add(k); Reg(k, "check"); return k;
        }
        /// <summary>
        /// ok is drawn teal, warn gold and bad red; any other kind, such as "dim", uses the dim
        /// colour.
        /// </summary>
        void SetStatus(string text, string kind)
        {
            statusKind = kind;
            lblStatus.Text = text;
            lblStatus.ForeColor = kind == "ok" ? c.Teal : kind == "warn" ? c.Gold : kind == "bad" ? c.Red : c.Dim;
        }

        // ---------- license ----------

        void GetLic()
        {
            // If RunJson yields null, the fallback sets state "unknown" and rulesLimit 0, which
            // UpdateLicense shows in red and which places no limit on adding rules.
            lic = App.RunJson("license-status", "--data", App.DataDir)
                  ?? new Dictionary<string, object> { { "state", "unknown" }, { "message", "License check is not available." }, { "rulesLimit", 0 } };
        }
        /// <summary>
        /// The value is read as a string and parsed; a missing or non-numeric value leaves v at 0,
        /// which every caller treats as no limit.
        /// </summary>
        int RulesLimit { get { int v; int.TryParse(App.S(lic, "rulesLimit"), out v); return v; } }

        void UpdateLicense()
        {
            if (lic == null) return;
            lblLic.Text = "License: " + App.S(lic, "message");
            string state = App.S(lic, "state");
            // licensed is shown teal and trial gold; every other state, including unknown, is
            // shown red.
            lblLic.ForeColor = state == "licensed" ? c.Teal : state == "trial" ? c.Gold : c.Red;
            btnLic.Text = state == "licensed" ? "Change license..." : "Enter license key...";
            int max = RulesLimit;
            // Only rules whose Enabled is not "0" count as in use; for example, with a limit of 5
            // and two of six rules switched off, it reads "up to 5 sender rules (4 in use)".
            lblLimit.Text = max > 0 ? "Your edition: up to " + max + " sender rules (" + rules.Count(rr => rr.Enabled != "0") + " in use)." : string.Empty;
        }

        void UpdateReceiver()
        {
            // In hMailServer mode there is no status file to read, so a fixed message is shown and
            // the receiver test button is hidden.
            if (G("ReceiveMode") == "hmailserver")
            {
                lblRx.Text = "Receiving: through hMailServer on this PC";
                lblRx.ForeColor = c.Dim; btnRx.Visible = false; return;
            }
            btnRx.Visible = true;
            string file = Path.Combine(App.DataDir, "Receiver", "status.ini");
            // No status file means the receiver has never written one, so the red message is shown
            // and parsing is skipped.
            if (!File.Exists(file)) { lblRx.Text = "Mail receiver: not started yet - restart the PC, or run WO Mailer setup again"; lblRx.ForeColor = c.Red; return; }
            Dictionary<string, string> st = new Dictionary<string, string>();
            try
            {
                // Keys are word characters before the first "="; a repeated key keeps its last
                // value, and a read error leaves the dictionary empty, which ends in the "stopped"
                // message.
                foreach (string line in File.ReadAllLines(file))
                {
                    Match mm = Regex.Match(line, @"^(\w+)=(.*)$");
                    if (mm.Success) st[mm.Groups[1].Value] = mm.Groups[2].Value;
                }
            }
            catch { }
            // Missing keys give an empty string, so a partly written file still produces a label.
            Func<string, string> v = k => st.ContainsKey(k) ? st[k] : string.Empty;

            // A "Running" state only counts if the status file was updated within the last two minutes.
            DateTime upd;
            // For example, an Updated value of 12:00:00 is still fresh at 12:01:59 but not at
            // 12:02:00; an unparsable value also counts as not fresh, so a stale "Running" falls
            // through to the stopped message.
            bool fresh = DateTime.TryParseExact(v("Updated"), "yyyy-MM-dd HH:mm:ss", null, System.Globalization.DateTimeStyles.None, out upd) &&
                         (DateTime.Now - upd).TotalMinutes < 2;

            if (v("State") == "Running" && fresh)
            {
                string s = "Mail receiver: running on port " + v("Port") + "  -  " + v("Received") + " received since it started";
                // Takes the five characters from index 11, which is HH:mm when LastAt uses the
                // same layout as Updated; shorter values skip the last-received part.
                if (v("LastAt").Length >= 16) s += "  -  last " + v("LastAt").Substring(11, 5) + " from " + v("LastFrom");
                lblRx.Text = s; lblRx.ForeColor = c.Teal;
            }
            else if (v("State") == "Error") { lblRx.Text = "Mail receiver: NOT running - " + v("LastError"); lblRx.ForeColor = c.Red; }
            else { lblRx.Text = "Mail receiver: stopped - restart the PC, or start \"WO Mailer Receiver\" in Windows Services"; lblRx.ForeColor = c.Red; }
        }

        // ---------- rules ----------

        RuleRow Cur { get { return list.SelectedIndex >= 0 && list.SelectedIndex < rules.Count ? rules[list.SelectedIndex] : null; } }

        /// <summary>
        /// Picks the last file name in ordinal sort order among DranoNix_*.log in the Logs folder;
        /// any error leaves the box unchanged until the next tick.
        /// </summary>
        void ShowLog()
        {
            try
            {
                string dir = Path.Combine(App.DataDir, "Logs");
                string last = Directory.Exists(dir) ? Directory.GetFiles(dir, "DranoNix_*.log").OrderBy(x => x).LastOrDefault() : null;
                if (last == null) { tLog.Text = "No activity logged yet."; return; }
                List<string> lines;
                // FileShare.ReadWrite lets the file be read while another process still has it
                // open for writing.
                using (FileStream fs = new FileStream(last, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
                using (StreamReader sr = new StreamReader(fs))
                    lines = sr.ReadToEnd().Split(new[] { "\r\n", "\n" }, StringSplitOptions.None).Where(l => l.Length > 0).ToList();
                // Keeps the last 40 non-empty lines; for example, a file with 55 lines skips the
                // first 15.
                string txt = string.Join("\r\n", lines.Skip(Math.Max(0, lines.Count - 40)));
                // The text is reassigned only when it has changed, so the 5-second tick does not
                // reset scrolling while nothing new has been logged.
                if (tLog.Text != txt) { tLog.Text = txt; tLog.SelectionStart = tLog.Text.Length; tLog.ScrollToCaret(); }
            }
            catch { }
        }

        /// <summary>
        /// Rebuilds the list labels from rules, marks rules that are switched off, and marks
        /// enabled rules that are beyond the edition limit.
        /// </summary>
        void FillList()
        {
            loading = true;
            int sel = list.SelectedIndex;
            list.Items.Clear();
            int max = RulesLimit, shown = 0;
            foreach (RuleRow r in rules)
            {
                string name = r.Name.Length > 0 ? r.Name : "(no name)";
                // Enabled rules are counted in list order; with a limit of 3 and five enabled
                // rules, the fourth and fifth are labelled "[over limit]", while disabled rules
                // never count.
                if (r.Enabled == "0") name += "  [off]"; else { shown++; if (max > 0 && shown > max) name += "  [over limit]"; }
                list.Items.Add(name);
            }
            // The previous selection is clamped to the new range: -1 becomes 0, and index 5
            // becomes 2 when only three items remain; an empty list is left with no selection.
            if (list.Items.Count > 0) list.SelectedIndex = Math.Min(Math.Max(sel, 0), list.Items.Count - 1);
            loading = false;
            LoadFields();
            UpdateLicense();
        }

        /// <summary>
        /// Copies the selected rule into the controls, or clears and disables them when nothing is
        /// selected; loading is held so the resulting change events do not call StoreFields.
        /// </summary>
        void LoadFields()
        {
            RuleRow r = Cur;
            loading = true;
            bool on = r != null;
            foreach (Control x in new Control[] { tName, tSender, tRcpt, tSubj, chkRead, chkFall, chkOn, btnTest, btnDel }) x.Enabled = on;
            if (on)
            {
                tName.Text = r.Name;
                tSender.Text = r.Sender;
                // The stored "; "-joined recipients are shown one per line for editing.
                tRcpt.Text = string.Join("\r\n", Split(r.Recipients));
                tSubj.Text = r.SubjectFormat;
                chkRead.Checked = r.ReadWorkOrder == "1";
                chkFall.Checked = r.Fallback == "1";
                // Any Enabled value other than "0" counts as on, matching the counts in FillList
                // and UpdateLicense.
                chkOn.Checked = r.Enabled != "0";
            }
            else { tName.Text = tSender.Text = tRcpt.Text = tSubj.Text = string.Empty; chkOn.Checked = chkFall.Checked = chkRead.Checked = false; }
            loading = false;
        }

        static string[] Split(string s) { return (s ?? string.Empty).Split(new[] { ';', ',', ' ', '\t', '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries); }

        /// <summary>
        /// Writes every control back into the selected rule, normalising sender and recipient lists
        /// to "; " form; it marks the form dirty even when the values end up the same.
        /// </summary>
        void StoreFields()
        {
            if (loading) return;
            RuleRow r = Cur;
            if (r == null) return;
            r.Name = tName.Text.Trim();
            r.Sender = string.Join("; ", Split(tSender.Text));
            r.Recipients = string.Join("; ", Split(tRcpt.Text));
            r.SubjectFormat = tSubj.Text.Trim();
            r.ReadWorkOrder = chkRead.Checked ? "1" : "0";
            r.Fallback = chkFall.Checked ? "1" : "0";
            r.Enabled = chkOn.Checked ? "1" : "0";
            dirty = true;
            SetStatus("Not saved yet", "warn");
        }

        /// <summary>
        /// Returns the first problem found as a message for the user, or null when every rule
        /// passes.
        /// </summary>
        string CheckRules()
        {
            HashSet<string> names = new HashSet<string>();
            int n = 0;
            foreach (RuleRow r in rules)
            {
                n++;
                string who = r.Name.Length > 0 ? r.Name : "rule " + n;
                if (r.Name.Length == 0) return "Rule " + n + " needs a name.";
                // Names are compared lower-cased, so "Oven" and "oven" count as duplicates.
                if (!names.Add(r.Name.ToLowerInvariant())) return "Two rules are named '" + r.Name + "'. Give each rule its own name.";
                string[] senders = Split(r.Sender);
                if (senders.Length == 0) return "'" + who + "' needs an incoming sender address.";
                // A sender only needs an "@", so a wildcard such as *@plant.local passes this
                // check.
                foreach (string s in senders) if (!s.Contains("@")) return "'" + who + "': sender '" + s + "' is not an e-mail address (use name@plant.local or *@plant.local).";
                string[] recs = Split(r.Recipients);
                if (recs.Length == 0) return "'" + who + "' needs at least one recipient.";
                // A recipient needs text, one @, and a domain containing a dot, all without
                // spaces; for example, "ops@plant" fails because its domain has no dot.
                foreach (string rc in recs) if (!Regex.IsMatch(rc, @"^[^@\s]+@[^@\s]+\.[^@\s]+$")) return "'" + who + "': '" + rc + "' is not a valid recipient address.";
            }
            return null;
        }

        /// <summary>
        /// Returns true only when validation passes and the file is written; the close handler and
        /// SendTest use this result to decide whether to continue.
        /// </summary>
        bool SaveAll()
        {
            // Copies the on-screen fields into the selected rule before validating, so the check
            // sees exactly what is displayed.
            StoreFields();
            string err = CheckRules();
            if (err != null) { SetStatus("Not saved - see message", "bad"); Msg(err); return false; }
            try { App.SaveIni(rules); }
            catch (Exception ex) { SetStatus("Save failed", "bad"); Msg("Could not save " + App.IniPath + "\r\n" + ex.Message); return false; }
            dirty = false;
            // Rebuilds the list so renamed rules and limit markers match what was saved.
            FillList();
            SetStatus("Saved - active now", "ok");
            return true;
        }

        /// <summary>
        /// A limit of 0 allows any number of rules; otherwise enabled rules are counted and adding
        /// stops once they reach the limit.
        /// </summary>
        void AddRule()
        {
            StoreFields();
            int max = RulesLimit;
            if (max > 0 && rules.Count(r => r.Enabled != "0") >= max)
            { Msg("Your edition allows up to " + max + " sender rules.\r\n\r\nTo add more, upgrade (Pro 100, Site 1,000, Enterprise unlimited) at syonautomation.example, or switch an existing rule off first."); return; }
            rules.Add(new RuleRow { Name = "New sender", SubjectFormat = "{NAME} - {SUBJECT}" });
            FillList();
            // Selecting the new last item fires SelectedIndexChanged while loading is false, so
            // LoadFields fills the controls with the new rule.
            list.SelectedIndex = list.Items.Count - 1;
            dirty = true; SetStatus("Not saved yet", "warn");
            tName.Focus(); tName.SelectAll();
        }

        /// <summary>
        /// Removes the rule at the selected index, relying on the list and rules staying aligned;
        /// FillList then clamps the selection if the last rule was removed.
        /// </summary>
        void DelRule()
        {
            RuleRow r = Cur;
            if (r == null) return;
            if (Ask("Remove the rule '" + r.Name + "'?\r\nIts e-mails will no longer be sent on (after you click Save)."))
            { rules.RemoveAt(list.SelectedIndex); FillList(); dirty = true; SetStatus("Not saved yet", "warn"); }
        }

        /// <summary>
        /// The rule is saved first so the console program reads the same rule from disk, and
        /// nothing is sent if validation fails; the exit code picks the result message.
        /// </summary>
        void SendTest()
        {
            RuleRow r = Cur;
            if (r == null) return;
            if (!SaveAll()) return;
            Cursor = Cursors.WaitCursor; btnTest.Enabled = false;
            // Refresh paints the status text before the blocking call to RunHidden.
            SetStatus("Sending test...", "dim"); Refresh();
            try
            {
                int code = App.RunHidden("test-image", "--image", Path.Combine(App.ProgDir, "sample-wo.png"), "--rule", r.Name);
                ShowLog();
                SetStatus(code == 0 ? "Test sent - check inbox" : "Test failed - see activity", code == 0 ? "ok" : "bad");
            }
            catch (Exception ex) { SetStatus("Test failed", "bad"); Msg(ex.Message); }
            finally { Cursor = Cursors.Default; btnTest.Enabled = true; }
        }

        // ---------- dialogs ----------

        Form Dlg(string title, int w, int h)
        {
            // The dialog takes its colours from the palette current at the time it is built.
            Form f = new Form
            {
                Text = title, ClientSize = new Size(w, h), StartPosition = FormStartPosition.CenterParent,
                FormBorderStyle = FormBorderStyle.FixedDialog, MaximizeBox = false, MinimizeBox = false,
                BackColor = c.Bg, ForeColor = c.Text, Font = fBase, ShowInTaskbar = false
            };
            return f;
        }

        Button DBtn(Form d, string t, int x, int y, int w, bool accent)
        {
            Button b = new Button { Text = t, Location = new Point(x, y), Size = new Size(w, 34), FlatStyle = FlatStyle.Flat, Font = fBold };
            if (accent) { b.BackColor = c.Gold; b.ForeColor = c.OnAccent; b.FlatAppearance.BorderColor = c.Gold; }
            else { b.BackColor = c.Panel; b.ForeColor = c.Text; b.FlatAppearance.BorderColor = c.Border; }
            d.Controls.Add(b);
            return b;
        }

        Label DLbl(Form d, string t, int x, int y, int w, Font f, Color col, int h = 22)
        { Label l = new Label { Text = t, Location = new Point(x, y), Size = new Size(w, h), Font = f, ForeColor = col }; d.Controls.Add(l); return l; }

        TextBox DTxt(Form d, int x, int y, int w, int h = 26)
        {
            // A height above 30 pixels turns the box into a multiline box, as the license key box
            // is.
            TextBox t = new TextBox { Location = new Point(x, y), Size = new Size(w, h), BorderStyle = BorderStyle.FixedSingle, BackColor = c.Edit, ForeColor = c.Text, Font = fBase, Multiline = h > 30 };
            d.Controls.Add(t); return t;
        }

        void Msg(string text) { Show(text, false); }
        bool Ask(string text) { return Show(text, true); }
        /// <summary>
        /// Returns true only for a Yes answer, so a message with only an OK button always yields
        /// false and Msg discards it.
        /// </summary>
        bool Show(string text, bool yesNo)
        {
            using (Form d = Dlg("WO Mailer", 520, 190))
            {
                DLbl(d, text, 20, 20, 480, fBase, c.Text, 110);
                if (yesNo)
                {
                    Button yes = DBtn(d, "Yes", 290, 140, 100, true); yes.DialogResult = DialogResult.Yes;
                    Button no = DBtn(d, "No", 400, 140, 100, false); no.DialogResult = DialogResult.No;
                    d.AcceptButton = yes;
                }
                else { Button ok = DBtn(d, "OK", 400, 140, 100, true); ok.DialogResult = DialogResult.OK; d.AcceptButton = ok; }
                return d.ShowDialog(this) == DialogResult.Yes;
            }
        }

        bool LicenseDialog()
        {
            using (Form d = Dlg("WO Mailer license", 640, 330))
            {
                DLbl(d, "Licensed to (exactly as on your license e-mail)", 20, 16, 600, fBold, c.Text);
                TextBox tTo = DTxt(d, 20, 40, 600);
                DLbl(d, "License key (starts with WM1-)", 20, 78, 600, fBold, c.Text);
                TextBox tKey = DTxt(d, 20, 102, 600, 60);
                // pre-fill from any saved license
                List<string> ghost; List<RuleRow> ignore; Dictionary<string, string> sg;
                // Re-reads the INI and scans its raw lines; inLic is switched at each [section]
                // header, and LicensedTo or Key lines inside [License] pre-fill the boxes, a later
                // line overwriting an earlier one.
                App.ReadIni(out ghost, out ignore, out sg);
                bool inLic = false;
                foreach (string line in ghost)
                {
                    Match m = Regex.Match(line, @"^\s*\[(.+?)\]\s*$"); if (m.Success) { inLic = m.Groups[1].Value == "License"; continue; }
                    if (!inLic) continue;
                    m = Regex.Match(line, @"^\s*LicensedTo\s*=\s*(.*)$"); if (m.Success) tTo.Text = m.Groups[1].Value;
                    m = Regex.Match(line, @"^\s*Key\s*=\s*(.*)$"); if (m.Success) tKey.Text = m.Groups[1].Value;
                }
                Label msg = DLbl(d, string.Empty, 20, 172, 600, fBold, c.Red, 44);
                LinkLabel help = new LinkLabel { Text = "No key yet? Buy WO Mailer at syonautomation.example", Location = new Point(20, 222), Size = new Size(600, 22), LinkColor = c.Teal, ActiveLinkColor = c.Gold, Font = fBase };
                help.LinkClicked += (s, e) => App.OpenUrl("https://syonautomation.example/wo-mailer.html");
                d.Controls.Add(help);
                Button ok = DBtn(d, "Register", 400, 270, 110, true);
                Button cancel = DBtn(d, "Cancel", 520, 270, 100, false); cancel.DialogResult = DialogResult.Cancel;
                d.CancelButton = cancel;
                ok.Click += (s, e) =>
                {
                    // All whitespace is removed from the key, so a key pasted across several lines
                    // still comes through as one string.
                    string who = tTo.Text.Trim(), key = Regex.Replace(tKey.Text, @"\s", string.Empty);
                    if (who.Length == 0 || key.Length == 0) { msg.ForeColor = c.Red; msg.Text = "Enter both the Licensed to name and the key."; return; }
                    Dictionary<string, object> r = App.RunJson("license-check", "--name", who, "--key", key);
                    if (r == null) { msg.ForeColor = c.Red; msg.Text = "The license checker (DranoNix.exe) is missing. Run WO Mailer setup again."; return; }
                    // Validity is accepted only when the "valid" field reads exactly "True";
                    // otherwise the checker's reason is shown and the dialog stays open.
                    if (App.S(r, "valid") != "True") { msg.ForeColor = c.Red; msg.Text = App.S(r, "reason"); return; }
                    // The key is written only after the check passes; a write failure keeps the
                    // dialog open and shows the error.
                    try { App.SetSection("License", new KeyValuePair<string, string>("LicensedTo", who), new KeyValuePair<string, string>("Key", key)); }
                    catch (Exception ex) { msg.ForeColor = c.Red; msg.Text = "Could not save the key: " + ex.Message; return; }
                    d.DialogResult = DialogResult.OK; d.Close();
                };
                // Returns true only when the Register path closed the dialog with OK; Cancel or
                // the close box give false.
                return d.ShowDialog(this) == DialogResult.OK;
            }
        }

        void ReportDialog()
        {
            using (Form d = Dlg("WO Mailer - send report", 640, 400))
            {
                DLbl(d, "Every e-mail sent: when, from which HMI, to whom, how it was sent, the server's answer, and SHA-256 fingerprints.", 20, 14, 600, fSmall, c.Dim, 22);
                DLbl(d, "From (yyyy-mm-dd)", 20, 44, 200, fBold, c.Text);
                DLbl(d, "To (yyyy-mm-dd)", 240, 44, 200, fBold, c.Text);
                TextBox tFrom = DTxt(d, 20, 68, 200); TextBox tTo = DTxt(d, 240, 68, 200);
                // The default range is the last 30 days including today, so From is today minus 29
                // days.
                tTo.Text = DateTime.Today.ToString("yyyy-MM-dd"); tFrom.Text = DateTime.Today.AddDays(-29).ToString("yyyy-MM-dd");

                int bx = 20;
                foreach (var pair in new[] { new KeyValuePair<string, int>("Last 7 days", 7), new KeyValuePair<string, int>("Last 30 days", 30),
                                             new KeyValuePair<string, int>("This month", -1), new KeyValuePair<string, int>("Last month", -2) })
                {
                    Button bb = DBtn(d, pair.Key, bx, 106, 140, false);
                    int kind = pair.Value;
                    bb.Click += (s, e) =>
                    {
                        DateTime now = DateTime.Today, first = new DateTime(now.Year, now.Month, 1);
                        // For the Last 7 days button on the 15th of a month, From is the 9th and
                        // To is the 15th, since 1 - 7 = -6 days.
                        if (kind > 0) { tFrom.Text = now.AddDays(1 - kind).ToString("yyyy-MM-dd"); tTo.Text = now.ToString("yyyy-MM-dd"); }
                        else if (kind == -1) { tFrom.Text = first.ToString("yyyy-MM-dd"); tTo.Text = now.ToString("yyyy-MM-dd"); }
                        else { tFrom.Text = first.AddMonths(-1).ToString("yyyy-MM-dd"); tTo.Text = first.AddDays(-1).ToString("yyyy-MM-dd"); }
                    };
                    bx += 150;
                }

                // Read tracking can only be switched on with "graph" sending; it starts checked
                // unless ReadTracking is "0".
                bool graph = G("SendMethod") == "graph";
                DLbl(d, "Read tracking", 20, 156, 300, fBold, c.Gold);
                CheckBox cTrack = new CheckBox { Text = "Look up delivered and read in each recipient's Microsoft 365 mailbox (every 15 minutes)", Location = new Point(20, 182), Size = new Size(600, 24), ForeColor = c.Text, Checked = graph && G("ReadTracking") != "0", Enabled = graph };
                d.Controls.Add(cTrack);
                DLbl(d, graph ? "Needs the Mail.Read application permission on the WO Mailer app in Microsoft 365 (see the setup guide). Works for recipients in your own Microsoft 365 only."
                              : "Needs Microsoft 365 sending (Pro, Site or Enterprise). With SMTP the report proves the server accepted each e-mail.", 40, 206, 580, fSmall, c.Dim, 30);
                CheckBox cRcpt = new CheckBox { Text = "Ask recipients for a read receipt (they can decline; Outlook asks them)", Location = new Point(20, 238), Size = new Size(600, 24), ForeColor = c.Text, Checked = G("RequestReadReceipt") == "1" };
                d.Controls.Add(cRcpt);

                Label msg = DLbl(d, string.Empty, 20, 278, 600, fBold, c.Red, 44);
                Button ok = DBtn(d, "Create report", 340, 340, 160, true);
                Button cancel = DBtn(d, "Close", 510, 340, 110, false); cancel.DialogResult = DialogResult.Cancel;
                d.CancelButton = cancel;
                // Writes only options that have changed into the Mail section and mirrors them
                // into g so G returns the new values; because this runs both on Create report and
                // on close, the second run writes nothing when no option has changed.
                Action saveOpts = () =>
                {
                    try
                    {
                        if (graph) { string v = cTrack.Checked ? "1" : "0"; if (G("ReadTracking") != v) { App.SetValue("Mail", "ReadTracking", v); g["ReadTracking"] = v; } }
                        string v2 = cRcpt.Checked ? "1" : "0"; if (G("RequestReadReceipt") != v2) { App.SetValue("Mail", "RequestReadReceipt", v2); g["RequestReadReceipt"] = v2; }
                    }
                    // Shown in its own message, as the dialog's line is overwritten by the report or
                    // closes with the dialog.
                    catch (Exception ex) { Msg("Could not save the read-tracking choice: " + ex.Message); }
                };
                ok.Click += (s, e) =>
                {
                    DateTime da, db;
                    if (!DateTime.TryParseExact(tFrom.Text.Trim(), "yyyy-MM-dd", null, System.Globalization.DateTimeStyles.None, out da) ||
                        !DateTime.TryParseExact(tTo.Text.Trim(), "yyyy-MM-dd", null, System.Globalization.DateTimeStyles.None, out db))
                    { msg.ForeColor = c.Red; msg.Text = "Type the dates as yyyy-mm-dd, for example 2026-10-01."; return; }
                    // Both dates must parse exactly as yyyy-MM-dd, and From must not be later than
                    // To; a From equal to To is allowed.
                    if (da > db) { msg.ForeColor = c.Red; msg.Text = "The From date is after the To date."; return; }
                    saveOpts();
                    msg.ForeColor = c.Dim; msg.Text = "Creating the report" + (graph && cTrack.Checked ? " (checking Microsoft 365 for read status first)..." : "..."); d.Refresh();
                    d.Cursor = Cursors.WaitCursor; ok.Enabled = false;
                    try
                    {
                        // The report is created with the trimmed date texts; exit code 0 means
                        // success, and any other code gives the red message.
                        int code = App.RunHidden("report", "--from", tFrom.Text.Trim(), "--to", tTo.Text.Trim(), "--open");
                        if (code == 0) { msg.ForeColor = c.Teal; msg.Text = "Report opened in your browser. Saved in " + Path.Combine(App.DataDir, "Reports") + " (with a CSV copy for Excel)."; }
                        else { msg.ForeColor = c.Red; msg.Text = "The report could not be created. See Recent activity, or run WO Mailer setup again."; }
                    }
                    catch (Exception ex) { msg.ForeColor = c.Red; msg.Text = ex.Message; }
                    finally { d.Cursor = Cursors.Default; ok.Enabled = true; }
                };
                // Runs on every way of closing the dialog, so changed check boxes are saved even
                // when no report is created.
                d.FormClosing += (s, e) => saveOpts();
                d.ShowDialog(this);
            }
        }

        /// <summary>
        /// Both timers are stopped so no further tick reads files or repaints after the form has
        /// closed.
        /// </summary>
        protected override void OnFormClosed(FormClosedEventArgs e)
        {
            timer.Stop(); anim.Stop();
            base.OnFormClosed(e);
        }
    }
}

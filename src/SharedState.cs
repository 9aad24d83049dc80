/*
 * Holds session state shared between the phone-facing side and the desktop UI, plus Win32 helpers
 * and three owner-drawn surfaces: a corner toast, a QR pairing dialog and a plan card. SharedState
 * keeps the pairing code, the clipboard text with a change counter, and when the phone was last
 * seen; each of its methods takes the Gate lock before touching those fields. The forms are
 * borderless, so each clips itself to a rounded region on resize and paints a one-pixel outline
 * inside that region. NativeMethods wraps user32, dwmapi and uxtheme calls and catches their
 * exceptions, so a missing library or entry point only leaves the default look.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Runtime.InteropServices;
using System.Windows.Forms;

namespace Continuum
{
    /// <summary>
    /// Most return codes are ignored here, and exceptions from loading the native libraries are
    /// caught and discarded.
    /// </summary>
    internal static class NativeMethods
    {
        [DllImport("user32.dll", CharSet = CharSet.Unicode)]
        static extern IntPtr FindWindow(string className, string windowName);

        [DllImport("user32.dll")]
        static extern bool ShowWindow(IntPtr hWnd, int command);

        [DllImport("user32.dll")]
        static extern bool SetForegroundWindow(IntPtr hWnd);

        [DllImport("dwmapi.dll")]
        static extern int DwmSetWindowAttribute(IntPtr hWnd, int attribute, ref int value, int size);

        [DllImport("uxtheme.dll", CharSet = CharSet.Unicode)]
        public static extern int SetWindowTheme(IntPtr hWnd, string subAppName, string subIdList);

        /// <summary>
        /// Finds a top-level window by its exact caption, then restores and focuses it. If no
        /// window has exactly this title, it does nothing.
        /// </summary>
        public static void ActivateRunning()
        {
            IntPtr window = FindWindow(null, "Continuum — iPhone и ПК");
            if (window == IntPtr.Zero) return;
            ShowWindow(window, 9); // restore
            SetForegroundWindow(window);
        }

        public static void UseDarkTitleBar(IntPtr handle)
        {
            try
            {
                int enabled = 1;
                // A nonzero result is a failed HRESULT. The same value is then tried with
                // attribute 19, so whichever of the two ids the running system accepts takes
                // effect.
                if (DwmSetWindowAttribute(handle, 20, ref enabled, sizeof(int)) != 0)
                {
                    DwmSetWindowAttribute(handle, 19, ref enabled, sizeof(int));
                }
            }
            catch { }

            try
            {
                // The red byte is lowest: 30 | 7936 | 2097152 = 2105118, which is 0x201F1E.
                int color = 30 | (31 << 8) | (32 << 16); // #1E1F20, COLORREF is BGR
                DwmSetWindowAttribute(handle, 34, ref color, sizeof(int));
            }
            catch { }
        }

        public static void UseDarkScrollbars(IntPtr handle)
        {
            // The return code is not checked, and exceptions are discarded.
            try { SetWindowTheme(handle, "DarkMode_Explorer", null); } catch { }
        }
    }

    /// <summary>
    /// The fields are public, but the methods here read and write them only under Gate, so other
    /// code touching the same fields needs to lock Gate as well.
    /// </summary>
    internal sealed class SharedState
    {
        public readonly object Gate = new object();
        public string Code = "000000";
        public string ClipboardText = "";
        /// <summary>
        /// Changes only when SetClipboard stores text that differs from the current text, so
        /// readers can compare versions to detect a new clipboard.
        /// </summary>
        public int ClipVersion;
        /// <summary>
        /// Milliseconds derived from DateTime ticks, counted from year one, not Unix time.
        /// </summary>
        public long ClipAtMs;
        /// <summary>
        /// MinValue keeps PhoneOnline false until the first Touch.
        /// </summary>
        public DateTime LastPhoneUtc = DateTime.MinValue;
        public string PeerName = "";
        public string InboxDir, OutboxDir, DataRoot;
        public string HistoryClearedFile;
        public DateTime HistoryCleared = DateTime.MinValue;
        public int HistoryRev;

        public bool Authorize(string code)
        {
            // Null or empty input is rejected before comparing. The comparison is ordinal, so
            // case, spaces and Unicode variants must match exactly.
            lock (Gate) return !string.IsNullOrEmpty(code) && string.Equals(code, Code, StringComparison.Ordinal);
        }

        /// <summary>
        /// Records the current time as the phone's last contact and replaces PeerName. PhoneOnline
        /// stays true only while this is called at least every five seconds.
        /// </summary>
        public void Touch(string userAgent)
        {
            lock (Gate)
            {
                LastPhoneUtc = DateTime.UtcNow;
                PeerName = PeerFromAgent(userAgent);
            }
        }

        public bool PhoneOnline()
        {
            // A Touch 4.9 seconds ago counts as online; one 5.0 seconds ago does not.
            lock (Gate) return (DateTime.UtcNow - LastPhoneUtc).TotalSeconds < 5.0;
        }

        public void SetClipboard(string text, bool fromPhone)
        {
            // Null becomes empty, so the stored text and the comparison below never involve null.
            if (text == null) text = "";
            // Truncation happens before the duplicate check. A 150000-character text is stored as
            // its first 100000 characters, and sending it again is then seen as unchanged.
            if (text.Length > 100000) text = text.Substring(0, 100000);
            lock (Gate)
            {
                // Identical text returns early, leaving ClipVersion and ClipAtMs untouched.
                if (text == ClipboardText) return;
                ClipboardText = text;
                ClipVersion++;
                ClipAtMs = DateTime.UtcNow.Ticks / TimeSpan.TicksPerMillisecond;
            }
        }

        public string SnapshotClipboard() { lock (Gate) return ClipboardText ?? ""; }

        /// <summary>
        /// iPhone is tested before iPad. Any other agent, including a null or empty one, gets the
        /// generic browser label.
        /// </summary>
        static string PeerFromAgent(string ua)
        {
            if (string.IsNullOrEmpty(ua)) return "браузер";
            if (ua.IndexOf("iPhone", StringComparison.OrdinalIgnoreCase) >= 0) return "iPhone";
            if (ua.IndexOf("iPad", StringComparison.OrdinalIgnoreCase) >= 0) return "iPad";
            return "браузер";
        }
    }

    /// <summary>
    /// A topmost notice with no taskbar button. It closes after 12 seconds, through its close
    /// button, or after its optional action runs.
    /// </summary>
    internal sealed class ToastForm : Form
    {
        readonly string url;
        readonly Label body;
        RoundButton actionButton;
        /// <summary>
        /// ActionText and Action are read only in OnShown, so they must be set before Show for the
        /// action button to appear and use them.
        /// </summary>
        public string ActionText;
        public Action Action;

        public ToastForm(string title, string text, string url)
        {
            this.url = url;
            FormBorderStyle = FormBorderStyle.None;
            StartPosition = FormStartPosition.Manual;
            ShowInTaskbar = false;
            TopMost = true;
            BackColor = Ui.Toast;
            ForeColor = Ui.Text;
            Font = Ui.Font(9.5f, FontStyle.Regular);
            Size = new Size(400, 168);
            DoubleBuffered = true;

            var area = Screen.PrimaryScreen.WorkingArea;
            // Sits 18 pixels in from the working area's bottom-right corner. For example, a
            // 1920×1040 working area places the 400×168 toast at (1502, 854).
            Location = new Point(area.Right - Width - 18, area.Bottom - Height - 18);

            var header = new Label();
            header.Text = title;
            header.Font = Ui.Font(11f, FontStyle.Bold);
            header.ForeColor = Ui.Text;
            header.BackColor = Color.Transparent;
            header.Bounds = new Rectangle(20, 18, 360, 24);

            body = new Label();
            body.Text = text ?? "";
            body.ForeColor = Ui.Muted;
            body.BackColor = Color.Transparent;
            body.Bounds = new Rectangle(20, 46, 360, 58);

            var later = new RoundButton("Закрыть");
            later.Ghost = true;
            later.Font = Ui.Font(9f, FontStyle.Bold);
            later.Bounds = new Rectangle(288, 118, 92, 34);
            later.Click += delegate { Close(); };

            Controls.Add(header);
            Controls.Add(body);
            Controls.Add(later);

            var life = new System.Windows.Forms.Timer();
            life.Interval = 12000;
            // The handler stops the timer before closing, so Close is reached once from here.
            life.Tick += delegate { life.Stop(); Close(); };
            life.Start();
        }

        protected override CreateParams CreateParams
        {
            get { CreateParams cp = base.CreateParams; cp.ClassStyle |= 0x20000; return cp; }
        }

        protected override void OnResize(EventArgs e)
        {
            base.OnResize(e);
            // The region is rebuilt on every resize so the clipped corners follow the new size.
            Ui.RoundRegion(this, 18);
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            base.OnPaint(e);
            e.Graphics.SmoothingMode = SmoothingMode.AntiAlias;
            // The outline is inset by one pixel, with radius 17 against the region's 18, so the
            // pen stays inside the clipped area.
            Rectangle r = new Rectangle(1, 1, Width - 3, Height - 3);
            if (r.Width <= 0 || r.Height <= 0) return;
            using (GraphicsPath path = Ui.Round(r, 17))
            using (Pen pen = new Pen(Ui.Line))
                e.Graphics.DrawPath(pen, path);
        }

        protected override void OnShown(EventArgs e)
        {
            base.OnShown(e);
            // The button is added only when there is something to do. Action wins over url when
            // both are set, and the toast closes after either one.
            if (!string.IsNullOrEmpty(url) || Action != null)
            {
                actionButton = new RoundButton(string.IsNullOrEmpty(ActionText) ? "Открыть" : ActionText);
                actionButton.Primary = true;
                actionButton.Font = Ui.Font(9f, FontStyle.Bold);
                actionButton.Bounds = new Rectangle(176, 118, 100, 34);
                actionButton.Click += delegate { if (Action != null) Action(); else MainForm.OpenUrl(url); Close(); };
                this.Controls.Add(actionButton);
            }
        }
    }

    /// <summary>
    /// A modal-style pairing dialog that shows the QR image, a hidden-until-clicked link and the
    /// formatted code. It closes on its button or on Escape.
    /// </summary>
    internal sealed class QrForm : Form
    {
        readonly string url;
        /// <summary>
        /// dragStart is stored in the form's coordinates, wherever on the label it was pressed.
        /// </summary>
        Point dragStart; bool dragging;

        public QrForm(string url, string code)
        {
            this.url = url;
            FormBorderStyle = FormBorderStyle.None;
            StartPosition = FormStartPosition.CenterParent;
            ShowInTaskbar = false;
            BackColor = Ui.Toast;
            ForeColor = Ui.Text;
            Font = Ui.Font(9.5f, FontStyle.Regular);
            Size = new Size(496, 664);
            DoubleBuffered = true;
            KeyPreview = true;

            var title = new Label (); title.Text = "Подключение по QR-коду"; title.Font = Ui.Font (13f, FontStyle.Bold); title.ForeColor = Ui.Text; title.BackColor = Color.Transparent; title.Bounds = new Rectangle (32, 26, 432, 28);
            var hint = new Label (); hint.Text = "Откройте камеру iPhone и наведите её на код"; hint.ForeColor = Ui.Muted; hint.BackColor = Color.Transparent; hint.Bounds = new Rectangle (32, 58, 432, 20);

            // The form has no border, so the title and hint labels serve as the drag handle.
            title.MouseDown += StartDrag;
            title.MouseMove += MoveDrag;
            title.MouseUp += EndDrag;
            hint.MouseDown += StartDrag;
            hint.MouseMove += MoveDrag;
            hint.MouseUp += EndDrag;

            var picture = new PictureBox ();
            picture.SizeMode = PictureBoxSizeMode.StretchImage;
            picture.BackColor = Color.White;
            picture.Bounds = new Rectangle(32, 94, 432, 432);
            // The image is rendered at the box's own 432-pixel size, so StretchImage does not
            // rescale it.
            Image qrImage = QrCode.Render(url, 432);
            picture.Image = qrImage;
            // PictureBox does not dispose its image, so the form does.
            Disposed += delegate { qrImage.Dispose(); };

            var link = new SpoilerLabel ();
            link.Text = url;
            link.ForeColor = Ui.Muted;
            link.Font = Ui.Font (8.75f, FontStyle.Regular);
            link.Center = true;
            link.Bounds = new Rectangle(32, 538, 432, 20);
            // A click only sets Revealed to true; nothing in this form hides the link again.
            link.Click += delegate { link.Revealed = true; };

            var manual = new Label ();
            manual.Text = "Или введите в Safari адрес и код " + MainForm.FormatCode (code);
            manual.ForeColor = Ui.Faint;
            manual.BackColor = Color.Transparent;
            manual.Font = Ui.Font (8.75f, FontStyle.Regular);
            manual.TextAlign = ContentAlignment.MiddleCenter;
            manual.Bounds = new Rectangle(32, 560, 432, 20);

            var done = new RoundButton("Готово");
            done.Primary = true;
            done.Font = Ui.Font(9f, FontStyle.Bold);
            done.Bounds = new Rectangle(336, 598, 128, 38);
            done.Click += delegate { Close(); };

            Controls.Add(title);
            Controls.Add(hint);
            Controls.Add(picture);
            Controls.Add(link);
            Controls.Add(manual);
            Controls.Add(done);
            // KeyPreview lets Escape reach this handler even when a child control has focus.
            KeyDown += delegate(object sender, KeyEventArgs e) { if (e.KeyCode == Keys.Escape) Close(); };
        }

        void StartDrag(object sender, MouseEventArgs e) { if (e.Button != MouseButtons.Left) return; dragging = true; dragStart = PointToClient(((Control)sender).PointToScreen(e.Location)); }
        /// <summary>
        /// Sets the form's location to the cursor's screen position minus the offset recorded in
        /// StartDrag.
        /// </summary>
        void MoveDrag(object sender, MouseEventArgs e) { if (!dragging) return; Point p = ((Control)sender).PointToScreen(e.Location); Location = new Point(p.X - dragStart.X, p.Y - dragStart.Y); }
        void EndDrag(object sender, MouseEventArgs e) { dragging = false; }

        protected override void OnResize(EventArgs e) { base.OnResize(e); Ui.RoundRegion(this, 22); }

        protected override void OnPaint(PaintEventArgs e)
        {
            base.OnPaint(e);
            e.Graphics.SmoothingMode = SmoothingMode.AntiAlias;
            Rectangle r = new Rectangle(1, 1, Width - 3, Height - 3);
            if (r.Width <= 0 || r.Height <= 0) return;
            // Uses the same inset-by-one outline as the toast, with radius 21 against the region's
            // 22.
            using (GraphicsPath path = Ui.Round(r, 21)) using (Pen pen = new Pen(Ui.Line)) e.Graphics.DrawPath(pen, path);
        }
    }

    // A selectable card for the subscription picker: rounded dark body with an
    // accent border when selected, plan name + pill badge on top, a two-line
    // promo blurb, and the price/period flush to the right.
    internal sealed class PlanCard : Panel
    {
        public string PlanName = "", Badge = "", Price = "", Period = "", Line1 = "", Line2 = "";
        /// <summary>
        /// There is no setter, so assigning this or any text field does not repaint. Callers must
        /// call Invalidate afterwards.
        /// </summary>
        public bool Selected;
        bool hover;

        public PlanCard()
        {
            // UserPaint with double buffering lets OnPaint draw the whole surface without flicker.
            // ResizeRedraw repaints the card on every size change.
            SetStyle(ControlStyles.UserPaint | ControlStyles.ResizeRedraw | ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true);
            BackColor = Ui.Toast;
            Cursor = Cursors.Hand;
        }

        protected override void OnMouseEnter(EventArgs e) { base.OnMouseEnter(e); hover = true; Invalidate(); }
        protected override void OnMouseLeave(EventArgs e) { base.OnMouseLeave(e); hover = false; Invalidate(); }

        protected override void OnPaint(PaintEventArgs e)
        {
            Graphics g = e.Graphics;
            // Clearing to the panel colour fills the corners outside the rounded body.
            g.Clear(BackColor);
            g.SmoothingMode = SmoothingMode.AntiAlias;

            Rectangle full = new Rectangle(0, 0, Width, Height);
            // The border rectangle is one pixel smaller than the fill, so its right and bottom
            // strokes land inside the control.
            Rectangle border = new Rectangle(0, 0, Width - 1, Height - 1);

            // Selected overrides hover, so a selected card keeps its colour under the mouse.
            Color fill = Selected ? Color.FromArgb(26, 38, 55) : (hover ? Color.FromArgb(40, 40, 46) : Color.FromArgb(33, 33, 38));
            using (GraphicsPath path = Ui.Round(full, 16)) using (SolidBrush brush = new SolidBrush(fill)) g.FillPath(brush, path);
            using (Pen pen = new Pen(Selected ? Ui.Blue : Ui.Line, Selected ? 1.6f : 1f)) using (GraphicsPath path = Ui.Round(border, 16)) g.DrawPath(pen, path);

            const int pad = 20;
            // The left column gets everything except 210 pixels reserved for the price, with a
            // minimum of 60. A width of 460 gives 250; a width of 200 gives 60.
            int leftW = Math.Max(60, Width - 210);

            // plan name
            using (Font f = Ui.Font(13.5f, FontStyle.Bold))
                TextRenderer.DrawText(g, PlanName, f, new Rectangle(pad, 15, leftW, 26), Ui.Text, TextFormatFlags.NoPrefix | TextFormatFlags.EndEllipsis | TextFormatFlags.VerticalCenter | TextFormatFlags.NoPadding);

            // badge pill
            Size bs; int pillW;
            using (Font f = Ui.Font(8f, FontStyle.Bold))
            {
                // Measured against a wide limit so the badge keeps its natural single-line width.
                bs = TextRenderer.MeasureText(g, Badge, f, new Size(900, 100), TextFormatFlags.NoPrefix | TextFormatFlags.SingleLine | TextFormatFlags.NoPadding);
                // The pill is the text width plus 10 pixels on each side, capped at leftW. For
                // example, 70-pixel text gives a 90-pixel pill.
                pillW = Math.Min(leftW, bs.Width + 20);
                var pillRect = new Rectangle(pad, 46, pillW, 22);
                using (GraphicsPath path = Ui.Round(pillRect, 11)) using (SolidBrush brush = new SolidBrush(Selected ? Color.FromArgb(56, Ui.Blue) : Color.FromArgb(18, 255, 255, 255))) g.FillPath(brush, path);
                TextRenderer.DrawText(g, Badge, f, pillRect, Selected ? Ui.BlueHover : Ui.Muted, TextFormatFlags.NoPrefix | TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter | TextFormatFlags.NoPadding);
            }

            // blurb
            using (Font f = Ui.Font(9f, FontStyle.Regular))
            {
                TextRenderer.DrawText(g, Line1, f, new Rectangle(pad, 78, leftW, 17), Ui.Muted, TextFormatFlags.NoPrefix | TextFormatFlags.EndEllipsis | TextFormatFlags.VerticalCenter | TextFormatFlags.NoPadding);
                TextRenderer.DrawText(g, Line2, f, new Rectangle(pad, 99, leftW, 17), Selected ? Ui.Text : Ui.Muted, TextFormatFlags.NoPrefix | TextFormatFlags.EndEllipsis | TextFormatFlags.VerticalCenter | TextFormatFlags.NoPadding);
            }

            // price, right-aligned
            int rightW = Math.Max(90, Width - 2 * pad - 210);
            // rightW is the width minus 40 pixels of padding and 210, with a minimum of 90. A
            // width of 460 gives 210, so the price box spans x 230 to 440.
            Rectangle pr = new Rectangle(Width - pad - rightW, 16, rightW, 32);
            using (Font f = Ui.Font(18f, FontStyle.Bold))
                TextRenderer.DrawText(g, Price, f, pr, Ui.Text, TextFormatFlags.NoPrefix | TextFormatFlags.EndEllipsis | TextFormatFlags.VerticalCenter | TextFormatFlags.Right | TextFormatFlags.NoPadding);
            using (Font f = Ui.Font(8.25f, FontStyle.Regular))
                TextRenderer.DrawText(g, Period, f, new Rectangle(Width - pad - rightW, 50, rightW, 16), Ui.Faint, TextFormatFlags.NoPrefix | TextFormatFlags.EndEllipsis | TextFormatFlags.VerticalCenter | TextFormatFlags.Right | TextFormatFlags.NoPadding);

            // check circle (bottom-right) when selected
            if (Selected)
            {
                // The 18-pixel circle sits with its right and bottom edges 20 pixels in from the
                // card's edges. The three points below draw a tick inside it.
                Rectangle chk = new Rectangle(Width - 38, Height - 38, 18, 18);
                using (SolidBrush brush = new SolidBrush(Ui.Blue)) g.FillEllipse(brush, chk);
                using (Pen p = new Pen(Color.White, 1.8f))
                {
                    p.StartCap = LineCap.Round; p.EndCap = LineCap.Round; p.LineJoin = LineJoin.Round;
                    g.DrawLines(p, new[] { new Point(chk.X + 4, chk.Y + 9), new Point(chk.X + 7, chk.Y + 13), new Point(chk.X + 14, chk.Y + 5) });
                }
            }
        }
    }
}

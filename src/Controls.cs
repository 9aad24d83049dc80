/*
 * Custom Windows Forms controls that do all their own painting in OnPaint. Most of the visuals
 * come from colours, fonts and path helpers on Ui. The button-like controls keep hover and press
 * flags that their mouse handlers set and clear, then call Invalidate so the next paint picks a
 * fill from those flags. RoundBox hosts a TextBox that it resizes to sit inside its margins, and
 * ClipBox plugs ClipInput into it so a double click selects the whole value. SpoilerLabel turns
 * its text into a block mosaic through a shrink-then-enlarge bitmap pass. It also separates single
 * clicks from double clicks with a timer and a timestamp.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;
using Drawing = System.Drawing;
using Forms = System.Windows.Forms;

namespace Continuum
{
    /// <summary>
    /// Ghost is checked before Primary in OnPaint, so a button with both flags set paints as Ghost;
    /// with neither set it gets the plain fill plus an outline.
    /// </summary>
    internal sealed class RoundButton : Control
    {
        public bool Primary;
        public bool Ghost;
        /// <summary>
        /// Used as the corner argument to Ui.Round for both the fill path and the outline path.
        /// </summary>
        public int Radius = 12;
        /// <summary>
        /// press is set only by a left-button down, and cleared by any mouse up or by leaving the
        /// control, so dragging off the button drops the pressed look.
        /// </summary>
        bool hover, press;

        public RoundButton(string text)
        {
            // With UserPaint and AllPaintingInWmPaint, all drawing happens in OnPaint into a
            // double buffer; SupportsTransparentBackColor must be on before BackColor is set to
            // Transparent on the next line, or that assignment throws.
            SetStyle(ControlStyles.UserPaint | ControlStyles.SupportsTransparentBackColor | ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true);
            BackColor = Color.Transparent;
            ForeColor = Ui.Text;
            Font = Ui.Font(9.75f, FontStyle.Bold);
            Text = text;
            Cursor = Cursors.Hand;
            TabStop = true;
        }
        protected override void OnTextChanged(EventArgs e) { base.OnTextChanged(e); Invalidate(); }
        protected override void OnMouseEnter(EventArgs e) { base.OnMouseEnter(e); hover = true; Invalidate(); }
        protected override void OnMouseLeave(EventArgs e) { base.OnMouseLeave(e); hover = false; press = false; Invalidate(); }
        protected override void OnMouseDown(MouseEventArgs e) { base.OnMouseDown(e); if (e.Button == MouseButtons.Left) { press = true; Invalidate(); } }
        protected override void OnMouseUp(MouseEventArgs e) { base.OnMouseUp(e); press = false; Invalidate(); }
        protected override void OnKeyDown(KeyEventArgs e)
        {
            // Space or Return raise Click directly on key down and mark the key handled, so
            // keyboard activation works like a mouse click.
            if (e.KeyCode == Keys.Space || e.KeyCode == Keys.Return) { OnClick(EventArgs.Empty); e.Handled = true; }
            else base.OnKeyDown(e);
        }
        protected override void OnPaint(PaintEventArgs e)
        {
            Graphics g = e.Graphics;
            g.SmoothingMode = SmoothingMode.AntiAlias;
            Rectangle rect = new Rectangle(0, 0, Width, Height);
            // The outline rectangle is one pixel smaller so the pen stroke on the right and bottom
            // edges stays inside the client area.
            Rectangle inner = new Rectangle(0, 0, Width - 1, Height - 1);

            // Color.Empty means nothing is filled; a Ghost button at rest leaves only its text,
            // because the check before FillPath skips the fill.
            Color fill = Color.Empty;
            if (Ghost)
            {
                // Semi-transparent white (alpha 24 when pressed, 14 when hovered) lightens
                // whatever lies behind the ghost button instead of covering it.
                if (press) fill = Color.FromArgb(24, 255, 255, 255);
                else if (hover) fill = Color.FromArgb(14, 255, 255, 255);
            }
            else if (Primary)
            {
                fill = press ? Ui.BluePress : (hover ? Ui.BlueHover : Ui.Blue);
            }
            else
            {
                fill = press ? Ui.ButtonPress : (hover ? Ui.ButtonHover : Ui.Button);
            }
            using (var path = Ui.Round(rect, Radius))
            {
                if (fill != Color.Empty) using (var b = new SolidBrush(fill)) g.FillPath(b, path);
            }
            // Only the plain style gets an outline; Primary and Ghost rely on their fill alone.
            if (!Primary && !Ghost)
            {
                using (var path = Ui.Round(inner, Radius))
                using (var pen = new Pen(Ui.Line)) g.DrawPath(pen, path);
            }
            // Ghost text is muted at rest and brightens on hover or press; the other styles always
            // use the normal text colour.
            Color textColor = Ghost ? ((hover || press) ? Ui.Text : Ui.Muted) : Ui.Text;
            // NoPrefix shows '&' literally instead of as a mnemonic underline, and EndEllipsis
            // cuts long captions with "…" rather than wrapping.
            TextRenderer.DrawText(g, Text, Font, rect, textColor,
                TextFormatFlags.EndEllipsis | TextFormatFlags.HorizontalCenter | TextFormatFlags.NoPrefix | TextFormatFlags.VerticalCenter | TextFormatFlags.NoPadding);
        }
    }

    internal sealed class StatusPill : Control
    {
        /// <summary>
        /// Picks both the dot colour and the text colour in OnPaint.
        /// </summary>
        bool online;

        public StatusPill()
        {
            SetStyle(ControlStyles.UserPaint | ControlStyles.SupportsTransparentBackColor | ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true);
            BackColor = Color.Transparent;
            Font = Ui.Font(9.25f, FontStyle.Regular);
            Height = 34;
            Width = 130;
        }

        /// <summary>
        /// Returns early when neither text nor state changed, which avoids a needless measure,
        /// resize and repaint. Otherwise the width is the measured text plus 48, clamped to
        /// 124–300. For example, a text 50 px wide gives 98, which is raised to 124, and one 280 px
        /// wide gives 328, which is capped at 300.
        /// </summary>
        public void Set(string text, bool isOnline)
        {
            if (Text == text && online == isOnline) return;
            Text = text;
            online = isOnline;
            // Of the 48 px added, 40 match the text box in OnPaint, which starts at x 30 and ends
            // 10 px before the right edge.
            int w = TextRenderer.MeasureText(text, Font, Size.Empty, TextFormatFlags.NoPadding).Width + 48;
            if (w < 124) w = 124;
            if (w > 300) w = 300;
            Width = w;
            Invalidate();
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            Graphics g = e.Graphics;
            g.SmoothingMode = SmoothingMode.AntiAlias;
            Rectangle rect = new Rectangle(0, 0, Width, Height);
            Rectangle inner = new Rectangle(0, 0, Width - 1, Height - 1);
            // The corner argument is half the height, 17 at the default height of 34.
            using (var path = Ui.Round(rect, Height / 2))
            using (var fill = new SolidBrush(Color.FromArgb(24, 24, 28)))
                g.FillPath(fill, path);
            using (var path = Ui.Round(inner, Height / 2))
            using (var pen = new Pen(Ui.Line))
                g.DrawPath(pen, path);
            // The glow (16×16 at x 9) and the dot (8×8 at x 13) share the centre (17, cy); with cy
            // 17 the glow spans y 9–25 and the dot y 13–21.
            int cy = Height / 2;
            Color dot = online ? Ui.Green : Ui.Faint;
            // The glow uses the dot colour at alpha 40, giving a faint halo behind the solid dot.
            using (var glow = new SolidBrush(Color.FromArgb(40, dot))) g.FillEllipse(glow, 9, cy - 8, 16, 16);
            using (var dotBrush = new SolidBrush(dot)) g.FillEllipse(dotBrush, 13, cy - 4, 8, 8);
            TextRenderer.DrawText(g, Text, Font, new Rectangle(30, 0, Width - 40, Height), online ? Ui.Text : Ui.Muted,
                TextFormatFlags.EndEllipsis | TextFormatFlags.NoPrefix | TextFormatFlags.VerticalCenter | TextFormatFlags.NoPadding);
        }
    }

    /// <summary>
    /// The constructor that takes a TextBox lets a subclass supply a derived TextBox; ClipBox does
    /// this with ClipInput.
    /// </summary>
    internal class RoundBox : Panel
    {
        /// <summary>
        /// Readonly, so the hosted box can't be swapped after construction; ClipBox only re-exposes
        /// it with a narrower type.
        /// </summary>
        public readonly TextBox Input;

        public RoundBox() : this(new TextBox()) {}

        public RoundBox(TextBox input)
        {
            // ResizeRedraw repaints the whole panel on every resize, so the border is redrawn at
            // the new size instead of leaving stale edges.
            SetStyle(ControlStyles.UserPaint | ControlStyles.ResizeRedraw | ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true);
            BackColor = Ui.Field;
            Input = input;
            Input.BorderStyle = BorderStyle.None;
            Input.BackColor = Ui.Field;
            Input.ForeColor = Ui.Text;
            Input.Font = Ui.Font(9.75f, FontStyle.Regular);
            // Multiline lets the Bounds set in OnResize control the height freely; a single-line
            // TextBox sizes its height from its font.
            Input.Multiline = true;
            Input.ReadOnly = true;
            Input.ScrollBars = ScrollBars.None;
            // Shortcuts stay enabled so Ctrl+C still copies from the read-only text; TabStop false
            // keeps the inner box out of tab order.
            Input.ShortcutsEnabled = true;
            Input.TabStop = false;
            Controls.Add(Input);
        }
        protected override void OnResize(EventArgs e)
        {
            base.OnResize(e);
            Ui.RoundRegion(this, 12);
            // The input is inset 14 px left and right and 12 px top and bottom, never below 10×10.
            // For example, a panel 20 px wide would give 20 − 28 = −8, so the width becomes 10.
            Input.Bounds = new Rectangle(14, 12, Math.Max(10, Width - 28), Math.Max(10, Height - 24));
        }
        protected override void OnPaint(PaintEventArgs e)
        {
            base.OnPaint(e);
            e.Graphics.SmoothingMode = SmoothingMode.AntiAlias;
            // The border is drawn one pixel in from each edge, with 3 px taken off so the stroke's
            // right and bottom sides stay inside; panels too small for that get no border.
            var r = new Rectangle(1, 1, Width - 3, Height - 3);
            if (r.Width <= 0 || r.Height <= 0) return;
            using (var path = Ui.Round(r, 11))
            using (var pen = new Pen(Ui.Line))
                e.Graphics.DrawPath(pen, path);
        }
    }

    internal sealed class ClipInput : TextBox
    {
        /// <summary>
        /// The standard Win32 message for a left-button double click.
        /// </summary>
        const int WM_LBUTTONDBLCLK = 0x0203;
        public bool SelectAllOnDoubleClick = true;

        public ClipInput()
        {
            AllowDrop = false;
        }
        protected override void OnMouseDown(MouseEventArgs e)
        {
            base.OnMouseDown(e);
            // Clicks ≥ 2 marks the second press of a double click. SelectAll is queued with
            // BeginInvoke so it runs after the current message finishes, after the box's own
            // double-click selection.
            if (e.Button == MouseButtons.Left && e.Clicks >= 2 && SelectAllOnDoubleClick)
                BeginInvoke((MethodInvoker)SelectAll);
        }
        protected override void WndProc(ref Message m)
        {
            // After base processing, a double-click message selects everything again, so the final
            // selection is the whole value rather than a word.
            base.WndProc(ref m);
            if (m.Msg == WM_LBUTTONDBLCLK && SelectAllOnDoubleClick) SelectAll();
        }
    }

    internal sealed class ClipBox : RoundBox
    {
        public ClipBox() : base(new ClipInput()) { }
        /// <summary>
        /// Hides the base field with a typed property over the same object. The cast always
        /// succeeds because the only constructor passes a ClipInput; code that reaches Input
        /// through a RoundBox reference still gets the TextBox-typed field.
        /// </summary>
        public new ClipInput Input { get { return (ClipInput)base.Input; } }
    }

    internal sealed class IconButton : Control
    {
        /// <summary>
        /// Only an exact GlyphTrash match draws the trash can; any other Glyph value, including
        /// empty, draws the copy icon.
        /// </summary>
        public const string GlyphCopy = "copy";
        public const string GlyphTrash = "trash";

        public string Glyph = GlyphCopy;
        public string Tip = "";
        bool hover, press;

        public IconButton()
        {
            // Selectable lets the control take focus, which the keyboard handling below needs.
            SetStyle(ControlStyles.UserPaint | ControlStyles.ResizeRedraw | ControlStyles.Selectable | ControlStyles.SupportsTransparentBackColor | ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true);
            BackColor = Color.Transparent;
            Cursor = Cursors.Hand;
            Font = Ui.Font(8.25f, FontStyle.Bold);
            Size = new Size(28, 28);
            TabStop = true;
        }
        protected override void OnMouseEnter(EventArgs e) { base.OnMouseEnter(e); hover = true; Invalidate(); }
        protected override void OnMouseLeave(EventArgs e) { base.OnMouseLeave(e); hover = false; press = false; Invalidate(); }
        /// <summary>
        /// Any mouse button focuses the control first, so Space or Return work on it right after a
        /// click.
        /// </summary>
        protected override void OnMouseDown(MouseEventArgs e) { base.OnMouseDown(e); Focus(); if (e.Button == MouseButtons.Left) { press = true; Invalidate(); } }
        protected override void OnMouseUp(MouseEventArgs e) { base.OnMouseUp(e); press = false; Invalidate(); }
        protected override void OnKeyDown(KeyEventArgs e)
        {
            if (e.KeyCode == Keys.Space || e.KeyCode == Keys.Return) { OnClick(EventArgs.Empty); e.Handled = true; }
            else base.OnKeyDown(e);
        }
        protected override void OnPaint(PaintEventArgs e)
        {
            Graphics g = e.Graphics;
            g.SmoothingMode = SmoothingMode.AntiAlias;
            // Half the shorter side, 14 for the default 28×28.
            int radius = Math.Min(Width, Height) / 2;
            Rectangle rect = new Rectangle(0, 0, Width, Height);
            Rectangle inner = new Rectangle(0, 0, Width - 1, Height - 1);
            // Semi-transparent white at alpha 10, 20 or 34 for rest, hover and press.
            Color fill = press ? Color.FromArgb(34, 255, 255, 255) : (hover ? Color.FromArgb(20, 255, 255, 255) : Color.FromArgb(10, 255, 255, 255));
            using (var path = Ui.Round(rect, radius))
            using (var b = new SolidBrush(fill)) g.FillPath(b, path);
            using (var path = Ui.Round(inner, radius))
            using (var pen = new Pen(Ui.Line)) g.DrawPath(pen, path);

            Color strong = (press || hover) ? Ui.Text : Ui.Muted;
            // The glyph box is 54% of the shorter side and at least 10 px. At 28×28 that is 15
            // (15.12 rounded), placed at (6, 6) by the centring on the next lines.
            int box = (int)Math.Round(Math.Min(Width, Height) * 0.54);
            if (box < 10) box = 10;
            Rectangle glyphRect = new Rectangle((Width - box) / 2, (Height - box) / 2, box, box);
            if (Glyph == GlyphTrash) DrawTrash(g, glyphRect, strong);
            else DrawCopy(g, glyphRect, strong);
        }

        /// <summary>
        /// Maps a point on a 24-unit design grid into box, scaled by s.
        /// </summary>
        static PointF Pt(Rectangle box, float s, float x, float y) { return new PointF(box.X + x * s, box.Y + y * s); }

        static void DrawCopy(Graphics g, Rectangle box, Color color)
        {
            // The scale s turns grid units into pixels. For a 15 px box, s = 0.625 and the pen
            // width is max(1.1, 1.0625) = 1.1.
            float s = box.Width / 24f;
            using (var pen = new Pen(color, Math.Max(1.1f, s * 1.7f)))
            {
                pen.LineJoin = LineJoin.Round;
                pen.StartCap = LineCap.Round;
                pen.EndCap = LineCap.Round;
                using (var back = new GraphicsPath())
                {
                    // The back sheet is an open polyline that starts and ends where the front
                    // square covers it, so no hidden edges are drawn.
                    back.AddLine(Pt(box, s, 8.5f, 8f), Pt(box, s, 8.5f, 4.5f));
                    back.AddLine(Pt(box, s, 8.5f, 4.5f), Pt(box, s, 19.5f, 4.5f));
                    back.AddLine(Pt(box, s, 19.5f, 4.5f), Pt(box, s, 19.5f, 15.5f));
                    back.AddLine(Pt(box, s, 19.5f, 15.5f), Pt(box, s, 16.5f, 15.5f));
                    g.DrawPath(pen, back);
                }
                // Each value is rounded to whole pixels. For s = 0.625 this gives offsets 3 and 5
                // and a side of 8: 7.5 rounds to 8 because Math.Round rounds halves to even.
                Rectangle front = new Rectangle(box.X + (int)Math.Round(4.5f * s), box.Y + (int)Math.Round(8f * s), (int)Math.Round(12f * s), (int)Math.Round(12f * s));
                using (var path = Ui.Round(front, Math.Max(2, (int)Math.Round(2.2f * s)))) g.DrawPath(pen, path);
            }
        }

        static void DrawTrash(Graphics g, Rectangle box, Color color)
        {
            float s = box.Width / 24f;
            using (var pen = new Pen(color, Math.Max(1.1f, s * 1.7f)))
            {
                pen.LineJoin = LineJoin.Round;
                pen.StartCap = LineCap.Round;
                pen.EndCap = LineCap.Round;
                // The lid is a full-width line at grid y 7, with the handle drawn as a bracket
                // above it.
                g.DrawLine(pen, Pt(box, s, 4.5f, 7f), Pt(box, s, 19.5f, 7f));
                using (var handle = new GraphicsPath())
                {
                    handle.AddLine(Pt(box, s, 9.5f, 7f), Pt(box, s, 9.5f, 4.6f));
                    handle.AddLine(Pt(box, s, 9.5f, 4.6f), Pt(box, s, 14.5f, 4.6f));
                    handle.AddLine(Pt(box, s, 14.5f, 4.6f), Pt(box, s, 14.5f, 7f));
                    g.DrawPath(pen, handle);
                }
                using (var body = new GraphicsPath())
                {
                    // The body is open at the top under the lid and narrows from 10.8 units wide
                    // at the top to 9.2 at the bottom.
                    body.AddLine(Pt(box, s, 6.6f, 7.6f), Pt(box, s, 7.4f, 19.6f));
                    body.AddLine(Pt(box, s, 7.4f, 19.6f), Pt(box, s, 16.6f, 19.6f));
                    body.AddLine(Pt(box, s, 16.6f, 19.6f), Pt(box, s, 17.4f, 7.6f));
                    g.DrawPath(pen, body);
                }
                // Two inner ribs that lean slightly towards each other as they go down.
                g.DrawLine(pen, Pt(box, s, 10.6f, 10.4f), Pt(box, s, 10.9f, 16.8f));
                g.DrawLine(pen, Pt(box, s, 13.4f, 10.4f), Pt(box, s, 13.1f, 16.8f));
            }
        }
    }

    // A single-line value drawn as a pixel mosaic unless Revealed is set. A double click
    // raises DoubleActivate; a single click raises SingleActivate only after the
    // double-click time has passed without a second click.
    internal sealed class SpoilerLabel : Control
    {
        /// <summary>
        /// hover only changes the mosaic's alpha, so enter and leave repaint only while the text is
        /// hidden.
        /// </summary>
        bool revealed, hover;
        readonly Forms.Timer clickTimer;
        public bool Center;
        public event EventHandler SingleActivate;
        public event EventHandler DoubleActivate;
        /// <summary>
        /// Starts at MinValue so the first 400 ms check always passes.
        /// </summary>
        DateTime lastDoubleAt = DateTime.MinValue;

        public SpoilerLabel()
        {
            // StandardDoubleClick makes OnDoubleClick fire, and OnMouseDown also detects Clicks ≥
            // 2. The 400 ms guard in FireDouble turns these two signals into one DoubleActivate.
            SetStyle(ControlStyles.UserPaint | ControlStyles.ResizeRedraw | ControlStyles.StandardClick | ControlStyles.SupportsTransparentBackColor | ControlStyles.StandardDoubleClick | ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true);
            BackColor = Color.Transparent;
            ForeColor = Ui.Text;
            Cursor = Cursors.Hand;
            clickTimer = new Forms.Timer();
            // The timer stops itself before raising SingleActivate, so each armed single click
            // fires at most once.
            clickTimer.Tick += delegate { clickTimer.Stop(); if (SingleActivate != null) SingleActivate(this, EventArgs.Empty); };
        }
        public bool Revealed
        {
            get { return revealed; }
            // Assigning the current value returns without a repaint.
            set { if (revealed == value) return; revealed = value; Invalidate(); }
        }
        protected override void OnMouseDown(MouseEventArgs e)
        {
            base.OnMouseDown(e);
            if (e.Button != MouseButtons.Left) return;
            if (e.Clicks >= 2) FireDouble();
        }
        protected override void OnMouseUp(MouseEventArgs e)
        {
            base.OnMouseUp(e);
            if (e.Button != MouseButtons.Left) return;
            // A mouse up within 400 ms of a fired double belongs to that double click, so it
            // cancels any pending single click instead of arming one.
            if ((DateTime.UtcNow - lastDoubleAt).TotalMilliseconds < 400) { clickTimer.Stop(); return; }
            clickTimer.Stop();
            // A single click only does anything once it's clear it isn't half a double click.
            clickTimer.Interval = Math.Max(180, SystemInformation.DoubleClickTime);
            clickTimer.Start();
        }
        protected override void OnDoubleClick(EventArgs e)
        {
            base.OnDoubleClick(e);
            FireDouble();
        }
        void FireDouble()
        {
            clickTimer.Stop();
            // For example, a down with Clicks 2 at time t sets lastDoubleAt; OnDoubleClick a few
            // milliseconds later finds under 400 ms and returns, so DoubleActivate fires once.
            if ((DateTime.UtcNow - lastDoubleAt).TotalMilliseconds < 400) return;
            lastDoubleAt = DateTime.UtcNow;
            if (DoubleActivate != null) DoubleActivate(this, EventArgs.Empty);
        }
        protected override void Dispose(bool disposing)
        {
            // The timer belongs to this control and is released with it.
            if (disposing) clickTimer.Dispose();
            base.Dispose(disposing);
        }
        protected override void OnTextChanged(EventArgs e) { base.OnTextChanged(e); Invalidate(); }
        protected override void OnMouseEnter(EventArgs e) { base.OnMouseEnter(e); hover = true; if (!revealed) Invalidate(); }
        protected override void OnMouseLeave(EventArgs e) { base.OnMouseLeave(e); hover = false; if (!revealed) Invalidate(); }

        protected override void OnPaint(PaintEventArgs e)
        {
            Graphics g = e.Graphics;
            g.SmoothingMode = SmoothingMode.AntiAlias;
            string s = Text ?? "";
            TextFormatFlags flags = TextFormatFlags.EndEllipsis | TextFormatFlags.NoPrefix | TextFormatFlags.VerticalCenter | TextFormatFlags.NoPadding;
            flags |= Center ? TextFormatFlags.HorizontalCenter : 0;
            Rectangle bounds = new Rectangle(0, 0, Width, Height);

            // Plain text is drawn when the value is revealed, the text is empty, or the control is
            // 2 px or less in either direction; no mosaic is built then.
            if (revealed || s.Length == 0 || Width <= 2 || Height <= 2)
            {
                TextRenderer.DrawText(g, s, Font, bounds, ForeColor, flags);
                return;
            }

            SizeF measured;
            // This uses the same typographic, no-wrap format as Mosaic, so the measured box fits
            // the text Mosaic draws; 4096 is the layout width passed to MeasureString.
            using (var fmt = new StringFormat(StringFormat.GenericTypographic)) { fmt.FormatFlags |= StringFormatFlags.NoWrap; measured = g.MeasureString(s, Font, 4096, fmt); }
            // The mosaic box is the measured text size plus padding, capped at the control's size.
            int w = (int)Math.Ceiling(measured.Width) + 4, h = (int)Math.Ceiling(measured.Height) + 4;
            if (w > Width) w = Width;
            if (h > Height) h = Height;
            // When the box is 8 px or less on a side, nothing is drawn, so the hidden text stays
            // fully hidden rather than falling back to plain text.
            if (w <= 8 || h <= 8) return;

            int x = Center ? (Width - w) / 2 : 0;
            // The mosaic is centred vertically, and clamped to the top when it is taller than the
            // control.
            int y = (Height - h) / 2; if (y < 0) y = 0;
            // The mosaic is more opaque on hover (235 against 190). A null result from Mosaic
            // draws nothing, and using accepts the null.
            using (var mosaic = Mosaic(s, Color.FromArgb(hover ? 235 : 190, ForeColor), w, h))
            {
                if (mosaic != null) g.DrawImageUnscaled(mosaic, x, y);
            }
        }

        /// <summary>
        /// Returns a new bitmap the caller owns and disposes, or null if any step throws; both
        /// intermediate bitmaps are always disposed in finally.
        /// </summary>
        Bitmap Mosaic(string value, Color color, int width, int height)
        {
            Bitmap drawn = null, shrunk = null;
            try
            {
                // 1. Draw the text antialiased into a transparent bitmap, offset by two pixels.
                drawn = new Bitmap(width, height, Drawing.Imaging.PixelFormat.Format32bppArgb);
                using (Graphics g = Graphics.FromImage(drawn))
                {
                    g.Clear(Color.Transparent);
                    g.TextRenderingHint = Drawing.Text.TextRenderingHint.AntiAlias;
                    using (var brush = new SolidBrush(color))
                    using (var fmt = new StringFormat(StringFormat.GenericTypographic))
                    {
                        fmt.FormatFlags |= StringFormatFlags.NoWrap;
                        // The text starts 2 px in; the extra 4 px added in OnPaint leave room for
                        // that offset.
                        g.DrawString(value, Font, brush, new RectangleF(2, 2, width, height), fmt);
                    }
                }
                // 2. Shrink it with bilinear filtering so each cell averages the pixels it covers;
                //    a cell is a fifth of the height (at least three pixels) on each side.
                int cellSize = Math.Max(3, height / 5);
                // cellsX is the width divided by the cell side, which gives roughly square cells.
                // For example, 60×20 gives cellSize = 4, 15 columns and 5 rows, so each cell ends
                // up about 4×4 px.
                int cellsX = Math.Max(1, width / cellSize);
                int cellsY = Math.Max(1, height / cellSize);
                shrunk = new Bitmap(cellsX, cellsY, Drawing.Imaging.PixelFormat.Format32bppArgb);
                using (Graphics g = Graphics.FromImage(shrunk))
                {
                    g.InterpolationMode = InterpolationMode.HighQualityBilinear;
                    // HighQualityBilinear averages the pixels under each target pixel, so each
                    // cell's colour and alpha reflect how much ink it held.
                    g.PixelOffsetMode = PixelOffsetMode.HighQuality;
                    g.DrawImage(drawn, new Rectangle(0, 0, cellsX, cellsY), 0, 0, width, height, GraphicsUnit.Pixel);
                }
                // 3. Scale it back up with nearest-neighbour so every cell becomes a solid block.
                Bitmap mosaic = new Bitmap(width, height, Drawing.Imaging.PixelFormat.Format32bppArgb);
                using (Graphics g = Graphics.FromImage(mosaic))
                {
                    g.InterpolationMode = InterpolationMode.NearestNeighbor;
                    // Nearest-neighbour makes each small pixel a uniform block, and the half-pixel
                    // offset keeps the blocks lined up with the cell grid.
                    g.PixelOffsetMode = PixelOffsetMode.Half;
                    g.DrawImage(shrunk, new Rectangle(0, 0, width, height), 0, 0, cellsX, cellsY, GraphicsUnit.Pixel);
                }
                return mosaic;
            }
            catch { return null; }
            finally
            {
                if (drawn != null) drawn.Dispose();
                if (shrunk != null) shrunk.Dispose();
            }
        }
    }

    /// <summary>
    /// A plain data holder for one history row; ToString returns Name, so list controls bound to
    /// entries show the name.
    /// </summary>
    internal sealed class HistoryEntry
    {
        public string Name;
        public string Detail;
        public string Time;
        public bool Incoming;
        public bool IsFolder;
        public string FullPath;
        public DateTime At;
        public override string ToString() { return Name; }
    }
}

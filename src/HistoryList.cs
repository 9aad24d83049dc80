/*
 * Draws a vertically scrolling list of HistoryEntry rows at a fixed 46-pixel pitch, with a
 * selection highlight, a direction or folder icon, name, detail and time text, and a thin scroll
 * thumb it paints itself. Scrolling is split between target, where the view should end up, and
 * pos, what is currently painted. Wheel, key and EnsureVisible changes move target, and a 15 ms
 * timer eases pos toward it, while thumb dragging sets both at once through JumpTo. Callers that
 * edit Items must call RefreshLayout so both offsets and the selection stay in range.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;
using System.Collections.Generic;

namespace Continuum {
    internal sealed class HistoryList : Control {
        /// <summary>
        /// Fixed row pitch; hit testing, painting, paging and MaxScroll all convert between index
        /// and pixels with it.
        /// </summary>
        public const int RowHeight = 46;
        /// <summary>
        /// Strip kept clear on the right of each row for the thumb; also reused as the corner
        /// radius of the selection highlight.
        /// </summary>
        private const int ScrollGutter = 10;
        private const int ThumbWidth = 5;

        /// <summary>
        /// Returned directly by Items, so callers edit it in place and must call RefreshLayout
        /// afterwards.
        /// </summary>
        private readonly List<HistoryEntry> inner = new List<HistoryEntry>();
        /// <summary>
        /// -1 means no selection; the setter keeps it within -1..Count-1.
        /// </summary>
        private int selectedIndex = -1;
        private readonly Timer animTimer;
        /// <summary>
        /// Offset of the painted view in pixels; Animate moves it toward target.
        /// </summary>
        private double pos;
        /// <summary>
        /// Offset the view is easing toward; always passed through Clamp before being stored.
        /// </summary>
        private double target;
        private bool draggingThumb;
        /// <summary>
        /// Distance from the thumb's top to the grab point, so a drag moves the thumb without
        /// snapping its top to the cursor.
        /// </summary>
        private int dragOffset;
        private bool thumbHot;

        public HistoryList() {
            SetStyle(ControlStyles.UserPaint | ControlStyles.ResizeRedraw | ControlStyles.StandardClick
                | ControlStyles.Selectable | ControlStyles.StandardDoubleClick
                | ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true);
            BackColor = Ui.Card;
            ForeColor = Ui.Text;
            Font = Ui.Font(9.5f, FontStyle.Regular);
            TabStop = true;
            // Drives the easing; ScrollBy starts it on demand and Animate stops it once settled.
            animTimer = new Timer { Interval = 15 };
            animTimer.Tick += delegate { Animate(); };
        }

        public List<HistoryEntry> Items { get { return inner; } }

        public int SelectedIndex {
            get { return selectedIndex; }
            set {
                // Out-of-range values are clamped, not rejected; with an empty list every value
                // becomes -1.
                if (value < -1) value = -1;
                if (value >= inner.Count) value = inner.Count - 1;
                if (selectedIndex == value) return;
                selectedIndex = value;
                Invalidate();
            }
        }

        public HistoryEntry SelectedItem {
            get { return selectedIndex >= 0 && selectedIndex < inner.Count ? inner[selectedIndex] : null; }
        }

        public void RefreshLayout() {
            // Only trims the selection after items were removed; it does not scroll to it.
            if (selectedIndex >= inner.Count) selectedIndex = inner.Count - 1;
            target = Clamp(target);
            pos = Clamp(pos);
            Invalidate();
        }
        public void InvalidateItems() { RefreshLayout(); }

        protected override void OnHandleCreated(EventArgs e) {
            base.OnHandleCreated(e);
            NativeMethods.UseDarkScrollbars(Handle);
        }
        protected override void Dispose(bool disposing) {
            if (disposing) animTimer.Dispose();
            base.Dispose(disposing);
        }

        private double MaxScroll {
            // Content height minus visible height, never negative: 10 rows in a 300-pixel client
            // give 460 - 300 = 160.
            get { return Math.Max(0, inner.Count * (double)RowHeight - ClientSize.Height); }
        }
        private double Clamp(double value) {
            if (value < 0) return 0;
            double max = MaxScroll;
            return value > max ? max : value;
        }

        /// <summary>
        /// Accumulates on target rather than pos, so several quick wheel notches add up while an
        /// earlier animation is still running.
        /// </summary>
        private void ScrollBy(double delta) {
            target = Clamp(target + delta);
            if (!animTimer.Enabled) animTimer.Start();
        }
        /// <summary>
        /// Skips the easing so the view follows the dragged thumb exactly.
        /// </summary>
        private void JumpTo(double value) {
            target = Clamp(value);
            pos = target;
            Invalidate();
        }

        /// <summary>
        /// Each tick closes 32% of the remaining gap, so a 100-pixel gap leaves 68, then about 46,
        /// giving an ease-out; under half a pixel it snaps to target and stops the timer.
        /// </summary>
        private void Animate() {
            double difference = target - pos;
            if (Math.Abs(difference) < 0.5) {
                pos = target;
                animTimer.Stop();
            } else {
                pos += difference * 0.32;
            }
            Invalidate();
        }

        protected override void WndProc(ref Message m) {
            const int WM_MOUSEWHEEL = 0x020A;
            if (m.Msg == WM_MOUSEWHEEL) {
                // The wheel delta is the signed high word of WParam, hence the cast to short. One
                // notch of +120 gives ScrollBy(-110.4), i.e. 46 * 2.4 pixels toward the top; the
                // message is not passed to the base class.
                int delta = (short)((m.WParam.ToInt64() >> 16) & 0xFFFF);
                if (delta != 0) {
                    ScrollBy(-delta / 120.0 * RowHeight * 2.4);
                    return;
                }
            }
            base.WndProc(ref m);
        }
        protected override void OnMouseWheel(MouseEventArgs e) {
            if (inner.Count == 0) return;
            ScrollBy(-e.Delta / 120.0 * RowHeight * 2.4);
        }

        protected override void OnMouseDown(MouseEventArgs e) {
            base.OnMouseDown(e);
            if (e.Button != MouseButtons.Left) return;
            Focus();
            // The thumb is tested first, so a click on it starts a drag instead of selecting the
            // row beneath.
            Rectangle thumb = ThumbRect();
            if (!thumb.IsEmpty && thumb.Contains(e.Location)) {
                draggingThumb = true;
                dragOffset = e.Y - thumb.Y;
                // Capture keeps move events arriving while the cursor is outside the control
                // during the drag.
                Capture = true;
                return;
            }
            // Converts to content coordinates: with pos 50, a click at y 100 lands at 150 / 46 =
            // row 3; clicks below the last row leave the selection unchanged.
            int index = (int)((e.Y + pos) / RowHeight);
            if (index >= 0 && index < inner.Count) SelectedIndex = index;
        }
        protected override void OnMouseMove(MouseEventArgs e) {
            base.OnMouseMove(e);
            if (draggingThumb) {
                Rectangle thumb = ThumbRect();
                // Inverse of ThumbRect: the thumb top's position over the free track maps to
                // 0..MaxScroll, and JumpTo clamps drags past either end.
                int available = Math.Max(1, ClientSize.Height - thumb.Height);
                double ratio = (double)(e.Y - dragOffset) / available;
                JumpTo(ratio * MaxScroll);
                return;
            }
            bool hot = ThumbRect().Contains(e.Location);
            if (hot != thumbHot) { thumbHot = hot; Invalidate(); }
        }
        protected override void OnMouseUp(MouseEventArgs e) {
            base.OnMouseUp(e);
            draggingThumb = false;
            Capture = false;
        }
        protected override void OnMouseLeave(EventArgs e) {
            base.OnMouseLeave(e);
            if (thumbHot) { thumbHot = false; Invalidate(); }
        }

        protected override void OnKeyDown(KeyEventArgs e) {
            if (e.KeyCode == Keys.Down) { MoveSelection(1); e.Handled = true; }
            else if (e.KeyCode == Keys.Up) { MoveSelection(-1); e.Handled = true; }
            else if (e.KeyCode == Keys.PageDown) { MoveSelection(PageStep()); e.Handled = true; }
            else if (e.KeyCode == Keys.PageUp) { MoveSelection(-PageStep()); e.Handled = true; }
            else if (e.KeyCode == Keys.Home) { SelectAndReveal(0); e.Handled = true; }
            else if (e.KeyCode == Keys.End) { SelectAndReveal(inner.Count - 1); e.Handled = true; }
            else base.OnKeyDown(e);
        }

        private int PageStep() {
            // One row less than a screenful so the previous edge row stays in view: a 300-pixel
            // client gives 300 / 46 - 1 = 5, never below 1.
            return Math.Max(1, ClientSize.Height / RowHeight - 1);
        }
        private void MoveSelection(int delta) {
            if (inner.Count == 0) return;
            // With nothing selected, the first arrow or page key selects row 0 whatever its
            // direction.
            int current = selectedIndex < 0 ? 0 : selectedIndex + delta;
            SelectAndReveal(current);
        }
        private void SelectAndReveal(int index) {
            if (inner.Count == 0) return;
            if (index < 0) index = 0;
            if (index >= inner.Count) index = inner.Count - 1;
            SelectedIndex = index;
            EnsureVisible(index);
        }
        private void EnsureVisible(int index) {
            // Measures against target, not pos, so a reveal during an animation works from where
            // the view is heading; it scrolls only far enough to make the row flush with the top
            // or bottom edge.
            double top = index * (double)RowHeight, bottom = top + RowHeight;
            if (top < target) ScrollBy(top - target);
            else if (bottom > target + ClientSize.Height) ScrollBy(bottom - ClientSize.Height - target);
        }

        protected override void OnResize(EventArgs e) {
            base.OnResize(e);
            // A taller client lowers MaxScroll, so both offsets are pulled back into range.
            target = Clamp(target);
            pos = Clamp(pos);
        }

        private Rectangle ThumbRect() {
            double maxScroll = MaxScroll;
            if (maxScroll <= 0 || ClientSize.Height <= 0) return Rectangle.Empty;
            // Height is proportional to the visible fraction, with a minimum of 30: a 300-pixel
            // client over 460 pixels of rows gives 300 * 300 / 460 = 195.
            int height = Math.Max(30, (int)((double)ClientSize.Height * ClientSize.Height / (inner.Count * (double)RowHeight)));
            if (height > ClientSize.Height) height = ClientSize.Height;
            int available = Math.Max(1, ClientSize.Height - height);
            // The top moves across the free track in proportion to pos over MaxScroll: with the
            // numbers above, available is 105, so pos 160 puts the top at 105. Using pos makes the
            // thumb follow the animation.
            int top = (int)Math.Round(available * (pos / maxScroll));
            return new Rectangle(ClientSize.Width - ThumbWidth - 3, top, ThumbWidth, height);
        }

        protected override void OnPaint(PaintEventArgs e) {
            Graphics g = e.Graphics;
            g.SmoothingMode = SmoothingMode.AntiAlias;
            g.Clear(BackColor);
            if (inner.Count == 0) return;

            // Only rows overlapping the viewport are drawn: pos 50 and height 300 give rows 1 to
            // ceil(350 / 46) = 8.
            int first = Math.Max(0, (int)Math.Floor(pos / RowHeight));
            int last = Math.Min(inner.Count - 1, (int)Math.Ceiling((pos + ClientSize.Height) / RowHeight));
            // Leaves 2 pixels on the left and the gutter on the right, so rows never run under the
            // thumb.
            int width = Math.Max(ScrollGutter, ClientSize.Width - 4 - ScrollGutter);
            for (int index = first; index <= last; index++) {
                int y = (int)Math.Round(index * (double)RowHeight - pos);
                // Each row is inset by 2 pixels at top and bottom, keeping adjacent highlights
                // apart.
                DrawRow(g, index, new Rectangle(2, y + 2, width, RowHeight - 4));
            }

            Rectangle thumb = ThumbRect();
            if (!thumb.IsEmpty) {
                // The thumb brightens from idle to hover to dragging.
                int alpha = draggingThumb ? 120 : thumbHot ? 96 : 62;
                using (GraphicsPath path = Ui.Round(thumb, 2))
                using (SolidBrush brush = new SolidBrush(Color.FromArgb(alpha, 255, 255, 255)))
                    g.FillPath(brush, path);
            }
        }

        private void DrawRow(Graphics g, int index, Rectangle row) {
            if (row.Bottom < 0 || row.Top > ClientSize.Height) return;
            HistoryEntry entry = inner[index];
            if (entry == null) return;

            if (index == selectedIndex) {
                using (GraphicsPath path = Ui.Round(row, ScrollGutter))
                using (SolidBrush brush = new SolidBrush(Ui.Selection))
                    g.FillPath(brush, path);
            }

            // Green means incoming, blue outgoing; the arrow points down for incoming and up for
            // outgoing, and folders get their own icon instead.
            Color accent = entry.Incoming ? Ui.Green : Ui.Blue;
            int centerX = row.X + 20;
            int centerY = row.Y + row.Height / 2;
            using (SolidBrush glow = new SolidBrush(Color.FromArgb(34, accent)))
                g.FillEllipse(glow, centerX - 14, centerY - 14, 28, 28);
            using (Pen pen = new Pen(accent, 2)) {
                pen.StartCap = LineCap.Round;
                pen.EndCap = LineCap.Round;
                if (entry.IsFolder) {
                    DrawFolder(g, new Rectangle(centerX - 13, centerY - 11, 26, 22), accent);
                } else if (entry.Incoming) {
                    g.DrawLine(pen, centerX, centerY - 6, centerX, centerY + 5);
                    g.DrawLine(pen, centerX - 4, centerY + 1, centerX, centerY + 5);
                    g.DrawLine(pen, centerX + 4, centerY + 1, centerX, centerY + 5);
                } else {
                    g.DrawLine(pen, centerX, centerY - 5, centerX, centerY + 6);
                    g.DrawLine(pen, centerX - 4, centerY, centerX, centerY - 5);
                    g.DrawLine(pen, centerX + 4, centerY, centerX, centerY - 5);
                }
            }

            // The rightmost 118 pixels hold the time; name and detail share what remains after the
            // 44-pixel icon column, with a floor of 20 pixels.
            int timeWidth = 118;
            int textX = row.X + 44;
            int textWidth = Math.Max(20, row.Width - 44 - timeWidth - 18);
            TextRenderer.DrawText(g, entry.Name, Font,
                new Rectangle(textX, row.Y + 5, textWidth, 18),
                Ui.Text, TextFormatFlags.EndEllipsis | TextFormatFlags.NoPrefix | TextFormatFlags.VerticalCenter | TextFormatFlags.NoPadding);
            // The smaller detail font is created for each row and disposed right after use.
            using (Font detailFont = Ui.Font(8.25f, FontStyle.Regular)) {
                TextRenderer.DrawText(g, entry.Detail, detailFont,
                    new Rectangle(textX, row.Y + 23, textWidth, 16),
                    Ui.Faint, TextFormatFlags.EndEllipsis | TextFormatFlags.NoPrefix | TextFormatFlags.VerticalCenter | TextFormatFlags.NoPadding);
                TextRenderer.DrawText(g, entry.Time, detailFont,
                    new Rectangle(row.Right - timeWidth - 14, row.Y, timeWidth, row.Height),
                    Ui.Faint, TextFormatFlags.NoPrefix | TextFormatFlags.Right | TextFormatFlags.VerticalCenter | TextFormatFlags.NoPadding);
            }
        }

        /// <summary>
        /// Builds the icon from a tab, a darker back panel and a gradient front face with a soft
        /// highlight. For the 26 by 22 box used by DrawRow, tabHeight is 5, tabWidth 16 and corner
        /// 3; boxes under 8 pixels draw nothing.
        /// </summary>
        private static void DrawFolder(Graphics g, Rectangle box, Color accent) {
            int width = box.Width, height = box.Height;
            if (width < 8 || height < 8) return;
            int tabHeight = Math.Max(5, (int)Math.Round(height * 0.24));
            int tabWidth = Math.Max(10, (int)Math.Round(width * 0.6));
            int corner = Math.Max(2, (int)Math.Round(width * 0.12));

            Color dark = Blend(accent, Color.Black, 0.30f);
            Color top = Blend(accent, Color.White, 0.10f);
            Color bottom = Blend(accent, Color.Black, 0.06f);

            // The tab is drawn twice as tall so its lower rounded corners are hidden under the
            // back panel, leaving only its top rounded.
            Rectangle tab = new Rectangle(box.X, box.Y, tabWidth, tabHeight * 2);
            using (GraphicsPath path = Ui.Round(tab, corner))
            using (SolidBrush brush = new SolidBrush(dark))
                g.FillPath(brush, path);

            Rectangle back = new Rectangle(box.X, box.Y + tabHeight, width, height - tabHeight);
            using (GraphicsPath path = Ui.Round(back, corner))
            using (SolidBrush brush = new SolidBrush(dark))
                g.FillPath(brush, path);

            // The face starts below the tab's bottom (3 pixels in the 22-pixel case, at least 2),
            // leaving a strip of the darker back visible as the rear edge.
            int faceTop = box.Y + tabHeight + Math.Max(2, (int)Math.Round(height * 0.14));
            Rectangle face = new Rectangle(box.X, faceTop, width, box.Bottom - faceTop);
            using (GraphicsPath path = Ui.Round(face, corner)) {
                using (LinearGradientBrush brush = new LinearGradientBrush(face, top, bottom, LinearGradientMode.Vertical))
                    g.FillPath(brush, path);

                // SetClip intersects with the current clip, so the previous clip is kept and
                // restored; otherwise later rows would be clipped to this face.
                Region saved = g.Clip;
                g.SetClip(path, CombineMode.Intersect);
                // The highlight covers the top 35% of the face, fading from translucent white to
                // transparent.
                int highlightHeight = Math.Max(2, face.Height * 35 / 100);
                using (LinearGradientBrush shine = new LinearGradientBrush(
                           new Rectangle(face.X, face.Y, face.Width, highlightHeight),
                           Color.FromArgb(58, 255, 255, 255), Color.FromArgb(0, 255, 255, 255),
                           LinearGradientMode.Vertical))
                    g.FillRectangle(shine, face.X, face.Y, face.Width, highlightHeight);
                g.Clip = saved;
                saved.Dispose();
            }
        }

        /// <summary>
        /// Moves each RGB channel the given fraction toward the target and keeps the source alpha:
        /// at 0.30 toward black, a channel of 200 becomes 140.
        /// </summary>
        private static Color Blend(Color from, Color to, float amount) {
            int red = (int)Math.Round(from.R + (to.R - from.R) * amount);
            int green = (int)Math.Round(from.G + (to.G - from.G) * amount);
            int blue = (int)Math.Round(from.B + (to.B - from.B) * amount);
            return Color.FromArgb(from.A, red, green, blue);
        }
    }
}

/*
 * Two custom-drawn WinForms controls. ChoiceList paints the string form of each item and keeps a
 * highlighted index and the top visible row in step with its scroll bar. A click or Enter raises
 * Chosen with an index. AppDialog is a borderless, rounded message box with a draggable title, a
 * scrollable body and one or two buttons. Its Show overloads mirror MessageBox.Show and switch to
 * confirm mode only for YesNo, where the × button, Esc and Alt+F4 give No.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;
using System.Linq;
using System.Text.RegularExpressions;
using System.Web.Script.Serialization;
using System.Xml.Linq;

namespace NexusRename
{
    public class ChoiceList : Control
    {
        readonly IList<object> items;
        /// <summary>
        /// selected is the highlighted index. first is the top visible row, set only from the
        /// scroll bar's value.
        /// </summary>
        int selected, first;
        public int RowHeight = 32;
        public readonly BlueScrollBar Vertical = new BlueScrollBar();
        public event Action<int> Chosen;
        public ChoiceList(IList<object> data, int current)
        {
            items = data;
            selected = current < 0 ? 0 : current;
            BackColor = Color.White; DoubleBuffered = true; TabStop = true; AccessibleRole = AccessibleRole.List;
            Controls.Add(Vertical);
            Vertical.ValueChanged += delegate { first = Vertical.Value; Invalidate(); };
            SizeChanged += delegate { Sync(); };
        }
        /// <summary>
        /// Counts the whole rows that fit, with a minimum of one: a height of 100 with 32-pixel
        /// rows gives 3.
        /// </summary>
        int Page { get { return Math.Max(1, Height / Math.Max(1, RowHeight)); } }
        /// <summary>
        /// Maximum is the last top row that still fills the view, so 10 items with a page of 3 give
        /// 7. The bar shows only when items outnumber the page.
        /// </summary>
        void Sync()
        {
            Vertical.Visible = items.Count > Page;
            Vertical.Bounds = new Rectangle(Math.Max(0, Width - 16), 0, 16, Height);
            Vertical.PageSize = Page;
            Vertical.Maximum = Math.Max(0, items.Count - Page);
            EnsureSelected();
        }
        /// <summary>
        /// Scrolls only as far as needed. With first 0, a page of 3 and selected 5, Value becomes
        /// 3, so rows 3 to 5 show.
        /// </summary>
        void EnsureSelected()
        {
            if (selected < first) Vertical.Value = selected;
            else if (selected >= first + Page) Vertical.Value = selected - Page + 1;
            Invalidate();
        }
        protected override void OnPaint(PaintEventArgs e)
        {
            e.Graphics.Clear(Color.White);
            int width = Width - (Vertical.Visible ? 16 : 0);
            // One row past Page is drawn so that a partly visible bottom row still appears.
            for (int row = 0; row < Page + 1 && first + row < items.Count; row++)
            {
                int i = first + row; var rect = new Rectangle(0, row * RowHeight, width, RowHeight);
                if (i == selected) using (var brush = new SolidBrush(Color.FromArgb(218, 234, 255))) e.Graphics.FillRectangle(brush, rect);
                TextRenderer.DrawText(e.Graphics, Convert.ToString(items[i]), Font, new Rectangle(9, rect.Y, Math.Max(1,width - 15), rect.Height), Palette.Ink,
                    TextFormatFlags.EndEllipsis | TextFormatFlags.VerticalCenter);
            }
        }
        protected override void OnMouseDown(MouseEventArgs e)
        {
            // Clicks on the scroll bar strip are ignored. A click raises Chosen without moving the
            // highlight.
            base.OnMouseDown(e); if (e.X >= Width - (Vertical.Visible ? 16 : 0)) return;
            int index = first + e.Y / RowHeight; if (index >= 0 && index < items.Count && Chosen != null) Chosen(index);
        }
        /// <summary>
        /// Each wheel notch moves three rows, upward for a positive delta, whatever the delta's
        /// size.
        /// </summary>
        protected override void OnMouseWheel(MouseEventArgs e) { Vertical.Value -= Math.Sign(e.Delta) * 3; base.OnMouseWheel(e); }
        /// <summary>
        /// Without this, arrow and paging keys would move focus between controls instead of
        /// reaching OnKeyDown.
        /// </summary>
        protected override bool IsInputKey(Keys key)
        {
            return new[] { Keys.Up, Keys.Down, Keys.Home, Keys.End, Keys.PageUp, Keys.PageDown }.Contains(key & Keys.KeyCode) || base.IsInputKey(key);
        }
        protected override void OnKeyDown(KeyEventArgs e)
        {
            int value = selected;
            switch (e.KeyCode)
            {
                case Keys.Up: value--; break;
                case Keys.Down: value++; break;
                case Keys.PageUp: value -= Page; break;
                case Keys.PageDown: value += Page; break;
                case Keys.Home: value = 0; break;
                case Keys.End: value = items.Count - 1; break;
                case Keys.Enter: if (Chosen != null && items.Count > 0) Chosen(selected); e.Handled = true; return;
                default: base.OnKeyDown(e); return;
            }
            // The value is clamped to the list: PageDown from 8 in 10 items with a page of 3 gives
            // 11, which becomes 9. An empty list leaves selected at 0.
            selected = Math.Max(0, Math.Min(items.Count - 1, value)); EnsureSelected(); e.Handled = true;
            base.OnKeyDown(e);
        }
    }
    public class AppDialog : Form
    {
        public readonly Button Primary = new RoundButton(), Secondary = new RoundButton();
        public readonly BlueRichText Body = new BlueRichText();
        public readonly TextScrollHost BodyHost;
        /// <summary>
        /// Decides the result of the close button and of closes that set no result: No in confirm
        /// mode, OK otherwise.
        /// </summary>
        readonly bool question;
        public AppDialog(string message, string caption, bool confirm)
        {
            question = confirm;
            // There is no system frame; the header, the rounded region and the painted border take
            // its place.
            Text = caption; FormBorderStyle = FormBorderStyle.None; StartPosition = FormStartPosition.CenterParent;
            ShowInTaskbar = false; BackColor = Palette.Background; ForeColor = Palette.Ink; Font = new Font("Segoe UI", 10F);
            AutoScaleMode = AutoScaleMode.Dpi;
            ClientSize = new Size(650, 380); Padding = new Padding(24); KeyPreview = true;
            var outer = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 1, RowCount = 3, Margin = new Padding(0) };
            outer.RowStyles.Add(new RowStyle(SizeType.Absolute, 62));
            outer.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
            outer.RowStyles.Add(new RowStyle(SizeType.Absolute, 58));
            Controls.Add(outer);
            var header = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 2, Margin = new Padding(0) };
            header.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
            header.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 42));
            var title = new Label { Text = caption, Font = new Font("Segoe UI", 16F, FontStyle.Bold), ForeColor = Palette.Ink, Dock = DockStyle.Fill, AutoEllipsis = true, Margin = new Padding(0) };
            var close = new RoundButton { Text = "\u00D7", Width = 38, Height = 34, AccessibleName = "Close dialog", TabStop = false };
            // Gives the same result as Esc would.
            close.Click += delegate { DialogResult = question ? DialogResult.No : DialogResult.OK; Close(); };
            header.Controls.Add(title); header.Controls.Add(close); outer.Controls.Add(header);
            // These locals hold the drag state shared by the handlers below. The window moves by
            // the cursor's offset since the press: pressed at (500,300) with the window at
            // (200,100), a cursor at (520,310) puts the window at (220,110). Capture keeps moves
            // arriving when the pointer leaves the label.
            Point dragStart = Point.Empty, windowStart = Point.Empty; bool moving = false;
            title.MouseDown += delegate(object s, MouseEventArgs e)
            {
                if (e.Button == MouseButtons.Left) { moving = true; dragStart = Cursor.Position; windowStart = Location; title.Capture = true; }
            };
            title.MouseMove += delegate
            {
                if (moving)
                {
                    Point p = Cursor.Position;
                    Location = new Point(windowStart.X + p.X - dragStart.X, windowStart.Y + p.Y - dragStart.Y);
                }
            };
            title.MouseUp += delegate { moving = false; title.Capture = false; };
            // Losing capture to another window ends the drag.
            title.MouseCaptureChanged += delegate { if (!title.Capture) moving = false; };
            Body.Text = message; Body.BackColor = Palette.Background; Body.Font = new Font("Segoe UI", 10.5F);
            Body.TabStop = true;
            BodyHost = new TextScrollHost(Body, false) { Dock = DockStyle.Fill, Margin = new Padding(0) };
            outer.Controls.Add(BodyHost);
            var actions = new FlowLayoutPanel { Dock = DockStyle.Fill, FlowDirection = FlowDirection.RightToLeft, WrapContents = false, Padding = new Padding(0, 16, 0, 0), Margin = new Padding(0) };
            // The button reads "Rename files" only for the caption "Apply preview"; other confirms
            // read "Yes, continue".
            Primary.Text = confirm ? (caption == "Apply preview" ? "Rename files" : "Yes, continue") : "OK";
            // In a modal dialog, a button's DialogResult closes the form with that result.
            Primary.Width = 155; Primary.DialogResult = confirm ? DialogResult.Yes : DialogResult.OK;
            Primary.AccessibleName = Primary.Text;
            actions.Controls.Add(Primary);
            if (confirm)
            {
                Secondary.Text = "Cancel"; Secondary.Width = 110; Secondary.DialogResult = DialogResult.No;
                // Esc presses Secondary in confirm mode and Primary otherwise, so either way it
                // closes the dialog.
                actions.Controls.Add(Secondary); CancelButton = Secondary;
            } else CancelButton = Primary;
            AcceptButton = Primary; outer.Controls.Add(actions);
            // Refreshing after Shown lets the host measure the laid-out body. Focusing Primary
            // makes Enter confirm.
            Shown += delegate { BodyHost.RefreshScroll(false); Primary.Focus(); };
            FormClosing += delegate(object s, FormClosingEventArgs e)
            {
                // A close by any other route, such as Alt+F4, gets the same default result as the
                // close button. The framework may already have set Cancel for such a close.
                if (DialogResult == DialogResult.None || DialogResult == DialogResult.Cancel) DialogResult = question ? DialogResult.No : DialogResult.OK;
            };
        }
        /// <summary>
        /// The region clips the form to a 12-pixel rounded shape. The previous region is disposed,
        /// and very small sizes are skipped.
        /// </summary>
        protected override void OnSizeChanged(EventArgs e)
        {
            base.OnSizeChanged(e);
            if (Width > 20 && Height > 20)
                using (var path = Palette.Rounded(new Rectangle(0, 0, Width, Height), 12))
                { var old = Region; Region = new Region(path); if (old != null) old.Dispose(); }
        }
        protected override void OnPaint(PaintEventArgs e)
        {
            base.OnPaint(e);
            e.Graphics.SmoothingMode = SmoothingMode.AntiAlias;
            using (var path = Palette.Rounded(new Rectangle(0, 0, Width - 1, Height - 1), 12))
                using (var pen = new Pen(Color.FromArgb(180, 204, 239), 2)) e.Graphics.DrawPath(pen, path);
        }
        /// <summary>
        /// The default caption is "Nexus Rename".
        /// </summary>
        public static DialogResult Show(string message) { return Show(null, message, "Nexus Rename", MessageBoxButtons.OK, MessageBoxIcon.None); }
        public static DialogResult Show(string message, string caption) { return Show(null, message, caption, MessageBoxButtons.OK, MessageBoxIcon.None); }
        public static DialogResult Show(IWin32Window owner, string message, string caption) { return Show(owner, message, caption, MessageBoxButtons.OK, MessageBoxIcon.None); }
        public static DialogResult Show(IWin32Window owner, string message, string caption, MessageBoxButtons buttons) { return Show(owner, message, caption, buttons, MessageBoxIcon.None); }
        /// <summary>
        /// Only YesNo gives confirm mode; any other button set shows a single OK button.
        /// </summary>
        public static DialogResult Show(IWin32Window owner, string message, string caption, MessageBoxButtons buttons, MessageBoxIcon icon)
        {
            using (var dialog = new AppDialog(message, caption, buttons == MessageBoxButtons.YesNo))
            {
                // Without an owner the active form is used. If there is none, CenterParent has no
                // parent, so the dialog centers on the screen instead.
                if (owner == null) { owner = Form.ActiveForm; if (owner == null) dialog.StartPosition = FormStartPosition.CenterScreen; }
                return owner == null ? dialog.ShowDialog() : dialog.ShowDialog(owner);
            }
        }
    }
}

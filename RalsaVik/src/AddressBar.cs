/*
 * Draws a pill-shaped address field around a borderless TextBox that the control hosts. Pressing
 * Enter in the box passes its text to OnGo, and clicking the surrounding bar calls OnFocusRequest
 * and then focuses the box. Focus changes set _focused and trigger a repaint, so the outline
 * switches between accent and line colours.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;

namespace RalsaVik {
    internal sealed class AddressBar : Control {
        public readonly TextBox Edit;
        public Action<string> OnGo;
        public Action OnFocusRequest;
        private bool _focused;

        public AddressBar() {
            SetStyle(ControlStyles.UserPaint | ControlStyles.ResizeRedraw | ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true);
            Height = 30;
            BackColor = Glass.BarBg;
            Cursor = Cursors.IBeam;

            Edit = new TextBox();
            Edit.BorderStyle = BorderStyle.None;
            Edit.Font = new Font("Segoe UI", 9.5f);
            Edit.ForeColor = Glass.Text;
            Edit.BackColor = Glass.Field;
            Edit.AutoSize = false;
            Controls.Add(Edit);

            // The Invalidate calls are needed because OnPaint picks the outline pen from _focused.
            Edit.GotFocus += delegate { _focused = true; Invalidate(); };
            Edit.LostFocus += delegate { _focused = false; Invalidate(); };
            Edit.KeyDown += delegate(object s, KeyEventArgs e) {
                // SuppressKeyPress keeps Return from reaching the TextBox itself.
                if (e.KeyCode == Keys.Return) { e.SuppressKeyPress = true; if (OnGo != null) OnGo(Edit.Text); }
            };
            Click += delegate {
                if (OnFocusRequest != null) OnFocusRequest();
                Edit.Focus();
            };
        }

        /// <summary>
        /// While the user is typing, the update is skipped so their text is not replaced; a null
        /// url clears the box.
        /// </summary>
        public void SetUrl(string url) { try { if (!Edit.Focused) Edit.Text = url == null ? "" : url; } catch { } }

        protected override void OnSizeChanged(EventArgs e) { base.OnSizeChanged(e); LayoutEdit(); }

        private void LayoutEdit() {
            try {
                int pad = 12;
                // The box is centred vertically with a 1 px nudge down. With Height 30 and
                // PreferredHeight 17, y = 6 + 1 = 7; Width 100 gives width 76, and the width never
                // drops below 20.
                Edit.SetBounds(pad, (Height - Edit.PreferredHeight) / 2 + 1, Math.Max(20, Width - pad * 2), Edit.PreferredHeight);
            } catch { }
        }

        protected override void OnPaint(PaintEventArgs e) {
            Graphics g = e.Graphics;
            g.SmoothingMode = SmoothingMode.AntiAlias;
            using (SolidBrush bg = new SolidBrush(BackColor)) g.FillRectangle(bg, ClientRectangle);

            Rectangle r = new Rectangle(0, 0, Width - 1, Height - 1);
            using (GraphicsPath path = UiKit.Round(r, r.Height / 2))
            using (SolidBrush fill = new SolidBrush(Glass.Field)) {
                g.FillPath(fill, path);
                using (Pen pen = new Pen(_focused ? Glass.Accent : Glass.Line, _focused ? 1.6f : 1f))
                    g.DrawPath(pen, path);
            }
        }
    }
}

/*
 * The window's look: a dark palette, the fonts, button styles and the painters for the status
 * card and the top and bottom strips. Under the system's high-contrast setting the controls keep
 * the system colours. IconButton draws a small glyph beside its text.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Runtime.InteropServices;
using System.Windows.Forms;

namespace LorviRia
{
    public static class Theme
    {
        public static readonly Color Bg = Color.FromArgb(30, 32, 38);
        public static readonly Color Surface = Color.FromArgb(38, 41, 48);
        public static readonly Color Surface2 = Color.FromArgb(46, 50, 58);
        public static readonly Color Border = Color.FromArgb(68, 73, 84);
        public static readonly Color Text = Color.FromArgb(232, 234, 237);
        public static readonly Color Muted = Color.FromArgb(156, 162, 172);
        public static readonly Color Accent = Color.FromArgb(77, 166, 255);
        public static readonly Color Success = Color.FromArgb(76, 194, 110);
        public static readonly Color Warning = Color.FromArgb(230, 176, 60);
        public static readonly Color Danger = Color.FromArgb(240, 98, 90);

        public static readonly Font Body = new Font("Segoe UI", 9.75f);
        public static readonly Font Heading = new Font("Segoe UI Semibold", 18f, FontStyle.Bold);
        public static readonly Font Subhead = new Font("Segoe UI", 10f);
        public static readonly Font Section = new Font("Segoe UI Semibold", 10.5f, FontStyle.Bold);
        public static readonly Font KpiLabel = new Font("Segoe UI", 8.25f);

        public static bool HighContrast { get { return SystemInformation.HighContrast; } }

        /// <summary>Colours the form; its controls take the colours over unless they set their
        /// own, and text boxes, which have their own default, are coloured here.</summary>
        public static void Apply(Control root)
        {
            if (HighContrast) return;
            root.BackColor = Bg;
            root.ForeColor = Text;
            ApplyBoxes(root);
        }

        static void ApplyBoxes(Control c)
        {
            foreach (Control child in c.Controls)
            {
                if (child is TextBox) { child.BackColor = Surface2; child.ForeColor = Text; }
                ApplyBoxes(child);
            }
        }

        static void Style(Button b, Color back, Color fore, Color border)
        {
            if (HighContrast) return;
            b.FlatStyle = FlatStyle.Flat;
            b.BackColor = back;
            b.ForeColor = fore;
            b.FlatAppearance.BorderColor = border;
            b.FlatAppearance.BorderSize = 1;
            b.UseVisualStyleBackColor = false;
        }

        public static void Outline(Button b) { Style(b, Surface, Text, Border); }
        public static void Primary(Button b) { Style(b, Accent, Color.White, Accent); }
        public static void AccentOutline(Button b) { Style(b, Surface, Accent, Accent); }
        public static void DangerOutline(Button b) { Style(b, Surface, Danger, Danger); }

        public static void DarkReadonly(TextBox t)
        {
            t.ReadOnly = true;
            if (HighContrast) return;
            t.BackColor = Surface2;
            t.ForeColor = Text;
            t.BorderStyle = BorderStyle.FixedSingle;
        }

        public static void DarkList(ListView l)
        {
            if (HighContrast) return;
            l.BackColor = Surface;
            l.ForeColor = Text;
            l.BorderStyle = BorderStyle.FixedSingle;
        }

        [DllImport("uxtheme.dll", CharSet = CharSet.Unicode)]
        static extern int SetWindowTheme(IntPtr hwnd, string app, string idList);

        /// <summary>Dark scroll bars where Windows offers them; elsewhere the bars stay as they are.</summary>
        public static void DarkScrollbars(Control c)
        {
            if (HighContrast) return;
            c.HandleCreated += delegate
            {
                try { SetWindowTheme(c.Handle, "DarkMode_Explorer", null); }
                catch (DllNotFoundException) { }
                catch (EntryPointNotFoundException) { }
            };
        }

        /// <summary>The status banner: a card in back with a border and an accent bar on its left.</summary>
        public static void PaintStatusCard(Control c, PaintEventArgs e, Color back, Color accent)
        {
            var r = new Rectangle(0, 0, c.ClientSize.Width - 1, c.ClientSize.Height - 1);
            if (r.Width < 2 || r.Height < 2) return;
            e.Graphics.Clear(back);
            using (var p = new Pen(HighContrast ? SystemColors.WindowText : Border)) e.Graphics.DrawRectangle(p, r);
            using (var b = new SolidBrush(HighContrast ? SystemColors.Highlight : accent)) e.Graphics.FillRectangle(b, 0, 0, 5, c.ClientSize.Height);
        }

        public static void PaintGradientBackground(Control c, PaintEventArgs e)
        {
            if (HighContrast || c.ClientSize.Width < 1 || c.ClientSize.Height < 1) return;
            using (var b = new LinearGradientBrush(c.ClientRectangle, Bg, Surface, LinearGradientMode.Vertical))
                e.Graphics.FillRectangle(b, c.ClientRectangle);
        }
    }

    public static class BrandTypography
    {
        public static void ApplyTitle(Label label, Font font)
        {
            label.Font = font;
            label.UseMnemonic = false;
        }
    }

    public enum ActionGlyph { Copy, Folder, Search }

    /// <summary>A button that shows its glyph, drawn in its text colour, before its text.</summary>
    public class IconButton : Button
    {
        readonly ActionGlyph glyph;

        public IconButton(ActionGlyph glyph)
        {
            this.glyph = glyph;
            TextImageRelation = TextImageRelation.ImageBeforeText;
            ImageAlign = ContentAlignment.MiddleLeft;
            Image = Draw(glyph, ForeColor);
        }

        protected override void OnForeColorChanged(EventArgs e)
        {
            base.OnForeColorChanged(e);
            var old = Image;
            Image = Draw(glyph, ForeColor);
            if (old != null) old.Dispose();
        }

        static Image Draw(ActionGlyph glyph, Color color)
        {
            var bmp = new Bitmap(16, 16);
            using (var g = Graphics.FromImage(bmp))
            using (var p = new Pen(color, 1.6f))
            {
                g.SmoothingMode = SmoothingMode.AntiAlias;
                switch (glyph)
                {
                    case ActionGlyph.Copy:
                        g.DrawRectangle(p, 1, 4, 9, 10);
                        g.DrawLines(p, new[] { new Point(5, 4), new Point(5, 1), new Point(14, 1), new Point(14, 11), new Point(10, 11) });
                        break;
                    case ActionGlyph.Folder:
                        g.DrawLines(p, new[] { new Point(1, 13), new Point(1, 3), new Point(6, 3), new Point(8, 5), new Point(14, 5), new Point(14, 13), new Point(1, 13) });
                        break;
                    default:
                        g.DrawEllipse(p, 1, 1, 9, 9);
                        g.DrawLine(p, 9, 9, 14, 14);
                        break;
                }
            }
            return bmp;
        }
    }
}

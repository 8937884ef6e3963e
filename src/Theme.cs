/*
 * Holds the launcher's shared colors and fonts and three custom-painted controls. LoadFonts must
 * run before Heavy or Medium to use the TTF files from the mods fonts folder; until then, or if
 * none load, both fall back to Segoe UI, bold for the heavy style. FlatButton styles itself once
 * in its constructor, while ProgressStrip and Section draw their red accents in OnPaint using the
 * Theme colors and fonts.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

namespace RalmeVex {
    // Dark surface, muted red accent, bold headings.
    static class Theme {
        public static readonly Color Back = Color.FromArgb(20, 20, 22);
        public static readonly Color Panel = Color.FromArgb(32, 32, 35);
        public static readonly Color Field = Color.FromArgb(46, 46, 50);
        public static readonly Color Text = Color.FromArgb(238, 238, 240);
        public static readonly Color Dim = Color.FromArgb(160, 160, 165);
        public static readonly Color Red = Color.FromArgb(227, 25, 46);
        public static readonly Color Green = Color.FromArgb(61, 200, 120);

        /// <summary>
        /// Kept static so the families stay usable for every Font created later.
        /// </summary>
        static System.Drawing.Text.PrivateFontCollection fonts
            = new System.Drawing.Text.PrivateFontCollection();
        static FontFamily heavy, medium;

        public static void LoadFonts() {
            string mods = AppDir.Find("mods", "mods\\out");
            if (mods == null) return;
            string dir = System.IO.Path.Combine(mods, "fonts");
            try {
                string h = System.IO.Path.Combine(dir, "ui_heavy.ttf");
                string m = System.IO.Path.Combine(dir, "ui_medium.ttf");
                // Missing font files are skipped silently.
                if (System.IO.File.Exists(h)) fonts.AddFontFile(h);
                if (System.IO.File.Exists(m)) fonts.AddFontFile(m);
                foreach (FontFamily f in fonts.Families) {
                    // A family whose name contains "Hv" or "Heavy", case-insensitively, becomes
                    // heavy; every other family becomes medium, the last one winning.
                    if (f.Name.IndexOf("Hv", StringComparison.OrdinalIgnoreCase) >= 0 ||
                        f.Name.IndexOf("Heavy", StringComparison.OrdinalIgnoreCase) >= 0)
                        heavy = f; else medium = f;
                }
                // Without a heavy match the first family is used, and medium falls back to heavy;
                // with no families both stay null.
                if (heavy == null && fonts.Families.Length > 0) heavy = fonts.Families[0];
                if (medium == null) medium = heavy;
            } catch { }
        }

        public static Font Heavy(float size) {
            // Returns a new Font each call, which the caller must dispose; bundled faces use
            // Regular because the weight lives in the family.
            return heavy != null
                ? new Font(heavy, size, FontStyle.Regular, GraphicsUnit.Point)
                : new Font("Segoe UI", size, FontStyle.Bold, GraphicsUnit.Point);
        }
        public static Font Medium(float size) {
            return medium != null
                ? new Font(medium, size, FontStyle.Regular, GraphicsUnit.Point)
                : new Font("Segoe UI", size, FontStyle.Regular, GraphicsUnit.Point);
        }
    }

    class FlatButton : Button {
        public bool Primary;
        public FlatButton(string text, bool primary) {
            Text = text; Primary = primary;
            FlatStyle = FlatStyle.Flat;
            // Primary buttons are borderless red; others are field-colored with a one-pixel grey
            // border.
            FlatAppearance.BorderSize = primary ? 0 : 1;
            FlatAppearance.BorderColor = Color.FromArgb(80, 80, 86);
            BackColor = primary ? Theme.Red : Theme.Field;
            ForeColor = Color.White;
            FlatAppearance.MouseOverBackColor = primary
                ? Color.FromArgb(245, 45, 66) : Color.FromArgb(62, 62, 68);
            FlatAppearance.MouseDownBackColor = primary
                ? Color.FromArgb(190, 15, 35) : Color.FromArgb(40, 40, 44);
            Cursor = Cursors.Hand;
            TabStop = true;
        }
    }

    // Progress strip: red fill over a field track.
    class ProgressStrip : Panel {
        double fraction;
        public double Fraction {
            get { return fraction; }
            // Clamped to 0 through 1, so 1.5 becomes 1 and -0.2 becomes 0; Invalidate repaints the
            // fill.
            set { fraction = Math.Max(0, Math.Min(1, value)); Invalidate(); }
        }
        public ProgressStrip() {
            BackColor = Theme.Field;
            DoubleBuffered = true;
        }
        protected override void OnPaint(PaintEventArgs e) {
            base.OnPaint(e);
            using (var brush = new SolidBrush(Theme.Red))
                e.Graphics.FillRectangle(brush, 0, 0,
                    (int)(Width * fraction), Height);
        }
    }

    class Section : Panel {
        public string Title;
        public Section(string title) {
            Title = title; BackColor = Theme.Panel;
            DoubleBuffered = true;
            // The 44-pixel top padding keeps laid-out children below the 32-pixel header band
            // drawn in OnPaint.
            Padding = new Padding(18, 44, 18, 14);
        }
        protected override void OnPaint(PaintEventArgs e) {
            base.OnPaint(e);
            var g = e.Graphics;
            g.TextRenderingHint = System.Drawing.Text.TextRenderingHint.AntiAlias;
            // Grey header band across the full width, a 5-pixel red mark at its left, and the
            // title at (16, 6).
            using (var hb = new SolidBrush(Color.FromArgb(92, 92, 96)))
                g.FillRectangle(hb, 0, 0, Width, 32);
            using (var ab = new SolidBrush(Theme.Red))
                g.FillRectangle(ab, 0, 0, 5, 32);
            using (var font = Theme.Heavy(11))
            using (var txt = new SolidBrush(Color.White))
                g.DrawString(Title, font, txt, 16, 6);
        }
    }
}

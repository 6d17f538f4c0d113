/*
 * The base of every dialog: a fixed-size modal window in the Theme colours with a title and a
 * subtitle drawn at the top, and helpers that add one control each at a fixed pixel position and
 * return it. Content starts at y 84; Footer lays the bottom row from right to left. When
 * Chrome.Custom is set the window has no frame and draws its own top, with a close cross, and is
 * dragged by that top; otherwise it keeps the ordinary frame. Msg.Ask is the program's question box
 * on the same base.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

namespace Renravex {
class Dark : Form {
    readonly string heading, subtitle;
    /// <summary>
    /// Right edge of the next footer button; each Footer call moves it left.
    /// </summary>
    int footerRight;
    /// <summary>
    /// Where the left button went down on the custom top, while the window is being dragged.
    /// </summary>
    Point? drag;

    public Dark(string title, string subtitle, int width, int height) {
        heading = title;
        this.subtitle = subtitle ?? "";
        SuspendLayout();
        Text = title;
        Font = Theme.Font(9.5f);
        BackColor = Theme.Panel;
        ForeColor = Theme.Ink;
        FormBorderStyle = Chrome.Custom ? FormBorderStyle.None : FormBorderStyle.FixedDialog;
        MaximizeBox = MinimizeBox = false;
        ShowInTaskbar = false;
        ShowIcon = false;
        StartPosition = FormStartPosition.CenterParent;
        DoubleBuffered = true;
        ClientSize = new Size(width, height);
        footerRight = width - 24;
    }

    bool Custom { get { return FormBorderStyle == FormBorderStyle.None; } }
    Rectangle Cross { get { return new Rectangle(ClientSize.Width - 46, 10, 34, 34); } }

    /// <summary>Asks Windows for a dark title bar; nothing happens off Windows.</summary>
    public static void TitleBar(IntPtr handle) {
        if (!Native.Windows) return;
        // 20 is DWMWA_USE_IMMERSIVE_DARK_MODE.
        try { int on = 1; Native.DwmSetWindowAttribute(handle, 20, ref on, 4); } catch (Exception) { }
    }

    protected Caption Say(string text, int x, int y, int w, bool bold) {
        Caption c = new Caption { Text = text, Bounds = new Rectangle(x, y, w, 24), BackColor = BackColor,
            Font = Theme.Font(bold ? 9.5f : 9f, bold ? FontStyle.Bold : FontStyle.Regular),
            ForeColor = bold ? Theme.Ink : Theme.Muted };
        Controls.Add(c);
        return c;
    }

    /// <summary>
    /// A text field; taller than one line (38) makes it multi-line, with its text's line ends made
    /// the ones a TextBox breaks at.
    /// </summary>
    protected Field Input(int x, int y, int w, string text, int height) {
        Field f = new Field { Bounds = new Rectangle(x, y, w, height) };
        f.Box.Multiline = height > 38;
        f.Box.Font = Font;
        f.Text = f.Box.Multiline ? (text ?? "").Replace("\r\n", "\n").Replace("\n", "\r\n") : text ?? "";
        Controls.Add(f);
        return f;
    }

    protected Btn Button(string text, int x, int y, int w, Action click, bool primary = false) {
        Btn b = new Btn { Text = text, Bounds = new Rectangle(x, y, w, 38), BackColor = BackColor, Font = Font };
        if (primary) { b.Fill = Theme.Green; b.Over = Color.FromArgb(16, 150, 122); b.ForeColor = Color.White; }
        b.Click += delegate { click(); };
        Controls.Add(b);
        return b;
    }

    protected Select Choice(int x, int y, int w, int index, params string[] choices) {
        Select s = new Select(index, choices) { Bounds = new Rectangle(x, y, w, 38), Font = Font };
        Controls.Add(s);
        return s;
    }

    protected Check Tick(string text, bool value, int x, int y, int w) {
        Check c = new Check(text, value) { Bounds = new Rectangle(x, y, w, 28), Font = Font };
        Controls.Add(c);
        return c;
    }

    /// <summary>A folder field across the content width with a button that picks a folder into it.</summary>
    protected Field FolderRow(int y, string folder) {
        Field f = Input(24, y, Width - 48 - 118, folder, 38);
        Button(L.T("ជ្រើសរើស...", "Browse..."), Width - 24 - 108, y, 108, delegate {
            using (FolderBrowserDialog d = new FolderBrowserDialog { SelectedPath = f.Text }) {
                if (d.ShowDialog(this) == DialogResult.OK) f.Text = d.SelectedPath;
            }
        });
        return f;
    }

    /// <summary>A button of the bottom row; the first one called sits at the right.</summary>
    protected Btn Footer(string text, int w, Action click, bool primary = true) {
        footerRight -= w;
        Btn b = Button(text, footerRight, ClientSize.Height - 54, w, click, primary);
        footerRight -= 10;
        return b;
    }

    protected void Ready() {
        ResumeLayout(false);
    }

    protected override void OnPaint(PaintEventArgs e) {
        base.OnPaint(e);
        Graphics g = e.Graphics;
        using (Font big = Theme.Font(13f, FontStyle.Bold), small = Theme.Font(9f)) {
            Theme.Text(g, heading, big, new Rectangle(24, 14, ClientSize.Width - 84, 34), Theme.Ink);
            Theme.Text(g, subtitle, small, new Rectangle(24, 48, ClientSize.Width - 48, 24), Theme.Muted);
        }
        if (!Custom) return;
        using (Pen line = new Pen(Theme.Line)) g.DrawRectangle(line, 0, 0, ClientSize.Width - 1, ClientSize.Height - 1);
        Rectangle c = Cross;
        float cx = c.X + c.Width / 2f, cy = c.Y + c.Height / 2f;
        g.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
        using (Pen pen = new Pen(Theme.Muted, 1.4f)) {
            g.DrawLine(pen, cx - 5, cy - 5, cx + 5, cy + 5);
            g.DrawLine(pen, cx + 5, cy - 5, cx - 5, cy + 5);
        }
    }

    protected override void OnMouseDown(MouseEventArgs e) {
        base.OnMouseDown(e);
        if (!Custom || e.Button != MouseButtons.Left) return;
        if (Cross.Contains(e.Location)) Close();
        else if (e.Y < 76) drag = e.Location;
    }

    protected override void OnMouseMove(MouseEventArgs e) {
        base.OnMouseMove(e);
        if (drag != null) Location = new Point(Left + e.X - drag.Value.X, Top + e.Y - drag.Value.Y);
    }

    protected override void OnMouseUp(MouseEventArgs e) {
        base.OnMouseUp(e);
        drag = null;
    }
}

/// <summary>
/// The question box: the title, the wrapped text and one footer button per choice, the first one at
/// the right and green.
/// </summary>
class Msg : Dark {
    const int TextWidth = 472;
    int answer = -1;

    Msg(string title, string text, string[] buttons, int textHeight)
        : base(title, "", TextWidth + 48, textHeight + 136) {
        Caption body = Say(text, 24, 62, TextWidth, false);
        body.Wrap = true;
        body.Height = textHeight + 8;
        body.ForeColor = Theme.Ink;
        for (int i = 0; i < buttons.Length; i++) {
            int n = i;
            int w = Math.Max(100, TextRenderer.MeasureText(buttons[i], Font).Width + 40);
            Footer(buttons[i], w, delegate { answer = n; DialogResult = DialogResult.OK; }, i == 0);
        }
        Ready();
    }

    /// <summary>Returns the index of the button clicked, or -1 when the box was closed another way.</summary>
    public static int Ask(IWin32Window owner, string title, string text, params string[] buttons) {
        int height;
        using (Font f = Theme.Font(9f)) {
            height = TextRenderer.MeasureText(text ?? "", f, new Size(TextWidth, 0),
                TextFormatFlags.WordBreak | TextFormatFlags.NoPrefix).Height;
        }
        using (Msg m = new Msg(title, text, buttons, height)) {
            m.ShowDialog(owner);
            return m.answer;
        }
    }
}
}

/*
 * Self-drawn Windows Forms controls for a dark window shell, plus the Win32 interop that a
 * borderless window needs. Btn, Pill, Header, Caption and TitleBar derive from Painted and draw
 * everything in OnPaint from Theme colours, fonts, icons and rounded shapes. SearchBox and Field
 * are panels that host a borderless TextBox: each draws a rounded frame around it and repaints
 * when the box gains or loses focus. TitleBar hit-tests its own buttons and returns HTTRANSPARENT
 * for the rest of the bar, so the form underneath handles dragging and snapping. Native supplies
 * the system metrics, DWM call and lParam unpacking this relies on.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Runtime.InteropServices;
using System.Windows.Forms;

namespace Renravex {

/// <summary>A rounded flat button that paints its own fill and reports hover.</summary>
class Btn : Painted {
  public Color Fill = Theme.Raised, Over = Theme.Hover;
  public string Glyph;
  public bool Stacked;
  /// <summary>
  /// Set on enter and cleared on leave; OnPaint reads it together with keyboard focus to pick
  /// between Fill and Over.
  /// </summary>
  bool over;

  public Btn () {
    ForeColor = Theme.Ink;
    Cursor = Cursors.Hand;
    // Needed so keyboard users can reach the nav buttons; mouse behaviour is unchanged.
    SetStyle (ControlStyles.Selectable, true);
    TabStop = true;
  }

  protected override void OnMouseEnter (EventArgs e) { over = true; Invalidate (); base.OnMouseEnter (e); }
  protected override void OnMouseLeave (EventArgs e) { over = false; Invalidate (); base.OnMouseLeave (e); }
  /// <summary>
  /// Space or Return calls OnClick directly, which raises Click exactly as a mouse click would; the
  /// base handler still runs afterwards.
  /// </summary>
  protected override void OnKeyDown (KeyEventArgs e) {
    // Buttons activate on Enter/Space once focused.
    if (e.KeyCode == Keys.Space || e.KeyCode == Keys.Return) OnClick (EventArgs.Empty);
    base.OnKeyDown (e);
  }
  /// <summary>
  /// Focus changes repaint because OnPaint uses the hover fill while the button is focused and
  /// focus cues are showing.
  /// </summary>
  protected override void OnGotFocus (EventArgs e) { Invalidate (); base.OnGotFocus (e); }
  protected override void OnLostFocus (EventArgs e) { Invalidate (); base.OnLostFocus (e); }

  protected override void OnPaint (PaintEventArgs e) {
    base.OnPaint (e);
    Graphics g = e.Graphics;
    // Keyboard focus gets the same fill as hover, but only when ShowFocusCues is true, so a mouse
    // click that focuses the button leaves no extra highlight.
    Color fill = (over || (Focused && ShowFocusCues)) ? Over : Fill;
    // The rounded fill is skipped when it matches BackColor, leaving just the plain background.
    if (fill != BackColor) Theme.FillRound (g, fill, new RectangleF (0, 0, Width - 1, Height - 1), Px (9));
    // Icon sits in a fixed lane so the label is always at the same x,
    // whatever the button's total width is.
    if (Stacked) {
      // Stacked layout centres a 20-unit icon near the top and puts the label in Muted in the band
      // below it, starting at Px(28).
      Theme.Icon (g, Glyph, (Width - Px (20)) / 2f, Px (6), Px (20), ForeColor);
      Theme.Text (g, Text, Font, new Rectangle (0, Px (28), Width, Height - Px (28)), Theme.Muted, TextFormatFlags.HorizontalCenter);
    } else if (Glyph != null) {
      // With a glyph, the icon sits at Px(14) and the text starts at Px(40), so labels line up
      // across buttons of any width.
      Theme.Icon (g, Glyph, Px (14), (Height - Px (18)) / 2f, Px (18), ForeColor);
      Theme.Text (g, Text, Font, new Rectangle (Px (40), 0, Width - Px (44), Height), ForeColor, TextFormatFlags.Default);
    } else {
      // Without a glyph, the text is centred across the whole client area.
      Theme.Text (g, Text, Font, ClientRectangle, ForeColor, TextFormatFlags.HorizontalCenter);
    }
  }
}

/// <summary>Search box on a rounded field with a leading magnifier glyph.</summary>
class SearchBox : Panel {
  /// <summary>
  /// The box has no border of its own; the panel draws the rounded frame and search icon around it.
  /// </summary>
  public readonly TextBox Box = new TextBox { BorderStyle = BorderStyle.None, BackColor = Theme.Raised, ForeColor = Theme.Ink };
  public Color Fill = Theme.Raised;
  /// <summary>
  /// The cue text is sent only from HandleCreated, so it has to be set before the box's handle
  /// exists to take effect.
  /// </summary>
  public string Placeholder = "";

  public SearchBox () {
    DoubleBuffered = true; ResizeRedraw = true; BackColor = Theme.Panel;
    Controls.Add (Box);
    // Repaints the panel on focus changes because the outline colour depends on Box.Focused.
    Box.GotFocus += (s, e) => Invalidate ();
    Box.LostFocus += (s, e) => Invalidate ();
    Box.HandleCreated += (s, e) => {
      if (Environment.OSVersion.Platform != PlatformID.Win32NT) return;
      // 0x1501 is sent with wParam 1 and the placeholder string; any exception is swallowed, and
      // the call is skipped off Windows NT.
      try { SendMessage (Box.Handle, 0x1501, (IntPtr) 1, Placeholder); } catch (Exception) { }
    };
  }
  [DllImport ("user32.dll", CharSet = CharSet.Unicode)]
  static extern IntPtr SendMessage (IntPtr hwnd, int msg, IntPtr wParam, string lParam);  // EM_SETCUEBANNER

  protected override void OnLayout (LayoutEventArgs e) {
    base.OnLayout (e);
    // A left inset equal to Height leaves a square lane for the magnifier, and the right margin is
    // a quarter of Height. For example, at Height 36 the box starts at x 36 and is Width minus 45
    // wide, vertically centred on its own height.
    int pad = Height, right = Height / 4;
    Box.SetBounds (pad, (Height - Box.Height) / 2, Width - pad - right, Box.Height);
  }

  protected override void OnPaint (PaintEventArgs e) {
    e.Graphics.SmoothingMode = SmoothingMode.AntiAlias;
    // The half-pixel offset and the 1.5 shrink keep the one-pixel outline inside the client area;
    // the corner radius is Height/4, for example 9 at Height 36.
    RectangleF r = new RectangleF (0.5f, 0.5f, Width - 1.5f, Height - 1.5f);
    Theme.FillRound (e.Graphics, Fill, r, Height / 4f);
    using (GraphicsPath path = Theme.Round (r, Height / 4f))
    using (Pen p = new Pen (Box.Focused ? Theme.Mint : Theme.Line)) e.Graphics.DrawPath (p, path);
    // Icon position and size scale with Height: at Height 36 it is drawn at about (10, 9) with
    // size 18, which ends inside the 36-wide lane that OnLayout leaves free.
    Theme.Icon (e.Graphics, "search", Height * 0.28f, Height * 0.26f, Height * 0.5f, Theme.Muted);
  }
}

/// <summary>Dark menu colours that follow the live palette.</summary>
class MenuColors : ProfessionalColorTable {
  /// <summary>
  /// Each getter reads Theme on every query rather than caching a colour, so the renderer picks up
  /// whatever palette is current when the menu paints.
  /// </summary>
  public override Color ToolStripDropDownBackground { get { return Theme.Raised; } }
  public override Color ImageMarginGradientBegin { get { return Theme.Raised; } }
  public override Color ImageMarginGradientMiddle { get { return Theme.Raised; } }
  public override Color ImageMarginGradientEnd { get { return Theme.Raised; } }
  public override Color MenuItemSelected { get { return Theme.Hover; } }
  public override Color MenuItemBorder { get { return Theme.Hover; } }
  public override Color MenuBorder { get { return Theme.Line; } }
  public override Color SeparatorDark { get { return Theme.Line; } }
  public override Color SeparatorLight { get { return Theme.Line; } }
}

/// <summary>Context/flyout menu that matches the shell instead of the OS grey.</summary>
class DarkMenu : ContextMenuStrip {
  public DarkMenu () {
    Renderer = new ToolStripProfessionalRenderer (new MenuColors ());
    ForeColor = Theme.Ink;
    Font = Theme.Font (9.5f);
    // With the image margin hidden, items carry text only.
    ShowImageMargin = false;
  }
  /// <summary>
  /// Disabled items are also drawn in Muted. The click action runs through a lambda, and the item
  /// is returned so callers can adjust it further.
  /// </summary>
  public ToolStripMenuItem Add (string text, Action click, bool enabled = true) {
    ToolStripMenuItem item = new ToolStripMenuItem (text) {
      Enabled = enabled, ForeColor = enabled ? Theme.Ink : Theme.Muted,
      Padding = new Padding (4, 3, 4, 3)
    };
    item.Click += (s, e) => click ();
    Items.Add (item);
    return item;
  }
  public void Line () { Items.Add (new ToolStripSeparator ()); }
}

/// <summary>Minimal interop for a borderless window that still snaps,
/// resizes and shows its edges.</summary>
static class Native {
  [DllImport ("user32.dll")] public static extern int GetSystemMetrics (int index);
  [DllImport ("user32.dll")] public static extern bool IsZoomed (IntPtr hwnd);
  [DllImport ("dwmapi.dll")] public static extern int DwmSetWindowAttribute (IntPtr hwnd, int attr, ref int value, int size);

  public const int WM_NCCALCSIZE = 0x0083;
  public const int WM_NCHITTEST = 0x0084;
  public const int HTTRANSPARENT = -1;
  public const int HTCLIENT = 1;
  public const int HTCAPTION = 2;
  public const int HTTOP = 12, HTTOPLEFT = 13, HTTOPRIGHT = 14;

  /// <summary>
  /// True only on the NT platform; the Windows-only calls in this file check this or the same
  /// condition before calling into native code.
  /// </summary>
  public static bool Windows { get { return Environment.OSVersion.Platform == PlatformID.Win32NT; } }

  /// <summary>The resize frame Windows hid when the border was removed.</summary>
  public static int FrameX { get { try { return GetSystemMetrics (32) + GetSystemMetrics (92); } catch (Exception) { return 8; } } }
  /// <summary>
  /// Both frame sizes add two system metrics and fall back to 8 if the call throws.
  /// </summary>
  public static int FrameY { get { try { return GetSystemMetrics (33) + GetSystemMetrics (92); } catch (Exception) { return 8; } } }

  [StructLayout (LayoutKind.Sequential)]
  public struct RECT { public int Left, Top, Right, Bottom; }

  /// <summary>Round the corners to match the shell.</summary>
  public static void Rounded (IntPtr hwnd) {
    if (!Windows) return;
    // Does nothing off Windows, and exceptions are swallowed, so systems without this DWM
    // attribute just keep their default corners.
    try { int corner = 2; DwmSetWindowAttribute (hwnd, 33 /* WINDOW_CORNER_PREFERENCE */, ref corner, 4); } catch (Exception) { }
  }

  /// <summary>Screen point packed into a message's lParam.</summary>
  public static Point ScreenPoint (IntPtr lParam) {
    // The low 16 bits hold x and the next 16 bits hold y. Each is cast through short so negative
    // coordinates on monitors left of or above the primary one survive. For example, 0x0064FFF6
    // gives (-10, 100).
    long value = lParam.ToInt64 ();
    return new Point ((int) (short) (value & 0xffff), (int) (short) ((value >> 16) & 0xffff));
  }
}

/// <summary>App-wide switch set before the window is created.</summary>
static class Chrome { public static bool Custom = true; }

/// <summary>The window's own title bar. Replaces the OS chrome so the app can
/// own its spacing, search and buttons, including minimize, maximize and close.</summary>
class TitleBar : Painted {
  public readonly SearchBox Search = new SearchBox ();
  /// <summary>
  /// Host hook for the window state; with the default, the max button always maximizes and always
  /// draws the single-square glyph.
  /// </summary>
  public Func<bool> Maximized = () => { return false; };
  public bool WindowButtons = true;
  /// <summary>
  /// At checks the names in this order and returns the first area that contains the point.
  /// </summary>
  static readonly string[] Names = new[] { "close", "max", "min", "help", "settings" };

  /// <summary>
  /// hover is the area under the pointer; down is the area where the left button was pressed. Both
  /// are null when there is none.
  /// </summary>
  string hover, down;

  public TitleBar () {
    BackColor = Theme.Panel;
    Search.BackColor = Theme.Panel;
    Search.Box.BackColor = Theme.Back;
    Search.Fill = Theme.Back;
    Controls.Add (Search);
  }

  public event Action SettingsClicked;
  public event Action<Point> HelpClicked;

  int ButtonW { get { return Px (46); } }

  /// <summary>
  /// Lays areas out from the right edge. With window buttons, close, max and min take the last
  /// three ButtonW columns at full height, then a Px(10) gap precedes the square help and settings
  /// slots. For example, with Width 1000 and ButtonW 46, close spans 954–1000, max 908–954 and min
  /// 862–908. Unknown names get Rectangle.Empty.
  /// </summary>
  Rectangle Area (string name) {
    int right = Width, top = 0, bottom = Height, w = ButtonW;
    if (WindowButtons) {
      if (name == "close") return new Rectangle (right - w, top, w, bottom);
      if (name == "max") return new Rectangle (right - 2 * w, top, w, bottom);
      if (name == "min") return new Rectangle (right - 3 * w, top, w, bottom);
      right -= 3 * w + Px (10);
    } else {
      right -= Px (10);
    }
    int size = Px (34), centre = (bottom - size) / 2;
    if (name == "help") return new Rectangle (right - size, centre, size, size);
    // Settings sits one slot plus a Px(4) gap to the left of help.
    if (name == "settings") return new Rectangle (right - 2 * size - Px (4), centre, size, size);
    return Rectangle.Empty;
  }

  string At (Point p) { foreach (string n in Names) if (Area (n).Contains (p)) return n; return null; }

  protected override void OnLayout (LayoutEventArgs e) {
    base.OnLayout (e);
    // S is refreshed from the current DPI before any bounds below are computed; DeviceDpi returns
    // 96 if a Graphics cannot be created.
    S = DeviceDpi () / 96f;
    int left = Px (250);
    int right = Area ("settings").X - Px (16);
    // Centre the field between the logo and the toolbar, but shrink rather than
    // slide off on a narrow window.
    int width = Math.Min (Px (460), right - left);
    // Worked case, if each Px call returned its argument: Width 900 with window buttons puts
    // settings at x 680, so right is 664. The width is min(460, 414) = 414 and x is max(250, 243)
    // = 250, which fits exactly.
    int x = Math.Max (left, (Width - width) / 2);
    if (x + width > right) width = right - x;
    // Below Px(120) of room the field is hidden; Math.Max on the next line keeps the width from
    // going negative.
    Search.Visible = width > Px (120);
    Search.SetBounds (x, (Height - Px (34)) / 2, Math.Max (0, width), Px (34));
  }

  int DeviceDpi () {
    try { using (Graphics g = CreateGraphics ()) return (int) g.DpiX; } catch (Exception) { return 96; }
  }

  protected override void WndProc (ref Message m) {
    // Hand every part of the bar that is not one of its buttons through to the
    // window underneath, so dragging and snapping work there.
    if (WindowButtons && m.Msg == Native.WM_NCHITTEST && At (PointToClient (Native.ScreenPoint (m.LParam))) == null) {
      m.Result = (IntPtr) Native.HTTRANSPARENT; return;
    }
    base.WndProc (ref m);
  }

  protected override void OnMouseMove (MouseEventArgs e) {
    string area = At (e.Location);
    // Repaints only when the hovered area actually changes, not on every mouse move.
    if (area != hover) { hover = area; Invalidate (); }
    base.OnMouseMove (e);
  }
  /// <summary>
  /// Leaving the bar clears both hover and the pressed area, so releasing outside never triggers a
  /// button.
  /// </summary>
  protected override void OnMouseLeave (EventArgs e) { hover = null; down = null; Invalidate (); base.OnMouseLeave (e); }
  protected override void OnMouseDown (MouseEventArgs e) {
    if (e.Button == MouseButtons.Left) { down = At (e.Location); Invalidate (); }
    base.OnMouseDown (e);
  }
  protected override void OnMouseUp (MouseEventArgs e) {
    string area = down;
    down = null;
    Invalidate ();
    // A click counts only for the left button when it is released over the same area where it was
    // pressed; down is cleared in every case.
    if (e.Button != MouseButtons.Left || area == null || area != At (e.Location)) return;
    Form form = FindForm ();
    if (area == "close") form.Close ();
    else if (area == "min") form.WindowState = FormWindowState.Minimized;
    else if (area == "max") form.WindowState = Maximized () ? FormWindowState.Normal : FormWindowState.Maximized;
    else if (area == "settings") { if (SettingsClicked != null) SettingsClicked (); }
    else if (area == "help") { Rectangle c = Area ("help"); if (HelpClicked != null) HelpClicked (new Point (c.Right, c.Bottom + Px (4))); }
  }

  protected override void OnPaint (PaintEventArgs e) {
    base.OnPaint (e);
    Graphics g = e.Graphics;
    int height = Height;

    // Identity, with the search field in the middle.
    Theme.Logo (g, Px (16), (height - Px (26)) / 2f, Px (26));
    using (Font brand = Theme.Font (10.5f, FontStyle.Bold), rest = Theme.Font (10.5f)) {
      // The bold brand text is measured first so that the muted second word starts right after it.
      int logoW = TextRenderer.MeasureText (g, "Renravex", brand, Size.Empty, TextFormatFlags.NoPrefix | TextFormatFlags.SingleLine).Width + Px (2);
      Theme.Text (g, "Renravex", brand, new Rectangle (Px (52), 0, logoW + Px (4), height), Theme.Ink, TextFormatFlags.Default);
      int x = Px (52) + logoW;
      Theme.Text (g, "Downloader", rest, new Rectangle (x, 0, TextRenderer.MeasureText (g, "Downloader", rest, Size.Empty, TextFormatFlags.NoPrefix | TextFormatFlags.SingleLine).Width + Px (4), height), Theme.Muted, TextFormatFlags.Default);
      // The search sits in the space right of the logo; its Visible flag
      // follows the width so it disappears before it could overlap the toolbar.
    }

    // Settings and help, to the left of the window buttons.
    foreach (string name in new[] { "settings", "help" }) {
      Rectangle r = Area (name);
      // A settings or help slot gets a rounded fill only while hovered, and a darker one while it
      // is also pressed.
      if (hover == name) Theme.FillRound (g, down == name ? Theme.Hover : Theme.Raised, r, Px (8));
      Theme.Icon (g, name == "settings" ? "options" : "help", r.X + (r.Width - Px (18)) / 2f, r.Y + (r.Height - Px (18)) / 2f, Px (18), hover == name ? Theme.Ink : Theme.Muted);
    }

    // Without window buttons, painting stops after the settings and help icons.
    if (!WindowButtons) return;

    // Window controls, flush right, square ends, hairline separator.
    using (Pen rule = new Pen (Theme.Line, 1))
      g.DrawLine (rule, Area ("min").X - Px (6), height / 2 - Px (10), Area ("min").X - Px (6), height / 2 + Px (10));
    foreach (string name in new[] { "min", "max", "close" }) {
      Rectangle r = Area (name);
      // Close gets its own fixed colour on hover, a darker one while pressed; min and max use the
      // theme's Raised and Hover colours.
      if (hover == name) using (SolidBrush b = new SolidBrush (name == "close"
        ? Color.FromArgb (down == name ? 200 : 232, 17, 35) : (down == name ? Theme.Hover : Theme.Raised)))
        g.FillRectangle (b, r);
      float cx = r.X + r.Width / 2f, cy = r.Y + r.Height / 2f, k = Px (5);
      SmoothingMode saved = g.SmoothingMode;
      // Only the diagonal close cross is antialiased; the minimize line and the squares stay
      // crisp. The previous mode is restored after each button.
      g.SmoothingMode = name == "close" ? SmoothingMode.AntiAlias : SmoothingMode.None;
      // Pen width follows S but never drops below 1; the close glyph turns white only while
      // hovered.
      using (Pen pen = new Pen (hover == name && name == "close" ? Color.White : Theme.Ink, Math.Max (1, S))) {
        if (name == "min") g.DrawLine (pen, cx - k, cy, cx + k, cy);
        else if (name == "close") { g.DrawLine (pen, cx - k, cy - k, cx + k, cy + k); g.DrawLine (pen, cx + k, cy - k, cx - k, cy + k); }
        else if (Maximized ()) {
          // In the maximized state, two overlapping squares offset by Px(2) are drawn instead of
          // the single square.
          g.DrawRectangle (pen, cx - k, cy - k + Px (2), 2 * k - Px (2), 2 * k - Px (2));
          g.DrawLines (pen, new[] { new PointF (cx - k + Px (2), cy - k + Px (2)), new PointF (cx - k + Px (2), cy - k), new PointF (cx + k, cy - k), new PointF (cx + k, cy + k - Px (2)), new PointF (cx + k - Px (2), cy + k - Px (2)) });
        } else g.DrawRectangle (pen, cx - k, cy - k, 2 * k, 2 * k);
      }
      g.SmoothingMode = saved;
    }
  }
}

/// <summary>A pill-shaped toolbar button: an outlined one, or a green filled one
/// for the primary action.</summary>
class Pill : Painted {
  public string Glyph;
  public bool Primary;
  /// <summary>
  /// pressed is set by any mouse button and cleared on release or leave; over drives the hover
  /// shade.
  /// </summary>
  bool over, pressed;

  public Pill () { ForeColor = Theme.Ink; Cursor = Cursors.Hand; BackColor = Theme.Back; SetStyle (ControlStyles.Selectable, true); TabStop = true; }

  /// <summary>Width this pill wants for its label and icon.</summary>
  public int Measure () {
    using (Graphics g = CreateGraphics ()) {
      // Measure updates S from the DPI before using Px, and it needs CreateGraphics, so the
      // control's handle must be creatable when this is called.
      S = g.DpiX / 96f;
      int text = string.IsNullOrEmpty (Text) ? 0 : TextRenderer.MeasureText (g, Text, Font, Size.Empty, TextFormatFlags.NoPadding).Width;
      // Empty text gives a fixed Px(36) icon-only width. Otherwise the text width measured without
      // padding is added to Px(52), which covers the icon lane and margins; for example, 60-pixel
      // text gives Px(52) + 60.
      return text == 0 ? Px (36) : Px (52) + text;
    }
  }

  protected override void OnMouseEnter (EventArgs e) { over = true; Invalidate (); base.OnMouseEnter (e); }
  protected override void OnMouseLeave (EventArgs e) { over = pressed = false; Invalidate (); base.OnMouseLeave (e); }
  protected override void OnMouseDown (MouseEventArgs e) { pressed = true; Invalidate (); base.OnMouseDown (e); }
  protected override void OnMouseUp (MouseEventArgs e) { pressed = false; Invalidate (); base.OnMouseUp (e); }
  protected override void OnKeyDown (KeyEventArgs e) {
    // Buttons activate on Enter/Space once focused.
    if (e.KeyCode == Keys.Space || e.KeyCode == Keys.Return) OnClick (EventArgs.Empty);
    base.OnKeyDown (e);
  }
  protected override void OnGotFocus (EventArgs e) { Invalidate (); base.OnGotFocus (e); }
  protected override void OnLostFocus (EventArgs e) { Invalidate (); base.OnLostFocus (e); }
  /// <summary>
  /// Repaints on enable changes because the ink colour turns Muted when the pill is disabled.
  /// </summary>
  protected override void OnEnabledChanged (EventArgs e) { Invalidate (); base.OnEnabledChanged (e); }

  protected override void OnPaint (PaintEventArgs e) {
    base.OnPaint (e);
    Graphics g = e.Graphics;
    // Primary pills use fixed green shades for pressed and hover and Theme.Green at rest. Outlined
    // pills use Hover when pressed and Raised when hovered or focused with cues.
    Color fill = Primary
      ? (pressed ? Color.FromArgb (10, 100, 82) : over ? Color.FromArgb (16, 150, 122) : Theme.Green)
      : (pressed ? Theme.Hover : (over || (Focused && ShowFocusCues) ? Theme.Raised : Theme.Panel));
    RectangleF r = new RectangleF (0.5f, 0.5f, Width - 1.5f, Height - 1.5f);
    Theme.FillRound (g, fill, r, Px (9));
    if (!Primary) using (GraphicsPath path = Theme.Round (r, Px (9))) using (Pen pen = new Pen (over ? Theme.Hover : Theme.Line)) g.DrawPath (pen, path);

    Color ink = !Enabled ? Theme.Muted : (Primary ? Color.White : Theme.Ink);
    if (string.IsNullOrEmpty (Text)) {
      // Icon-only: centre it rather than leaving it pinned to the left.
      Theme.Icon (g, Glyph, (Width - Px (18)) / 2f, (Height - Px (18)) / 2f, Px (18), ink);
      return;
    }
    // On a labelled pill the leading icon is white on primary and Mint otherwise; the text starts
    // at Px(38) in the ink colour.
    Theme.Icon (g, Glyph, Px (12), (Height - Px (18)) / 2f, Px (18), Primary ? Color.White : Theme.Mint);
    Theme.Text (g, Text, Font, new Rectangle (Px (38), 0, Width - Px (42), Height), ink, TextFormatFlags.Default);
  }
}

/// <summary>A page header: a bold title and an optional count pill, drawn on
/// the panel and kept clear of the page's own buttons.</summary>
class Header : Painted {
  public string Title = "", Count = "";
  /// <summary>X where the page's own buttons start; the title must stop short of it.</summary>
  public int ButtonsLeft;

  public Header () { BackColor = Theme.Back; }

  protected override void OnPaint (PaintEventArgs e) {
    base.OnPaint (e);
    Graphics g = e.Graphics;

    // Keep the title out from under the page's buttons, so a long title only
    // has less room to render instead of drawing through them.
    int titleRight = Math.Max (Px (60), ButtonsLeft - Px (24));
    using (Font title = Theme.Font (14, FontStyle.Bold)) {
      // The title width is its measured width plus Px(8), capped so that the title ends before
      // titleRight.
      int titleW = Math.Min (titleRight - Px (20), TextRenderer.MeasureText (g, Title, title, Size.Empty, TextFormatFlags.NoPrefix | TextFormatFlags.SingleLine).Width + Px (8));
      Theme.Text (g, Title, title, new Rectangle (Px (20), 0, titleW, Height), Theme.Ink, TextFormatFlags.Default);

      // The count pill is drawn only when Count is non-empty and at least Px(60) remains past the
      // title. For example, a 208-wide title with titleRight 376 gives 20+208+60 = 288 < 376, so
      // the pill starts at x 236.
      if (Count != "" && Px (20) + titleW + Px (60) < titleRight) {
        using (Font small = Theme.Font (8.5f, FontStyle.Bold)) {
          // The pill is the count text's width plus Px(16) of padding, centred vertically at
          // Px(22) high.
          int w = TextRenderer.MeasureText (g, Count, small, Size.Empty, TextFormatFlags.NoPadding).Width + Px (16);
          Rectangle pill = new Rectangle (Px (20) + titleW + Px (8), (Height - Px (22)) / 2, w, Px (22));
          Theme.FillRound (g, Theme.Raised, pill, Px (11));
          Theme.Text (g, Count, small, pill, Theme.Mint, TextFormatFlags.HorizontalCenter);
        }
      }
    }
  }
}

/// <summary>A status footer given a hairline top rule so it reads as its own band.</summary>
class StatusStrip2 : Panel {
  /// <summary>
  /// The one-pixel top padding keeps docked children below the rule drawn at y 0.
  /// </summary>
  public StatusStrip2 () { BackColor = Theme.Panel; Padding = new Padding (0, 1, 0, 0); DoubleBuffered = true; }
  protected override void OnPaint (PaintEventArgs e) {
    base.OnPaint (e);
    using (Pen rule = new Pen (Theme.Line)) e.Graphics.DrawLine (rule, 0, 0, Width, 0);
  }
}

/// <summary>A text input on a rounded field with a hairline rule that turns
/// mint while the box has focus.</summary>
class Field : Panel {
  [DllImport ("uxtheme.dll", CharSet = CharSet.Unicode)]
  static extern int SetWindowTheme (IntPtr handle, string app, string ids);

  public readonly TextBox Box = new TextBox { BorderStyle = BorderStyle.None, BackColor = Theme.Back, ForeColor = Theme.Ink };

  public Field () {
    DoubleBuffered = true; ResizeRedraw = true; BackColor = Theme.Panel;
    Cursor = Cursors.IBeam;
    Controls.Add (Box);
    Box.GotFocus += (s, e) => Invalidate ();
    Box.LostFocus += (s, e) => Invalidate ();
    // The box's handle can be recreated; re-assert the dark scrollbar theme on
    // every new handle, not just once at construction.
    Box.HandleCreated += (s, e) => {
      if (Environment.OSVersion.Platform != PlatformID.Win32NT) return;
      // Asks the OS to theme the box, including its scrollbars, with the named dark visual style;
      // failures are ignored, and the call is skipped off Windows NT.
      try { SetWindowTheme (Box.Handle, "DarkMode_Explorer", null); } catch (Exception) { }
    };
    // Clicking the panel's padding moves focus into the text box, which also turns the outline
    // mint.
    Click += (s, e) => Box.Focus ();
  }

  /// <summary>
  /// Text reads and writes the inner TextBox, so the panel holds no text of its own.
  /// </summary>
  public override string Text { get { return Box.Text; } set { Box.Text = value; } }

  protected override void OnLayout (LayoutEventArgs e) {
    base.OnLayout (e);
    int inset;
    // The inset is 12 scaled by horizontal DPI, for example 18 at 144 DPI.
    using (Graphics g = CreateGraphics ()) inset = (int) (12 * g.DpiX / 96f);

    // Multiline boxes fill the field with three-quarters of the inset at the top and half of it at
    // the right and bottom; at inset 18 that is x 18, y 13, width Width−27, height Height−27.
    // Single-line boxes are vertically centred at their preferred height, with equal side insets.
    if (Box.Multiline) Box.SetBounds (inset, inset * 3 / 4, Width - inset - inset / 2, Height - inset * 3 / 2);
    else Box.SetBounds (inset, (Height - Box.PreferredHeight) / 2, Width - inset * 2, Box.PreferredHeight);
  }

  protected override void OnPaint (PaintEventArgs e) {
    Graphics g = e.Graphics;
    g.SmoothingMode = SmoothingMode.AntiAlias;
    // The corner radius is 8 scaled by DPI; the half-pixel offset keeps the outline within the
    // client area.
    using (GraphicsPath path = Theme.Round (new RectangleF (0.5f, 0.5f, Width - 1.5f, Height - 1.5f), 8 * g.DpiX / 96f))
    using (SolidBrush fill = new SolidBrush (Theme.Back))
    using (Pen rule = new Pen (Box.Focused ? Theme.Mint : Theme.Line)) {
      g.FillPath (fill, path);
      g.DrawPath (rule, path);
    }
  }
}

/// <summary>A text label that paints itself, optionally wrapping across lines.</summary>
class Caption : Painted {
  public bool Wrap;

  public Caption () { BackColor = Theme.Panel; TabStop = false; }

  /// <summary>
  /// Text and colour changes repaint explicitly because the caption draws its own text.
  /// </summary>
  protected override void OnTextChanged (EventArgs e) { Invalidate (); base.OnTextChanged (e); }
  protected override void OnForeColorChanged (EventArgs e) { Invalidate (); base.OnForeColorChanged (e); }

  protected override void OnPaint (PaintEventArgs e) {
    base.OnPaint (e);
    // Wrapping draws through TextRenderer with WordBreak and NoPrefix, treating null text as
    // empty; the single-line case goes through Theme.Text.
    if (Wrap) TextRenderer.DrawText (e.Graphics, Text ?? string.Empty, Font, ClientRectangle, ForeColor, TextFormatFlags.NoPrefix | TextFormatFlags.WordBreak);
    else Theme.Text (e.Graphics, Text, Font, ClientRectangle, ForeColor, TextFormatFlags.Default);
  }
}

}

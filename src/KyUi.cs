using System;
using System.Drawing;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace ObleRio;

/// <summary>
/// Base form: a subclass passes title, subtitle and about text, adds its controls to Body, and may
/// override PrepareShot or PrepareShotAsync to stage content for screenshot mode.
/// </summary>
public class KyForm : Form
{
    protected readonly Panel Body;
    /// <summary>
    /// Right-docked, auto-sized row in the header; the about button goes in first and subclasses
    /// can append more.
    /// </summary>
    protected readonly FlowLayoutPanel HeaderButtons;
    readonly Label _status;
    readonly string _title;
    readonly string _subtitle;
    readonly string _aboutText;

    // screenshot rejimi üçün: hansı pəncərənin şəkli çəkilsin
    protected Form? ShotTarget;

    public KyForm(string title, string subtitle, string aboutText)
    {
        _title = title;
        _subtitle = subtitle;
        _aboutText = aboutText;
        Text = title + " – ObleRio";
        Icon = Ky.AppIcon;
        Font = Ky.UiFont;
        BackColor = Ky.Back;
        AutoScaleMode = AutoScaleMode.Dpi;
        StartPosition = FormStartPosition.CenterScreen;
        MinimumSize = new Size(900, 600);
        Size = new Size(1200, 780);

        // ---- üst panel ----
        var header = new Panel { Dock = DockStyle.Top, Height = 68, BackColor = Color.White };
        var mark = new PictureBox
        {
            Image = Ky.Mark, SizeMode = PictureBoxSizeMode.Zoom, Size = new Size(48, 48),
            Location = new Point(14, 10), Cursor = Cursors.Hand
        };
        mark.Click += (_, _) => ShowAbout();
        var lblTitle = new Label { Text = title, Font = Ky.TitleFont, ForeColor = Ky.Dark, AutoSize = true, Location = new Point(70, 9) };
        var lblSub = new Label { Text = subtitle, Font = Ky.SubFont, ForeColor = Ky.Gray, AutoSize = true, Location = new Point(72, 40) };

        HeaderButtons = new FlowLayoutPanel
        {
            Dock = DockStyle.Right, AutoSize = true, AutoSizeMode = AutoSizeMode.GrowAndShrink,
            WrapContents = false, Padding = new Padding(0, 18, 12, 0), BackColor = Color.White
        };
        HeaderButtons.Controls.Add(Ky.Btn("ObleRio haqqında", false, (_, _) => ShowAbout()));

        header.Controls.AddRange(new Control[] { HeaderButtons, mark, lblTitle, lblSub });

        // ---- qırmızı-sarı zolaq ----
        var stripe = new Panel { Dock = DockStyle.Top, Height = 4 };
        stripe.Paint += (_, e) =>
        {
            // Splits the width 62/38 with integer arithmetic: at 1000 px, red covers 620 px and
            // yellow the remaining 380, so the two always add up to the full width.
            int wRed = stripe.Width * 62 / 100;
            using var redBrush = new SolidBrush(Ky.Red);
            e.Graphics.FillRectangle(redBrush, 0, 0, wRed, 4);
            using var yellowBrush = new SolidBrush(Ky.Yellow);
            e.Graphics.FillRectangle(yellowBrush, wRed, 0, stripe.Width - wRed, 4);
        };
        // A Panel does not redraw fully on resize by default, so the split is repainted whenever
        // the size changes.
        stripe.Resize += (_, _) => stripe.Invalidate();

        // ---- status bar ----
        var statusBar = new Panel { Dock = DockStyle.Bottom, Height = 28, BackColor = Ky.Dark };
        _status = new Label { Dock = DockStyle.Fill, ForeColor = Color.White, TextAlign = ContentAlignment.MiddleLeft, Padding = new Padding(10, 0, 0, 0), Text = "Hazırdır" };
        var link = new LinkLabel
        {
            Dock = DockStyle.Right, AutoSize = true, TextAlign = ContentAlignment.MiddleRight,
            Padding = new Padding(0, 6, 10, 0),
            Text = "ObleRio · 1C proqramlaşdırma və təhsil mərkəzi · oblerio.example",
            LinkColor = Ky.Yellow, ActiveLinkColor = Color.White,
            LinkBehavior = LinkBehavior.HoverUnderline
        };
        // Only the trailing site name is clickable: the link area starts at the text length minus
        // that name's length.
        link.LinkArea = new LinkArea(link.Text.Length - "oblerio.example".Length, "oblerio.example".Length);
        link.LinkClicked += (_, _) => Ky.OpenUrl("https://oblerio.example");
        statusBar.Controls.Add(_status);
        statusBar.Controls.Add(link);

        Body = new Panel { Dock = DockStyle.Fill, Padding = new Padding(12), BackColor = Ky.Back };

        // Docking is laid out from the last-added control back to the first, so header takes the
        // top edge with stripe beneath it, statusBar takes the bottom, and Body, added first,
        // fills what remains.
        Controls.Add(Body);
        Controls.Add(stripe);
        Controls.Add(header);
        Controls.Add(statusBar);

        // KeyPreview lets the form see F1 before the focused child does, so the about dialog opens
        // from anywhere in the window.
        KeyPreview = true;
        KeyDown += (_, e) => { if (e.KeyCode == Keys.F1) { ShowAbout(); e.Handled = true; } };

        // ---- screenshot rejimi: --kyshot=fayl.png ----
        string? shot = Environment.GetCommandLineArgs().FirstOrDefault(a => a.StartsWith("--kyshot="));
        if (shot != null)
        {
            bool about = Environment.GetCommandLineArgs().Contains("--kyabout");
            Shown += async (_, _) =>
            {
                // The delays give layout, the hook's content and any opened windows time to paint,
                // because the capture reads screen pixels.
                await Task.Delay(1500);
                // An exception from the hook is swallowed so that a capture is still taken.
                try { await PrepareShotAsync(); } catch { }
                await Task.Delay(1500);
                // A window opened through ShowCentered during the hook becomes the target;
                // otherwise the main form is captured.
                Form target = ShotTarget ?? this;
                if (about)
                {
                    // The about dialog is shown non-modally here, since ShowDialog would block
                    // this handler until it closed.
                    var a = new KyAbout(_title, _subtitle, _aboutText) { StartPosition = FormStartPosition.CenterParent };
                    a.Show(this);
                    target = a;
                    await Task.Delay(800);
                }
                // CopyFromScreen takes whatever is visible, so the target is brought to the front
                // and repainted first.
                target.TopMost = true;
                target.Activate();
                target.Refresh(); // təzə işlənmiş paneldən çək
                await Task.Delay(600);
                var rect = target.Bounds;
                // When the DWM call returns 0, its rectangle replaces Form.Bounds; otherwise
                // Bounds is used as is.
                if (DwmGetWindowAttribute(target.Handle, 9, out RECT dr, Marshal.SizeOf(typeof(RECT))) == 0)
                    rect = Rectangle.FromLTRB(dr.L, dr.T, dr.R, dr.B);
                using (var bmp = new Bitmap(rect.Width, rect.Height))
                {
                    using (var g = Graphics.FromImage(bmp)) g.CopyFromScreen(rect.Location, Point.Empty, rect.Size);
                    // The path is everything after the 9-character prefix "--kyshot=", so
                    // "--kyshot=out.png" saves to out.png.
                    bmp.Save(shot.Substring(9), System.Drawing.Imaging.ImageFormat.Png);
                }
                Application.Exit();
            };
        }
    }
    [DllImport("dwmapi.dll")] static extern int DwmGetWindowAttribute(IntPtr hwnd, int attr, out RECT rect, int size);
    struct RECT { public int L, T, R, B; }

    protected virtual void PrepareShot() { }
    /// <summary>
    /// The default async hook just runs the synchronous PrepareShot; a subclass overrides whichever
    /// suits it.
    /// </summary>
    protected virtual Task PrepareShotAsync() { PrepareShot(); return Task.CompletedTask; }

    protected void ShowCentered(Form f)
    {
        f.StartPosition = FormStartPosition.Manual;
        f.Show(this);
        // The location is set after Show, with StartPosition Manual so that Show does not move the
        // form. For example, Left 100, Width 1200 and f.Width 400 give x = 100 + 400 = 500.
        f.Location = new Point(Left + (Width - f.Width) / 2, Top + (Height - f.Height) / 2);
        // Recording f makes it the window that screenshot mode captures.
        ShotTarget = f;
    }

    public string Status
    {
        get => _status.Text;
        // Refresh repaints the label at once, so text set just before blocking work stays visible
        // during that work.
        set { _status.Text = value; _status.Refresh(); }
    }

    /// <summary>
    /// Opens the dialog modally; using disposes it once it closes.
    /// </summary>
    public void ShowAbout()
    {
        using var a = new KyAbout(_title, _subtitle, _aboutText);
        a.ShowDialog(this);
    }
}

/// <summary>
/// Self-sizing about dialog: a logo beside the app name, version and app text, then a stripe, fixed
/// text and a button row.
/// </summary>
public class KyAbout : Form
{
    public KyAbout(string app, string subtitle, string aboutApp)
    {
        Text = "ObleRio haqqında";
        Icon = Ky.AppIcon;
        Font = Ky.UiFont;
        BackColor = Color.White;
        FormBorderStyle = FormBorderStyle.FixedDialog;
        MaximizeBox = false;
        MinimizeBox = false;
        ShowInTaskbar = false;
        StartPosition = FormStartPosition.CenterParent;
        AutoScaleMode = AutoScaleMode.Dpi;
        // AutoSize with GrowAndShrink fits the window to the col table, and the labels cap their
        // own widths, so long text wraps instead of widening the dialog.
        AutoSize = true;
        AutoSizeMode = AutoSizeMode.GrowAndShrink;
        Padding = new Padding(20);

        var col = new TableLayoutPanel { ColumnCount = 1, AutoSize = true, AutoSizeMode = AutoSizeMode.GrowAndShrink, Location = new Point(20, 20) };

        var top = new TableLayoutPanel { ColumnCount = 2, AutoSize = true, AutoSizeMode = AutoSizeMode.GrowAndShrink, Margin = new Padding(0) };
        var pb = new PictureBox { Image = Ky.Logo, SizeMode = PictureBoxSizeMode.Zoom, Size = new Size(200, 200), Margin = new Padding(0, 0, 16, 0) };

        var info = new FlowLayoutPanel { FlowDirection = FlowDirection.TopDown, AutoSize = true, AutoSizeMode = AutoSizeMode.GrowAndShrink, WrapContents = false, Margin = new Padding(0) };
        info.Controls.Add(WrappedLabel(app, Ky.TitleFont, Ky.Dark, 424, new Padding(0, 4, 0, 2)));
        info.Controls.Add(WrappedLabel("Versiya " + Ky.Version + " · pulsuz tətbiq", Ky.SubFont, Ky.Gray, 424, new Padding(2, 0, 0, 10)));
        info.Controls.Add(WrappedLabel(aboutApp, Ky.UiFont, Ky.Dark, 424, new Padding(2, 0, 0, 0)));

        top.Controls.Add(pb, 0, 0);
        top.Controls.Add(info, 1, 0);
        col.Controls.Add(top);

        var sep = new Panel { Size = new Size(640, 3), Margin = new Padding(0, 14, 0, 10) };
        sep.Paint += (_, e) =>
        {
            using var redBrush = new SolidBrush(Ky.Red);
            e.Graphics.FillRectangle(redBrush, 0, 0, sep.Width * 62 / 100, 3);
            using var yellowBrush = new SolidBrush(Ky.Yellow);
            e.Graphics.FillRectangle(yellowBrush, sep.Width * 62 / 100, 0, sep.Width, 3);
        };
        col.Controls.Add(sep);

        col.Controls.Add(WrappedLabel("ObleRio – 1C proqramlaşdırma və təhsil mərkəzi", Ky.UiBold, Ky.Red, 640, new Padding(0, 0, 0, 6)));
        col.Controls.Add(WrappedLabel("ObleRio Bakıda fəaliyyət göstərən komandadır: 1C proqramlaşdırma, sistem inteqrasiyası, n8n əsaslı biznes avtomatlaşdırması və 1C təlimləri (fərdi və korporativ kurslar) üzrə xidmət göstərir.", Ky.UiFont, Ky.Dark, 640, new Padding(0, 0, 0, 8)));
        col.Controls.Add(WrappedLabel("oblerio.example saytında pulsuz 1C emalları, onlayn alətlər (əmək haqqı, kredit, ƏDV kalkulyatorları, QR Studio), 1C xətaları kataloqu, kurs proqramı və məqalələr var. Bu tətbiq ObleRio tərəfindən pulsuz paylanır.", Ky.UiFont, Ky.Dark, 640, new Padding(0, 0, 0, 8)));
        col.Controls.Add(WrappedLabel("Sayt: oblerio.example   ·   Telefon: +000 00 000 00 00", Ky.UiFont, Ky.Gray, 640, new Padding(0, 0, 0, 12)));

        // The RightToLeft flow puts the first-added Close button at the right edge and the site
        // button to its left.
        var bottomRow = new FlowLayoutPanel { FlowDirection = FlowDirection.RightToLeft, Size = new Size(640, 40), Margin = new Padding(0) };
        var close = Ky.Btn("Bağla", false, (_, _) => Close());
        var go = Ky.Btn("oblerio.example saytına keç", true, (_, _) => Ky.OpenUrl("https://oblerio.example"));
        bottomRow.Controls.Add(close);
        bottomRow.Controls.Add(go);
        col.Controls.Add(bottomRow);

        // Close is both the accept and the cancel button, so Enter and Esc each close the dialog.
        AcceptButton = close;
        CancelButton = close;
        Controls.Add(col);
    }

    /// <summary>
    /// MaximumSize with height 0 limits only the width, so the auto-sized label wraps at maxWidth
    /// and grows downward.
    /// </summary>
    static Label WrappedLabel(string text, Font font, Color color, int maxWidth, Padding margin)
        => new() { Text = text, Font = font, ForeColor = color, AutoSize = true, MaximumSize = new Size(maxWidth, 0), Margin = margin };
}

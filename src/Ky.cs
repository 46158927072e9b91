using System;
using System.Diagnostics;
using System.Drawing;
using System.Windows.Forms;

namespace ObleRio;

/// <summary>
/// Shared helpers of the ObleRio tools: start, colours, fonts, art, buttons, grid look and message boxes.
/// </summary>
public static class Ky
{
    public const string Version = "1.0";

    public static readonly Color Red = Color.FromArgb(200, 16, 46);
    public static readonly Color Yellow = Color.FromArgb(255, 196, 0);
    public static readonly Color YellowLight = Color.FromArgb(255, 243, 205);
    public static readonly Color Green = Color.FromArgb(46, 125, 50);
    public static readonly Color Dark = Color.FromArgb(33, 37, 41);
    public static readonly Color Gray = Color.FromArgb(108, 117, 125);
    public static readonly Color Back = Color.FromArgb(245, 246, 248);

    public static readonly Font UiFont = new("Segoe UI", 9.75f);
    public static readonly Font UiBold = new(UiFont, FontStyle.Bold);
    public static readonly Font Mono = new(FontFamily.GenericMonospace, 10f);
    public static readonly Font TitleFont = new("Segoe UI", 16f, FontStyle.Bold);
    public static readonly Font SubFont = new("Segoe UI", 9.75f, FontStyle.Italic);

    // No art ships: blank placeholders of the sizes the header and the about box show.
    public static readonly Image Mark = new Bitmap(48, 48);
    public static readonly Image Logo = new Bitmap(200, 200);
    public static readonly Icon AppIcon = Icon.FromHandle(new Bitmap(32, 32).GetHicon());

    public static void Run(Func<Form> create)
    {
        Application.EnableVisualStyles();
        Application.SetCompatibleTextRenderingDefault(false);
        Application.Run(create());
    }

    /// <summary>
    /// A flat button; the primary one stands out in red.
    /// </summary>
    public static Button Btn(string text, bool primary, EventHandler click)
    {
        var b = new Button
        {
            Text = text, AutoSize = true, FlatStyle = FlatStyle.Flat, Cursor = Cursors.Hand,
            Margin = new Padding(0, 4, 8, 0), Padding = new Padding(6, 2, 6, 2),
            BackColor = primary ? Red : Color.White, ForeColor = primary ? Color.White : Dark,
            Font = primary ? UiBold : UiFont
        };
        b.FlatAppearance.BorderColor = primary ? Red : Gray;
        b.Click += click;
        return b;
    }

    public static void StyleGrid(DataGridView g)
    {
        g.BackgroundColor = Color.White;
        g.BorderStyle = BorderStyle.None;
        g.RowHeadersVisible = false;
        g.SelectionMode = DataGridViewSelectionMode.FullRowSelect;
        g.EnableHeadersVisualStyles = false;
        g.ColumnHeadersDefaultCellStyle.BackColor = Dark;
        g.ColumnHeadersDefaultCellStyle.ForeColor = Color.White;
        g.ColumnHeadersDefaultCellStyle.Font = UiBold;
        g.DefaultCellStyle.SelectionBackColor = YellowLight;
        g.DefaultCellStyle.SelectionForeColor = Dark;
    }

    public static void Info(IWin32Window owner, string text)
        => MessageBox.Show(owner, text, "ObleRio", MessageBoxButtons.OK, MessageBoxIcon.Information);

    public static void Error(IWin32Window owner, Exception ex, string text)
        => MessageBox.Show(owner, text + "\n\n" + ex.Message, "ObleRio", MessageBoxButtons.OK, MessageBoxIcon.Error);

    /// <summary>
    /// Opens the address in the system's browser; a failure is ignored, as the copy button ignores a
    /// clipboard failure.
    /// </summary>
    public static void OpenUrl(string url)
    {
        try { Process.Start(url); } catch { }
    }
}

/*
 * Counts failed logons per IP address and writes firewall block commands for them, as text only.
 * Scan runs Read on a worker thread, which tallies failed-logon Security log entries into Offender
 * objects per IPv4 address. Render fills the grid and summary, and BuildCommands turns entries at
 * or above the threshold into netsh rules in the read-only preview box. _items is the shared state
 * behind the grid. LoadDemo replaces it with sample data when the log yields nothing or fails, and
 * for screenshot mode.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace ObleRio.RdpBruteforceQoruyucu;

public class MainForm : KyForm
{
    const string AboutText =
        "Windows Security jurnalındakı uğursuz giriş (4625) hadisələrini IP üzrə sayır və təyin etdiyiniz həddi aşan IP-ləri " +
        "hədəf alan Windows firewall (netsh advfirewall) bloklama ƏMRLƏRİNİ yaradır.\n\n" +
        "ƏHƏMİYYƏTLİ: Bu alət firewall-u DƏYİŞMİR — yalnız əmrləri önizləmə kimi göstərir. Əmrləri nəzərdən keçirib " +
        "özünüz administrator cmd-də icra edirsiniz. Security jurnalı üçün admin lazımdır; oxuna bilməsə nümunə göstərilir.";

    static readonly string[] Cols = { "IP ünvan", "Uğursuz cəhd", "Son cəhd", "Hədd aşılıb?" };
    /// <summary>
    /// Matches four dot-separated groups of one to three digits; it is used only to pick an
    /// address-shaped value out of event strings.
    /// </summary>
    static readonly Regex Ipv4 = new(@"^\d{1,3}(\.\d{1,3}){3}$", RegexOptions.Compiled);

    readonly NumericUpDown _days = new() { Minimum = 1, Maximum = 90, Value = 7, Width = 60, Margin = new Padding(0, 7, 8, 0) };
    /// <summary>
    /// Entries with a count at or above this value are flagged and get commands; every check uses
    /// ≥.
    /// </summary>
    readonly NumericUpDown _threshold = new() { Minimum = 3, Maximum = 10000, Value = 20, Width = 75, Margin = new Padding(0, 7, 8, 0) };
    readonly DataGridView _grid = new();
    readonly TextBox _cmd = new();
    readonly Label _summary = new() { AutoSize = true, ForeColor = Ky.Dark, Margin = new Padding(12, 10, 0, 0) };
    /// <summary>
    /// Replaced wholesale by Scan or LoadDemo; grid row i shows _items[i] because Render adds rows
    /// in list order.
    /// </summary>
    List<Offender> _items = new();

    public MainForm() : base("RDP Brute-force Qoruyucu", "Hədd aşan IP-lər üçün firewall əmri (yalnız önizləmə)", AboutText)
    {
        var bar = new FlowLayoutPanel
        {
            Dock = DockStyle.Top,
            Height = 44,
            WrapContents = false,
            Padding = new Padding(0, 4, 0, 4)
        };
        bar.Controls.Add(new Label { Text = "Son", AutoSize = true, ForeColor = Ky.Gray, Margin = new Padding(0, 10, 4, 0) });
        bar.Controls.Add(_days);
        bar.Controls.Add(new Label { Text = "gün · blok həddi", AutoSize = true, ForeColor = Ky.Gray, Margin = new Padding(0, 10, 4, 0) });
        bar.Controls.Add(_threshold);
        bar.Controls.Add(Ky.Btn("📖  Jurnalı oxu", true, async (_, _) => await Scan()));
        bar.Controls.Add(Ky.Btn("🧱  Firewall əmrləri (göstər)", false, (_, _) => BuildCommands()));
        bar.Controls.Add(Ky.Btn("Nümunə", false, (_, _) => LoadDemo()));
        bar.Controls.Add(_summary);

        Ky.StyleGrid(_grid);
        _grid.ReadOnly = true;
        _grid.MultiSelect = false;
        _grid.Dock = DockStyle.Fill;
        foreach (var c in Cols) _grid.Columns.Add(c, c);
        int[] w = { 180, 150, 180, 150 };
        for (int i = 0; i < w.Length; i++) _grid.Columns[i].Width = w[i];
        _grid.Columns[3].AutoSizeMode = DataGridViewAutoSizeColumnMode.Fill;

        _grid.CellFormatting += (_, e) =>
        {
            // Skips rows with no matching entry, so the indexer below cannot throw.
            if (e.RowIndex >= _items.Count) return;
            if (e.ColumnIndex == 3)
            {
                // The verdict is worked out at paint time from the current threshold; the row
                // itself holds only an empty placeholder.
                bool over = _items[e.RowIndex].Failed >= (int)_threshold.Value;
                e.CellStyle.ForeColor = over ? Ky.Red : Ky.Green;
                e.CellStyle.Font = Ky.UiBold;
                e.Value = over ? "BƏLİ — bloklanmalı" : "xeyr";
            }
        };

        _cmd.Multiline = true;
        _cmd.ReadOnly = true;
        _cmd.ScrollBars = ScrollBars.Both;
        _cmd.WordWrap = false;
        _cmd.Font = Ky.Mono;
        _cmd.BackColor = Ky.Dark;
        _cmd.ForeColor = Color.White;
        _cmd.BorderStyle = BorderStyle.None;
        _cmd.Dock = DockStyle.Bottom;
        _cmd.Height = 220;

        var cbar = new Panel { Dock = DockStyle.Bottom, Height = 30, BackColor = Ky.YellowLight };
        cbar.Controls.Add(new Label
        {
            Text = "  netsh əmrləri (ÖNİZLƏMƏ — avtomatik icra olunmur, özünüz yoxlayıb tətbiq edirsiniz)",
            Dock = DockStyle.Fill,
            TextAlign = ContentAlignment.MiddleLeft,
            ForeColor = Ky.Dark,
            Font = Ky.UiBold
        });
        var copy = Ky.Btn("Kopyala", false, (_, _) =>
        {
            // Clipboard exceptions are swallowed, so a failed copy leaves the status unchanged.
            if (_cmd.TextLength > 0) { try { Clipboard.SetText(_cmd.Text); Status = "Əmrlər panoya köçürüldü."; } catch { } }
        });
        copy.Dock = DockStyle.Right;
        cbar.Controls.Add(copy);

        // Docking runs from the last-added control back to the first: bar takes the top, cbar the
        // very bottom, _cmd sits above cbar, and the grid fills the rest.
        Body.Controls.Add(_grid);
        Body.Controls.Add(_cmd);
        Body.Controls.Add(cbar);
        Body.Controls.Add(bar);

        Status = "\"Jurnalı oxu\" → həddi aşan IP-ləri tapır. \"Firewall əmrləri\" yalnız əmr mətni yaradır — heç nə bloklanmır.";
    }

    async Task Scan()
    {
        Cursor = Cursors.WaitCursor;
        Status = "Security jurnalı oxunur...";
        // The control is read on the UI thread; the worker gets only the int.
        int days = (int)_days.Value;
        try
        {
            _items = await Task.Run(() => Read(days));
            // An empty result falls back to the sample, so the window is never left blank.
            if (_items.Count == 0) { LoadDemo(); Status = "Uğursuz giriş tapılmadı və ya jurnal oxunmadı — nümunə göstərilir."; return; }
            Render();
        }
        catch (Exception ex)
        {
            LoadDemo();
            Ky.Error(this, ex, "Security jurnalı oxunmadı (admin lazımdır) — nümunə göstərilir");
        }
        finally { Cursor = Cursors.Default; }
    }

    /// <summary>
    /// Walks the log from the newest entry backwards and stops at the first entry older than the
    /// cutoff or after 60000 counted entries. An entry whose fetch throws is skipped and not
    /// counted.
    /// </summary>
    static List<Offender> Read(int days)
    {
        var map = new Dictionary<string, Offender>();
        DateTime from = DateTime.Now.AddDays(-days);

        using var log = new EventLog("Security");
        var col = log.Entries;
        int scanned = 0;
        const int max = 60000;
        for (int i = col.Count - 1; i >= 0 && scanned < max; i--)
        {
            EventLogEntry e;
            try { e = col[i]; } catch { continue; }
            scanned++;
            if (e.TimeGenerated < from) break;
            // Compares the low 16 bits of InstanceId with 4625, the failed-logon event named in
            // the about text.
            if ((e.InstanceId & 0xFFFF) != 4625) continue;

            var repl = e.ReplacementStrings;
            if (repl == null) continue;
            string ip = repl.FirstOrDefault(x => Ipv4.IsMatch(x ?? "") && x != "127.0.0.1" && x != "0.0.0.0");
            if (string.IsNullOrEmpty(ip)) continue;

            // The first hit for an IP creates its Offender and each hit adds one, so three
            // matching entries give Failed = 3.
            if (!map.TryGetValue(ip, out var o))
            {
                o = new Offender { Ip = ip };
                map[ip] = o;
            }
            o.Failed++;
            // Last starts as default(DateTime), so the first hit always sets it; after that it
            // keeps the newest time.
            if (e.TimeGenerated > o.Last) o.Last = e.TimeGenerated;
        }
        return map.Values.OrderByDescending(x => x.Failed).ToList();
    }

    void Render()
    {
        _grid.Rows.Clear();
        foreach (var o in _items)
            _grid.Rows.Add(o.Ip, o.Failed, o.Last == default ? "" : o.Last.ToString("dd.MM.yyyy HH:mm"), "");
        int over = _items.Count(o => o.Failed >= (int)_threshold.Value);
        _summary.Text = $"{_items.Count} IP · {over} həddi aşıb (≥ {(int)_threshold.Value})";
        _summary.ForeColor = over > 0 ? Ky.Red : Ky.Dark;
        // Clearing the preview keeps commands built for the previous list from sitting beside new
        // data.
        _cmd.Clear();
    }

    void BuildCommands()
    {
        if (_items.Count == 0) { Ky.Info(this, "Əvvəlcə jurnalı oxuyun və ya nümunə yükləyin."); return; }
        int thr = (int)_threshold.Value;
        // With threshold 20 and the sample counts 1842, 640, 14 and 3, bad holds the first two.
        var bad = _items.Where(o => o.Failed >= thr).ToList();
        if (bad.Count == 0)
        {
            _cmd.Text = ":: Həddi (" + thr + ") aşan IP yoxdur — bloklanacaq ünvan yoxdur.";
            Status = "Bloklanacaq IP yoxdur.";
            return;
        }

        var sb = new StringBuilder();
        sb.AppendLine(":: ObleRio RDP Brute-force Qoruyucu — ÖNİZLƏMƏ əmrləri");
        sb.AppendLine(":: Bu əmrləri administrator kimi açılmış cmd-də yoxlayıb icra edin. Alət özü HEÇ NƏ bloklamır.");
        sb.AppendLine(":: Geri qaytarmaq üçün: netsh advfirewall firewall delete rule name=\"<ad>\"");
        sb.AppendLine();
        // Variant 1 puts every address into one rule as a comma-separated remoteip list. Variant 2
        // gives each address its own named rule, so each can be deleted separately.
        string joined = string.Join(",", bad.Select(o => o.Ip));
        sb.AppendLine(":: Variant 1 — bütün IP-lər üçün tək qayda:");
        sb.AppendLine("netsh advfirewall firewall add rule name=\"ObleRio RDP blok\" dir=in action=block remoteip=" + joined);
        sb.AppendLine();
        sb.AppendLine(":: Variant 2 — hər IP üçün ayrıca qayda:");
        foreach (var o in bad)
            sb.AppendLine($"netsh advfirewall firewall add rule name=\"ObleRio blok {o.Ip}\" dir=in action=block remoteip={o.Ip}   & :: {o.Failed} uğursuz cəhd");

        _cmd.Text = sb.ToString();
        Status = $"{bad.Count} IP üçün netsh əmri yaradıldı (önizləmə) — heç nə tətbiq edilmədi.";
    }

    void LoadDemo()
    {
        // The times are relative to today, so the sample always looks recent.
        _items = new List<Offender>
        {
            new() { Ip = "203.0.113.10", Failed = 1842, Last = DateTime.Today.AddHours(3).AddMinutes(12) },
            new() { Ip = "203.0.113.20", Failed = 640, Last = DateTime.Today.AddDays(-1).AddHours(22) },
            new() { Ip = "203.0.113.30", Failed = 14, Last = DateTime.Today.AddHours(-2) },
            new() { Ip = "192.168.1.50", Failed = 3, Last = DateTime.Today.AddMinutes(-20) }
        };
        // The preview already holds commands for the sample.
        Render();
        BuildCommands();
        Status = $"Nümunə: {_items.Count(o => o.Failed >= (int)_threshold.Value)} IP həddi aşıb · netsh bloklama əmrləri önizləmə kimi göstərilir (tətbiq olunmur).";
    }

    protected override void PrepareShot() { LoadDemo(); }
}

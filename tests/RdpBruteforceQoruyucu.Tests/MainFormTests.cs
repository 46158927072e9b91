/*
 * Builds a fresh MainForm for each test with Mono's event log pointed at a private temp directory,
 * then drives it only through its controls: buttons are clicked by their text, and results are
 * read back from the grid, the command box, the summary label and the status bar. Entry writes
 * fake Security log entries before a scan. Until pumps the message loop until a condition holds or
 * 20 seconds pass. WithModal closes any dialog a click opens, so the test thread does not block.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using Xunit;

namespace ObleRio.RdpBruteforceQoruyucu.Tests;

/// <summary>
/// Drives the real MainForm under Xvfb: buttons found by their text and clicked, results read back
/// from the grid, the command box, the summary label and the status bar.
/// </summary>
public class MainFormTests : IDisposable
{
    readonly MainForm _form;
    /// <summary>
    /// A random folder name, created only when Entry writes into it and removed in Dispose.
    /// </summary>
    readonly string _logs = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());

    public MainFormTests()
    {
        // Work that the form posts back to the UI thread can run only while this thread pumps
        // messages with DoEvents.
        SynchronizationContext.SetSynchronizationContext(new WindowsFormsSynchronizationContext());
        // Set before the form exists, so every event log read during the test goes to this test's
        // directory and finds no Security log unless Entry wrote one.
        Environment.SetEnvironmentVariable("MONO_EVENTLOG_TYPE", "local:" + _logs);
        _form = new MainForm();
        _form.Show();
        Application.DoEvents();
    }

    public void Dispose()
    {
        _form.Dispose();
        // The folder exists only if the test called Entry.
        if (Directory.Exists(_logs)) Directory.Delete(_logs, true);
    }

    /// <summary>
    /// First throws when nothing matches, which fails the test rather than returning null.
    /// </summary>
    T Find<T>(Func<T, bool> match) where T : Control => All(_form).OfType<T>().First(match);
    /// <summary>
    /// A depth-first walk in which each control comes before its own children.
    /// </summary>
    static IEnumerable<Control> All(Control c) => c.Controls.Cast<Control>().SelectMany(x => All(x).Prepend(x));
    void Click(string text) => Find<Button>(b => b.Text == text).PerformClick();
    DataGridView Grid => Find<DataGridView>(_ => true);
    TextBox Commands => Find<TextBox>(t => t.Multiline);
    /// <summary>
    /// The threshold spinner is told apart from other spinners by its maximum of 10000.
    /// </summary>
    NumericUpDown Threshold => Find<NumericUpDown>(n => n.Maximum == 10000);
    string Summary => Find<Label>(l => l.Text.Contains(" IP · ")).Text;
    /// <summary>
    /// FormattedValue compares cells as the user sees them, for example dates in dd.MM.yyyy HH:mm.
    /// </summary>
    string[] Row(int i) => Grid.Rows[i].Cells.Cast<DataGridViewCell>().Select(c => c.FormattedValue.ToString()).ToArray();

    /// <summary>
    /// Runs the action while a timer hands the modal box that it opens to handle, which closes it.
    /// </summary>
    static void WithModal(Action action, Action<Form> handle)
    {
        bool seen = false;
        using var timer = new System.Windows.Forms.Timer { Interval = 100 };
        timer.Tick += (_, _) =>
        {
            // Modal is true only for a form shown with ShowDialog.
            var box = Application.OpenForms.Cast<Form>().FirstOrDefault(f => f.Modal);
            if (box == null) return;
            // The timer is stopped before handle runs, so the handler runs once even if closing
            // the box takes more ticks.
            timer.Stop();
            seen = true;
            handle(box);
        };
        timer.Start();
        // While the dialog is open, action blocks inside its nested message loop, and the timer
        // ticks are handled there; Until then fails after 20 s if no box ever appeared.
        action();
        Until(() => seen);
    }

    static void Until(Func<bool> done)
    {
        for (var end = DateTime.Now.AddSeconds(20); !done() && DateTime.Now < end; Thread.Sleep(10)) Application.DoEvents();
        Assert.True(done());
    }

    void Scan()
    {
        Click("📖  Jurnalı oxu");
        // The end of a scan is detected by the cursor returning to Default.
        Until(() => _form.Cursor == Cursors.Default);
    }

    /// <summary>
    /// Writes one entry as Mono's local event log keeps it: a file an entry, numbered in time order.
    /// </summary>
    void Entry(long id, DateTime time, params string[] strings)
    {
        string dir = Path.Combine(_logs, "Security");
        Directory.CreateDirectory(dir);
        // Files are named 1.log, 2.log and so on in the order they are written, so their order
        // follows the calls, not the TimeGenerated values. The replacement strings are separated
        // by NUL characters, with a trailing NUL.
        File.WriteAllText(Path.Combine(dir, Directory.GetFiles(dir).Length + 1 + ".log"),
            $"InstanceID: {id}\nEntryType: 16\nSource: Security\nCategory: 0\nTimeGenerated: {time:yyyyMMddHHmmssfff}\n" +
            $"ReplacementStrings: {strings.Length}\n" + string.Join("\0", strings) + "\0");
    }

    [Fact]
    public void ScanCountsFailedLogonsPerAddressInTheDayWindow()
    {
        DateTime now = DateTime.Now;
        Entry(4625, now.AddHours(-1), "S-1-0-0", "admin", "198.51.100.99"); // before the older entry: never reached
        Entry(4625, now.AddDays(-8), "S-1-0-0", "admin", "203.0.113.7");
        Entry(4625, now.AddHours(-3), "S-1-0-0", "admin", "203.0.113.7", "3389");
        Entry(4624, now.AddHours(-3), "S-1-0-0", "admin", "203.0.113.7");
        Entry(4625, now.AddHours(-2), "S-1-0-0", "guest", "198.51.100.4");
        Entry(4625, now.AddHours(-2), "S-1-0-0", "admin", "127.0.0.1");
        Entry(4625, now.AddHours(-2), "S-1-0-0", "admin", "-", "::1");
        Entry(0x10000 | 4625, now.AddHours(-1), "S-1-0-0", "admin", "203.0.113.7");
        Entry(4625, now.AddMinutes(-50), "S-1-0-0", "guest", "198.51.100.4");
        Entry(4625, now.AddMinutes(-30), "S-1-0-0", "admin", "203.0.113.7");
        Threshold.Value = 3;

        Scan();

        Assert.Equal(new[] { "203.0.113.7", "3", now.AddMinutes(-30).ToString("dd.MM.yyyy HH:mm"), "BƏLİ — bloklanmalı" }, Row(0));
        Assert.Equal(new[] { "198.51.100.4", "2", now.AddMinutes(-50).ToString("dd.MM.yyyy HH:mm"), "xeyr" }, Row(1));
        Assert.Equal(2, Grid.Rows.Cast<DataGridViewRow>().Count(r => !r.IsNewRow));
        Assert.Equal("2 IP · 1 həddi aşıb (≥ 3)", Summary);
    }

    [Fact]
    public void ScanFallsBackToTheSampleWhenTheLogIsMissingOrEmpty()
    {
        string caption = null;
        // With no Security log at all, the form shows a box captioned ObleRio and then falls back
        // to the sample data.
        WithModal(Scan, box => { caption = box.Text; box.Close(); });
        Assert.Equal("ObleRio", caption);
        Assert.Equal("203.0.113.10", Row(0)[0]);
        Assert.StartsWith("Nümunə: 2 IP həddi aşıb", _form.Status);

        // An empty Security folder also falls back to the sample, but without a box, so no
        // WithModal is needed here.
        Directory.CreateDirectory(Path.Combine(_logs, "Security"));
        Scan();
        Assert.Equal("203.0.113.10", Row(0)[0]);
        Assert.Equal("Uğursuz giriş tapılmadı və ya jurnal oxunmadı — nümunə göstərilir.", _form.Status);
    }

    [Fact]
    public void FirewallCommandsBlockOnlyTheAddressesAtOrOverTheThreshold()
    {
        // Before any data is loaded, the button opens a box and leaves the command box empty.
        WithModal(() => Click("🧱  Firewall əmrləri (göstər)"), box => box.Close());
        Assert.Equal("", Commands.Text);

        Click("Nümunə");
        Threshold.Value = 640;
        Click("🧱  Firewall əmrləri (göstər)");
        var lines = Commands.Lines.Where(l => l.StartsWith("netsh")).ToArray();
        Assert.Equal(3, lines.Length);
        Assert.EndsWith("name=\"ObleRio RDP blok\" dir=in action=block remoteip=203.0.113.10,203.0.113.20", lines[0]);
        Assert.Contains("name=\"ObleRio blok 203.0.113.20\" dir=in action=block remoteip=203.0.113.20   & :: 640 uğursuz cəhd", lines[2]);

        Threshold.Value = 10000;
        Click("🧱  Firewall əmrləri (göstər)");
        Assert.Equal(":: Həddi (10000) aşan IP yoxdur — bloklanacaq ünvan yoxdur.", Commands.Text);
    }

    [Fact]
    public void SampleShowsFourRowsAndTheirCommands()
    {
        Threshold.Value = 700;
        Click("Nümunə");
        Assert.Equal(new[] { "203.0.113.10", "203.0.113.20", "203.0.113.30", "192.168.1.50" },
            Enumerable.Range(0, 4).Select(i => Row(i)[0]));
        Assert.Equal("4 IP · 1 həddi aşıb (≥ 700)", Summary);
        Assert.Contains("remoteip=203.0.113.10" + Environment.NewLine, Commands.Text);
        Assert.StartsWith("Nümunə: 1 IP həddi aşıb", _form.Status);
    }

    [Fact]
    public void ThresholdColumnFollowsTheSpinnerWithoutRescan()
    {
        Click("Nümunə");
        Assert.Equal("xeyr", Row(2)[3]);
        // Row 2 has at least 14 failures and row 3 fewer. The column is recomputed when the
        // spinner changes, without rereading the log.
        Threshold.Value = 14;
        Assert.Equal("BƏLİ — bloklanmalı", Row(2)[3]);
        Assert.Equal("xeyr", Row(3)[3]);
    }

    [Fact]
    public void CopyPutsTheCommandsOnTheClipboard()
    {
        string status = _form.Status;
        Clipboard.SetText("before");
        // With no commands yet, Kopyala changes neither the clipboard nor the status.
        Click("Kopyala");
        Assert.Equal(status, _form.Status);
        Assert.Equal("before", Clipboard.GetText());

        Click("Nümunə");
        Click("Kopyala");
        Assert.Equal("Əmrlər panoya köçürüldü.", _form.Status);
        Assert.Equal(Commands.Text, Clipboard.GetText());
    }

    [Fact]
    public void AboutBoxOpensFromTheButtonAndF1AndClosesWithBagla()
    {
        var opens = new Action[]
        {
            () => Click("ObleRio haqqında"),
            () => typeof(Control).GetMethod("OnKeyDown", BindingFlags.NonPublic | BindingFlags.Instance)
                .Invoke(_form, new object[] { new KeyEventArgs(Keys.F1) })
        };
        foreach (var open in opens)
        {
            string[] texts = null;
            WithModal(open, box =>
            {
                texts = All(box).OfType<Label>().Select(l => l.Text).ToArray();
                All(box).OfType<Button>().First(b => b.Text == "Bağla").PerformClick();
            });
            Assert.Contains("RDP Brute-force Qoruyucu", texts);
            Assert.Contains("Versiya " + Ky.Version + " · pulsuz tətbiq", texts);
            Assert.Contains(texts, t => t.StartsWith("Windows Security jurnalındakı uğursuz giriş (4625)"));
            // Bağla has closed the about box, so no KyAbout remains open.
            Assert.DoesNotContain(Application.OpenForms.Cast<Form>(), f => f is KyAbout);
        }
    }

    [Fact]
    public void WebsiteLinksIgnoreABrowserThatCannotStart()
    {
        var link = Find<LinkLabel>(_ => true);
        // The link click is raised through reflection. No browser starts under the test, and the
        // test passes if no exception escapes and the form stays shown.
        typeof(LinkLabel).GetMethod("OnLinkClicked", BindingFlags.NonPublic | BindingFlags.Instance)
            .Invoke(link, new object[] { new LinkLabelLinkClickedEventArgs(link.Links[0]) });
        WithModal(() => Click("ObleRio haqqında"), box =>
        {
            All(box).OfType<Button>().First(b => b.Text == "oblerio.example saytına keç").PerformClick();
            box.Close();
        });
        Assert.True(_form.Visible);
    }
}

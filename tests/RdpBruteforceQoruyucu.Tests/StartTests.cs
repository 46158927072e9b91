using System;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using Xunit;

// The tests share one X display and one Mono event log setting, so they run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace ObleRio.RdpBruteforceQoruyucu.Tests;

public class StartTests
{
    /// <summary>
    /// Runs the built program in screenshot mode and returns the size of the PNG that it wrote.
    /// </summary>
    static Size Shot(string args)
    {
        string exe = Path.GetFullPath(Path.Combine(AppDomain.CurrentDomain.BaseDirectory,
            "../../../../../src/RdpBruteforceQoruyucu/bin/Debug/net48/RdpBruteforceQoruyucu.exe"));
        string png = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName() + ".png");
        var p = Process.Start(new ProcessStartInfo("mono", $"\"{exe}\" --kyshot=\"{png}\" {args}") { UseShellExecute = false, RedirectStandardError = true });
        var err = p.StandardError.ReadToEndAsync();
        Assert.True(p.WaitForExit(60000));
        Assert.True(p.ExitCode == 0, err.Result);
        try { using var img = Image.FromFile(png); return img.Size; }
        finally { File.Delete(png); }
    }

    [Fact]
    public void ProgramStartsAndWritesScreenshotOfTheWindowOrTheAboutBox()
    {
        Assert.Equal(new Size(1200, 780), Shot(""));
        Size about = Shot("--kyabout");
        Assert.True(about.Width < 1200 && about.Height < 780, about.ToString());
    }
}

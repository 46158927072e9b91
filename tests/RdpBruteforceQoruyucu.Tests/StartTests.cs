using System;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using Xunit;

namespace ObleRio.RdpBruteforceQoruyucu.Tests;

public class StartTests
{
    [Fact]
    public void ProgramStartsAndWritesScreenshotOfTheSample()
    {
        string exe = Path.GetFullPath(Path.Combine(AppDomain.CurrentDomain.BaseDirectory,
            "../../../../../src/RdpBruteforceQoruyucu/bin/Debug/net48/RdpBruteforceQoruyucu.exe"));
        string png = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName() + ".png");
        var p = Process.Start(new ProcessStartInfo("mono", $"\"{exe}\" --kyshot=\"{png}\"") { UseShellExecute = false });
        Assert.True(p.WaitForExit(60000));
        Assert.Equal(0, p.ExitCode);
        using (var img = Image.FromFile(png)) Assert.Equal(new Size(1200, 780), img.Size);
        File.Delete(png);
    }
}

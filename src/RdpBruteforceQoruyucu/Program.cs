/*
 * Entry point: on an STA thread, passes Ky.Run a MainForm factory.
 */
using System;
using System.Windows.Forms;
using ObleRio;

namespace ObleRio.RdpBruteforceQoruyucu;

static class Program
{
    [STAThread]
    static void Main() => Ky.Run(() => new MainForm());
}

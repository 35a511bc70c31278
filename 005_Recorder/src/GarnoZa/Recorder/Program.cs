/*
 * Applies the WinForms defaults and tries per-monitor DPI awareness. It shows the login dialog,
 * and runs the recorder form only after an OK result.
 */
using GarnoZa.Driver.Windows;

namespace GarnoZa.Recorder;

internal static class Program
{
    [STAThread]
    static void Main()
    {
        ApplicationConfiguration.Initialize();
        NativeMethods.TryEnablePerMonitorDpiAwareness();
        using var login = new LoginForm();
        if (login.ShowDialog() != System.Windows.Forms.DialogResult.OK) return;
        System.Windows.Forms.Application.Run(new RecorderForm(login.PortId, login.Token));
    }
}

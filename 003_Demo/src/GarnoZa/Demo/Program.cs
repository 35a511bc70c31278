/*
 * Entry point: applies WinForms settings, then runs DemoForm until it closes.
 */
namespace GarnoZa.Demo;

internal static class Program
{
    [STAThread]
    private static void Main()
    {
        ApplicationConfiguration.Initialize();
        Application.Run(new DemoForm());
    }
}

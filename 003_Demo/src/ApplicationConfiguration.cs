/// <summary>
/// WinForms の高DPI・視覚スタイル初期化。
/// </summary>
internal static class ApplicationConfiguration
{
    public static void Initialize()
    {
        Application.EnableVisualStyles();
        // Must run before any window is created, or WinForms throws InvalidOperationException.
        Application.SetCompatibleTextRenderingDefault(false);
    }
}

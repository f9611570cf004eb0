namespace RenreRio;

internal static class Program
{
    [STAThread]
    private static void Main()
    {
        // DepsDownloadForm writes logs/deps.log, GuardianManager reads logs/guardian.log
        Directory.CreateDirectory(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "logs"));
        Application.EnableVisualStyles();
        Application.SetCompatibleTextRenderingDefault(false);

        // Environment setup: Chrome and Node.js runtimes
        var depsForm = new DepsDownloadForm();
        var depsReady = false;
        depsForm.Shown += async (s, e) => { depsReady = await depsForm.EnsureDepsAsync(); depsForm.Close(); };
        Application.Run(depsForm);
        if (!depsReady) return;

        // Licence gate: cached token, else login
        var loginForm = new LoginForm();
        Application.Run(loginForm);
        if (loginForm.License == null) return;

        Application.Run(new MainForm(loginForm.License));
    }
}

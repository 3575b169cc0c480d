using System;
using System.Windows.Forms;

namespace LunarLauncher;

public static class Program
{
    [STAThread]
    public static int Main(string[] args)
    {
        // The update helper is checked first and runs without creating a form.
        if (args.Length > 0 && args[0] == "--apply-update") return SelfUpdate.Apply(args);
        if (args.Length == 2 && args[0] == "--test") return Tests.Run(args[1]);
        // When only two arguments are given, null is passed for the third.
        if (args.Length is 2 or 3 && args[0] == "--check-install") return Tests.CheckInstall(args[1], args.Length == 3 ? args[2] : null!).GetAwaiter().GetResult();
        Application.EnableVisualStyles();
        Application.Run(new MainForm());
        return 0;
    }
}

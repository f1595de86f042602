using System.Windows;
using Bravidor.UpdateManager.Core;
using Bravidor.UpdateManager.Security;

namespace Bravidor.UpdateManager.App;

/// <summary>
/// Starts what the arguments ask for: the main window (also as --preview), device setup, the
/// SYSTEM device run or the user's daily scheduled run.
/// </summary>
public sealed class App : Application
{
    /// <summary>
    /// The argument that the user's daily task passes.
    /// </summary>
    public const string ScheduledArgument = "--scheduled";

    public static string DataRoot => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), Path.GetFileName(DeviceSecurity.DataRoot));

    [STAThread]
    public static int Main(string[] args)
    {
        WindowsDeviceServices.ValidateEntry(args, DeviceSecurity.IsSystem);
        if (args is ["--device-scheduled"]) return WindowsDeviceServices.RunScheduledAsync().GetAwaiter().GetResult();
        if (args is [ScheduledArgument])
        {
            try { new UpdateEngine(new WinGetRunner(), new Storage(DataRoot)).RunScheduledAsync().GetAwaiter().GetResult(); return 0; }
            catch (Exception) { return 1; }
        }
        var app = new App();
        Window window = args switch
        {
            [] => new MainWindow(new Storage(DataRoot), false),
            // Preview keeps its own folder, so it never touches the user's settings and reports.
            ["--preview"] => new MainWindow(new Storage(Path.Combine(Path.GetTempPath(), Path.GetFileName(DeviceSecurity.DataRoot) + "-Preview")), true),
            ["--device-setup"] => new DeviceSetupWindow(),
            _ => throw new ArgumentException("Unknown start option: " + string.Join(" ", args))
        };
        return app.Run(window);
    }
}

/*
 * Handles the current Windows user's own system calls. It reads identity and administrator rights,
 * opens folders and web pages through the shell, restarts the process elevated through UAC and
 * darkens a window's title bar through DWM. It also registers or removes the per-user daily Task
 * Scheduler task. Both schedule methods go through Scheduler, which runs the tool named by
 * WindowsDeviceServices.Scheduler through WinGetRunner.RunProcessAsync with a 30-second limit and
 * turns a timeout into an exception, so callers only ever see exit codes from calls that answered.
 */
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Security.Principal;
using System.Windows;
using System.Windows.Interop;
using Bravidor.UpdateManager.Core;
using Bravidor.UpdateManager.Security;

namespace Bravidor.UpdateManager.App;

/// <summary>
/// The current user's Windows calls: identity, shell, UAC, the title bar and the daily task.
/// </summary>
public static class WindowsServices
{
    public static bool IsAdministrator => DeviceSecurity.IsAdministrator;
    public static string Sid => WindowsIdentity.GetCurrent().User!.Value;
    /// <summary>
    /// One task per Windows user, named with the user's SID.
    /// </summary>
    private static string TaskName => "BRAVIDOR Software Update Manager-" + Sid;

    [DllImport("dwmapi.dll")] private static extern int DwmSetWindowAttribute(IntPtr window, int attribute, ref int value, int size);

    /// <summary>
    /// 20 is DWMWA_USE_IMMERSIVE_DARK_MODE.
    /// </summary>
    public static void ApplyDarkTitleBar(Window window)
    {
        int dark = 1;
        // The handle is zero until the window's native source exists, so this has an effect only
        // once the window has been shown or its handle created.
        DwmSetWindowAttribute(new WindowInteropHelper(window).Handle, 20, ref dark, sizeof(int));
    }

    public static void OpenFolder(string path) => Process.Start(new ProcessStartInfo(path) { UseShellExecute = true })?.Dispose();

    public static void OpenWebPage(Uri address) => Process.Start(new ProcessStartInfo(address.AbsoluteUri) { UseShellExecute = true })?.Dispose();

    /// <summary>
    /// With no arguments the elevated copy goes down App.Main's empty-argument branch and opens the
    /// normal main window, while this process keeps running; if the user declines the UAC prompt,
    /// Process.Start throws.
    /// </summary>
    public static void Elevate() => Process.Start(new ProcessStartInfo(Environment.ProcessPath!) { UseShellExecute = true, Verb = "runas" })?.Dispose();

    public static void ValidateSchedule(string time)
    {
        // For example, "19:00" and "07:30" pass, while "7:30" fails because HH needs two digits,
        // and "24:00" fails because the hour is out of range.
        if (!TimeOnly.TryParseExact(time, "HH:mm", out _))
            throw new InvalidOperationException("Use a daily time in 24-hour HH:mm format, such as 19:00.");
    }

    /// <summary>
    /// Registers or replaces the daily task that starts the saved policy with limited rights, only
    /// while the user is signed in (/IT).
    /// </summary>
    public static async Task SaveScheduleAsync(string time)
    {
        // /F replaces an existing task of the same name without asking, and the executable path is
        // quoted in /TR so a path with spaces stays one token before --scheduled.
        var result = await Scheduler(true, "/Create", "/TN", TaskName, "/SC", "DAILY", "/ST", time,
            "/TR", $"\"{Environment.ProcessPath}\" {App.ScheduledArgument}", "/RL", "LIMITED", "/IT", "/F");
        if (result.ExitCode != 0) throw new InvalidOperationException("Could not save the daily Windows schedule. " + result.Error);
    }

    public static async Task RemoveScheduleAsync()
    {
        // A nonzero query result is taken to mean there is no task, so there is nothing to delete;
        // the query is a read, so on a timeout it is ended rather than left running.
        if ((await Scheduler(false, "/Query", "/TN", TaskName)).ExitCode != 0) return;
        var result = await Scheduler(true, "/Delete", "/TN", TaskName, "/F");
        if (result.ExitCode != 0) throw new InvalidOperationException("Could not remove the daily Windows schedule. " + result.Error);
    }

    private static async Task<ProcessResult> Scheduler(bool mutating, params string[] args)
    {
        // The same 30 seconds applies to reads and changes; a create or delete that times out is
        // not killed and may still finish, which is why the message asks for the task to be
        // checked.
        var result = await WinGetRunner.RunProcessAsync(WindowsDeviceServices.Scheduler, args, TimeSpan.FromSeconds(30), mutating);
        if (result.TimedOut) throw new InvalidOperationException("Windows Task Scheduler did not answer in time. Check the task before retrying.");
        return result;
    }
}

/*
 * Each test builds its own payload under a unique temp root by copying the program and uninstall
 * files from the test output folder. It points XDG_DATA_HOME and XDG_DESKTOP_DIR into that root,
 * creates an empty shortcut, and opens the window from the payload with a `sleep 60` child's ID as
 * the service PID. Launcher opens the launcher form through the system-menu command, and Post
 * sends a page message into the launcher on the UI thread. One test confirms an uninstall and
 * expects the app, its data and its shortcut to be gone; the other expects refusals and failures
 * to remove nothing.
 */
using System;
using System.Diagnostics;
using System.IO;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;
using Xunit;

public class UninstallTests : IDisposable
{
    /// <summary>
    /// xUnit creates a new instance for each test, so every test gets a fresh root.
    /// </summary>
    private readonly string root = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString());
    private readonly string payload;
    private readonly string data;
    private readonly string shortcut;
    /// <summary>
    /// Its ID becomes ECHO_SERVICE_PID. The confirmed uninstall expects this process to exit, the
    /// refused one expects it still running, and Dispose kills it if it is alive.
    /// </summary>
    private readonly Process service = Process.Start(new ProcessStartInfo("sleep", "60") { UseShellExecute = false });
    private readonly Window window;

    // A payload and per-user folders of the test's own, and the window opened from that payload
    // with the test's child process as its service.
    public UninstallTests()
    {
        payload = Directory.CreateDirectory(Path.Combine(root, "payload")).FullName;
        // Off Windows a backslash is an ordinary file-name character, so the first powershell
        // entry is one file directly in payload, and the second is a file inside nested folders;
        // the payload therefore holds both layouts.
        foreach (string file in new[] { "ECHO.exe", "libuser32.so", "Uninstall-ECHO.ps1", "WindowsPowerShell\\v1.0\\powershell.exe", "WindowsPowerShell/v1.0/powershell.exe" })
        {
            Directory.CreateDirectory(Path.GetDirectoryName(Path.Combine(payload, file)));
            File.Copy(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, file), Path.Combine(payload, file));
        }
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", Path.Combine(root, "data"));
        Environment.SetEnvironmentVariable("XDG_DESKTOP_DIR", Directory.CreateDirectory(Path.Combine(root, "desktop")).FullName);
        // This is where the tests look for the program's per-user data, under the XDG_DATA_HOME
        // set above.
        data = Path.Combine(root, "data", "Ixnera", "ECHO-JP");
        shortcut = Path.Combine(root, "desktop", "ECHO.lnk");
        File.WriteAllText(shortcut, "");
        // The current directory is process-wide and the program runs in this process, so Dispose
        // sets it back to the test output folder.
        Environment.CurrentDirectory = payload;
        window = new Window(service: service.Id.ToString());
        window.Loaded("index.html");
    }

    public void Dispose()
    {
        window.Close();
        Environment.CurrentDirectory = AppDomain.CurrentDomain.BaseDirectory;
        if (!service.HasExited)
        {
            service.Kill();
        }
    }

    private CoreWebView2 Launcher()
    {
        window.Command();
        // The launcher form and its WebView2 appear asynchronously, so both the core and its
        // loaded address are polled for.
        CoreWebView2 core = Window.Until(() => ((WebView2)window.Get<System.Windows.Forms.Form>("launcherWindow").Controls[0]).CoreWebView2);
        Window.Until(() => core.Source == "http://127.0.0.1:18792/launcher/index.html");
        return core;
    }

    private void Post(CoreWebView2 core, string message)
    {
        // BeginInvoke is used instead of Window.Do because the message can open a modal message
        // box, and Invoke would not return until that box was answered; the test answers it
        // afterwards with Window.Answer.
        window.Form.BeginInvoke((Action)(() => core.PostWebMessage(message)));
    }

    [Fact]
    public void UninstallRemovesTheAppItsDataAndShortcut()
    {
        Post(Launcher(), "uninstall:en");
        Assert.StartsWith("Delete ECHO Japan: Delete this app, its shortcut,", Window.Answer("Yes"));
        Assert.True(window.Ended());
        // Waits up to a minute for the service child to end after the confirmed uninstall.
        Assert.True(service.WaitForExit(60000));
        // Removal goes on after the window ends, so this polls for about ten seconds rather than
        // checking once.
        Window.Until(() => !Directory.Exists(payload) && !Directory.Exists(data) && !File.Exists(shortcut));
    }

    [Fact]
    public void UninstallRemovesNothingUnlessAskedAndAnswered()
    {
        // Taken before the run and compared at the end, so any leftover ECHO-JP-remove-* file from
        // this attempt would show as a difference.
        string[] copies = Directory.GetFiles(Path.GetTempPath(), "ECHO-JP-remove-*");
        CoreWebView2 core = Launcher();
        Post(core, "uninstall:ja");
        Assert.StartsWith("ECHO 日本版を削除: この PC から", Window.Answer("No"));
        Post(core, "uninstall:fr");
        Post(window.Core, "uninstall:en");
        // This Invoke is queued after both BeginInvoke posts on the same UI thread, so once it
        // returns both messages have been handled and any box they opened would already show.
        window.Do(() => { });
        Assert.False(Window.Showing());

        // Without the script, answering Yes leads to a second box with the same title instead of a
        // removal.
        File.Delete(Path.Combine(payload, "Uninstall-ECHO.ps1"));
        Post(core, "uninstall:zh-CN");
        Assert.StartsWith("删除 ECHO 日本版: ", Window.Answer("Yes"));
        Assert.StartsWith("删除 ECHO 日本版: ", Window.Answer("OK"));
        Assert.Equal(copies, Directory.GetFiles(Path.GetTempPath(), "ECHO-JP-remove-*"));
        Assert.True(Directory.Exists(data) && File.Exists(shortcut) && !service.HasExited);
    }
}

/*
 * Drives the program in-process through Window, acting as the page with the WebView2 stub's calls.
 * The link test checks that links within the app's origin load in the view, that outside web and
 * mail links each bring a message box, and that other addresses and calls not made by the user
 * change nothing. The full-screen test follows the form through home-page messages, page elements
 * and the launcher page. The remaining tests check that the window ends when its service process
 * is killed and that the system-menu command opens a single launcher, which closes when it goes
 * home.
 */
using System;
using System.Diagnostics;
using System.Drawing;
using System.Threading;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;
using Xunit;

public class WindowTests
{
    /// <summary>
    /// Matches the prefix that Service.Serve listens on.
    /// </summary>
    private const string App = "http://127.0.0.1:18792/";

    [Fact]
    public void LinksStayInTheAppOrGoToTheShell()
    {
        Window window = new Window();
        try
        {
            window.Loaded("index.html");
            CoreWebView2 core = window.Core;
            window.Do(() => core.FollowLink(App + "launcher/index.html"));
            window.Loaded("launcher/index.html");
            foreach (string link in new[] { "https://example.com/", "mailto:someone@example.com" })
            {
                // FollowLink only queues the navigation, so Do returns before the program judges
                // it, and Answer then polls until the resulting box appears.
                window.Do(() => core.FollowLink(link));
                Assert.StartsWith("ECHO: ", Window.Answer("OK"));
            }
            // RequestNewWindow raises its event synchronously, and a message box shown by the
            // handler would block Invoke, so the request is queued with BeginInvoke.
            window.Form.BeginInvoke((Action)(() => core.RequestNewWindow("https://example.com/", true)));
            Assert.StartsWith("ECHO: ", Window.Answer("OK"));
            foreach (string link in new[] { "http://127.0.0.1:8080/", "http://localhost/", "ftp://example.com/", "http://user@127.0.0.1:18792/index.html" })
            {
                window.Do(() => core.FollowLink(link));
            }
            // Navigate is not user-initiated, unlike FollowLink.
            window.Do(() => core.Navigate("https://example.com/"));
            window.Do(() => core.RequestNewWindow("https://example.com/", false));
            window.Do(() => core.RequestNewWindow(App + "index.html", false));
            // Runs after every navigation queued above has raised NavigationStarting, so each one
            // has been handled before the checks.
            window.Do(() => { });
            Assert.False(Window.Showing());
            Assert.Equal(App + "launcher/index.html", core.Source);
            // A user-initiated new window for the home page is expected to load in this same view.
            window.Do(() => core.RequestNewWindow(App + "index.html", true));
            window.Loaded("index.html");
        }
        finally
        {
            window.Close();
        }
    }

    [Fact]
    public void FullScreenFollowsTheHomePageItsKeysAndElements()
    {
        Window window = new Window();
        try
        {
            CoreWebView2 core = window.Core;
            window.Loaded("index.html");
            // FullScreen means a borderless form whose bounds equal its screen's.
            Assert.True(window.FullScreen);
            window.Do(() => core.PostWebMessage("toggle-window-fullscreen"));
            Assert.False(window.FullScreen);
            window.Do(() => core.PostWebMessage("toggle-window-fullscreen"));
            Assert.True(window.FullScreen);
            window.Do(() => core.PostWebMessage("leave-window-fullscreen"));
            Assert.False(window.FullScreen);

            window.Do(() => core.SetFullScreenElement(true));
            Assert.True(window.FullScreen);
            window.Do(() => core.SetFullScreenElement(false));
            Assert.False(window.FullScreen);
            // With the window made full screen first, setting and then clearing an element leaves
            // it full screen, so clearing an element returns the form to the state it had before
            // the element.
            window.Do(() => core.PostWebMessage("toggle-window-fullscreen"));
            window.Do(() => core.SetFullScreenElement(true));
            window.Do(() => core.SetFullScreenElement(false));
            Assert.True(window.FullScreen);

            window.Do(() => core.FollowLink(App + "launcher/index.html"));
            window.Loaded("launcher/index.html");
            Size area = Screen.PrimaryScreen.WorkingArea.Size;
            // The launcher page gets a sizable normal window clamped to the working area: a
            // 1920×1080 area gives 1360×920, and a 1280×720 one gives 1280×720.
            Assert.Equal(new Size(Math.Min(1360, area.Width), Math.Min(920, area.Height)), window.Form.Size);
            Assert.Equal(FormBorderStyle.Sizable, window.Form.FormBorderStyle);
            Assert.Equal(FormWindowState.Normal, window.Form.WindowState);
            // On the launcher page the toggle does not bring full screen.
            window.Do(() => core.PostWebMessage("toggle-window-fullscreen"));
            Assert.False(window.FullScreen);
        }
        finally
        {
            window.Close();
        }
    }

    [Fact]
    public void WindowFollowsTheService()
    {
        // The window is given this child's ID as its service and is expected to end once the child
        // is gone.
        Process service = Process.Start(new ProcessStartInfo("sleep", "60") { UseShellExecute = false });
        Window window = new Window(service: service.Id.ToString());
        window.Loaded("index.html");
        using (EventWaitHandle activate = new EventWaitHandle(false, EventResetMode.AutoReset, "Local\\Ixnera.EchoJP.Activate"))
        {
            // Without a window manager under Xvfb a window is neither minimized nor raised, so what
            // shows here is that the watch takes the signal.
            activate.Set();
            Thread.Sleep(1000);
            // An auto-reset event stays set until one wait takes it, so a false result here means
            // the program's wait already consumed the signal.
            Assert.False(activate.WaitOne(0));
        }
        service.Kill();
        // Ended allows ten seconds for the program thread to finish after the kill.
        Assert.True(window.Ended());
    }

    [Fact]
    public void LauncherOpensFromTheSystemMenu()
    {
        Window window = new Window();
        try
        {
            window.Loaded("index.html");
            window.Command();
            Form launcher = Window.Until(() => window.Get<Form>("launcherWindow"));
            Assert.Equal("ECHO Launcher", launcher.Text);
            CoreWebView2 core = Window.Until(() => ((WebView2)launcher.Controls[0]).CoreWebView2);
            Window.Until(() => core.Source == App + "launcher/index.html");
            window.Command();
            // A second command reuses the open launcher instead of creating another one.
            Assert.Same(launcher, window.Get<Form>("launcherWindow"));

            // The main form leaves full screen first, so the later check shows that going home
            // restores it.
            window.Do(() => window.Core.PostWebMessage("leave-window-fullscreen"));
            window.Do(() => core.Navigate(App + "index.html"));
            // Neither a non-user Navigate to the home page nor a user link that differs by a
            // trailing "?" closes the launcher.
            window.Do(() => core.FollowLink(App + "index.html?"));
            window.Do(() => { });
            Assert.False(launcher.IsDisposed);
            Assert.False(window.FullScreen);
            window.Do(() => core.FollowLink(App + "index.html"));
            // Only a user link to exactly the home address disposes the launcher and puts the main
            // form back in full screen.
            Window.Until(() => launcher.IsDisposed);
            Assert.True(window.FullScreen);

            window.Do(() => window.Core.FollowLink(App + "launcher/index.html"));
            window.Loaded("launcher/index.html");
            window.Command();
            window.Do(() => { });
            // With the main view itself on the launcher page, the command opens no launcher form
            // and the field stays null.
            Assert.Null(window.Get<Form>("launcherWindow"));
        }
        finally
        {
            window.Close();
        }
    }
}

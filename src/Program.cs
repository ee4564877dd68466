/*
 * Hosts a local web app in a WinForms window that lives only as long as a separate service
 * process. Main reads that process's id from the environment, and the form polls it every 400 ms:
 * it closes when the process exits and comes to the front when a named event is signaled. Once the
 * form is shown, it builds a WebView2 environment in a per-user profile, sets a session cookie and
 * loads the loopback home page. Navigation off the loopback origin is cancelled, and user-started
 * links go to the system shell. A system-menu item opens a second window for the launcher page,
 * which can start a PowerShell uninstall script, while the home page and element fullscreen drive
 * a borderless fullscreen mode that saves and restores the earlier window state.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Drawing;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Threading;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;

[assembly: AssemblyTitle("ECHO")]
[assembly: AssemblyDescription("企業向け AI ワークスペース")]
[assembly: AssemblyCompany("Ixnera Inc.")]
[assembly: AssemblyProduct("ECHO")]
[assembly: AssemblyCopyright("Copyright 2026 Ixnera Inc.")]
[assembly: AssemblyFileVersion("0.5.0.0")]

internal sealed class Desktop : Form
{
    /// <summary>
    /// Custom system-menu command id. Its low four bits are zero, so it still matches after WndProc
    /// masks WParam with 0xFFF0.
    /// </summary>
    private const int LauncherCommand = 0x1E00;
    /// <summary>
    /// Launcher form while it is open. Its FormClosed handler sets this back to null, so
    /// OpenLauncher builds a fresh window next time.
    /// </summary>
    private Form launcherWindow;
    /// <summary>
    /// Assigned only after the main view is ready. WndProc ignores the launcher command while this
    /// is null, and the launcher view reuses it so both views share one profile.
    /// </summary>
    private CoreWebView2Environment webEnvironment;
    [DllImport("user32.dll")] private static extern IntPtr GetSystemMenu(IntPtr window, bool revert);
    [DllImport("user32.dll", CharSet = CharSet.Unicode)] private static extern bool AppendMenu(IntPtr menu, uint flags, UIntPtr id, string label);
    [DllImport("user32.dll")] private static extern bool SetProcessDpiAwarenessContext(IntPtr context);
    private readonly WebView2 view = new WebView2();
    private readonly Process service;
    private readonly Uri home = new Uri("http://127.0.0.1:18792/index.html");
    private readonly Uri launcher = new Uri("http://127.0.0.1:18792/launcher/index.html");
    /// <summary>
    /// Named auto-reset event in the session namespace. Setting it from another process asks this
    /// window to come forward, and the timer consumes each signal with WaitOne(0).
    /// </summary>
    private readonly EventWaitHandle activate = new EventWaitHandle(false, EventResetMode.AutoReset, "Local\\Ixnera.EchoJP.Activate");
    private readonly System.Windows.Forms.Timer watch = new System.Windows.Forms.Timer();
    private readonly Label status = new Label();
    /// <summary>
    /// Captured once at startup. The uninstall script is copied from this folder, and the folder
    /// path is handed to that script.
    /// </summary>
    private readonly string payload = Environment.CurrentDirectory;
    /// <summary>
    /// Set in OnFormClosing. Async continuations and event handlers check it so they stop acting on
    /// a form that is going away.
    /// </summary>
    private bool closing;
    private bool homePage;
    /// <summary>
    /// SetWindowFullScreen returns early when asked for the state stored here, so repeated requests
    /// do nothing.
    /// </summary>
    private bool windowFullScreen;
    /// <summary>
    /// Window fullscreen state saved when a page element enters fullscreen, so leaving element
    /// fullscreen returns the window to that state.
    /// </summary>
    private bool fullScreenBeforeElement;
    /// <summary>
    /// These three fields are written when borderless mode is entered and read back when it is
    /// left.
    /// </summary>
    private FormWindowState beforeFullScreen;
    private FormBorderStyle previousBorder;
    private Rectangle previousBounds;
    private string installationId;

    private Desktop(Process parent)
    {
        service = parent;
        Text = "ECHO";
        Icon = Icon.ExtractAssociatedIcon(Application.ExecutablePath);
        BackColor = Color.FromArgb(8, 9, 17);
        ForeColor = Color.White;
        StartPosition = FormStartPosition.CenterScreen;
        Size workArea = Screen.PrimaryScreen.WorkingArea.Size;
        // Size is clamped to the primary work area. For example, a 1280x720 work area gives a
        // 1280x720 window and a 760x520 minimum.
        Size = new Size(Math.Min(1360, workArea.Width), Math.Min(920, workArea.Height));
        MinimumSize = new Size(Math.Min(760, workArea.Width), Math.Min(520, workArea.Height));
        view.Dock = DockStyle.Fill;
        view.DefaultBackgroundColor = BackColor;
        status.Text = "ECHO";
        status.Font = new Font("Segoe UI Light", 32F);
        status.Dock = DockStyle.Fill;
        status.TextAlign = ContentAlignment.MiddleCenter;
        // The status label is added before the view, so it sits on top and covers the view until
        // the first successful navigation hides it.
        Controls.Add(status);
        Controls.Add(view);
        // WebView2 setup waits until Shown, so the form has a handle and is on screen first.
        Shown += InitializeView;
        watch.Interval = 400;
        watch.Tick += (s, e) =>
        {
            // When the service process has exited, the window closes with it.
            if (service.HasExited)
            {
                Close();
                return;
            }
            if (activate.WaitOne(0))
            {
                // A minimized window is restored first so that it is actually visible when brought
                // forward.
                if (WindowState == FormWindowState.Minimized)
                {
                    WindowState = FormWindowState.Normal;
                }
                Activate();
                BringToFront();
            }
        };
        watch.Start();
    }

    protected override void OnHandleCreated(EventArgs e)
    {
        base.OnHandleCreated(e);
        // Passing false returns the window's own copy of the system menu, which can be edited.
        IntPtr menu = GetSystemMenu(Handle, false);
        if (menu != IntPtr.Zero)
        {
            // Flag 0x800 is MF_SEPARATOR; it adds a separator line above the launcher item.
            AppendMenu(menu, 0x800, UIntPtr.Zero, null);
            AppendMenu(menu, 0, new UIntPtr(LauncherCommand), "ECHO Launcher");
        }
    }

    protected override void WndProc(ref Message message)
    {
        // 0x112 is WM_SYSCOMMAND. Windows uses the low four bits of wParam internally, so they are
        // masked off. The command is always swallowed, even when no launcher opens.
        if (message.Msg == 0x112 && (message.WParam.ToInt64() & 0xFFF0L) == LauncherCommand)
        {
            // No launcher opens while closing, before the environment exists, or while the main
            // view already shows the launcher page.
            if (!closing && webEnvironment != null && view.Source != launcher)
            {
                OpenLauncher();
            }
            return;
        }
        base.WndProc(ref message);
    }

    private async void OpenLauncher()
    {
        // Only one launcher window exists at a time; a repeat request just activates it.
        if (launcherWindow != null)
        {
            launcherWindow.Activate();
            return;
        }
        Form window = new Form
        {
            Text = "ECHO Launcher",
            Icon = Icon,
            BackColor = BackColor,
            StartPosition = FormStartPosition.CenterParent,
            Size = Size
        };
        WebView2 launcherView = new WebView2
        {
            Dock = DockStyle.Fill,
            DefaultBackgroundColor = BackColor
        };
        // Assigned before the await, so a second menu click during setup activates this window
        // instead of creating another.
        launcherWindow = window;
        window.FormClosed += (s, e) => launcherWindow = null;
        window.Controls.Add(launcherView);
        window.Show(this);
        try
        {
            await launcherView.EnsureCoreWebView2Async(webEnvironment);
            // The window or the app may have closed while the view was initializing.
            if (window.IsDisposed || closing)
            {
                return;
            }
            CoreWebView2 core = launcherView.CoreWebView2;
            core.Settings.AreDevToolsEnabled = false;
            core.Settings.IsStatusBarEnabled = false;
            core.WebMessageReceived += ManageInstallation;
            core.NewWindowRequested += (sender, e) => e.Handled = true;
            // Only the exact launcher URL may load. A user-started move to the home page closes
            // the launcher and puts the main window into fullscreen. BeginInvoke runs this after
            // the event handler returns.
            core.NavigationStarting += (sender, e) =>
            {
                Uri destination;
                if (Uri.TryCreate(e.Uri, UriKind.Absolute, out destination) && destination == launcher)
                {
                    return;
                }
                e.Cancel = true;
                if (destination == home && e.IsUserInitiated)
                {
                    window.BeginInvoke((Action)(() =>
                    {
                        window.Close();
                        Activate();
                        SetWindowFullScreen(true);
                    }));
                }
            };
            core.Navigate(launcher.AbsoluteUri);
        }
        catch (Exception ex)
        {
            // A setup failure closes the half-built launcher and reports the error, unless the app
            // is already shutting down.
            if (!window.IsDisposed && !closing)
            {
                window.Close();
                MessageBox.Show(this, ex.Message, "ECHO Launcher", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }
    }

    private void SetWindowFullScreen(bool enter)
    {
        // This guard keeps a repeated enter from overwriting the saved state with fullscreen
        // values.
        if (enter == windowFullScreen)
        {
            return;
        }
        windowFullScreen = enter;
        if (enter)
        {
            Rectangle screen = Screen.FromControl(this).Bounds;
            beforeFullScreen = WindowState;
            previousBorder = FormBorderStyle;
            // For a maximized or minimized window, RestoreBounds supplies the normal-state
            // rectangle to return to later.
            previousBounds = WindowState == FormWindowState.Normal ? Bounds : RestoreBounds;
            // The window switches to Normal first, so the screen-sized Bounds apply to the
            // normal-state window.
            WindowState = FormWindowState.Normal;
            FormBorderStyle = FormBorderStyle.None;
            Bounds = screen;
        }
        else
        {
            // Border and bounds are restored in the normal state, then the saved state is
            // reapplied. For example, a maximized window comes back maximized, with its old normal
            // bounds kept.
            WindowState = FormWindowState.Normal;
            FormBorderStyle = previousBorder;
            Bounds = previousBounds;
            WindowState = beforeFullScreen;
        }
    }

    private void HandleWindowKey(object sender, CoreWebView2WebMessageReceivedEventArgs args)
    {
        Uri source;
        // Only string messages from the app's home page count, and only while the home page is
        // marked as loaded.
        if (!homePage || closing || !Uri.TryCreate(args.Source, UriKind.Absolute, out source) || !IsApp(source) || source.AbsolutePath != home.AbsolutePath)
        {
            return;
        }
        string message;
        try
        {
            // TryGetWebMessageAsString throws for non-string messages, so those are ignored.
            message = args.TryGetWebMessageAsString();
        }
        catch
        {
            return;
        }
        if (message == "toggle-window-fullscreen")
        {
            SetWindowFullScreen(!windowFullScreen);
        }
        else if (message == "leave-window-fullscreen")
        {
            SetWindowFullScreen(false);
        }
    }

    private bool IsApp(Uri url)
    {
        // Path is not compared, so any path on the loopback server counts as part of the app.
        return url.Scheme == home.Scheme && url.Host == home.Host && url.Port == home.Port && url.UserInfo.Length == 0;
    }

    private static void OpenLink(Uri url)
    {
        // Because && binds tighter than ||, this rejects any scheme other than the three listed,
        // and also any loopback URL.
        if (url.Scheme != "https" && url.Scheme != "http" && url.Scheme != "mailto" || url.IsLoopback)
        {
            return;
        }
        try
        {
            Process.Start(new ProcessStartInfo(url.AbsoluteUri) { UseShellExecute = true });
        }
        catch (Exception ex)
        {
            MessageBox.Show(ex.Message, "ECHO");
        }
    }

    private void ManageInstallation(object sender, CoreWebView2WebMessageReceivedEventArgs args)
    {
        Uri source;
        // This handler is attached to both views but acts only on messages from the launcher
        // page's path.
        if (!Uri.TryCreate(args.Source, UriKind.Absolute, out source) || !IsApp(source) || source.AbsolutePath != launcher.AbsolutePath || closing)
        {
            return;
        }
        string message;
        try
        {
            message = args.TryGetWebMessageAsString();
        }
        catch
        {
            return;
        }
        // Three exact messages pick the dialog language, and any other message is ignored. The
        // confirmation then defaults to No.
        bool zh = message == "uninstall:zh-CN";
        bool en = message == "uninstall:en";
        if (!zh && !en && message != "uninstall:ja")
        {
            return;
        }
        string title = zh ? "删除 ECHO 日本版" : en ? "Delete ECHO Japan" : "ECHO 日本版を削除";
        string body = zh ? "从这台电脑删除日本版、桌面快捷方式、日程、聊天、画布、设置和已保存的 API 密钥？此操作无法撤销。线上账户和自行导出的文件会保留。" : en ? "Delete this app, its shortcut, schedules, chats, canvases, settings and saved API keys from this PC? This cannot be undone. Your online account and exported files are kept." : "この PC から日本版アプリ、ショートカット、予定、チャット、キャンバス、設定、保存済みの API キーを削除しますか？ 元に戻せません。オンラインアカウントとエクスポート済みのファイルは残ります。";
        if (MessageBox.Show(launcherWindow ?? this, body, title, MessageBoxButtons.YesNo, MessageBoxIcon.Warning, MessageBoxDefaultButton.Button2) != DialogResult.Yes)
        {
            return;
        }
        // A GUID-named copy in the temp folder keeps the script's file name unique, and File.Copy
        // refuses to overwrite.
        string remover = Path.Combine(Path.GetTempPath(), "ECHO-JP-remove-" + Guid.NewGuid() + ".ps1");
        try
        {
            File.Copy(Path.Combine(payload, "Uninstall-ECHO.ps1"), remover, false);
            string shell = Path.Combine(Environment.SystemDirectory, "WindowsPowerShell\\v1.0\\powershell.exe");
            ProcessStartInfo info = new ProcessStartInfo(
                shell,
                "-NoProfile -STA -ExecutionPolicy Bypass -File \"" + remover + "\"");
            info.UseShellExecute = false;
            info.WorkingDirectory = Path.GetTempPath();
            info.CreateNoWindow = true;
            // The script receives the service process id, payload folder, language and
            // installation id as environment variables, and an inherited ECHO_REMOVE_PACKAGE value
            // is removed.
            info.EnvironmentVariables["ECHO_REMOVE_HOST"] = service.Id.ToString();
            info.EnvironmentVariables["ECHO_REMOVE_PAYLOAD"] = payload;
            info.EnvironmentVariables["ECHO_REMOVE_LANG"] = zh ? "zh-CN" : en ? "en" : "ja";
            info.EnvironmentVariables["ECHO_REMOVE_INSTALLATION"] = installationId;
            info.EnvironmentVariables.Remove("ECHO_REMOVE_PACKAGE");
            // The process handle is released at once without waiting for the script, and the
            // window then closes.
            using (Process.Start(info)) { }
            Close();
        }
        catch (Exception ex)
        {
            // On failure the temp copy is deleted before the error is shown.
            if (File.Exists(remover))
            {
                File.Delete(remover);
            }
            MessageBox.Show(this, ex.Message, title, MessageBoxButtons.OK, MessageBoxIcon.Error);
        }
    }

    private async void InitializeView(object sender, EventArgs args)
    {
        try
        {
            string profile = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Ixnera", "ECHO-JP", "WebViewProfile");
            // A null browser folder makes WebView2 use the installed runtime, with user data kept
            // in the per-user profile path.
            CoreWebView2Environment environment = await CoreWebView2Environment.CreateAsync(null, profile);
            // Closing is checked after each await because the form may have closed meanwhile.
            if (closing)
            {
                return;
            }
            await view.EnsureCoreWebView2Async(environment);
            if (closing)
            {
                return;
            }
            CoreWebView2 core = view.CoreWebView2;
            // Guid.Parse throws on a missing or malformed id. The catch below then reports the
            // error and closes the window. The id is stored in the hyphenated "D" form.
            installationId = Guid.Parse(Environment.GetEnvironmentVariable("ECHO_INSTALLATION_ID")).ToString("D");
            // Publishing the environment here enables the launcher menu command.
            webEnvironment = environment;
            core.WebMessageReceived += ManageInstallation;
            core.Settings.AreDevToolsEnabled = false;
            core.WebMessageReceived += HandleWindowKey;
            core.ContainsFullScreenElementChanged += delegate
            {
                if (core.ContainsFullScreenElement)
                {
                    fullScreenBeforeElement = windowFullScreen;
                    SetWindowFullScreen(true);
                }
                else
                {
                    SetWindowFullScreen(fullScreenBeforeElement);
                }
            };
            core.Settings.IsStatusBarEnabled = false;
            CoreWebView2CookieManager cookies = core.CookieManager;
            string session = Environment.GetEnvironmentVariable("ECHO_DESKTOP_SESSION");
            if (String.IsNullOrEmpty(session))
            {
                throw new InvalidOperationException("ECHO session is missing.");
            }
            // HttpOnly, Strict session cookie for the loopback host and root path. It is not
            // Secure because the app is served over plain http.
            CoreWebView2Cookie windowSession = cookies.CreateCookie("echo_jp_window", session, home.Host, "/");
            windowSession.IsHttpOnly = true;
            windowSession.IsSecure = false;
            windowSession.SameSite = CoreWebView2CookieSameSiteKind.Strict;
            cookies.AddOrUpdateCookie(windowSession);
            // Any URL outside the app origin is cancelled. Only user-started ones are passed on to
            // the shell.
            core.NavigationStarting += delegate(object s, CoreWebView2NavigationStartingEventArgs e)
            {
                Uri destination;
                if (Uri.TryCreate(e.Uri, UriKind.Absolute, out destination) && IsApp(destination))
                {
                    return;
                }

                e.Cancel = true;
                if (destination != null && e.IsUserInitiated)
                {
                    OpenLink(destination);
                }
            };
            core.NewWindowRequested += delegate(object s, CoreWebView2NewWindowRequestedEventArgs e)
            {
                // No popup window is ever created. User-started app URLs load in the main view,
                // and other URLs go to the shell.
                e.Handled = true;
                Uri destination;
                if (!e.IsUserInitiated || !Uri.TryCreate(e.Uri, UriKind.Absolute, out destination))
                {
                    return;
                }
                if (IsApp(destination))
                {
                    core.Navigate(destination.AbsoluteUri);
                }
                else
                {
                    OpenLink(destination);
                }
            };
            core.NavigationCompleted += delegate(object s, CoreWebView2NavigationCompletedEventArgs e)
            {
                if (e.IsSuccess)
                {
                    Uri current;
                    // Fullscreen changes only when home-ness changes. For example, going from home
                    // to another page gives atHome false against homePage true, so the window
                    // leaves fullscreen.
                    bool atHome = Uri.TryCreate(core.Source, UriKind.Absolute, out current) && IsApp(current) && current.AbsolutePath == home.AbsolutePath;
                    if (atHome != homePage)
                    {
                        SetWindowFullScreen(atHome);
                    }
                    homePage = atHome;
                    status.Visible = false;
                    view.Focus();
                }
                else if (!closing && status.Visible && e.WebErrorStatus != CoreWebView2WebErrorStatus.OperationCanceled)
                {
                    status.Text = "ECHO を読み込めませんでした。アプリを再起動してください。";
                }
            };
            core.Navigate(home.AbsoluteUri);
        }
        catch (Exception ex)
        {
            // Any setup error shows a message naming the WebView2 runtime and closes the window.
            if (!closing)
            {
                MessageBox.Show(this, "デスクトップ画面を起動できません。Microsoft Edge WebView2 Runtime をインストールまたは修復してから再起動してください。\n\n" + ex.Message, "ECHO", MessageBoxButtons.OK, MessageBoxIcon.Error);
                Close();
            }
        }
    }
    protected override void OnFormClosing(FormClosingEventArgs e)
    {
        // The flag is set before the timer stops, so pending async work sees the shutdown.
        closing = true;
        watch.Stop();
        base.OnFormClosing(e);
    }
    protected override void Dispose(bool disposing)
    {
        if (disposing)
        {
            watch.Dispose();
            activate.Dispose();
        }
        base.Dispose(disposing);
    }
    [STAThread]
    private static void Main()
    {
        // -4 is DPI_AWARENESS_CONTEXT_PER_MONITOR_AWARE_V2. It must be set before any window is
        // created.
        SetProcessDpiAwarenessContext(new IntPtr(-4));
        Application.EnableVisualStyles();
        Application.SetCompatibleTextRenderingDefault(false);
        try
        {
            // The WebView2 loader DLL is loaded from the application's own folder.
            CoreWebView2Environment.SetLoaderDllFolderPath(AppDomain.CurrentDomain.BaseDirectory);
            // A missing or non-numeric service id throws and ends up in the error box below.
            int parent = Int32.Parse(Environment.GetEnvironmentVariable("ECHO_SERVICE_PID"));
            // Both the process handle and the form are disposed when the message loop ends.
            using (Process service = Process.GetProcessById(parent))
            using (Desktop window = new Desktop(service))
            {
                Application.Run(window);
            }
        }
        catch (Exception ex)
        {
            MessageBox.Show(ex.Message, "ECHO", MessageBoxButtons.OK, MessageBoxIcon.Error);
        }
    }
}

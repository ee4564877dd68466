using System;
using System.Diagnostics;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;
using Xunit;

// Starts the program through the ECHO assembly's own Main on an STA thread, with the environment
// that the service sets, against the service stand-in's own serving code.
internal sealed class Window
{
    internal static readonly string Session = Guid.NewGuid().ToString();
    private static readonly Assembly program = Assembly.Load("ECHO");
    private readonly Thread thread;
    private Form form;

    static Window()
    {
        Service.Serve(Session);
    }

    // An empty value leaves the variable out.
    internal Window(string session = null, string installation = null, string service = null)
    {
        Environment.SetEnvironmentVariable("ECHO_SERVICE_PID", service ?? Process.GetCurrentProcess().Id.ToString());
        Environment.SetEnvironmentVariable("ECHO_INSTALLATION_ID", installation ?? Guid.NewGuid().ToString());
        Environment.SetEnvironmentVariable("ECHO_DESKTOP_SESSION", session ?? Session);
        thread = new Thread(() => program.EntryPoint.Invoke(null, null));
        thread.SetApartmentState(ApartmentState.STA);
        thread.Start();
    }

    internal Form Form
    {
        get { return form ?? (form = Until(() => Application.OpenForms.Cast<Form>().FirstOrDefault(f => f.GetType().Name == "Desktop"))); }
    }

    internal static T Until<T>(Func<T> probe)
    {
        for (int i = 0; i < 200; i++)
        {
            T value = probe();
            if (!Equals(value, default(T)))
            {
                return value;
            }
            Thread.Sleep(50);
        }
        throw new TimeoutException();
    }

    internal T Get<T>(string field)
    {
        return (T)Form.GetType().GetField(field, BindingFlags.NonPublic | BindingFlags.Instance).GetValue(Form);
    }

    internal CoreWebView2 Core
    {
        get { return Until(() => Get<Microsoft.Web.WebView2.WinForms.WebView2>("view").CoreWebView2); }
    }

    internal bool FullScreen
    {
        get { return (bool)Form.Invoke((Func<bool>)(() => Form.FormBorderStyle == FormBorderStyle.None && Form.Bounds == Screen.FromControl(Form).Bounds)); }
    }

    // Waits for the page to load and for the window to take what that load gives it.
    internal void Loaded(string page)
    {
        Until(() => Core.Source == "http://127.0.0.1:18792/" + page);
        Form.Invoke((Action)(() => { }));
    }

    // Delivers the system menu's "ECHO Launcher" command as Windows does.
    internal void Command()
    {
        Message message = Message.Create(Form.Handle, 0x112, new IntPtr(0x1E00), IntPtr.Zero);
        Do(() => typeof(Form).GetMethod("WndProc", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(Form, new object[] { message }));
    }

    internal void Do(Action action)
    {
        Form.Invoke(action);
    }

    // Answers the message box that the program shows, by its button, and gives its title and text.
    internal static string Answer(string button)
    {
        Button answer = Until(() => Application.OpenForms.Cast<Form>().Where(f => f.GetType().Name == "MessageBoxForm").SelectMany(f => f.Controls.OfType<Button>()).FirstOrDefault(b => b.Text.Replace("&", "") == button));
        Form box = answer.FindForm();
        string said = box.Text + ": " + box.GetType().GetField("msgbox_text", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(box);
        box.Invoke((Action)answer.PerformClick);
        return said;
    }

    internal static bool Showing()
    {
        return Application.OpenForms.Cast<Form>().Any(f => f.GetType().Name == "MessageBoxForm");
    }

    internal bool Ended()
    {
        return thread.Join(10000);
    }

    internal void Close()
    {
        if (thread.IsAlive)
        {
            Form.BeginInvoke((Action)Form.Close);
            Assert.True(Ended());
        }
    }
}

// Stand-in for the local service that starts the ECHO window in the installed product: it serves
// the app's pages on 127.0.0.1:18792 to the window's session alone, starts ECHO.exe from the
// payload folder named on its command line, and exits when the window's process exits.
using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Text;
using System.Threading;

public static class Service
{
    public static HttpListener Serve(string session)
    {
        HttpListener listener = new HttpListener();
        listener.Prefixes.Add("http://127.0.0.1:18792/");
        listener.Start();
        new Thread(() =>
        {
            while (listener.IsListening)
            {
                HttpListenerContext context;
                try
                {
                    context = listener.GetContext();
                }
                catch (Exception)
                {
                    return;
                }
                string path = context.Request.Url.AbsolutePath;
                string title = path == "/index.html" ? "ECHO" : path == "/launcher/index.html" ? "ECHO Launcher" : null;
                Cookie cookie = context.Request.Cookies["echo_jp_window"];
                context.Response.StatusCode = title == null ? 404 : cookie == null || cookie.Value != session ? 403 : 200;
                byte[] page = Encoding.UTF8.GetBytes(context.Response.StatusCode != 200 ? "" :
                    "<!DOCTYPE html>\n<html><head><meta charset=\"utf-8\"><title>" + title + "</title></head>\n<body><h1>" + title + "</h1></body></html>\n");
                context.Response.ContentType = "text/html; charset=utf-8";
                context.Response.OutputStream.Write(page, 0, page.Length);
                context.Response.Close();
            }
        }) { IsBackground = true }.Start();
        return listener;
    }

    private static void Main(string[] args)
    {
        string session = Guid.NewGuid().ToString();
        string payload = Path.GetFullPath(args[0]);
        using (Serve(session))
        {
            ProcessStartInfo info = new ProcessStartInfo(Path.Combine(payload, "ECHO.exe"));
            info.UseShellExecute = false;
            info.WorkingDirectory = payload;
            info.EnvironmentVariables["ECHO_SERVICE_PID"] = Process.GetCurrentProcess().Id.ToString();
            info.EnvironmentVariables["ECHO_INSTALLATION_ID"] = Guid.NewGuid().ToString();
            info.EnvironmentVariables["ECHO_DESKTOP_SESSION"] = session;
            using (Process window = Process.Start(info))
            {
                window.WaitForExit();
            }
        }
    }
}

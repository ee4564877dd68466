// Stand-in for the WebView2 runtime and its WinForms control, for builds off Windows where the
// Edge runtime cannot load. It renders no page and runs no script: it fetches each page with an
// HTTP GET, raises the control's events on the UI thread, and paints the address it holds. What
// a page or its user does is done by calling FollowLink, RequestNewWindow, PostWebMessage and
// SetFullScreenElement.
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Net.Http;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace Microsoft.Web.WebView2.Core
{
    public enum CoreWebView2WebErrorStatus { Unknown, CannotConnect, ErrorHttpInvalidServerResponse, OperationCanceled }

    public enum CoreWebView2CookieSameSiteKind { Strict }

    public sealed class CoreWebView2Environment
    {
        internal readonly List<CoreWebView2Cookie> Cookies = new List<CoreWebView2Cookie>();

        /// <summary>
        /// The folder is ignored in this stub, while in WebView2 this call sets the folder where
        /// the loader DLL is looked for.
        /// </summary>
        public static void SetLoaderDllFolderPath(string folder) { }

        public static Task<CoreWebView2Environment> CreateAsync(string browserExecutableFolder, string userDataFolder)
        {
            Directory.CreateDirectory(userDataFolder);
            return Task.FromResult(new CoreWebView2Environment());
        }
    }

    public sealed class CoreWebView2Settings
    {
        /// <summary>
        /// Both settings start false in this stub and are never read, while WebView2 starts them
        /// true and applies them to the page.
        /// </summary>
        public bool AreDevToolsEnabled { get; set; }
        public bool IsStatusBarEnabled { get; set; }
    }

    public sealed class CoreWebView2Cookie
    {
        internal CoreWebView2Cookie(string name, string value, string domain, string path)
        {
            Name = name;
            Value = value;
            Domain = domain;
            Path = path;
        }
        public string Name { get; }
        public string Value { get; }
        public string Domain { get; }
        public string Path { get; }
        public bool IsHttpOnly { get; set; }
        public bool IsSecure { get; set; }
        public CoreWebView2CookieSameSiteKind SameSite { get; set; }
    }

    public sealed class CoreWebView2CookieManager
    {
        private readonly List<CoreWebView2Cookie> store;
        internal CoreWebView2CookieManager(List<CoreWebView2Cookie> store) { this.store = store; }

        public CoreWebView2Cookie CreateCookie(string name, string value, string domain, string path)
        {
            return new CoreWebView2Cookie(name, value, domain, path);
        }

        public void AddOrUpdateCookie(CoreWebView2Cookie cookie)
        {
            store.RemoveAll(c => c.Name == cookie.Name && c.Domain == cookie.Domain && c.Path == cookie.Path);
            store.Add(cookie);
        }
    }

    public sealed class CoreWebView2NavigationStartingEventArgs : EventArgs
    {
        internal CoreWebView2NavigationStartingEventArgs(string uri, bool user) { Uri = uri; IsUserInitiated = user; }
        public string Uri { get; }
        public bool IsUserInitiated { get; }
        public bool Cancel { get; set; }
    }

    public sealed class CoreWebView2NavigationCompletedEventArgs : EventArgs
    {
        internal CoreWebView2NavigationCompletedEventArgs(CoreWebView2WebErrorStatus? error) { IsSuccess = error == null; WebErrorStatus = error ?? CoreWebView2WebErrorStatus.Unknown; }
        public bool IsSuccess { get; }
        public CoreWebView2WebErrorStatus WebErrorStatus { get; }
    }

    public sealed class CoreWebView2NewWindowRequestedEventArgs : EventArgs
    {
        internal CoreWebView2NewWindowRequestedEventArgs(string uri, bool user) { Uri = uri; IsUserInitiated = user; }
        public string Uri { get; }
        public bool IsUserInitiated { get; }
        public bool Handled { get; set; }
    }

    public sealed class CoreWebView2WebMessageReceivedEventArgs : EventArgs
    {
        private readonly string message;
        internal CoreWebView2WebMessageReceivedEventArgs(string source, string message) { Source = source; this.message = message; }
        public string Source { get; }
        public string TryGetWebMessageAsString() { return message; }
    }

    public sealed class CoreWebView2
    {
        private static readonly HttpClient client = new HttpClient();
        private readonly CoreWebView2Environment environment;
        private readonly Control host;

        internal CoreWebView2(CoreWebView2Environment environment, Control host)
        {
            this.environment = environment;
            this.host = host;
            CookieManager = new CoreWebView2CookieManager(environment.Cookies);
        }

        public event EventHandler<CoreWebView2NavigationStartingEventArgs> NavigationStarting;
        public event EventHandler<CoreWebView2NavigationCompletedEventArgs> NavigationCompleted;
        public event EventHandler<CoreWebView2NewWindowRequestedEventArgs> NewWindowRequested;
        public event EventHandler<CoreWebView2WebMessageReceivedEventArgs> WebMessageReceived;
        public event EventHandler<object> ContainsFullScreenElementChanged;

        public CoreWebView2Settings Settings { get; } = new CoreWebView2Settings();
        public CoreWebView2CookieManager CookieManager { get; }
        public string Source { get; private set; }
        public bool ContainsFullScreenElement { get; private set; }

        public void Navigate(string uri)
        {
            Load(uri, false);
        }

        // The page side: what a page's script or its user would do.
        public void FollowLink(string uri)
        {
            Load(uri, true);
        }

        public void RequestNewWindow(string uri, bool userInitiated)
        {
            NewWindowRequested?.Invoke(this, new CoreWebView2NewWindowRequestedEventArgs(uri, userInitiated));
        }

        public void PostWebMessage(string message)
        {
            WebMessageReceived?.Invoke(this, new CoreWebView2WebMessageReceivedEventArgs(Source, message));
        }

        public void SetFullScreenElement(bool contains)
        {
            ContainsFullScreenElement = contains;
            ContainsFullScreenElementChanged?.Invoke(this, null);
        }

        private void Load(string uri, bool user)
        {
            // The events come after Navigate returns, from the UI thread's message loop, and the
            // page is fetched off that thread.
            host.BeginInvoke((Action)(() =>
            {
                CoreWebView2NavigationStartingEventArgs starting = new CoreWebView2NavigationStartingEventArgs(uri, user);
                NavigationStarting?.Invoke(this, starting);
                if (starting.Cancel)
                {
                    NavigationCompleted?.Invoke(this, new CoreWebView2NavigationCompletedEventArgs(CoreWebView2WebErrorStatus.OperationCanceled));
                    return;
                }
                Task.Run(() => Fetch(uri)).ContinueWith(fetched => host.BeginInvoke((Action)(() =>
                {
                    if (fetched.Result == null)
                    {
                        Source = uri;
                        host.Invalidate();
                    }
                    NavigationCompleted?.Invoke(this, new CoreWebView2NavigationCompletedEventArgs(fetched.Result));
                })));
            }));
        }

        // Gives null when the page loads, else why it did not.
        private CoreWebView2WebErrorStatus? Fetch(string uri)
        {
            HttpRequestMessage request = new HttpRequestMessage(HttpMethod.Get, uri);
            foreach (CoreWebView2Cookie cookie in environment.Cookies)
            {
                // A cookie is sent only when its Domain equals the request host exactly, so this
                // stub ignores Path, IsSecure and parent-domain matching, all of which a browser
                // applies when it chooses cookies.
                if (cookie.Domain == request.RequestUri.Host)
                {
                    request.Headers.Add("Cookie", cookie.Name + "=" + cookie.Value);
                }
            }
            try
            {
                using (HttpResponseMessage response = client.SendAsync(request).Result)
                {
                    return response.IsSuccessStatusCode ? (CoreWebView2WebErrorStatus?)null : CoreWebView2WebErrorStatus.ErrorHttpInvalidServerResponse;
                }
            }
            catch (AggregateException)
            {
                return CoreWebView2WebErrorStatus.CannotConnect;
            }
        }
    }
}

namespace Microsoft.Web.WebView2.WinForms
{
    using Microsoft.Web.WebView2.Core;

    public class WebView2 : Control
    {
        public CoreWebView2 CoreWebView2 { get; private set; }

        public Uri Source
        {
            get { return CoreWebView2?.Source == null ? null : new Uri(CoreWebView2.Source); }
        }

        public Color DefaultBackgroundColor
        {
            get { return BackColor; }
            set { BackColor = value; }
        }

        /// <summary>
        /// This stub creates the core at once and keeps the first one on a later call, whatever
        /// environment that call passes, and it has no CoreWebView2InitializationCompleted event,
        /// which WebView2 raises once its asynchronous setup ends.
        /// </summary>
        public Task EnsureCoreWebView2Async(CoreWebView2Environment environment)
        {
            if (CoreWebView2 == null)
            {
                CoreWebView2 = new CoreWebView2(environment, this);
            }
            return Task.FromResult(0);
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            base.OnPaint(e);
            TextRenderer.DrawText(e.Graphics, Source?.AbsoluteUri, Font, ClientRectangle, Color.White);
        }
    }
}

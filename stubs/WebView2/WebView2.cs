/*
 * Stand-in for the WebView2 control and runtime, which need Windows. Only the members that
 * MainForm calls exist. Navigate serves the page over an HttpListener on 127.0.0.1 (port from
 * WEBVIEW2_STANDIN_PORT) and raises WebResourceRequested for each request; an injected script gives
 * the page chrome.webview.postMessage and reports title changes and new-window links. When
 * WEBVIEW2_STANDIN_BROWSER is set, that browser is started on the local URL.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Net;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;

namespace Microsoft.Web.WebView2.Core
{
    public class WebView2RuntimeNotFoundException : Exception
    {
        public WebView2RuntimeNotFoundException(string message) : base(message) { }
    }

    public enum CoreWebView2WebResourceContext { All }

    public class CoreWebView2Environment
    {
        internal string UserDataFolder;
        internal string BrowserCommand = Environment.GetEnvironmentVariable("WEBVIEW2_STANDIN_BROWSER");

        public static Task<CoreWebView2Environment> CreateAsync(string browserExecutableFolder, string userDataFolder)
        {
            var env = new CoreWebView2Environment { UserDataFolder = userDataFolder };
            if (!string.IsNullOrWhiteSpace(env.BrowserCommand) && FindProgram(env.BrowserProgram) == null)
            {
                throw new WebView2RuntimeNotFoundException("Browser not found: " + env.BrowserProgram);
            }
            return Task.FromResult(env);
        }

        internal string BrowserProgram { get { return BrowserCommand.Trim().Split(' ')[0]; } }

        internal static string FindProgram(string program)
        {
            if (program.Contains("/")) return File.Exists(program) ? program : null;
            foreach (string dir in (Environment.GetEnvironmentVariable("PATH") ?? "").Split(':'))
            {
                if (dir.Length > 0 && File.Exists(Path.Combine(dir, program))) return Path.Combine(dir, program);
            }
            return null;
        }

        public CoreWebView2WebResourceResponse CreateWebResourceResponse(Stream content, int statusCode, string reasonPhrase, string headers)
        {
            return new CoreWebView2WebResourceResponse { Content = content, StatusCode = statusCode, ReasonPhrase = reasonPhrase, Headers = headers };
        }
    }

    public class CoreWebView2WebResourceResponse
    {
        internal Stream Content;
        internal int StatusCode;
        internal string ReasonPhrase;
        internal string Headers;
    }

    public class CoreWebView2WebResourceRequest
    {
        public string Uri { get; internal set; }
        public string Method { get; internal set; }
        public Stream Content { get; internal set; }
    }

    public class CoreWebView2WebResourceRequestedEventArgs : EventArgs
    {
        public CoreWebView2WebResourceRequest Request { get; internal set; }
        public CoreWebView2WebResourceResponse Response { get; set; }
    }

    public class CoreWebView2WebMessageReceivedEventArgs : EventArgs
    {
        internal string Message;
        public string TryGetWebMessageAsString() { return Message; }
    }

    public class CoreWebView2NewWindowRequestedEventArgs : EventArgs
    {
        public string Uri { get; internal set; }
        public bool Handled { get; set; }
    }

    public class CoreWebView2Settings
    {
        public bool AreDefaultContextMenusEnabled { get; set; }
        public bool IsStatusBarEnabled { get; set; }
        public bool AreDevToolsEnabled { get; set; }
        public bool IsZoomControlEnabled { get; set; }
    }

    public class CoreWebView2
    {
        // Gives the page chrome.webview.postMessage and reports title changes and new windows
        // to /__standin/, which the listener raises as events instead of passing to the handler.
        private const string InjectedScript = @"<script>(function(){
function send(kind,data){fetch('/__standin/'+kind,{method:'POST',body:String(data)});}
window.chrome=window.chrome||{};
window.chrome.webview={postMessage:function(m){send('message',m);}};
var title=null;setInterval(function(){if(document.title!==title){title=document.title;send('title',title);}},200);
window.open=function(u){send('newwindow',new URL(u,location.href).href);return null;};
document.addEventListener('click',function(e){var a=e.target.closest&&e.target.closest('a[target=_blank]');
if(a){e.preventDefault();send('newwindow',a.href);}},true);
})();</script>";

        private readonly Control _owner;
        private readonly List<Regex> _filters = new List<Regex>();
        private HttpListener _listener;
        private Process _browser;
        private string _origin;

        internal CoreWebView2(Control owner, CoreWebView2Environment environment)
        {
            _owner = owner;
            Environment = environment;
            Settings = new CoreWebView2Settings();
        }

        public CoreWebView2Environment Environment { get; private set; }
        public CoreWebView2Settings Settings { get; private set; }
        public string DocumentTitle { get; private set; }

        public event EventHandler<object> DocumentTitleChanged;
        public event EventHandler<CoreWebView2NewWindowRequestedEventArgs> NewWindowRequested;
        public event EventHandler<CoreWebView2WebMessageReceivedEventArgs> WebMessageReceived;
        public event EventHandler<CoreWebView2WebResourceRequestedEventArgs> WebResourceRequested;

        public void AddWebResourceRequestedFilter(string uri, CoreWebView2WebResourceContext resourceContext)
        {
            _filters.Add(new Regex("^" + Regex.Escape(uri).Replace("\\*", ".*") + "$", RegexOptions.IgnoreCase));
        }

        public void Navigate(string uri)
        {
            Uri target = new Uri(uri);
            _origin = target.GetLeftPart(UriPartial.Authority);
            string port = System.Environment.GetEnvironmentVariable("WEBVIEW2_STANDIN_PORT") ?? "8765";
            if (_listener == null)
            {
                _listener = new HttpListener();
                _listener.Prefixes.Add("http://127.0.0.1:" + port + "/");
                _listener.Start();
                var thread = new Thread(Listen) { IsBackground = true };
                thread.Start();
            }
            string localUrl = "http://127.0.0.1:" + port + target.PathAndQuery;
            Console.WriteLine("WebView2 stand-in: page served at " + localUrl);
            if (!string.IsNullOrWhiteSpace(Environment.BrowserCommand))
            {
                string args = Environment.BrowserCommand.Trim().Substring(Environment.BrowserProgram.Length);
                _browser = Process.Start(Environment.BrowserProgram, args + " --app=" + localUrl + " --user-data-dir=\"" + Environment.UserDataFolder + "\"");
            }
        }

        internal void Close()
        {
            if (_listener != null) _listener.Close();
            try { if (_browser != null && !_browser.HasExited) _browser.Kill(); } catch { }
        }

        private void Listen()
        {
            try
            {
                while (true)
                {
                    HttpListenerContext context = _listener.GetContext();
                    ThreadPool.QueueUserWorkItem(_ => Serve(context));
                }
            }
            catch (Exception) { }
        }

        private void Serve(HttpListenerContext context)
        {
            HttpListenerResponse response = context.Response;
            try
            {
                string path = context.Request.Url.AbsolutePath;
                if (path.StartsWith("/__standin/"))
                {
                    string data = new StreamReader(context.Request.InputStream, Encoding.UTF8).ReadToEnd();
                    _owner.BeginInvoke((Action)(() => RaisePageEvent(path.Substring(11), data)));
                    response.StatusCode = 204;
                    return;
                }
                var args = new CoreWebView2WebResourceRequestedEventArgs
                {
                    Request = new CoreWebView2WebResourceRequest
                    {
                        Uri = _origin + context.Request.Url.PathAndQuery,
                        Method = context.Request.HttpMethod,
                        Content = context.Request.HasEntityBody ? context.Request.InputStream : null
                    }
                };
                if (WebResourceRequested != null && _filters.Exists(f => f.IsMatch(args.Request.Uri)))
                {
                    _owner.Invoke((Action)(() => WebResourceRequested(this, args)));
                }
                if (args.Response == null)
                {
                    response.StatusCode = 404;
                    return;
                }
                WriteResponse(args.Response, response);
            }
            catch (Exception)
            {
                response.StatusCode = 500;
            }
            finally
            {
                response.Close();
            }
        }

        private static void WriteResponse(CoreWebView2WebResourceResponse source, HttpListenerResponse response)
        {
            response.StatusCode = source.StatusCode;
            response.StatusDescription = source.ReasonPhrase;
            bool html = false;
            foreach (string line in (source.Headers ?? "").Split(new[] { "\r\n" }, StringSplitOptions.RemoveEmptyEntries))
            {
                int colon = line.IndexOf(':');
                string name = line.Substring(0, colon).Trim(), value = line.Substring(colon + 1).Trim();
                if (name.Equals("Content-Type", StringComparison.OrdinalIgnoreCase))
                {
                    response.ContentType = value;
                    html = value.StartsWith("text/html");
                }
                else response.AddHeader(name, value);
            }
            var body = new MemoryStream();
            source.Content.CopyTo(body);
            byte[] bytes = body.ToArray();
            if (html)
            {
                string page = Encoding.UTF8.GetString(bytes);
                int head = page.IndexOf("<head>", StringComparison.OrdinalIgnoreCase);
                bytes = Encoding.UTF8.GetBytes(head < 0 ? InjectedScript + page : page.Insert(head + 6, InjectedScript));
            }
            response.ContentLength64 = bytes.Length;
            response.OutputStream.Write(bytes, 0, bytes.Length);
        }

        private void RaisePageEvent(string kind, string data)
        {
            if (kind == "message" && WebMessageReceived != null)
            {
                WebMessageReceived(this, new CoreWebView2WebMessageReceivedEventArgs { Message = data });
            }
            else if (kind == "title")
            {
                DocumentTitle = data;
                if (DocumentTitleChanged != null) DocumentTitleChanged(this, null);
            }
            else if (kind == "newwindow" && NewWindowRequested != null)
            {
                NewWindowRequested(this, new CoreWebView2NewWindowRequestedEventArgs { Uri = data });
            }
        }
    }
}

namespace Microsoft.Web.WebView2.WinForms
{
    public class WebView2 : Control
    {
        public Color DefaultBackgroundColor { get; set; }
        public CoreWebView2 CoreWebView2 { get; private set; }

        public Task EnsureCoreWebView2Async(CoreWebView2Environment environment)
        {
            if (CoreWebView2 == null) CoreWebView2 = new CoreWebView2(this, environment);
            return Task.FromResult(0);
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing && CoreWebView2 != null) CoreWebView2.Close();
            base.Dispose(disposing);
        }
    }
}

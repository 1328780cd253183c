/*
 * Hosts a calendar page inside a WebView2 control and serves it from the virtual host
 * calendar.local. The page HTML comes from an embedded resource, and requests to /api.php are
 * answered from calendar_data.json beside the executable. GET returns the whole stored dictionary.
 * POST actions save one day's entry, replace settings, restore a backup, or relay a fetch or post
 * to a remote http(s) server. Data-file reads and writes go through ReadDataDictionary and
 * WriteDataDictionary under one lock, and FormatJson pretty-prints every stored file. Window
 * bounds are restored in the constructor, tracked on Move and Resize, and saved when the form
 * closes.
 */
using System;
using System.IO;
using System.Text;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Windows.Forms;
using System.Web.Script.Serialization;
using System.Net;
using System.Net.Cache;
using System.Reflection;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;

namespace GeneralCalendarApp
{
    /// <summary>
    /// Main window, holding the WebView2 control, the two JSON file paths and the serializer that
    /// every JSON read and write in this class uses.
    /// </summary>
    public class MainForm : System.Windows.Forms.Form
    {
        /// <summary>
        /// Created in the constructor, but CoreWebView2 is only usable after MainForm_Load has
        /// awaited EnsureCoreWebView2Async, and the resource handler depends on that.
        /// </summary>
        private Microsoft.Web.WebView2.WinForms.WebView2 _webView;
        /// <summary>
        /// Base directory of the app domain; both JSON files live here, and the backup dialog opens
        /// here.
        /// </summary>
        private readonly string _exeDir;
        private readonly string _jsonFilePath;
        private readonly string _windowStateFilePath;
        /// <summary>
        /// MaxJsonLength is raised to int.MaxValue so that large schedule files and backup payloads
        /// stay under the serializer's length limit.
        /// </summary>
        private readonly System.Web.Script.Serialization.JavaScriptSerializer _serializer;
        /// <summary>
        /// Guards the data file. Monitor locks are re-entrant on one thread, so ReadDataDictionary
        /// and EnsureJsonDataFileExists can call WriteDataDictionary while already holding this
        /// lock.
        /// </summary>
        private readonly object _fileLock = new object();

        /// <summary>
        /// Last bounds seen while the window was Normal. SaveWindowBounds stores these when the
        /// form closes maximized or minimized, so the file keeps the size the window returns to.
        /// </summary>
        private Rectangle _lastNormalBounds;
        /// <summary>
        /// Set only when saved bounds were applied, so that MainForm_Load does not overwrite the
        /// restored _lastNormalBounds with its own baseline.
        /// </summary>
        private bool _hasRestoredWindowState;

        public MainForm()
        {
            _exeDir = AppDomain.CurrentDomain.BaseDirectory;
            _jsonFilePath = Path.Combine(_exeDir, "calendar_data.json");
            _windowStateFilePath = Path.Combine(_exeDir, "window_state.json");
            _serializer = new System.Web.Script.Serialization.JavaScriptSerializer()
            {
                MaxJsonLength = int.MaxValue
            };

            Text = "カレンダー予定表";
            AutoScaleMode = System.Windows.Forms.AutoScaleMode.Dpi;
            MinimumSize = new Size(480, 360);

            // Default size is 90% of the primary working area, capped at 1260x880 and floored at
            // 900x640. On 1920x1040, 1728x936 caps to 1260x880; on 1280x680, 1152x612 becomes
            // 1152x640.
            Rectangle work = System.Windows.Forms.Screen.PrimaryScreen.WorkingArea;
            int initialWidth = Math.Min(1260, (int)(work.Width * 0.90));
            int initialHeight = Math.Min(880, (int)(work.Height * 0.90));
            ClientSize = new Size(Math.Max(900, initialWidth), Math.Max(640, initialHeight));
            StartPosition = System.Windows.Forms.FormStartPosition.CenterScreen;

            // Runs before the form is shown, so saved bounds replace the centered default;
            // RestoreWindowBounds switches StartPosition to Manual when it applies them.
            RestoreWindowBounds();

            try
            {
                // The icon is optional: a missing resource keeps the default icon, and any load
                // error is swallowed by the empty catch.
                using (Stream iconStream = Assembly.GetExecutingAssembly().GetManifestResourceStream("app.ico"))
                {
                    if (iconStream != null)
                    {
                        Icon = new Icon(iconStream);
                    }
                }
            }
            catch { }

            // Writes the default data file on first run, before any API request can arrive; a
            // write failure here throws out of the constructor.
            EnsureJsonDataFileExists();

            _webView = new Microsoft.Web.WebView2.WinForms.WebView2()
            {
                Dock = System.Windows.Forms.DockStyle.Fill,
                DefaultBackgroundColor = Color.FromArgb(242, 244, 247)
            };
            Controls.Add(_webView);

            // Both events refresh _lastNormalBounds; the handler ignores them unless the window is
            // in Normal state.
            Move += MainForm_BoundsTracked;
            Resize += MainForm_BoundsTracked;
            FormClosing += MainForm_FormClosing;

            // WebView2 setup is asynchronous and starts in Load, after the form and its controls
            // exist.
            Load += MainForm_Load;
        }

        private void MainForm_BoundsTracked(object sender, EventArgs e)
        {
            // Bounds while maximized or minimized are skipped, so the field keeps the last normal
            // rectangle.
            if (WindowState == System.Windows.Forms.FormWindowState.Normal && Width > 0 && Height > 0)
            {
                _lastNormalBounds = Bounds;
            }
        }

        private void MainForm_FormClosing(object sender, FormClosingEventArgs e)
        {
            SaveWindowBounds();
        }

        /// <summary>
        /// Per-user copy under LocalApplicationData, used when the file beside the executable is
        /// absent (on read) or its write throws (on save). CreateDirectory does nothing if the
        /// folder already exists.
        /// </summary>
        private string GetFallbackWindowStatePath()
        {
            string appData = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "GeneralCalendarApp");
            Directory.CreateDirectory(appData);
            return Path.Combine(appData, "window_state.json");
        }

        private void RestoreWindowBounds()
        {
            try
            {
                // The file beside the executable takes precedence; the per-user copy is read only
                // when that one does not exist.
                string pathToRead = System.IO.File.Exists(_windowStateFilePath) ? _windowStateFilePath :
                                   (System.IO.File.Exists(GetFallbackWindowStatePath()) ? GetFallbackWindowStatePath() : null);

                // With no saved state, the current default bounds become the baseline that
                // SaveWindowBounds falls back on.
                if (pathToRead == null)
                {
                    _lastNormalBounds = Bounds;
                    return;
                }

                string json = System.IO.File.ReadAllText(pathToRead, Encoding.UTF8);
                var dict = _serializer.Deserialize<Dictionary<string, object>>(json);
                // A null or incomplete dictionary returns early and an unparseable file throws
                // into the empty catch; in both cases the centered default size stays.
                if (dict == null) return;

                if (!dict.ContainsKey("left") || !dict.ContainsKey("top") || !dict.ContainsKey("width") || !dict.ContainsKey("height"))
                    return;

                int left = Convert.ToInt32(dict["left"]);
                int top = Convert.ToInt32(dict["top"]);
                // Stored sizes are raised to MinimumSize, so a stored width of 300 becomes 480 and
                // a height of 200 becomes 360.
                int width = Math.Max(MinimumSize.Width, Convert.ToInt32(dict["width"]));
                int height = Math.Max(MinimumSize.Height, Convert.ToInt32(dict["height"]));
                bool maximized = dict.ContainsKey("maximized") && Convert.ToBoolean(dict["maximized"]);

                Rectangle saved = new Rectangle(left, top, width, height);
                bool visible = false;
                // The saved rectangle counts as visible if any screen's working area overlaps it
                // by at least 100 by 60 pixels. A rectangle left on a monitor that is no longer
                // attached overlaps nothing and is recentred.
                foreach (Screen screen in System.Windows.Forms.Screen.AllScreens)
                {
                    Rectangle intersect = Rectangle.Intersect(screen.WorkingArea, saved);
                    if (intersect.Width >= 100 && intersect.Height >= 60)
                    {
                        visible = true;
                        break;
                    }
                }

                // An off-screen rectangle is shrunk to fit the primary working area and centred.
                // On a 1280x680 area, 800x600 moves to Left+240, Top+40, while 1400x900 becomes
                // 1280x680 at the area's top-left.
                if (!visible)
                {
                    Rectangle workArea = System.Windows.Forms.Screen.PrimaryScreen.WorkingArea;
                    width = Math.Min(width, workArea.Width);
                    height = Math.Min(height, workArea.Height);
                    left = workArea.Left + Math.Max(0, (workArea.Width - width) / 2);
                    top = workArea.Top + Math.Max(0, (workArea.Height - height) / 2);
                    saved = new Rectangle(left, top, width, height);
                }

                StartPosition = System.Windows.Forms.FormStartPosition.Manual;
                Bounds = saved;
                _lastNormalBounds = saved;
                _hasRestoredWindowState = true;

                // Maximized is applied after Bounds, so the normal-state rectangle behind the
                // maximized window is the saved one.
                if (maximized)
                {
                    WindowState = System.Windows.Forms.FormWindowState.Maximized;
                }
            }
            catch { }
        }

        private void SaveWindowBounds()
        {
            try
            {
                // In Normal state the live Bounds are stored; otherwise the tracked normal bounds
                // are used, and RestoreBounds only when nothing was tracked.
                Rectangle bounds = (WindowState == System.Windows.Forms.FormWindowState.Normal)
                    ? Bounds
                    : (_lastNormalBounds.Width > 0 && _lastNormalBounds.Height > 0 ? _lastNormalBounds : RestoreBounds);

                // An empty rectangle writes nothing, leaving any earlier state file as it was.
                if (bounds.Width <= 0 || bounds.Height <= 0) return;

                var dict = new Dictionary<string, object>
                {
                    { "left", bounds.Left },
                    { "top", bounds.Top },
                    { "width", bounds.Width },
                    { "height", bounds.Height },
                    { "maximized", WindowState == System.Windows.Forms.FormWindowState.Maximized }
                };

                string json = FormatJson(_serializer.Serialize(dict));
                // The file beside the executable is tried first; on any failure the same JSON goes
                // to the per-user path, and a second failure is swallowed by the outer catch.
                try
                {
                    System.IO.File.WriteAllText(_windowStateFilePath, json, new UTF8Encoding(false));
                }
                catch
                {
                    System.IO.File.WriteAllText(GetFallbackWindowStatePath(), json, new UTF8Encoding(false));
                }
            }
            catch { }
        }

        private async void MainForm_Load(object sender, EventArgs e)
        {
            // Without restored state, the bounds after layout become the baseline; restored bounds
            // were already recorded by RestoreWindowBounds.
            if (!_hasRestoredWindowState && WindowState == System.Windows.Forms.FormWindowState.Normal)
            {
                _lastNormalBounds = Bounds;
            }

            try
            {
                // The browser profile lives in a fixed per-user folder, so page storage and cache
                // persist between runs independently of where the executable sits.
                string userDataFolder = Path.Combine(
                    Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                    "GeneralCalendarApp", "WebView2Profile");

                Directory.CreateDirectory(userDataFolder);

                CoreWebView2Environment env = await CoreWebView2Environment.CreateAsync(null, userDataFolder);
                // Every use of CoreWebView2 below needs this await to finish first; before it,
                // _webView.CoreWebView2 is null.
                await _webView.EnsureCoreWebView2Async(env);

                CoreWebView2 core = _webView.CoreWebView2;
                core.Settings.AreDefaultContextMenusEnabled = true;
                core.Settings.IsStatusBarEnabled = false;
                core.Settings.AreDevToolsEnabled = false;
                core.Settings.IsZoomControlEnabled = true;

                // The caption follows the page title; blank titles are ignored, so the
                // constructor's caption stays until the page sets one.
                core.DocumentTitleChanged += (s, args) =>
                {
                    if (!string.IsNullOrWhiteSpace(core.DocumentTitle))
                    {
                        Text = core.DocumentTitle;
                    }
                };

                // No popup window ever opens inside the app: the request is always marked handled,
                // http and https links go to the default browser through the shell, and other
                // schemes are dropped.
                core.NewWindowRequested += (s, args) =>
                {
                    args.Handled = true;
                    string uri = args.Uri;
                    if (!string.IsNullOrEmpty(uri) && (uri.StartsWith("http://", StringComparison.OrdinalIgnoreCase) || uri.StartsWith("https://", StringComparison.OrdinalIgnoreCase)))
                    {
                        try
                        {
                            System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(uri) { UseShellExecute = true });
                        }
                        catch { }
                    }
                };

                // The page sends save_backup requests as string web messages; see
                // Core_WebMessageReceived.
                core.WebMessageReceived += Core_WebMessageReceived;

                // The filter and handler are registered before Navigate, so the first request for
                // index.html is already intercepted and answered locally.
                core.AddWebResourceRequestedFilter("https://calendar.local/*", CoreWebView2WebResourceContext.All);
                core.WebResourceRequested += Core_WebResourceRequested;

                core.Navigate("https://calendar.local/index.html");
            }
            catch (WebView2RuntimeNotFoundException)
            {
                System.Windows.Forms.MessageBox.Show(
                    "Microsoft Edge WebView2 ランタイムが見つかりませんでした。\nWindows Update を実行するか、Microsoft 公式サイトから WebView2 ランタイムをインストールしてください。",
                    "起動エラー", System.Windows.Forms.MessageBoxButtons.OK, System.Windows.Forms.MessageBoxIcon.Error);
                // When the runtime is missing, the form closes after the message. Other
                // initialization errors only show a message and leave the window open with an
                // empty view.
                Close();
            }
            catch (Exception ex)
            {
                System.Windows.Forms.MessageBox.Show("アプリの初期化中にエラーが発生しました:\n" + ex.Message, "エラー", System.Windows.Forms.MessageBoxButtons.OK, System.Windows.Forms.MessageBoxIcon.Error);
            }
        }

        /// <summary>
        /// Only the save_backup message type is acted on; other types are ignored. A string that is
        /// not JSON throws into the catch, which shows the backup error box.
        /// </summary>
        private void Core_WebMessageReceived(object sender, CoreWebView2WebMessageReceivedEventArgs e)
        {
            try
            {
                var jsonStr = e.TryGetWebMessageAsString();
                if (string.IsNullOrEmpty(jsonStr)) return;

                var dict = _serializer.Deserialize<Dictionary<string, object>>(jsonStr);
                if (dict == null || !dict.ContainsKey("type")) return;

                string messageType = Convert.ToString(dict["type"]);
                if (messageType == "save_backup")
                {
                    // Defaults are the file name calendar_backup.json and empty content. Content
                    // is the page's own text and is not re-serialized here.
                    string filename = dict.ContainsKey("filename") ? Convert.ToString(dict["filename"]) : "calendar_backup.json";
                    string content = dict.ContainsKey("content") ? Convert.ToString(dict["content"]) : "";

                    using (SaveFileDialog sfd = new SaveFileDialog())
                    {
                        sfd.Title = "バックアップJSONファイルの保存先を選択";
                        sfd.Filter = "JSONファイル (*.json)|*.json|すべてのファイル (*.*)|*.*";
                        sfd.FileName = filename;
                        sfd.InitialDirectory = _exeDir;

                        if (sfd.ShowDialog(this) == System.Windows.Forms.DialogResult.OK)
                        {
                            // Written exactly as received, without a byte-order mark; cancelling
                            // the dialog writes nothing and shows no message.
                            File.WriteAllText(sfd.FileName, content, new UTF8Encoding(false));
                            System.Windows.Forms.MessageBox.Show("バックアップファイルを保存しました。\n" + sfd.FileName, "バックアップ完了", System.Windows.Forms.MessageBoxButtons.OK, System.Windows.Forms.MessageBoxIcon.Information);
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                System.Windows.Forms.MessageBox.Show("バックアップ保存中にエラーが発生しました:\n" + ex.Message, "エラー", System.Windows.Forms.MessageBoxButtons.OK, System.Windows.Forms.MessageBoxIcon.Error);
            }
        }

        /// <summary>
        /// Answers intercepted requests: / and /index.html get the embedded page, /api.php gets
        /// JSON, and any other path is left without a Response set.
        /// </summary>
        private void Core_WebResourceRequested(object sender, CoreWebView2WebResourceRequestedEventArgs e)
        {
            try
            {
                Uri uri = new Uri(e.Request.Uri);
                // The path is lower-cased first, so matching ignores case; /Index.HTML is served
                // the same as /index.html.
                string path = uri.AbsolutePath.ToLowerInvariant();

                if (path == "/" || path == "/index.html")
                {
                    // The stream is not disposed here because the response object reads from it
                    // after this handler returns. A missing resource leaves the request
                    // unanswered.
                    Stream resourceStream = Assembly.GetExecutingAssembly().GetManifestResourceStream("index.html");
                    if (resourceStream != null)
                    {
                        e.Response = _webView.CoreWebView2.Environment.CreateWebResourceResponse(
                            resourceStream, 200, "OK", "Content-Type: text/html; charset=utf-8\r\nCache-Control: no-cache");
                    }
                }
                else if (path == "/api.php")
                {
                    // GET returns the stored data, POST dispatches on the body's action, and any
                    // other method gets a bare ok status.
                    string method = e.Request.Method.ToUpperInvariant();
                    string responseJson;

                    if (method == "GET")
                    {
                        Dictionary<string, object> data = ReadDataDictionary();
                        var response = new Dictionary<string, object> { { "status", "ok" }, { "data", data } };
                        responseJson = FormatJson(_serializer.Serialize(response));
                    }
                    else if (method == "POST")
                    {
                        string requestBody = "";
                        if (e.Request.Content != null)
                        {
                            // The request body is decoded as UTF-8; a request without content
                            // passes an empty string to HandleApiPost.
                            using (StreamReader reader = new StreamReader(e.Request.Content, Encoding.UTF8))
                            {
                                requestBody = reader.ReadToEnd();
                            }
                        }
                        responseJson = HandleApiPost(requestBody);
                    }
                    else
                    {
                        responseJson = "{\"status\":\"ok\"}";
                    }

                    // Handled requests are sent with status 200, and errors from HandleApiPost are
                    // reported only in the JSON status field.
                    byte[] responseBytes = Encoding.UTF8.GetBytes(responseJson);
                    MemoryStream ms = new MemoryStream(responseBytes);
                    e.Response = _webView.CoreWebView2.Environment.CreateWebResourceResponse(
                        ms, 200, "OK", "Content-Type: application/json; charset=utf-8\r\nCache-Control: no-cache");
                }
            }
            catch (Exception ex)
            {
                // An exception in any branch becomes a 500 with a compact status/message object;
                // this JSON is not passed through FormatJson.
                var errorObj = new Dictionary<string, object> { { "status", "error" }, { "message", ex.Message } };
                string errorJson = _serializer.Serialize(errorObj);
                MemoryStream ms = new MemoryStream(Encoding.UTF8.GetBytes(errorJson));
                e.Response = _webView.CoreWebView2.Environment.CreateWebResourceResponse(
                    ms, 500, "Internal Server Error", "Content-Type: application/json; charset=utf-8");
            }
        }

        /// <summary>
        /// Parses the POST body and runs one action against a fresh read of the data file. Save
        /// actions write the whole dictionary back. Remote actions return the remote result
        /// directly. All other paths, including unknown actions, return the current data with
        /// status ok.
        /// </summary>
        private string HandleApiPost(string bodyText)
        {
            // A body that is not JSON throws here and reaches the 500 handler in
            // Core_WebResourceRequested.
            var payload = _serializer.Deserialize<Dictionary<string, object>>(bodyText);
            if (payload == null || !payload.ContainsKey("action"))
            {
                return "{\"status\":\"error\",\"message\":\"Invalid payload\"}";
            }

            string action = Convert.ToString(payload["action"]);
            Dictionary<string, object> data;
            try
            {
                data = ReadDataDictionary();
            }
            catch when (action == "restore_backup" || action == "fetch_remote" || action == "post_remote")
            {
                // These actions keep nothing from an unreadable file, so they go on from defaults
                // and can repair it; the saves that merge into the stored data fail instead.
                data = GetDefaultDataDictionary();
            }
            // ReadDataDictionary always supplies a schedules key, so this indexer finds it on
            // every path.
            Dictionary<string, object> schedules = data["schedules"] as Dictionary<string, object>;
            if (schedules == null)
            {
                schedules = new Dictionary<string, object>();
                data["schedules"] = schedules;
            }

            // save_schedule expects date as the key and entry as an object whose field values are
            // objects with value and url strings.
            if (action == "save_schedule")
            {
                string dateKey = payload.ContainsKey("date") ? Convert.ToString(payload["date"]) : "";
                var entry = payload.ContainsKey("entry") ? payload["entry"] as Dictionary<string, object> : null;

                bool hasContent = false;
                if (entry != null)
                {
                    // An entry has content if any field has a non-blank value or url after
                    // trimming. {f0:{value:" "}} counts as empty, while {f1:{url:"x"}} does not. A
                    // missing value becomes an empty string through Convert.ToString.
                    foreach (var kv in entry)
                    {
                        var val = kv.Value as Dictionary<string, object>;
                        if (val != null)
                        {
                            string txt = val.ContainsKey("value") ? Convert.ToString(val["value"]).Trim() : "";
                            string url = val.ContainsKey("url") ? Convert.ToString(val["url"]).Trim() : "";
                            if (!string.IsNullOrEmpty(txt) || !string.IsNullOrEmpty(url))
                            {
                                hasContent = true;
                                break;
                            }
                        }
                    }
                }

                // A blank entry removes its date so empty days are not kept. An empty date key
                // changes nothing, but the file is still rewritten.
                if (!string.IsNullOrEmpty(dateKey))
                {
                    if (hasContent)
                    {
                        // The entry is stored exactly as sent, blank fields included.
                        schedules[dateKey] = entry;
                    }
                    else
                    {
                        schedules.Remove(dateKey);
                    }
                }
                WriteDataDictionary(data);
            }
            else if (action == "save_settings")
            {
                // save_settings replaces the whole settings object; a missing or non-object value
                // leaves the file unwritten.
                if (payload.ContainsKey("settings"))
                {
                    var newSettings = payload["settings"] as Dictionary<string, object>;
                    if (newSettings != null)
                    {
                        data["settings"] = newSettings;
                        WriteDataDictionary(data);
                    }
                }
            }
            else if (action == "restore_backup")
            {
                // Settings are replaced only when the backup has a settings object, but schedules
                // are always replaced, with an empty set when the backup has none.
                if (payload.ContainsKey("backup"))
                {
                    var backupData = payload["backup"] as Dictionary<string, object>;
                    if (backupData != null)
                    {
                        var restoredSettings = backupData.ContainsKey("settings") ? backupData["settings"] as Dictionary<string, object> : null;
                        if (restoredSettings != null)
                        {
                            data["settings"] = restoredSettings;
                        }

                        var restoredSchedules = backupData.ContainsKey("schedules") ? backupData["schedules"] as Dictionary<string, object> : null;
                        if (restoredSchedules != null)
                        {
                            data["schedules"] = restoredSchedules;
                        }
                        else
                        {
                            data["schedules"] = new Dictionary<string, object>();
                        }
                        WriteDataDictionary(data);
                    }
                }
            }
            else if (action == "fetch_remote")
            {
                // Remote actions do not write the local file; the relayed result goes straight
                // back to the page.
                string remoteUrl = payload.ContainsKey("url") ? Convert.ToString(payload["url"]).Trim() : "";
                return FetchRemoteCalendarJson(remoteUrl);
            }
            else if (action == "post_remote")
            {
                string remoteApiUrl = payload.ContainsKey("url") ? Convert.ToString(payload["url"]).Trim() : "";
                // body is forwarded as a string. Only a body the page sent already serialized
                // survives Convert.ToString as JSON; an object would not.
                string forwardJson = payload.ContainsKey("body") ? Convert.ToString(payload["body"]) : "{}";
                return PostRemoteCalendarApi(remoteApiUrl, forwardJson);
            }

            // Returns the data as it stands after any change made above.
            var responseObj = new Dictionary<string, object> { { "status", "ok" }, { "data", data } };
            return FormatJson(_serializer.Serialize(responseObj));
        }

        /// <summary>
        /// Downloads calendar JSON from a user-given http(s) URL and reshapes it into status plus
        /// data with settings and schedules. Every failure returns an error object instead of
        /// throwing. Nothing is written locally here.
        /// </summary>
        private string FetchRemoteCalendarJson(string remoteUrl)
        {
            if (string.IsNullOrEmpty(remoteUrl))
            {
                return _serializer.Serialize(new Dictionary<string, object>
                {
                    { "status", "error" }, { "message", "サーバーのURLが指定されていません。" }
                });
            }

            Uri targetUri;
            if (!Uri.TryCreate(remoteUrl, UriKind.Absolute, out targetUri) ||
                (targetUri.Scheme != Uri.UriSchemeHttp && targetUri.Scheme != Uri.UriSchemeHttps))
            {
                return _serializer.Serialize(new Dictionary<string, object>
                {
                    { "status", "error" }, { "message", "有効な http:// または https:// のURLを入力してください。" }
                });
            }

            try
            {
                string separator = string.IsNullOrEmpty(targetUri.Query) ? "?" : "&";
                string urlWithNonce = targetUri.AbsoluteUri + separator + "_ts=" + DateTime.UtcNow.Ticks;

                HttpWebRequest request = (HttpWebRequest)WebRequest.Create(urlWithNonce);
                request.Method = "GET";
                // Timeout limits waiting for the response and ReadWriteTimeout limits reading the
                // body, both at 15 seconds. The call is synchronous inside the resource handler,
                // so the window waits meanwhile.
                request.Timeout = 15000;
                request.ReadWriteTimeout = 15000;
                request.UserAgent = "GeneralCalendarApp/1.0";
                request.CachePolicy = new RequestCachePolicy(RequestCacheLevel.NoCacheNoStore);
                request.Headers["Cache-Control"] = "no-cache, no-store";
                request.Headers["Pragma"] = "no-cache";

                string responseText;
                using (HttpWebResponse response = (HttpWebResponse)request.GetResponse())
                using (Stream stream = response.GetResponseStream())
                using (StreamReader reader = new StreamReader(stream, Encoding.UTF8, true))
                {
                    responseText = reader.ReadToEnd();
                }

                var parsed = _serializer.Deserialize<Dictionary<string, object>>(responseText);
                if (parsed == null)
                {
                    return _serializer.Serialize(new Dictionary<string, object>
                    {
                        { "status", "error" }, { "message", "サーバーから取得したJSONが空または不正です。" }
                    });
                }

                // A top-level data object is unwrapped, so both a bare settings/schedules file and
                // this app's own API response shape are accepted.
                Dictionary<string, object> extractedData = parsed;
                if (parsed.ContainsKey("data"))
                {
                    var nested = parsed["data"] as Dictionary<string, object>;
                    if (nested != null)
                    {
                        extractedData = nested;
                    }
                }

                // Each part counts only if it is a JSON object, and the missing one is filled in.
                // A file with only schedules gets default settings; one with only settings gets
                // empty schedules.
                bool hasSettings = extractedData.ContainsKey("settings") && extractedData["settings"] is Dictionary<string, object>;
                bool hasSchedules = extractedData.ContainsKey("schedules") && extractedData["schedules"] is Dictionary<string, object>;

                if (!hasSettings && !hasSchedules)
                {
                    return _serializer.Serialize(new Dictionary<string, object>
                    {
                        { "status", "error" }, { "message", "指定されたJSONにカレンダーデータ（settings / schedules）が含まれていません。" }
                    });
                }

                var normalizedData = new Dictionary<string, object>
                {
                    { "settings", hasSettings ? extractedData["settings"] : GetDefaultDataDictionary()["settings"] },
                    { "schedules", hasSchedules ? extractedData["schedules"] : new Dictionary<string, object>() }
                };

                var responseObj = new Dictionary<string, object> { { "status", "ok" }, { "data", normalizedData } };
                return _serializer.Serialize(responseObj);
            }
            catch (WebException webEx)
            {
                string errMsg = webEx.Message;
                var httpResp = webEx.Response as HttpWebResponse;
                if (httpResp != null)
                {
                    errMsg = string.Format("HTTP {0} ({1})", (int)httpResp.StatusCode, httpResp.StatusDescription);
                    httpResp.Close();
                }
                return _serializer.Serialize(new Dictionary<string, object>
                {
                    { "status", "error" }, { "message", "サーバー読取エラー: " + errMsg }
                });
            }
            catch (Exception ex)
            {
                return _serializer.Serialize(new Dictionary<string, object>
                {
                    { "status", "error" }, { "message", "JSON解析エラー: " + ex.Message }
                });
            }
        }

        /// <summary>
        /// Sends forwardJson as a UTF-8 POST body to a remote http(s) API. When the reply parses as
        /// JSON with a status key, it is returned unchanged; other replies and failures become
        /// local error objects.
        /// </summary>
        private string PostRemoteCalendarApi(string remoteApiUrl, string forwardJson)
        {
            if (string.IsNullOrEmpty(remoteApiUrl))
            {
                return _serializer.Serialize(new Dictionary<string, object>
                {
                    { "status", "error" }, { "message", "保存先サーバーAPIのURLが指定されていません。" }
                });
            }

            Uri targetUri;
            if (!Uri.TryCreate(remoteApiUrl, UriKind.Absolute, out targetUri) ||
                (targetUri.Scheme != Uri.UriSchemeHttp && targetUri.Scheme != Uri.UriSchemeHttps))
            {
                return _serializer.Serialize(new Dictionary<string, object>
                {
                    { "status", "error" }, { "message", "有効な http:// または https:// のURLを入力してください。" }
                });
            }

            try
            {
                byte[] bodyBytes = Encoding.UTF8.GetBytes(forwardJson ?? "{}");
                HttpWebRequest request = (HttpWebRequest)WebRequest.Create(targetUri);
                request.Method = "POST";
                request.ContentType = "application/json; charset=utf-8";
                // ContentLength is the UTF-8 byte count, not the character count. A kana character
                // is one char but three bytes.
                request.ContentLength = bodyBytes.Length;
                request.Timeout = 15000;
                request.ReadWriteTimeout = 15000;
                request.UserAgent = "GeneralCalendarApp/1.0";
                request.CachePolicy = new RequestCachePolicy(RequestCacheLevel.NoCacheNoStore);

                using (Stream requestStream = request.GetRequestStream())
                {
                    requestStream.Write(bodyBytes, 0, bodyBytes.Length);
                }

                string responseText;
                using (HttpWebResponse response = (HttpWebResponse)request.GetResponse())
                using (Stream responseStream = response.GetResponseStream())
                using (StreamReader reader = new StreamReader(responseStream, Encoding.UTF8, true))
                {
                    responseText = reader.ReadToEnd();
                }

                var parsed = _serializer.Deserialize<Dictionary<string, object>>(responseText);
                // The remote reply must be a JSON object with status. It is passed through
                // verbatim, so the page sees the server's own status and fields.
                if (parsed == null || !parsed.ContainsKey("status"))
                {
                    return _serializer.Serialize(new Dictionary<string, object>
                    {
                        { "status", "error" }, { "message", "サーバーAPI（api.php）から有効な応答が返りませんでした。" }
                    });
                }

                return responseText;
            }
            catch (WebException webEx)
            {
                string errMsg = webEx.Message;
                var httpResp = webEx.Response as HttpWebResponse;
                if (httpResp != null)
                {
                    errMsg = string.Format("HTTP {0} ({1})", (int)httpResp.StatusCode, httpResp.StatusDescription);
                    httpResp.Close();
                }
                return _serializer.Serialize(new Dictionary<string, object>
                {
                    { "status", "error" }, { "message", "サーバー保存エラー: " + errMsg }
                });
            }
            catch (Exception ex)
            {
                return _serializer.Serialize(new Dictionary<string, object>
                {
                    { "status", "error" }, { "message", "サーバー保存通信エラー: " + ex.Message }
                });
            }
        }

        /// <summary>
        /// Each call builds new dictionaries, so a caller that edits the result, as
        /// ReadDataDictionary does with settings, shares nothing with other callers.
        /// </summary>
        private Dictionary<string, object> GetDefaultDataDictionary()
        {
            var fields = new object[]
            {
                new Dictionary<string, object>
                {
                    { "label", "時間" }, { "showLabel", false }, { "inputType", "text" }, { "contentType", "text" },
                    { "bold", true }, { "color", "#333333" }, { "fontSize", 0 }, { "options", "" }
                },
                new Dictionary<string, object>
                {
                    { "label", "場所・内容" }, { "showLabel", false }, { "inputType", "textarea" }, { "contentType", "link" },
                    { "bold", false }, { "color", "#333333" }, { "fontSize", 0 }, { "options", "" }
                },
                new Dictionary<string, object>
                {
                    { "label", "区分" }, { "showLabel", true }, { "inputType", "select" }, { "contentType", "text" },
                    { "bold", false }, { "color", "#333333" }, { "fontSize", 0 }, { "options", "A\nB\nC" }
                },
                new Dictionary<string, object>
                {
                    { "label", "担当" }, { "showLabel", true }, { "inputType", "text" }, { "contentType", "text" },
                    { "bold", false }, { "color", "#333333" }, { "fontSize", 0 }, { "options", "" }
                },
                new Dictionary<string, object>
                {
                    { "label", "備考" }, { "showLabel", false }, { "inputType", "text" }, { "contentType", "text" },
                    { "bold", false }, { "color", "#555555" }, { "fontSize", 0 }, { "options", "" }
                }
            };

            var settings = new Dictionary<string, object>
            {
                { "title", "カレンダー予定表" }, { "showYearMonth", true }, { "fontFamily", "gothic" }, { "fontSize", 15 },
                { "dayNumSize", 20 }, { "modalFontSize", 16 }, { "skin", "simple" }, { "passwordHash", "" }, { "fieldCount", 4 },
                { "fields", fields }
            };
            // Schedules start empty and gain dates only through save_schedule or restore_backup.
            return new Dictionary<string, object> { { "settings", settings }, { "schedules", new Dictionary<string, object>() } };
        }

        private void EnsureJsonDataFileExists()
        {
            // Checking for the file and creating it happen under one lock, so a concurrent reader
            // cannot also create it in between.
            lock (_fileLock)
            {
                if (!System.IO.File.Exists(_jsonFilePath))
                {
                    WriteDataDictionary(GetDefaultDataDictionary());
                }
            }
        }

        /// <summary>
        /// Always returns a dictionary with settings and schedules objects. A missing file is
        /// created from defaults. Null content returns defaults without touching the file, and
        /// unreadable content throws. Missing or wrongly typed parts are replaced only in the
        /// returned dictionary.
        /// </summary>
        private Dictionary<string, object> ReadDataDictionary()
        {
            lock (_fileLock)
            {
                if (!System.IO.File.Exists(_jsonFilePath))
                {
                    var def = GetDefaultDataDictionary();
                    WriteDataDictionary(def);
                    return def;
                }

                string json = System.IO.File.ReadAllText(_jsonFilePath, Encoding.UTF8);
                var dict = _serializer.Deserialize<Dictionary<string, object>>(json);
                // JSON null yields null and falls back to defaults; the file stays as it is
                // until a later save writes data built on those defaults.
                if (dict == null) return GetDefaultDataDictionary();

                if (!dict.ContainsKey("settings") || !(dict["settings"] is Dictionary<string, object>))
                {
                    dict["settings"] = GetDefaultDataDictionary()["settings"];
                }
                if (!dict.ContainsKey("schedules") || !(dict["schedules"] is Dictionary<string, object>))
                {
                    dict["schedules"] = new Dictionary<string, object>();
                }

                return dict;
            }
        }

        /// <summary>
        /// Serializes, pretty-prints and overwrites the whole file without a byte-order mark.
        /// Exceptions propagate, so an API save failure becomes a 500.
        /// </summary>
        private void WriteDataDictionary(Dictionary<string, object> data)
        {
            lock (_fileLock)
            {
                string raw = _serializer.Serialize(data);
                string formatted = FormatJson(raw);
                System.IO.File.WriteAllText(_jsonFilePath, formatted, new UTF8Encoding(false));
            }
        }

        /// <summary>
        /// Re-indents compact JSON with two spaces per level, tracking only nesting depth and
        /// whether it is inside a string. For example, {"a":[1,2]} becomes the lines {, "a": [, 1,,
        /// 2, ], } indented by 0, 2, 4, 4, 2 and 0 spaces.
        /// </summary>
        private static string FormatJson(string json)
        {
            // Null or empty input returns an empty object.
            if (string.IsNullOrEmpty(json)) return "{}";
            var sb = new StringBuilder(json.Length * 2);
            int depth = 0;
            bool inQuotes = false;

            for (int i = 0; i < json.Length; i++)
            {
                char c = json[i];
                // A quote toggles string state only after an even number of backslashes. After one
                // backslash it is escaped and stays inside the string; after two (an escaped
                // backslash) it closes the string.
                if (c == '\"')
                {
                    int backslashes = 0;
                    for (int j = i - 1; j >= 0 && json[j] == '\\'; j--) backslashes++;
                    if (backslashes % 2 == 0)
                    {
                        inQuotes = !inQuotes;
                        sb.Append(c);
                        continue;
                    }
                }
                if (inQuotes)
                {
                    sb.Append(c);
                    continue;
                }

                switch (c)
                {
                    case ',':
                        sb.Append(c);
                        sb.AppendLine();
                        sb.Append(new string(' ', depth * 2));
                        break;
                    case ':':
                        sb.Append(": ");
                        break;
                    case '[':
                    case '{':
                        sb.Append(c);
                        // An empty container stays on one line: {} or [] is copied as a pair and
                        // depth is unchanged. This works because serializer output has no space
                        // between the brackets.
                        if (i + 1 < json.Length && (json[i + 1] == '}' || json[i + 1] == ']'))
                        {
                            sb.Append(json[i + 1]);
                            i++;
                        }
                        else
                        {
                            sb.AppendLine();
                            depth++;
                            sb.Append(new string(' ', depth * 2));
                        }
                        break;
                    case ']':
                    case '}':
                        sb.AppendLine();
                        // Depth never drops below zero, so a stray closing bracket cannot ask new
                        // string for a negative count, which would throw.
                        depth = Math.Max(0, depth - 1);
                        sb.Append(new string(' ', depth * 2));
                        sb.Append(c);
                        break;
                    default:
                        // Whitespace outside strings is dropped, so already indented input is
                        // re-indented rather than doubled.
                        if (!char.IsWhiteSpace(c)) sb.Append(c);
                        break;
                }
            }
            return sb.ToString();
        }
    }
}

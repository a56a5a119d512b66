/*
 * Stand-in for the Microsoft Edge WebView2 runtime and its WinForms control, compiled off Windows,
 * where the real runtime can't start. It is no browser engine: it holds only the types and members
 * that src/Shell.cs uses, under the real package's names. A navigation raises NavigationStarting,
 * takes the answer from WebResourceRequested for addresses that match a filter and else fetches it
 * over HTTP, parses the page and runs its scripts with AngleSharp and AngleSharp.Js, and shows the
 * page's text with its links listed. Permission requests, downloads and external protocols never
 * occur here, so those events are declared only.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Net.Security;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using AngleSharp;
using AngleSharp.Dom;
using AngleSharp.Html.Dom;
using AngleSharp.Scripting;
using Jint;
using Jint.Native;
using Jint.Native.Json;
using Microsoft.Web.WebView2.Core;

namespace Microsoft.Web.WebView2.Core
{
    public enum CoreWebView2WebErrorStatus { Unknown, CannotConnect, OperationCanceled }
    public enum CoreWebView2PermissionState { Default, Allow, Deny }
    public enum CoreWebView2ServerCertificateErrorAction { AlwaysAllow, Cancel, Default }
    public enum CoreWebView2WebResourceContext { All }
    public enum CoreWebView2WebResourceRequestSourceKinds { All }

    public class CoreWebView2EnvironmentOptions { public string AdditionalBrowserArguments { get; set; } }

    public class CoreWebView2Environment
    {
        /// <summary>Fails, as the runtime does, when the user data folder can't be made.</summary>
        public static Task<CoreWebView2Environment> CreateAsync(string browserExecutableFolder = null,
            string userDataFolder = null, CoreWebView2EnvironmentOptions options = null)
        {
            // browserExecutableFolder and options are ignored here, while the runtime uses them to
            // pick the browser build and its extra command-line arguments.
            return Task.Run(delegate
            {
                if (userDataFolder != null) Directory.CreateDirectory(userDataFolder);
                return new CoreWebView2Environment();
            });
        }

        public CoreWebView2WebResourceResponse CreateWebResourceResponse(Stream Content,
            int StatusCode, string ReasonPhrase, string Headers)
        {
            // ReasonPhrase is dropped, whereas the runtime's response keeps it as its ReasonPhrase
            // property; only content, status and headers reach the page.
            return new CoreWebView2WebResourceResponse
            { Content = Content, StatusCode = StatusCode, Headers = Headers };
        }
    }

    public class CoreWebView2WebResourceResponse
    {
        internal Stream Content;
        internal int StatusCode;
        internal string Headers;
    }

    public class CoreWebView2WebResourceRequest { public string Uri { get; internal set; } }

    public class CoreWebView2WebResourceRequestedEventArgs : EventArgs
    {
        public CoreWebView2WebResourceRequest Request { get; internal set; }
        public CoreWebView2WebResourceResponse Response { get; set; }
    }

    public class CoreWebView2NavigationStartingEventArgs : EventArgs
    {
        public string Uri { get; internal set; }
        public bool Cancel { get; set; }
    }

    public class CoreWebView2NavigationCompletedEventArgs : EventArgs
    {
        public bool IsSuccess { get; internal set; }
        public CoreWebView2WebErrorStatus WebErrorStatus { get; internal set; }
    }

    public class CoreWebView2NewWindowRequestedEventArgs : EventArgs
    {
        public string Uri { get; internal set; }
        public bool Handled { get; set; }
    }

    public class CoreWebView2ServerCertificateErrorDetectedEventArgs : EventArgs
    {
        public CoreWebView2ServerCertificateErrorAction Action { get; set; } =
            CoreWebView2ServerCertificateErrorAction.Default;
    }

    public class CoreWebView2LaunchingExternalUriSchemeEventArgs : EventArgs { public bool Cancel { get; set; } }
    public class CoreWebView2PermissionRequestedEventArgs : EventArgs { public CoreWebView2PermissionState State { get; set; } }
    public class CoreWebView2DownloadStartingEventArgs : EventArgs { public bool Cancel { get; set; } }

    /// <summary>
    /// Every setting here defaults to false and is only stored, so none of them changes how pages
    /// load or show, whereas the runtime starts each of these at true and acts on them.
    /// </summary>
    public class CoreWebView2Settings
    {
        public bool AreDevToolsEnabled { get; set; }
        public bool AreHostObjectsAllowed { get; set; }
        public bool IsWebMessageEnabled { get; set; }
        public bool AreDefaultContextMenusEnabled { get; set; }
        public bool AreBrowserAcceleratorKeysEnabled { get; set; }
        public bool IsStatusBarEnabled { get; set; }
        public bool IsBuiltInErrorPageEnabled { get; set; }
    }

    public class CoreWebView2
    {
        private readonly List<string> history = new List<string>();
        private readonly List<Regex> filters = new List<Regex>();
        private readonly SynchronizationContext ui = SynchronizationContext.Current ?? new SynchronizationContext();
        private readonly JsScriptingService js = new JsScriptingService();
        private readonly IBrowsingContext context;
        private readonly HttpClient http;
        private readonly Action<string, IHtmlAnchorElement[]> show;
        private int index = -1, latest;
        private IDocument page;

        internal CoreWebView2(Action<string, IHtmlAnchorElement[]> show)
        {
            this.show = show;
            context = BrowsingContext.New(Configuration.Default.With(js));
            // Redirects come back here, so that each hop passes NavigationStarting.
            HttpClientHandler handler = new HttpClientHandler { AllowAutoRedirect = false };
            handler.ServerCertificateCustomValidationCallback = (m, cert, chain, errors) =>
                errors == SslPolicyErrors.None || CertificateAllowed();
            http = new HttpClient(handler);
        }

        public event EventHandler<CoreWebView2NavigationStartingEventArgs> NavigationStarting, FrameNavigationStarting;
        public event EventHandler<CoreWebView2NavigationCompletedEventArgs> NavigationCompleted;
        public event EventHandler<CoreWebView2NewWindowRequestedEventArgs> NewWindowRequested;
        public event EventHandler<CoreWebView2WebResourceRequestedEventArgs> WebResourceRequested;
        public event EventHandler<CoreWebView2ServerCertificateErrorDetectedEventArgs> ServerCertificateErrorDetected;
#pragma warning disable 67 // declared only, as the top of this file says
        public event EventHandler<CoreWebView2LaunchingExternalUriSchemeEventArgs> LaunchingExternalUriScheme;
        public event EventHandler<CoreWebView2PermissionRequestedEventArgs> PermissionRequested;
        public event EventHandler<CoreWebView2DownloadStartingEventArgs> DownloadStarting;
#pragma warning restore 67
        public event EventHandler<object> HistoryChanged;

        public CoreWebView2Settings Settings { get; } = new CoreWebView2Settings();
        public string Source { get; private set; } = "about:blank";
        public bool CanGoBack { get { return index > 0; } }

        public void Navigate(string uri) { Go(uri, index + 1); }
        public void GoBack() { if (CanGoBack) Go(history[index - 1], index - 1); }
        public void Reload() { if (index >= 0) Go(history[index], index); }

        /// <summary>The pattern's * stands for any run of characters and ? for one.</summary>
        public void AddWebResourceRequestedFilter(string uri,
            CoreWebView2WebResourceContext ResourceContext,
            CoreWebView2WebResourceRequestSourceKinds requestSourceKinds)
        {
            // ResourceContext and requestSourceKinds are ignored, so every address that matches
            // the pattern is offered to WebResourceRequested, whereas the runtime also filters by
            // those kinds.
            filters.Add(new Regex("^" + Regex.Escape(uri).Replace("\\*", ".*").Replace("\\?", ".") + "$"));
        }

        /// <summary>Evaluates in the current page and answers in JSON; undefined comes back as null.</summary>
        public async Task<string> ExecuteScriptAsync(string javaScript)
        {
            await Task.Yield();
            if (page == null) return "null";
            Engine engine = js.GetOrCreateJint(page);
            JsValue value = new JsonSerializer(engine).Serialize(JsValue.FromObject(engine,
                js.EvaluateScript(page, javaScript, "text/javascript", Source)));
            return value.IsUndefined() ? "null" : value.ToString();
        }

        /// <summary>A click on a link: target=_blank asks for a new window, any other navigates.</summary>
        internal void Follow(IHtmlAnchorElement link)
        {
            if (link.Target != "_blank") { Navigate(link.Href); return; }
            // Nothing opens when no handler takes the request, whereas the runtime opens a popup
            // window when Handled stays false and no new window is given.
            NewWindowRequested?.Invoke(this, new CoreWebView2NewWindowRequestedEventArgs { Uri = link.Href });
        }

        /// <summary>
        /// Loads uri as history entry to. A later navigation supersedes this one, which then ends
        /// as cancelled; a failure leaves the current page in place.
        /// </summary>
        private async void Go(string uri, int to)
        {
            int id = ++latest;
            await Task.Yield();   // the events follow Navigate, as with the runtime
            CoreWebView2WebErrorStatus status = CoreWebView2WebErrorStatus.OperationCanceled;
            IDocument doc = null;
            List<string> text = new List<string>();
            try
            {
                for (int hop = 0; Allowed(NavigationStarting, uri); hop++)
                {
                    CoreWebView2WebResourceResponse r = await Fetch(uri);
                    string location;
                    if (hop < 20 && r.StatusCode / 100 == 3 && Headers(r).TryGetValue("Location", out location))
                    { uri = new Uri(new Uri(uri), location).AbsoluteUri; continue; }
                    status = CoreWebView2WebErrorStatus.Unknown;
                    if (r.StatusCode / 100 == 2) doc = await Open(uri, r);
                    break;
                }
            }
            catch (Exception) { status = CoreWebView2WebErrorStatus.CannotConnect; }
            if (id != latest) { doc = null; status = CoreWebView2WebErrorStatus.OperationCanceled; }
            if (doc != null)
            {
                text.Add(doc.Title);
                text.Add(Text(doc));
                foreach (IHtmlInlineFrameElement frame in doc.QuerySelectorAll("iframe[src]").OfType<IHtmlInlineFrameElement>())
                {
                    string src = new Uri(new Uri(uri), frame.Source).AbsoluteUri;
                    if (!Allowed(FrameNavigationStarting, src)) continue;
                    try
                    {
                        CoreWebView2WebResourceResponse r = await Fetch(src);
                        IDocument inner = r.StatusCode / 100 == 2 ? await Open(src, r) : null;
                        if (inner != null) text.Add(Text(inner));
                    }
                    catch (Exception) { }   // a frame that fails stays empty
                }
                if (id != latest) doc = null;
            }
            if (doc != null)
            {
                if (to > index) history.RemoveRange(to, history.Count - to);
                if (to == history.Count) history.Add(uri); else history[to] = uri;
                index = to; Source = uri; page = doc;
                show(string.Join("\n\n", text.Where(t => !string.IsNullOrWhiteSpace(t)).Select(t => t.Trim())),
                    doc.QuerySelectorAll("a[href]").OfType<IHtmlAnchorElement>().ToArray());
                HistoryChanged?.Invoke(this, null);
            }
            NavigationCompleted?.Invoke(this, new CoreWebView2NavigationCompletedEventArgs
            { IsSuccess = doc != null, WebErrorStatus = status });
        }

        /// <summary>The text of the page's body, less that of its scripts and styles.</summary>
        private static string Text(IDocument doc)
        {
            if (doc.Body == null) return "";
            IElement body = (IElement)doc.Body.Clone();
            foreach (IElement hidden in body.QuerySelectorAll("script, style").ToArray()) hidden.Remove();
            return body.TextContent;
        }

        private bool Allowed(EventHandler<CoreWebView2NavigationStartingEventArgs> gate, string uri)
        {
            CoreWebView2NavigationStartingEventArgs e = new CoreWebView2NavigationStartingEventArgs { Uri = uri };
            gate?.Invoke(this, e);
            return !e.Cancel;
        }

        /// <summary>A filtered address goes to WebResourceRequested first; the network serves the rest.</summary>
        private async Task<CoreWebView2WebResourceResponse> Fetch(string uri)
        {
            if (filters.Any(f => f.IsMatch(uri)))
            {
                CoreWebView2WebResourceRequestedEventArgs e = new CoreWebView2WebResourceRequestedEventArgs
                { Request = new CoreWebView2WebResourceRequest { Uri = uri } };
                WebResourceRequested?.Invoke(this, e);
                if (e.Response != null) return e.Response;
            }
            HttpResponseMessage m = await http.GetAsync(uri);
            return new CoreWebView2WebResourceResponse
            {
                Content = await m.Content.ReadAsStreamAsync(), StatusCode = (int)m.StatusCode,
                Headers = string.Join("\r\n", m.Headers.Concat(m.Content.Headers)
                    .Select(h => h.Key + ": " + string.Join(", ", h.Value)))
            };
        }

        private static Dictionary<string, string> Headers(CoreWebView2WebResourceResponse r)
        {
            Dictionary<string, string> headers = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            foreach (string line in (r.Headers ?? "").Split('\n'))
            {
                int colon = line.IndexOf(':');
                if (colon > 0) headers[line.Substring(0, colon).Trim()] = line.Substring(colon + 1).Trim();
            }
            return headers;
        }

        private Task<IDocument> Open(string uri, CoreWebView2WebResourceResponse r)
        {
            return context.OpenAsync(res => res.Address(uri).Status(r.StatusCode)
                .Headers(Headers(r)).Content(r.Content ?? Stream.Null, true), CancellationToken.None);
        }

        /// <summary>Called off the UI thread while the connection waits; only AlwaysAllow lets it on.</summary>
        private bool CertificateAllowed()
        {
            CoreWebView2ServerCertificateErrorDetectedEventArgs e = new CoreWebView2ServerCertificateErrorDetectedEventArgs();
            ui.Send(delegate { ServerCertificateErrorDetected?.Invoke(this, e); }, null);
            return e.Action == CoreWebView2ServerCertificateErrorAction.AlwaysAllow;
        }
    }
}

namespace Microsoft.Web.WebView2.WinForms
{
    /// <summary>Shows the page's text, and its links in a list: double-click or Enter follows one.</summary>
    public class WebView2 : Control
    {
        private readonly TextBox text = new TextBox
        { Multiline = true, ReadOnly = true, ScrollBars = ScrollBars.Vertical, Dock = DockStyle.Fill };
        private readonly ListBox links = new ListBox { Dock = DockStyle.Bottom, Height = 160 };
        private IHtmlAnchorElement[] anchors = new IHtmlAnchorElement[0];

        public WebView2()
        {
            Controls.Add(text);
            Controls.Add(links);
            links.DoubleClick += delegate { Follow(); };
            links.KeyDown += delegate(object s, KeyEventArgs e) { if (e.KeyCode == Keys.Enter) Follow(); };
        }

        public CoreWebView2 CoreWebView2 { get; private set; }
        /// <summary>
        /// Defaults to false and is only stored, whereas the real control defaults to true and acts
        /// on files dropped onto it.
        /// </summary>
        public bool AllowExternalDrop { get; set; }
        public Color DefaultBackgroundColor { get { return text.BackColor; } set { text.BackColor = value; } }

        /// <summary>The environment holds nothing here, so none is made when it is left out.</summary>
        public Task EnsureCoreWebView2Async(CoreWebView2Environment environment = null)
        {
            // The environment argument is ignored even when one is given, while the real control
            // builds its CoreWebView2 in that environment; the returned task is already complete.
            if (CoreWebView2 == null) CoreWebView2 = new CoreWebView2(Show);
            return Task.CompletedTask;
        }

        private void Show(string page, IHtmlAnchorElement[] found)
        {
            text.Lines = page.Split('\n');
            PerformLayout();
            anchors = found;
            links.Items.Clear();
            links.Items.AddRange(found.Select(a => (object)(a.TextContent.Trim() + "  →  " + a.Href)).ToArray());
        }

        private void Follow()
        {
            if (links.SelectedIndex >= 0) CoreWebView2.Follow(anchors[links.SelectedIndex]);
        }
    }
}

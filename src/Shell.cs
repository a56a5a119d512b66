/*
 * Hosts the WebView2 browser under a toolbar, with an error label that can cover it, and locks
 * down every WebView2 channel before the first navigation. Initialize runs once the window is
 * shown: it creates the environment on the profile folder, wires the blocking handlers and sets
 * initialized, and only then navigates. In self-test mode all requests are answered locally, and
 * the run checks that the served page loaded and that a foreign navigation was blocked. Finish
 * then records an exit code and closes the form.
 */
using System;
using System.Drawing;
using System.IO;
using System.Text;
using System.Threading.Tasks;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;

namespace Calvitec
{
    // One hardened top-level view and nothing else. No dev tools, context
    // menu, downloads, permissions, external application launcher or second
    // window; every top-level navigation must pass the fixed-host policy.
    internal sealed class Shell : Form
    {
        /// <summary>
        /// The only top-level address allowed in self-test mode, compared by exact string; its page
        /// is produced by the WebResourceRequested handler in Initialize.
        /// </summary>
        private const string Fixture = "https://client-smoke.invalid/";
        private readonly bool test;
        private readonly WebView2 web = new WebView2();
        private readonly ToolStrip bar = new ToolStrip();
        private readonly ToolStripButton back = new ToolStripButton("返回");
        private readonly ToolStripButton home = new ToolStripButton("首页");
        private readonly ToolStripButton reload = new ToolStripButton("刷新");
        private readonly ToolStripLabel status = new ToolStripLabel("正在启动…");
        private readonly Label error = new Label();
        private Timer timer;
        /// <summary>
        /// User data folder handed to the WebView2 environment; in self-test mode it is a new
        /// GUID-named temp folder, so each run starts empty.
        /// </summary>
        private readonly string profile;
        /// <summary>
        /// initialized guards the toolbar handlers, because CoreWebView2 is not usable until
        /// Initialize has attached it; smokePageSeen and blockedSeen record the two self-test
        /// stages in order.
        /// </summary>
        private bool initialized, smokePageSeen, blockedSeen;
        /// <summary>
        /// Exit code returned by Main after the form closes; after construction only Finish changes
        /// it, and only in self-test mode.
        /// </summary>
        internal int Result = 28;

        internal Shell(bool testing)
        {
            test = testing;
            // Ordinary operation keeps a per-user profile. The self-test uses
            // a one-run profile deleted on teardown.
            profile = test
                ? Path.Combine(Path.GetTempPath(), "Calvitec-SelfTest-" +
                    Guid.NewGuid().ToString("N"))
                : Path.Combine(
                    Environment.GetFolderPath(
                        Environment.SpecialFolder.LocalApplicationData),
                    "DaldeLia", "Desktop", "WebView2");
            Text = "星页阅读";
            Icon = Icon.ExtractAssociatedIcon(Application.ExecutablePath);
            MinimumSize = new Size(700, 520);
            Size = new Size(1100, 800);
            StartPosition = FormStartPosition.CenterScreen;
            AutoScaleMode = AutoScaleMode.Dpi;
            BackColor = Color.White;
            bar.GripStyle = ToolStripGripStyle.Hidden;
            bar.BackColor = Color.FromArgb(248, 246, 248);
            bar.Padding = new Padding(9, 4, 9, 4);
            back.Enabled = false;
            ToolStripLabel title = new ToolStripLabel("星页阅读");
            title.Font = new Font("Microsoft YaHei UI", 11, FontStyle.Bold);
            bar.Items.AddRange(new ToolStripItem[] {
                title, new ToolStripSeparator(), back, home, reload,
                new ToolStripSeparator(), status });
            status.ForeColor = Color.FromArgb(94, 80, 97);
            web.Dock = DockStyle.Fill;
            web.AllowExternalDrop = false;       // no drag-and-drop channel
            web.DefaultBackgroundColor = Color.White;
            error.Dock = DockStyle.Fill;
            error.TextAlign = ContentAlignment.MiddleCenter;
            error.ForeColor = Color.FromArgb(82, 59, 77);
            error.Padding = new Padding(28);
            error.Font = new Font("Microsoft YaHei UI", 12);
            error.Visible = false;
            Controls.Add(web);
            Controls.Add(error);
            // Added last, so the toolbar is docked first along the top, and the filled browser and
            // error label take the remaining area.
            Controls.Add(bar);
            bar.Dock = DockStyle.Top;
            back.Click += delegate
            { if (initialized && web.CoreWebView2.CanGoBack) web.CoreWebView2.GoBack(); };
            home.Click += delegate { if (initialized) OpenHome(); };
            // After a failure the error label covers the view, so reload goes to Home instead,
            // which also hides the label and shows the browser again.
            reload.Click += delegate
            { if (!initialized) return; if (error.Visible) OpenHome();
              else web.CoreWebView2.Reload(); };
            if (test)
            {
                // Keep the self-test window out of the user's way.
                ShowInTaskbar = false;
                WindowState = FormWindowState.Minimized;
                // Use a nonzero result initially. A concrete 0 is assigned
                // only after the locally-served navigation and its explicit
                // observable DOM exit condition both pass.
                Result = 28;
                // Watchdog: if no pass or failure path has called Finish within 45 seconds, the
                // run ends with 29; Finish stops this timer so a late tick cannot overwrite an
                // earlier code.
                timer = new Timer();
                timer.Interval = 45000;
                timer.Tick += delegate { Finish(29); };
                timer.Start();
            }
            // Initialize runs when the window is first shown; until it sets initialized, the
            // toolbar buttons do nothing.
            Shown += async delegate { await Initialize(); };
        }

        private void Message(string text) { status.Text = text; }

        /// <summary>
        /// Hides the browser and shows the message over its area; the toolbar is brought to the
        /// front after the label so it stays above it.
        /// </summary>
        private void Failure(string text)
        {
            web.Visible = false;
            error.Text = text;
            error.Visible = true;
            error.BringToFront();
            bar.BringToFront();
        }

        /// <summary>
        /// Callers must check initialized first, because CoreWebView2 is used directly; clearing
        /// the error state here lets both home and reload recover from a failure.
        /// </summary>
        private void OpenHome()
        {
            error.Visible = false; web.Visible = true; web.CoreWebView2.Navigate(Navigation.Home);
        }

        /// <summary>
        /// Does nothing outside self-test mode or after disposal. Close is posted with BeginInvoke,
        /// so the form closes after the current WebView2 event handler returns.
        /// </summary>
        private void Finish(int code)
        {
            if (!test || IsDisposed) return;
            Result = code;
            if (timer != null) timer.Stop();
            BeginInvoke(new Action(Close));
        }

        private async Task Initialize()
        {
            try
            {
                Directory.CreateDirectory(profile);
                CoreWebView2EnvironmentOptions options =
                    new CoreWebView2EnvironmentOptions();
                if (test) options.AdditionalBrowserArguments =
                    "--disable-background-networking --no-first-run";
                // A null browser folder selects the installed WebView2 runtime; if the runtime is
                // missing, this call or the next await throws into the catch below.
                CoreWebView2Environment env =
                    await CoreWebView2Environment.CreateAsync(null, profile, options);
                // A broken WebView2 is deliberately not replaced with an embedded
                // browser or fallback control; recovery is the visible message.
                await web.EnsureCoreWebView2Async(env);
                CoreWebView2 c = web.CoreWebView2;
                // Applied before any navigation, so the first page already runs without dev tools,
                // host objects, web messages, context menus, browser shortcut keys, status bar or
                // built-in error page.
                c.Settings.AreDevToolsEnabled = false;
                c.Settings.AreHostObjectsAllowed = false;
                c.Settings.IsWebMessageEnabled = false;
                c.Settings.AreDefaultContextMenusEnabled = false;
                c.Settings.AreBrowserAcceleratorKeysEnabled = false;
                c.Settings.IsStatusBarEnabled = false;
                c.Settings.IsBuiltInErrorPageEnabled = false;
                c.NewWindowRequested += delegate(object sender,
                    CoreWebView2NewWindowRequestedEventArgs e)
                {
                    // Marking the request handled without supplying a window suppresses the popup;
                    // in normal mode an allowed address opens in this same view, and in self-test
                    // mode every target is blocked.
                    e.Handled = true;               // no second application view
                    if (!test && Navigation.Allowed(e.Uri)) c.Navigate(e.Uri);
                    else Message("已阻止站外窗口");
                };
                // No OS protocol handler can be invoked.
                c.LaunchingExternalUriScheme += delegate(object s,
                    CoreWebView2LaunchingExternalUriSchemeEventArgs e)
                { e.Cancel = true; };
                c.PermissionRequested += delegate(object s,
                    CoreWebView2PermissionRequestedEventArgs e)
                { e.State = CoreWebView2PermissionState.Deny; };
                c.DownloadStarting += delegate(object s,
                    CoreWebView2DownloadStartingEventArgs e) { e.Cancel = true; };
                // Cancelling on a certificate error makes the navigation fail, and
                // NavigationCompleted then reports it as a load failure.
                c.ServerCertificateErrorDetected += delegate(object s,
                    CoreWebView2ServerCertificateErrorDetectedEventArgs e)
                { e.Action = CoreWebView2ServerCertificateErrorAction.Cancel; };
                c.NavigationStarting += delegate(object s,
                    CoreWebView2NavigationStartingEventArgs e)
                {
                    bool allowed = test ? string.Equals(e.Uri, Fixture, StringComparison.Ordinal)
                                    : Navigation.Allowed(e.Uri);
                    if (!allowed)
                    {
                        e.Cancel = true;
                        Message("已阻止站外导航");
                        if (test && e.Uri == "https://blocked.invalid/" && smokePageSeen)
                        { blockedSeen = true; Finish(0); }
                    }
                    else Message(test ? "离线自检" : "正在加载…");
                };
                // The trusted root is gated above. Subframes may load only the
                // fixed host or blank documents.
                c.FrameNavigationStarting += delegate(object s,
                    CoreWebView2NavigationStartingEventArgs e)
                {
                    // Frames created without a source or from srcdoc report these internal
                    // addresses, so they are let through; any other frame address must pass
                    // Allowed.
                    bool internalBrowsing = e.Uri == "about:blank" ||
                        e.Uri == "about:srcdoc";
                    if (!internalBrowsing && !Navigation.Allowed(e.Uri))
                        e.Cancel = true;
                };
                c.HistoryChanged += delegate { back.Enabled = c.CanGoBack; };
                // In normal mode a success clears any earlier error. A failure shows the panel
                // unless it is OperationCanceled, the status that cancelled navigations report, so
                // blocked links leave the current page in place.
                c.NavigationCompleted += async delegate(object s,
                    CoreWebView2NavigationCompletedEventArgs e)
                {
                    // The cancelled navigation to the blocked address still completes as a
                    // failure; once blockedSeen is set, that completion is ignored so it cannot
                    // replace the 0 with 24.
                    if (test && blockedSeen) return;
                    if (test)
                    {
                        try
                        {
                            if (c.Source != Fixture && e.IsSuccess)
                                return;  // stale destination completed after the block
                            if (!e.IsSuccess) { Finish(24); return; }
                            // Exit on exact evidence from our served resource.
                            string proof = await c.ExecuteScriptAsync(
                                "document.getElementById('proof').textContent");
                            // ExecuteScriptAsync returns its result JSON-encoded, so the text ok
                            // arrives as the quoted string "ok"; any other result ends the run
                            // with 25.
                            if (proof != "\"ok\"") { Finish(25); return; }
                            smokePageSeen = true;
                            // Leaving the fixture exercises the NavigationStarting gate, and the
                            // cancellation there is what produces the passing code.
                            c.Navigate("https://blocked.invalid/");
                        }
                        catch { Finish(26); }
                    }
                    else if (e.IsSuccess)
                    { error.Visible = false; web.Visible = true;
                      Message("comic.example"); }
                    else if (e.WebErrorStatus !=
                        CoreWebView2WebErrorStatus.OperationCanceled)
                    { Message("未连接"); Failure("未能载入星页阅读。\r\n\r\n" +
                        "请检查网络、域名服务或系统时间，随后点击“刷新”。"); }
                };
                // Set only after every handler is attached, so the buttons can never act on a view
                // that is not yet locked down.
                initialized = true;
                // A separate HTTPS origin used only by isolated local self-test.
                // It is never served by the website or used by the user shell.
                if (test)
                {
                    // Offline evidence must never depend on network services.
                    if (!Navigation.Test()) { Finish(11); return; }
                    // The filter sends every request from every source to the handler below. The
                    // fixture gets an inline page and anything else gets a 403, so the self-test
                    // never reaches the network.
                    c.AddWebResourceRequestedFilter("*",
                        CoreWebView2WebResourceContext.All,
                        CoreWebView2WebResourceRequestSourceKinds.All);
                    c.WebResourceRequested += delegate(object s,
                        CoreWebView2WebResourceRequestedEventArgs e)
                    {
                        if (e.Request.Uri == Fixture)
                        {
                            byte[] body = Encoding.UTF8.GetBytes(
                                "<!doctype html><html><title>Offline test</title>" +
                                "<div id='proof'>ok</div></html>");
                            // The page carries the proof element that the completion handler
                            // reads; no-store keeps it from being stored in the temporary profile.
                            e.Response = env.CreateWebResourceResponse(
                                new MemoryStream(body), 200, "OK",
                                "Content-Type: text/html; charset=utf-8\r\n" +
                                "Cache-Control: no-store");
                        }
                        else e.Response = env.CreateWebResourceResponse(
                            null, 403, "Offline test", "");
                    };
                    c.Navigate(Fixture);
                }
                else OpenHome();
            }
            catch
            {
                // In self-test mode any startup exception ends the run with 20; in normal mode, if
                // it came before initialized was set, the buttons stay inert behind the message.
                if (test) { Finish(20); return; }
                Message("启动失败");
                Failure("浏览器内核未能启动。\r\n\r\n" +
                    "请完整解压客户端，安装或更新 Microsoft Edge WebView2 Evergreen Runtime（x64），再重新打开。");
            }
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing) { if (timer != null) timer.Dispose(); web.Dispose(); }
            base.Dispose(disposing);
            if (disposing && test)
            {
                // WebView2 child processes may still hold profile files. Only
                // the self-test directory directly below %TEMP% is deleted,
                // and a failed delete is ignored.
                try
                {
                    // GetTempPath ends with a separator and GetDirectoryName does not, so the
                    // separator is trimmed before comparing. For %TEMP%\Calvitec-SelfTest-
                    // followed by 32 hex digits, the parent and prefix both match, so only the
                    // folder made in the constructor qualifies.
                    if (Path.GetDirectoryName(profile) ==
                        Path.GetTempPath().TrimEnd(Path.DirectorySeparatorChar) &&
                        Path.GetFileName(profile).StartsWith(
                            "Calvitec-SelfTest-", StringComparison.Ordinal))
                        Directory.Delete(profile, true);
                }
                catch (IOException) { }
                catch (UnauthorizedAccessException) { }
            }
        }

    }
}

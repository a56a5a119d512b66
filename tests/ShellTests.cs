/*
 * Drives the reader window as Program makes it, through the WebView2 stand-in. Mono's Windows
 * Forms keeps to one UI thread, so every window of this test runs on the same one. Pages come from
 * this test's WebResourceRequested handler, never from the network.
 */
using System;
using System.IO;
using System.Linq;
using System.Runtime.ExceptionServices;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;
using Xunit;

namespace Calvitec.Tests
{
    public class ShellTests
    {
        /// <summary>Runs script once shell is shown, closes it, and rethrows what script threw.</summary>
        private static void Show(Shell shell, Func<Task> script)
        {
            Exception failure = null;
            using (shell)
            {
                shell.Shown += async delegate
                {
                    try { await script(); }
                    catch (Exception e) { failure = e; }
                    shell.Close();
                };
                Application.Run(shell);
            }
            if (failure != null) ExceptionDispatchInfo.Capture(failure).Throw();
        }

        private static ToolStripItem Item(Shell shell, string text)
        {
            return shell.Controls.OfType<ToolStrip>().Single().Items.Cast<ToolStripItem>().Last(
                i => text == null || i.Text == text);
        }

        /// <summary>Waits up to ten seconds for done; the caller asserts what it waited for.</summary>
        private static async Task Until(Func<bool> done)
        {
            for (int i = 0; i < 200 && !done(); i++) await Task.Delay(50);
        }

        /// <summary>Waits until the status reads text, and fails if it never does.</summary>
        private static async Task Status(Shell shell, string text)
        {
            await Until(() => Item(shell, null).Text == text);
            Assert.Equal(text, Item(shell, null).Text);
        }

        [Fact]
        public void ReaderStartsLoadsAndGatesNavigation()
        {
            string data = Path.Combine(Path.GetTempPath(), "Calvitec-Tests-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(data);
            File.WriteAllText(Path.Combine(data, "DaldeLia"), "");   // a file where the profile belongs
            Exception failure = null;
            Thread ui = new Thread(delegate()
            {
                try
                {
                    // Mono takes LocalApplicationData from XDG_DATA_HOME; Shell reads it when made.
                    Environment.SetEnvironmentVariable("XDG_DATA_HOME", data);
                    Shell broken = new Shell(false);
                    Environment.SetEnvironmentVariable("XDG_DATA_HOME", null);
                    Show(broken, async delegate
                    {
                        await Status(broken, "启动失败");
                        Assert.StartsWith("浏览器内核未能启动", broken.Controls.OfType<Label>().Single().Text);
                    });
                    Shell shell = new Shell(false);
                    Show(shell, () => Reader(shell));
                }
                catch (Exception e) { failure = e; }
            });
            ui.SetApartmentState(ApartmentState.STA);
            ui.Start();
            ui.Join();
            Directory.Delete(data, true);
            if (failure != null) ExceptionDispatchInfo.Capture(failure).Throw();
        }

        private static async Task Reader(Shell shell)
        {
            Label panel = shell.Controls.OfType<Label>().Single();
            await Status(shell, "未连接");
            Assert.True(panel.Visible);
            Assert.StartsWith("未能载入星页阅读", panel.Text);

            CoreWebView2 c = shell.Controls.OfType<WebView2>().Single().CoreWebView2;
            CoreWebView2Environment env = await CoreWebView2Environment.CreateAsync();
            c.AddWebResourceRequestedFilter("https://comic.example/*",
                CoreWebView2WebResourceContext.All, CoreWebView2WebResourceRequestSourceKinds.All);
            c.WebResourceRequested += delegate(object s, CoreWebView2WebResourceRequestedEventArgs e)
            {
                e.Response = env.CreateWebResourceResponse(new MemoryStream(
                    Encoding.UTF8.GetBytes("<title>" + e.Request.Uri + "</title>")), 200, "OK",
                    "Content-Type: text/html");
            };
            Item(shell, "刷新").PerformClick();
            await Status(shell, "comic.example");
            Assert.False(panel.Visible);
            Assert.Equal(Navigation.Home, c.Source);

            c.Navigate("https://comic.example.evil.invalid/");
            await Status(shell, "已阻止站外导航");
            Assert.Equal(Navigation.Home, c.Source);
            Assert.False(Item(shell, "返回").Enabled);

            c.Navigate("https://comic.example/2");
            await Status(shell, "comic.example");
            Assert.True(Item(shell, "返回").Enabled);
            Item(shell, "返回").PerformClick();
            await Until(() => c.Source == Navigation.Home);
            Assert.Equal(Navigation.Home, c.Source);
            Assert.False(Item(shell, "返回").Enabled);
        }
    }
}

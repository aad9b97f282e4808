/*
 * Tests drive SysTrayApp through reflection on its non-public members, covering the tray icon and
 * menu, the single-instance check, the Run-key toggle, Exit, the capture-and-upload flow and two
 * string helpers. Each test's constructor and Dispose remove the EvviTor Run value, so tests start
 * and end without it. Parallel runs are disabled because the tests share that registry value, the
 * instance check's state and WebRequest.DefaultWebProxy. The screenshot tests start a local Python
 * host as a proxy on a free port, let a timer act on the shown Form1, then list the files the host
 * saved.
 */
[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]

namespace EvviTor.Tests
{
    using System;
    using System.ComponentModel;
    using System.Diagnostics;
    using System.Drawing;
    using System.IO;
    using System.Linq;
    using System.Net;
    using System.Net.Sockets;
    using System.Reflection;
    using System.Windows.Forms;
    using Microsoft.Win32;
    using MyTrayApp;
    using Xunit;

    public class SysTrayAppTests : IDisposable
    {
        const string RunKey = "SOFTWARE\\Microsoft\\Windows\\CurrentVersion\\Run";

        public SysTrayAppTests()
        {
            // Windows always has the Run key; Mono's registry does not until it is made.
            Registry.CurrentUser.CreateSubKey(RunKey).DeleteValue("EvviTor", false);
        }

        public void Dispose()
        {
            Registry.CurrentUser.CreateSubKey(RunKey).DeleteValue("EvviTor", false);
        }

        /// <summary>
        /// Finds a non-public static or instance method by name, with a null target for static
        /// ones; anything it throws arrives wrapped in TargetInvocationException, which the
        /// screenshot helper's catch depends on.
        /// </summary>
        static object Call(object target, string name, params object[] args)
        {
            return typeof(SysTrayApp).GetMethod(name, BindingFlags.NonPublic | BindingFlags.Static | BindingFlags.Instance).Invoke(target, args);
        }

        static T Field<T>(SysTrayApp app, string name)
        {
            return (T)typeof(SysTrayApp).GetField(name, BindingFlags.NonPublic | BindingFlags.Instance).GetValue(app);
        }

        /// <summary>
        /// Returns null when the value is absent; the key itself exists because the constructor
        /// creates it.
        /// </summary>
        static string RunValue()
        {
            return (string)Registry.CurrentUser.OpenSubKey(RunKey).GetValue("EvviTor");
        }

        [Fact]
        public void StartPutsIconInTrayWithCommandsAndBootupCheck()
        {
            using (SysTrayApp app = new SysTrayApp())
            {
                NotifyIcon trayIcon = Field<NotifyIcon>(app, "trayIcon");
                Assert.True(trayIcon.Visible);
                Assert.NotNull(trayIcon.Icon);
                Assert.Equal(new[] { "Take Screenshot", "Start on Bootup", "Exit" },
                    trayIcon.ContextMenu.MenuItems.Cast<MenuItem>().Select(i => i.Text));
                // Unchecked because the constructor removed the Run value.
                Assert.False(trayIcon.ContextMenu.MenuItems[1].Checked);
            }

            // The key is opened writable because OpenSubKey is read-only by default; a path other
            // than this executable still checks the item.
            Registry.CurrentUser.OpenSubKey(RunKey, true).SetValue("EvviTor", "elsewhere.exe");
            using (SysTrayApp app = new SysTrayApp())
            {
                Assert.True(Field<ContextMenu>(app, "trayMenu").MenuItems[1].Checked);
            }
        }

        [Fact]
        public void OnlyOneInstanceRuns()
        {
            // The first call in the process returns false and every later one true, so this
            // assertion pair holds only if nothing earlier in the process called it.
            Assert.False((bool)Call(null, "AlreadyRunning"));
            Assert.True((bool)Call(null, "AlreadyRunning"));
        }

        [Fact]
        public void StartOnBootupWritesAndRemovesRunValue()
        {
            using (SysTrayApp app = new SysTrayApp())
            {
                MenuItem item = Field<ContextMenu>(app, "trayMenu").MenuItems[1];
                // The first click writes Application.ExecutablePath and the second deletes the
                // value.
                item.PerformClick();
                Assert.True(item.Checked);
                Assert.Equal(Application.ExecutablePath, RunValue());
                item.PerformClick();
                Assert.False(item.Checked);
                Assert.Null(RunValue());
            }
        }

        [Fact]
        public void ExitEndsTheProgram()
        {
            SysTrayApp app = new SysTrayApp();
            int ticks = 0;
            // A second tick means Exit did not end the loop: closing the form ends it so the test fails.
            Timer timer = new Timer { Interval = 500 };
            // The first tick clicks Exit; if that ends Application.Run, no second tick comes and
            // ticks stays 1, otherwise the second tick closes the form and ticks becomes 2.
            timer.Tick += (s, e) => { if (ticks++ == 0) Field<ContextMenu>(app, "trayMenu").MenuItems[2].PerformClick(); else app.Close(); };
            timer.Start();
            Application.Run(app);
            timer.Dispose();
            Assert.Equal(1, ticks);
        }

        // Runs TakeScreenshot against the upload host stand-in; onForm acts on Form1 once it is shown.
        static string[] TakeScreenshot(Action<Form1> onForm)
        {
            string uploads = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
            Directory.CreateDirectory(uploads);
            // Port 0 lets the system pick a free port, and the listener is stopped so the host can
            // bind that port.
            TcpListener free = new TcpListener(IPAddress.Loopback, 0);
            free.Start();
            int port = ((IPEndPoint)free.LocalEndpoint).Port;
            free.Stop();
            string script = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "upload_host.py");
            using (Process host = Process.Start(new ProcessStartInfo("python3", string.Format("\"{0}\" {1} \"{2}\"", script, port, uploads)) { UseShellExecute = false }))
            using (SysTrayApp app = new SysTrayApp())
            using (Timer timer = new Timer { Interval = 500 })
            {
                try
                {
                    // Requests that use the default proxy now reach the local host process.
                    WebRequest.DefaultWebProxy = new WebProxy("127.0.0.1", port);
                    // Gives the host time to start listening before the upload.
                    System.Threading.Thread.Sleep(1000);
                    int ticks = 0;
                    // A second tick finds Form1 or a message still open: closing them ends the test.
                    timer.Tick += (s, e) => { if (ticks++ == 0) onForm(Field<Form1>(app, "screenshotForm")); else foreach (Form open in Application.OpenForms.Cast<Form>().Where(f => f != app).ToArray()) open.Close(); };
                    timer.Start();
                    // The call blocks until the flow ends, so onForm can run only from timer ticks
                    // handled during it.
                    Call(app, "TakeScreenshot");
                    // The field is reset after each run, which lets the next screenshot start.
                    Assert.Null(Field<Form1>(app, "screenshotForm"));
                }
                catch (TargetInvocationException e) when (e.InnerException is Win32Exception)
                {
                    // Mono's Process.Start can't open a URL (a Mono bug); the upload is done by then.
                }
                finally
                {
                    // Kill sits in finally so the host never outlives the helper, even when an
                    // assertion fails.
                    host.Kill();
                }
            }

            return Directory.GetFiles(uploads);
        }

        [Fact]
        public void TakeScreenshotUploadsCaptureOfFormClientArea()
        {
            Size clientSize = Size.Empty;
            string[] uploaded = TakeScreenshot(form =>
            {
                clientSize = form.ClientSize;
                form.Controls.OfType<Button>().Single().PerformClick();
            });

            Assert.Single(uploaded);
            using (Image png = Image.FromFile(uploaded[0]))
            {
                // Matching the client size shows that the title bar and borders are left out of
                // the capture.
                Assert.Equal(clientSize, png.Size);
            }

            // With the upload host down, the failure is reported and the next screenshot can start.
            Assert.Empty(TakeScreenshot(form =>
            {
                // The proxy is swapped after Form1 is shown, so the capture is taken but the
                // upload fails; the second tick closes the failure message.
                WebRequest.DefaultWebProxy = new WebProxy("127.0.0.1", 1);
                form.Controls.OfType<Button>().Single().PerformClick();
            }));
        }

        [Fact]
        public void CancelledScreenshotUploadsNothing()
        {
            // Closing without the button gives no OK result, so nothing is captured.
            Assert.Empty(TakeScreenshot(form => form.Close()));
        }

        [Fact]
        public void GetStringBetweenFindsValueBetweenMarkers()
        {
            Assert.Equal("/i/a.png", Call(null, "GetStringBetween", "{'url':'/i/a.png'}", "'url':'", "'"));
            // A missing start marker yields an empty string.
            Assert.Equal(string.Empty, Call(null, "GetStringBetween", "{'name':'a'}", "'url':'", "'"));
            // Without an end marker after the start, everything to the end of the input is
            // returned.
            Assert.Equal("/i/a.png}", Call(null, "GetStringBetween", "{'url':'/i/a.png}", "'url':'", "'"));
        }

        [Fact]
        public void IsUploadHostLinkAcceptsOnlyUploadHost()
        {
            // Passes null as the method's second argument.
            Func<string, bool> isLink = s => (bool)Call(null, "IsUploadHostLink", s, null);
            Assert.True(isLink("http://www.uploadhost.example/i/a.png-upgrade"));
            Assert.False(isLink("http://evil.example/i/a.png"));
            // An explicit port, user info or a relative path is rejected even when the host name
            // matches.
            Assert.False(isLink("http://www.uploadhost.example:8080/i/a.png"));
            Assert.False(isLink("http://user@www.uploadhost.example/i/a.png"));
            Assert.False(isLink("/i/a.png"));
        }
    }
}

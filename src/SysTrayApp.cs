/*
 * Runs a single-instance tray application that captures a screen region and uploads it. A click on
 * the icon or on "Take Screenshot" opens Form1 modally, grabs the screen area under its client
 * region into a temporary PNG, and posts that file to uploadHost. It then opens the returned link
 * in the browser, but only if the link points at that same host. The hidden SysTrayApp form owns
 * the icon and menu, and the second menu item mirrors and toggles a value under the current user's
 * Run registry key. screenshotForm is the only state kept between captures.
 */
namespace MyTrayApp
{
    using System;
    using System.Windows.Forms;
    using System.Drawing;
    using System.Threading;
    using System.Drawing.Imaging;
    using System.IO;
    using System.Net;
    using System.Diagnostics;
    using Microsoft.Win32;
    using EvviTor;

    public class SysTrayApp : Form
    {
        /// <summary>
        /// Every instance uses this name, so whichever process holds the mutex first makes later
        /// launches exit in Main.
        /// </summary>
        const string mutexName = "BrataniaUploaderSingleInstance";
        const string AppName = "EvviTor";
        const string uploadVersionNumber = "0003";
        /// <summary>
        /// Serves as the base of the upload endpoint, the prefix of the returned link, and the
        /// reference that IsUploadHostLink checks links against.
        /// </summary>
        const string uploadHost = "http://www.uploadhost.example";

        private static Mutex instanceMutex;

        private readonly NotifyIcon trayIcon;
        private readonly ContextMenu trayMenu;
        /// <summary>
        /// Stays non-null from the moment the dialog opens until the upload finishes, which blocks
        /// a second capture from starting meanwhile.
        /// </summary>
        private Form1 screenshotForm = null;

        [STAThread]
        public static void Main()
        {           
            if (AlreadyRunning()) return;
            
            Application.Run(new SysTrayApp());
        }

        /// <summary>
        /// Returns true when the mutex already exists. The first instance reaches the catch and
        /// creates the mutex there.
        /// </summary>
        private static bool AlreadyRunning()
        {
            Mutex m;
            try
            {
                m = Mutex.OpenExisting(mutexName);
                if (m != null) return true;
            }
            catch (WaitHandleCannotBeOpenedException)
            {
               // Created owned and kept in a static field, so the name stays held for the life of
               // the process. If another instance created it since OpenExisting, this one exits.
               bool createdNew;
               instanceMutex = new Mutex(true, mutexName, out createdNew);
               if (!createdNew) return true;
            }

            return false;
        }

        public SysTrayApp()
        {
            trayMenu = new ContextMenu();
            trayMenu.MenuItems.Add("Take Screenshot", new EventHandler(OnTakeScreenshot));
            trayMenu.MenuItems.Add("Start on Bootup", new EventHandler(OnStartonBootup));
            trayMenu.MenuItems.Add("Exit", new EventHandler(OnExit));
            
            RegistryKey rk = Registry.CurrentUser.OpenSubKey("SOFTWARE\\Microsoft\\Windows\\CurrentVersion\\Run", false);
            
            if (rk != null)
            {
                // The check reflects whether a value named AppName exists at all, whatever path
                // that value holds.
                trayMenu.MenuItems[1].Checked = (rk.GetValue(AppName) != null);
                rk.Close();
            }
                    
            trayIcon = new NotifyIcon();
            trayIcon.Text = "Bratania Uploader";
            trayIcon.Icon = new Icon(EvviTor.Properties.Resources.favicon, 40, 40);

            // Add menu to tray icon and show it.
            trayIcon.Click += new EventHandler(trayIcon_Click);
            trayIcon.ContextMenu = trayMenu;
            trayIcon.Visible = true;
        }

        protected override void OnLoad(EventArgs e)
        {
            Visible = false; // Hide form window.
            ShowInTaskbar = false; // Remove from taskbar.

            base.OnLoad(e);
        }

        private void OnStartonBootup(object sender, System.EventArgs e)
        {
            trayMenu.MenuItems[1].Checked = !trayMenu.MenuItems[1].Checked;

            RegistryKey rk = Registry.CurrentUser.OpenSubKey

                ("SOFTWARE\\Microsoft\\Windows\\CurrentVersion\\Run", true);

            if (rk == null) return;

            // The just-flipped check state decides whether the executable path is written or the
            // value removed. DeleteValue with false does not throw when the value is already
            // absent.
            if (trayMenu.MenuItems[1].Checked)
            {
                rk.SetValue(AppName, Application.ExecutablePath);
            }
            else
            {
                // remove startup
                rk.DeleteValue(AppName, false);
            }

            rk.Close();
        }

        private void trayIcon_Click(object sender, EventArgs e)
        {
            TakeScreenshot();
        }

        void OnTakeScreenshot(object sender, EventArgs e)
        {
            TakeScreenshot();
        }

        private void TakeScreenshot()
        {
            // don't allow multiple if it's running already
            if (screenshotForm != null)
            {
                // This path is taken when a click arrives while the dialog or the upload still
                // holds screenshotForm.
                screenshotForm.BringToFront();
                screenshotForm.Focus();
                return;
            }

            screenshotForm = new Form1();
            screenshotForm.ShowDialog();

            if (screenshotForm.DialogResult != DialogResult.OK)
            {
                // they didn't click the button
                screenshotForm.Dispose();
                screenshotForm = null;
                return;
            }

            // Derives this form's title height and left border from where its client area sits
            // inside its outer bounds, then uses them to place screenshotForm's client area on
            // screen. For example, outer bounds at (100, 200) with the client area at (108, 231)
            // give 8 and 31, so a dialog at (50, 60) is captured from (58, 91).
            Rectangle formRect = RectangleToScreen(this.ClientRectangle);
            int titleHeight = formRect.Top - this.Top;
            int leftBorderWidth = formRect.Left - this.Left;

            Point p = new Point(screenshotForm.Left + leftBorderWidth, screenshotForm.Top + titleHeight);

            Rectangle bounds = new Rectangle(p, screenshotForm.ClientRectangle.Size);

            using (Bitmap bitmap = new Bitmap(bounds.Width, bounds.Height))
            {
                using (Graphics g = Graphics.FromImage(bitmap))
                {
                    // ShowDialog has already returned, so the dialog is hidden and the copy takes
                    // whatever lies on screen beneath its former client area.
                    g.CopyFromScreen(new Point(bounds.Left, bounds.Top), Point.Empty, bounds.Size);
                }

                // variables
                string tempPath = Path.GetTempFileName() + ".png";

                // Save in temp area
                bitmap.Save(tempPath, ImageFormat.Png);

                // create web client for uploading
                try
                {
                    using (WebClient client = new WebClient())
                    {
                        // Upload
                        byte[] returnBytes = client.UploadFile(string.Format("{0}/Upload.ashx?what=file&ver={1}", uploadHost, uploadVersionNumber), tempPath);

                        // convert bytes to string
                        string returnString = System.Text.Encoding.ASCII.GetString(returnBytes);
                        // The word "upgrade" anywhere in the response sets the flag.
                        bool newVersionRequired = returnString.Contains("upgrade");
                        // Turning double quotes into single ones lets one pattern match either
                        // quoting. A response of {"url":"/i/x"} yields uploadHost + "/i/x". When
                        // there is no url key, the result is uploadHost alone.
                        returnString = uploadHost + GetStringBetween(returnString.Replace("\"", "'"), "'url':'", "'");
                        if (newVersionRequired) returnString += "-upgrade";

                        // open link in browser
                        Uri link;
                        // Scheme, host and port must equal uploadHost's, and the link must carry
                        // no user info. An unset port compares as the scheme default, 80 for http.
                        if (IsUploadHostLink(returnString, out link))
                        {
                            Process prc = new Process();
                            prc.StartInfo.FileName = link.AbsoluteUri;
                            prc.Start();
                        }
                    }
                }
                catch (WebException ex)
                {
                    // No host, or an error status: report it and go on, so the temp image is deleted and screenshotForm reset.
                    MessageBox.Show(ex.Message);
                }

                // delete temp image, and the empty file GetTempFileName made
                File.Delete(tempPath);
                // Passing null removes only the appended extension, so "tmpAB12.tmp.png" becomes
                // "tmpAB12.tmp".
                File.Delete(Path.ChangeExtension(tempPath, null));
            }

            // Reached after any capture where the upload either succeeded or raised a
            // WebException. Clearing the field lets the next click open a fresh dialog.
            screenshotForm.Dispose();
            screenshotForm = null;
        }

        private static void OnExit(object sender, EventArgs e)
        {
            Application.Exit();
        }

        protected override void Dispose(bool isDisposing)
        {
            if (isDisposing)
            {
                // Release the icon resource.
                trayIcon.Dispose();
            }

            base.Dispose(isDisposing);
        }

        private static bool IsUploadHostLink(string candidate, out Uri link)
        {
            Uri hostUri = new Uri(uploadHost);
            return Uri.TryCreate(candidate, UriKind.Absolute, out link)
                && string.Equals(link.Scheme, hostUri.Scheme, StringComparison.OrdinalIgnoreCase)
                && string.Equals(link.Host, hostUri.Host, StringComparison.OrdinalIgnoreCase)
                && link.Port == hostUri.Port
                && string.IsNullOrEmpty(link.UserInfo);
        }

        /// <summary>
        /// Returns the text after the first occurrence of start, up to the next end found at least
        /// one character later. It returns the rest of s when end is absent and an empty string
        /// when start is absent. For "{'url':'/a/b'}" with start "'url':'", x becomes 8, end is
        /// found at 12, and "/a/b" comes back.
        /// </summary>
        private static string GetStringBetween(string s, string start, string end)
        {
            try
            {
                int x = s.IndexOf(start);

                if (x == -1) return string.Empty;

                x += start.Length;

                int y = s.IndexOf(end, x + 1);

                return (y == -1) ? s.Substring(x) : s.Substring(x, y - x);
            }
            catch (Exception ex)
            {
                // Exceptions such as a null s are shown to the user, and an empty string is
                // returned instead.
                MessageBox.Show(string.Format(ex.Message + ": on [{0}] start[{1}] end[{2}]", s, start, end));
            }

            return string.Empty;
        }
    }
}

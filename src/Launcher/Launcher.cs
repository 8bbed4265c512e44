/*
 * Runs a borderless login window that signs in to a site, checks and downloads game content, then
 * starts the game executable and exits. The constructor reads the options, sends console output to
 * a log file in the temp folder, asks the site for status and news without blocking, and wires a
 * BackgroundWorker. Login hands a LoginSettings to the worker, whose DoWork logs in, may write a
 * replicated config, verifies and downloads files, and reports progress codes back to the UI
 * thread. When the worker finishes, readyToLaunch decides whether the form resets or the button
 * turns into a launch button. LaunchGame rebuilds the folders DoWork used and passes them, with
 * the session values, to the game as command-line settings.
 */
using System;
using System.Collections.Generic;
using System.Net;
using System.ComponentModel;
using System.Security.Principal;
using System.Security.Cryptography;
using System.Windows.Forms;
using System.Runtime.InteropServices;
using System.IO;
using System.Diagnostics;
using System.Drawing;
using System.Threading;
using Newtonsoft.Json.Linq;

namespace Launcher
{
    public class Launcher : Form
    {
        #region Move window code
        /// <summary>
        /// With ReleaseCapture and SendMessage these let MoveWindow_MouseDown turn a mouse press
        /// into a window drag, which the borderless form would otherwise not allow.
        /// </summary>
        public const int WM_NCLBUTTONDOWN = 0xA1;
        public const int HT_CAPTION = 0x2;

        [DllImport("user32.dll")]
        public static extern int SendMessage(IntPtr hWnd, int Msg, int wParam, int lParam);
        [DllImport("user32.dll")]
        public static extern bool ReleaseCapture();

        #endregion

        /// <summary>
        /// Runs login and content checks off the UI thread. Its ProgressChanged and
        /// RunWorkerCompleted handlers are where the UI is updated.
        /// </summary>
        private BackgroundWorker worker = new BackgroundWorker();
        /// <summary>
        /// Replaced with a new instance for the same realm after a failed attempt, so later code
        /// must not hold an old reference.
        /// </summary>
        private QuakeLiveAPI api;

        /// <summary>
        /// Set only by the -2 progress report, so it becomes true only when DoWork reached its
        /// final step. Read when the worker completes and when launcher info arrives.
        /// </summary>
        private bool readyToLaunch;
        private String realmURL;
        private bool skipDownloads;
        private bool skipReplication;
        private bool useLocal;
        /// <summary>
        /// Appended as-is to the game's argument string. The empty default adds nothing.
        /// </summary>
        private String gameParameters = "";

        /// <summary>
        /// Stored autologin cookies. Non-null selects the cookie login path and the autologin panel
        /// instead of the email/password panel.
        /// </summary>
        private String autologin;
        private String autologinName;

        /// <summary>
        /// Kept open for the life of the form so that redirected console output keeps reaching the
        /// log.
        /// </summary>
        private FileStream logStream;
        private StreamWriter writer;

        /// <summary>
        /// The options dictionary must hold a "realm" entry, or the indexer throws
        /// KeyNotFoundException. The other flags count as set whenever their key is present,
        /// whatever its value.
        /// </summary>
        public Launcher(Dictionary<string, string> options)
        {
            realmURL = options["realm"];
            skipDownloads = options.ContainsKey("skipDownloads");
            skipReplication = options.ContainsKey("skipReplication");
            useLocal = options.ContainsKey("useLocal");
            if (options.ContainsKey("gameParameters"))
            {
                gameParameters = options["gameParameters"];
            }

            try
            {
                // FileMode.Create truncates the log, so each run keeps only its own output.
                logStream = new FileStream(Path.Combine(Path.GetTempPath(), "quakelive_launcher.log"), FileMode.Create, FileAccess.Write);
                writer = new StreamWriter(logStream);
                writer.AutoFlush = true;
                // From here on every Console.WriteLine in the class goes to the log file. If
                // opening it failed, output stays on the original console.
                Console.SetOut(writer);
            }
            catch (Exception ex)
            {
                Console.WriteLine("Could not open logfile for writing, output local only");
                Console.WriteLine(ex.Message);
            }

            Console.WriteLine("*******************");
            Console.WriteLine("QUAKE LIVE Launcher");
            Console.WriteLine("*******************");
            Console.WriteLine("Log Opened: " + System.DateTime.Now);

            // Created before InitializeComponent and SetFormEnabled, because SetFormEnabled reads
            // api.realm.valid.
            api = new QuakeLiveAPI(realmURL);

            InitializeComponent();

            // The reply arrives later on launcherInfo_DownloadStringCompleted, which fills in
            // server status and news.
            api.GetLauncherInfo(launcherInfo_DownloadStringCompleted);

            // Loaded before SetFormEnabled so that the first layout already picks the autologin
            // panel when cookies are saved.
            if (Properties.Settings.Default.autologin.Length > 0)
            {
                autologin = Properties.Settings.Default.autologin;
                autologinName = Properties.Settings.Default.name;
                Console.WriteLine("Setting autologin information for user " + autologinName + ".");
            }

            // Handlers are attached before any Login call, since Login starts the worker directly.
            worker.DoWork += new DoWorkEventHandler(worker_DoWork);
            worker.WorkerReportsProgress = true;
            worker.ProgressChanged += new ProgressChangedEventHandler(worker_ProgressChanged);
            worker.RunWorkerCompleted += new RunWorkerCompletedEventHandler(worker_RunWorkerCompleted);

            // Leaves f_status blank afterwards, replacing the designer's placeholder text.
            SetFormEnabled(true);
            f_status.Text = "";
        }

        /// <summary>
        /// Runs on the UI thread after DoWork returns, whether it returned early on an error or
        /// reached the end.
        /// </summary>
        void worker_RunWorkerCompleted(object sender, RunWorkerCompletedEventArgs e)
        {
            if (!readyToLaunch)
            {
                Console.WriteLine("Got ready to launch failure, resetting form.");
                SetFormEnabled(true);
                // Gives the next attempt a new API object for the same realm rather than reusing
                // the one from the failed run.
                api = new QuakeLiveAPI(api.realm);
                return;
            }

            Console.WriteLine("Got ready to launch success, setting up launch button.");

            f_login.Enabled = true;
            f_login.Tag = "ready";
            // Swaps the click handler so the same picture box now launches the game instead of
            // logging in again. The "ready" tag is what the hover handlers use to pick the ready
            // images.
            f_login.Click -= Login_Click;
            f_login.Click += Launch_Click;
            f_login.Image = f_playButtonList.Images["ready"];
            f_login.Focus();

            // Starts the game at once only when no files were downloaded. After a download the
            // user has to click the launch button.
            if (api.filesToUpdate.Count == 0)
            {
                Console.WriteLine("No files updated, launching game automatically.");
                LaunchGame();
            }
        }

        /// <summary>
        /// Decodes the worker's progress codes. -1 shows a marquee with the status text. -2 means
        /// everything is done. Any other value is drawn as a percentage.
        /// </summary>
        void worker_ProgressChanged(object sender, ProgressChangedEventArgs e)
        {
            f_status.Text = e.UserState as String;

            if (e.ProgressPercentage == -1)
            {
                f_progress.Style = ProgressBarStyle.Marquee;
                return;
            }

            if (e.ProgressPercentage == -2)
            {
                f_progress.Style = ProgressBarStyle.Continuous;
                // Maximum is raised to 1000 here, and the value is stepped to 999 and back so the
                // bar ends up full.
                f_progress.Maximum = 1000;
                f_progress.Value = 1000;
                f_progress.Value = 999;
                f_progress.Value = 1000;
                // This is the only place readyToLaunch is set, and RunWorkerCompleted reads it to
                // choose between launch and reset.
                readyToLaunch = true;
                return;
            }

            f_progress.Style = ProgressBarStyle.Continuous;
            f_progress.Value = e.ProgressPercentage;
        }

        /// <summary>
        /// Runs on a worker thread, so it reports to the UI only through ReportProgress. Every
        /// error path returns without reporting -2, which leaves readyToLaunch false and makes the
        /// completion handler reset the form.
        /// </summary>
        void worker_DoWork(object sender, DoWorkEventArgs e)
        {
            LoginSettings settings = e.Argument as LoginSettings;

            worker.ReportProgress(-1, "Logging in...");

            Console.WriteLine("Starting login to site.");
            try
            {
                // A settings object built from cookies carries a non-null autologin.
                // Email/password settings use the other Login overload.
                if (settings.autologin != null)
                {
                    api.Login(settings.autologin);
                }
                else
                {
                    api.Login(settings.email, settings.password, settings.remember);
                }
            }
            catch (Exception loginException)
            {
                Console.WriteLine("Exception during login:");
                Console.WriteLine(loginException.Message);
                Console.WriteLine(loginException.StackTrace);
                // The message stays on screen with the marquee until the completion handler resets
                // the form.
                worker.ReportProgress(-1, loginException.Message);
                return;
            }

            // Only email/password logins can set remember, so after a successful login the cookies
            // and user name are saved for the next start.
            if (settings.remember)
            {
                Console.WriteLine("Setting autologin info for user " + api.gt_user + ".");
                Properties.Settings.Default.autologin = api.autologinCookies;
                Properties.Settings.Default.name = api.gt_user;
                Properties.Settings.Default.Save();
            }

            worker.ReportProgress(-1,"Logged in, checking game content.");
            Console.WriteLine("Beginning game content check.");

            String appDataPath = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);
            // The folder name comes from the realm the API reports after login. With a realm named
            // "alpha", on major version 5 both paths are the roaming AppData folder plus
            // quameRel\alpha\.
            String engineDataPath = Path.Combine(appDataPath, "quameRel\\" + api.realm.name + "\\");
            String mediaDataPath = engineDataPath;

            // Any major version but 5 (XP) takes the newer layout, as in LaunchGame, so both
            // methods choose the same folders.
            if (Environment.OSVersion.Version.Major != 5)
            {
                // We are running Vista or newer
                // Due to path virtualisation the local app data is probably not where we want the media files to live
                // The engine only looks for stuff in the installation root dir or those specified in the fs_homepath cvar
                // If the paths sent down from the site has changed the user ends up with orphan files dangling after upgrades
                // Instead of checking for obsolete files after each auto update we make sure that the media ends up
                // in the right place from the start.

                String localAppDataPath = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
                // GetFolderPath returns the Local folder, so "..\\LocalLow" reaches its sibling.
                // With realm "alpha", media goes under ...\LocalLow\quameRel\alpha\ and the engine
                // under ...\Local\quameRel\alpha\.
                mediaDataPath = Path.Combine(localAppDataPath, "..\\LocalLow\\quameRel\\"+api.realm.name+"\\");
                engineDataPath = Path.Combine(localAppDataPath, "quameRel\\" + api.realm.name+"\\");

                Console.WriteLine("Media Path: "+mediaDataPath);
                Console.WriteLine("Engine Path: "+engineDataPath);
            }
            else
            {
                // We are running Windows XP or lower
                // We don't need to worry about path virtualisation and use the roaming app data like previous launcher versions
                mediaDataPath = engineDataPath;
                Console.WriteLine("Media Path: "+mediaDataPath);
                Console.WriteLine("Engine Path: "+engineDataPath);
            }

            // A replication failure is only logged and the run goes on, so a missing BINDS or
            // CVARS entry never blocks playing.
            if (!skipReplication)
            {
                Console.WriteLine("Beginning config replication");
                try
                {
                    ConfigReplication replicator = new ConfigReplication(api.userInfo["BINDS"], api.userInfo["CVARS"]);
                    String localConfigPath = Path.Combine(mediaDataPath, "home\\baseq3\\repconfig.cfg");
                    replicator.WriteConfig(localConfigPath);
                }
                catch (Exception e2)
                {
                    Console.WriteLine("Failed to replicate config locally");
                    Console.WriteLine(e2.Message);
                    Console.WriteLine(e2.StackTrace);
                }
            }

            // Both folders are created before VerifyFiles, which is given both paths. Any
            // exception here ends the run with an error status.
            if (!skipDownloads)
            {
                try
                {
                    if (!Directory.Exists(mediaDataPath))
                    {
                        Directory.CreateDirectory(mediaDataPath);
                    }

                    if (!Directory.Exists(engineDataPath))
                    {
                        Directory.CreateDirectory(engineDataPath);
                    }

                    api.VerifyFiles(engineDataPath, mediaDataPath);
                }
                catch (Exception x)
                {
                    Console.WriteLine(x.Message);
                    Console.WriteLine(x.StackTrace);
                    worker.ReportProgress(-1, "Error while checking game content. (" + x.Message + ")");
                    return;
                }

                Console.WriteLine("Files to update: " + api.filesToUpdate.Count);
                if (api.filesToUpdate.Count > 0)
                {
                    // UpdateFiles returns before the downloads finish. The loop below polls
                    // downloadInProgress every 100 ms to keep this worker thread waiting until
                    // they end.
                    api.UpdateFiles(downloader_DownloadProgressChanged);

                    while (api.downloadInProgress)
                    {
                        Thread.Sleep(100);
                    }

                    // A failed download returns without the ready code, so the form resets and the
                    // user can try again.
                    if (!api.downloadSuccessful)
                    {
                        worker.ReportProgress(-1, "Error while downloading game content.");
                        Console.WriteLine("Worker got error while downloading game content.");
                        return;
                    }
                }
            }

            // -2 is the ready code that ProgressChanged turns into readyToLaunch = true.
            worker.ReportProgress(-2, "QUAKE LIVE is ready to play!");
            Console.WriteLine("You are likely to be eaten by a grue.");
        }

        /// <summary>
        /// Called for each download progress event. It rebuilds the status from the API's byte
        /// counters, not from the event arguments.
        /// </summary>
        void downloader_DownloadProgressChanged(object sender, DownloadProgressChangedEventArgs e)
        {
            int progress = 0;
            if (api.totalBytes != 0)
            {
                // Guarded against a zero total. For example, 25,000,000 of 100,000,000 bytes gives
                // 25.
                progress = (int)((double)api.currentBytes / api.totalBytes * 100);
            }

            // Uses decimal megabytes. In the same example 75,000,000 bytes remain, shown as
            // "75.0".
            double remaining = (api.totalBytes - api.currentBytes) / 1000000.0;
            String size = remaining.ToString("F1");

            // currentFileIndex counts from zero, so index 0 of 3 files reads "Downloading file 1
            // of 3".
            worker.ReportProgress(progress, "Downloading file " + (api.currentFileIndex + 1) + " of "+api.filesToUpdate.Count+" ("+size+"MB remaining)");
        }

        /// <summary>
        /// Any exception, including e.Result throwing after a failed request or a missing key in
        /// the JSON, falls to the catch and shows the site as offline.
        /// </summary>
        void launcherInfo_DownloadStringCompleted(object sender, DownloadStringCompletedEventArgs e)
        {
            try
            {
                Console.WriteLine("Got Launcher info from site: " + e.Result);
                JObject response = JObject.Parse(e.Result);

                // A false CLIENT_UPDATED keeps the server URL in the update link's Tag, where
                // f_updateLauncher_LinkClicked reads it.
                if ((bool)response["CLIENT_UPDATED"])
                {
                    f_serverStatus.Text = "QUAKE LIVE is Online.";
                }
                else
                {
                    f_serverStatus.Text = "Launcher update required.";
                    f_updateLauncher.Visible = true;
                    f_updateLauncher.Tag = response["CLIENT_URL"].ToString();
                }

                // Vertical offset of each news row inside f_newsContainer.
                int y = 0;

                foreach (JToken newsItem in response["NEWS"])
                {
                    var dateLabel = new Label();
                    // The date sits 3 pixels lower than the link so the smaller 8-point text lines
                    // up with the 10-point title.
                    dateLabel.Location = new Point(0, y + 3);
                    dateLabel.ForeColor = Color.PeachPuff;
                    dateLabel.Font = new Font("Arial", 8);
                    dateLabel.Size = new Size(40, 20);
                    dateLabel.Text = newsItem["DATE"].ToString();
                    f_newsContainer.Controls.Add(dateLabel);

                    var newsLink = new LinkLabel();
                    newsLink.Location = new Point(40, y);
                    newsLink.Font = new Font("Arial", 10);
                    newsLink.Size = new Size(600, 20);
                    newsLink.Text = newsItem["TITLE"].ToString();
                    // The URL is kept in Tag so the shared newsItem_LinkClicked handler knows
                    // which address to open.
                    newsLink.Tag = newsItem["URL"].ToString();
                    newsLink.LinkColor = Color.White;
                    newsLink.LinkBehavior = LinkBehavior.HoverUnderline;
                    newsLink.LinkClicked += new LinkLabelLinkClickedEventHandler(newsItem_LinkClicked);
                    f_newsContainer.Controls.Add(newsLink);

                    // Rows are 20 pixels apart: the third item starts at y = 40, with its date at
                    // 43.
                    y += 20;
                }

                f_newsPanel.Visible = true;
                // A login started before this reply keeps the form as the worker left it.
                if (!worker.IsBusy && !readyToLaunch)
                {
                    SetFormEnabled(true);
                }
            }
            catch (Exception x)
            {
                f_serverStatus.Text = "QUAKE LIVE is Offline.";
                f_newsPanel.Visible = true;
                Console.WriteLine("Got exception while trying to contact site for Launcher Info");
                Console.WriteLine(x.Message);
                Console.WriteLine(x.StackTrace);
            }
        }

        /// <summary>
        /// True shows the inputs and hides the progress bar, and false does the reverse. Only one
        /// of the two login panels is ever visible, chosen by whether autologin cookies are stored.
        /// </summary>
        private void SetFormEnabled(bool enabled)
        {
            Console.WriteLine("SetFormEnabled: "+enabled);
            // With cookies stored, only the autologin panel can appear. Without them, only the
            // login form can.
            f_loginForm.Visible = (autologin != null) ? false : enabled;
            f_autoForm.Visible = (autologin == null) ? false : enabled;
            if (autologinName != null)
            {
                f_rememberLabel.Text = "Will automatically login as " + autologinName + ".";
            }

            // An invalid realm keeps the button disabled even when the form is enabled, so no
            // login can start.
            if (api.realm.valid)
            {
                f_login.Enabled = enabled;
                f_login.Image = (enabled) ? f_playButtonList.Images["normal"] : f_playButtonList.Images["disabled"];
            }
            else
            {
                f_login.Enabled = false;
                f_login.Image = f_playButtonList.Images["disabled"];
            }

            // Resets the bar to an empty continuous style each time, whatever a previous run left
            // behind.
            f_progress.Visible = !enabled;
            f_progress.Style = ProgressBarStyle.Continuous;
            f_progress.Value = 0;

            f_clearSettingsLink.Visible = enabled;
 
            if (enabled)
            {
                f_email.Focus();
            }
        }

        /// <summary>
        /// Disables the form before starting the worker so the inputs are hidden while the worker
        /// runs.
        /// </summary>
        private void Login()
        {
            if (autologin != null)
            {
                Console.WriteLine("Logging in with autologin cookies.");
                // The cookie constructor is used here. Its settings carry no email or password and
                // leave remember unset.
                LoginSettings settings = new LoginSettings(realmURL, autologin);

                SetFormEnabled(false);
                worker.RunWorkerAsync(settings);
            }
            else
            {
                Console.Write("Logging in with email/password auth.");
                LoginSettings settings = new LoginSettings(realmURL, f_email.Text, f_password.Text);
                settings.remember = f_remember.Checked;

                SetFormEnabled(false);
                worker.RunWorkerAsync(settings);
            }
        }

        /// <summary>
        /// Rebuilds the same folders DoWork chose for the same major-version test, so the game
        /// reads what was downloaded.
        /// </summary>
        private void LaunchGame()
        {
            Console.WriteLine("Launching game.");
            String localAppDataPath = "";
            String enginePath = "";
            String basePathLocal = "";
            String homePath = "";

            if (Environment.OSVersion.Version.Major != 5)
            {
                //this is vista or newer, all write access must be performed in this specific local low dir due to virtualisation.
                localAppDataPath = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
                // GetFullPath resolves the ".." segments, giving absolute paths to pass to the
                // engine.
                enginePath = Path.GetFullPath(Path.Combine(localAppDataPath, "quameRel/" + api.realm.name));
                basePathLocal = Path.GetFullPath(Path.Combine(localAppDataPath, "../LocalLow/quameRel/" + api.realm.name));
                homePath = Path.GetFullPath(Path.Combine(localAppDataPath, "../LocalLow/quameRel/" + api.realm.name + "/home/"));
            }
            else
            {
                //this is XP, use the old roaming app data path.
                localAppDataPath = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);
                basePathLocal = Path.GetFullPath(Path.Combine(localAppDataPath, "quameRel/" + api.realm.name));
                homePath = Path.GetFullPath(Path.Combine(localAppDataPath, "quameRel/" + api.realm.name + "/home/"));
                // On major version 5 the engine and base path are the same folder, matching
                // DoWork's single roaming path.
                enginePath = basePathLocal;
            }

            Console.WriteLine("Engine path: " + enginePath);
            Console.WriteLine("fs_basepath: " + basePathLocal);
            Console.WriteLine("fs_homepath: " + homePath);

            Process gameExeProcess = new Process();
            // With useLocal, neither the working directory nor the fs_basepath/fs_homepath
            // settings are set.
            if (useLocal)
            {
                Console.WriteLine("--useLocal is set, not setting working dir");
            }
            else
            {
                gameExeProcess.StartInfo.WorkingDirectory = enginePath;
                Console.WriteLine("Working Directory: "+gameExeProcess.StartInfo.WorkingDirectory);
            }

            gameExeProcess.StartInfo.FileName = "quakelive.exe";
            // Each "+set name value" pair is a setting passed to the game. The session values come
            // from the API's state after login.
            gameExeProcess.StartInfo.Arguments = "+set web_sess " + api.sessionId +
                                                 " +set gt_user \"" + api.gt_user + "\" " +
                                                 "+set gt_pass \"" + api.gt_pass + "\" " +
                                                 "+set gt_realm \"" + api.realm.name + "\" " +
                                                 "+web_showbrowser \"" + api.realm.siteUrl + "\" ";

            if (!useLocal)
            {
                // Backslashes become forward slashes before the paths are passed as the engine's
                // fs_basepath and fs_homepath settings.
                gameExeProcess.StartInfo.Arguments += "+set fs_basepath \"" + basePathLocal.Replace("\\", "/") + "\" ";
                gameExeProcess.StartInfo.Arguments += "+set fs_homepath \"" + homePath.Replace("\\", "/") + "\" ";
            }

            // Extra parameters go last, after the built-in settings. Only these are logged.
            gameExeProcess.StartInfo.Arguments += gameParameters;
            Console.WriteLine("Launch parameters (session arguments omitted): " + gameParameters);
            // The launcher quits as soon as the process starts and does not wait for the game.
            gameExeProcess.Start();
            Application.Exit();
        }

        /// <summary>
        /// Deletes the saved cookies and name. Setting the field to null makes SetFormEnabled show
        /// the email/password form again.
        /// </summary>
        private void ClearAutologin()
        {
            Console.WriteLine("Clearing autologin info.");
            autologin = null;
            Properties.Settings.Default.autologin = null;
            Properties.Settings.Default.name = null;
            Properties.Settings.Default.Save();
            SetFormEnabled(true);
        }

        #region eventHandlers
        void Login_Click(object sender, EventArgs e)
        {
            Login();
        }

        /// <summary>
        /// Attached to both the email and password boxes, so pressing Enter in either starts a
        /// login.
        /// </summary>
        private void OnKeyDown(object sender, KeyEventArgs e)
        {
            if (e.KeyCode == Keys.Return)
            {
                Login();
            }
        }

        void Launch_Click(object sender, EventArgs e)
        {
            LaunchGame();
        }

        /// <summary>
        /// Only the left button starts a drag. Other buttons do nothing.
        /// </summary>
        void MoveWindow_MouseDown(Object sender, MouseEventArgs e)
        {
            if (e.Button == MouseButtons.Left)
            {
                // Releases the mouse capture and sends a non-client button-down with a caption hit
                // test, so Windows handles the drag as if the title bar had been pressed.
                ReleaseCapture();
                SendMessage(Handle, WM_NCLBUTTONDOWN, HT_CAPTION, 0);
            }
        }     

        void f_minimizeClick(object sender, EventArgs e)
        {
            this.WindowState = System.Windows.Forms.FormWindowState.Minimized;
        }

        void f_closeClick(object sender, EventArgs e)
        {
            Application.Exit();
        }

        private void f_clearSettingsLink_LinkClicked(object sender, LinkLabelLinkClickedEventArgs e)
        {
            ClearAutologin();
        }

        private void f_updateLauncher_LinkClicked(object sender, LinkLabelLinkClickedEventArgs e)
        {
            // Tag holds the URL from CLIENT_URL. Only http and https addresses are opened, and the
            // launcher then exits.
            Uri uri = new Uri((sender as LinkLabel).Tag.ToString());
            if (uri.Scheme == "http" || uri.Scheme == "https")
            {
                OpenInBrowser((sender as LinkLabel).Tag.ToString());
                Application.Exit();
            }
        }

        private void newsItem_LinkClicked(object sender, LinkLabelLinkClickedEventArgs e)
        {
            // A Tag that is not an absolute address makes the Uri constructor throw before the
            // scheme check.
            Uri uri = new Uri((sender as LinkLabel).Tag.ToString());
            if(uri.Scheme == "http" || uri.Scheme == "https") {
                OpenInBrowser((sender as LinkLabel).Tag.ToString());
            }
        }

        /// <summary>
        /// Mono cannot shell-execute a web address (it looks it up as a program), so under Mono
        /// the address is handed to xdg-open instead.
        /// </summary>
        private static void OpenInBrowser(String url)
        {
            if (Type.GetType("Mono.Runtime") != null)
            {
                Process.Start("xdg-open", "\"" + url + "\"");
            }
            else
            {
                Process.Start(url);
            }
        }

        /// <summary>
        /// Picks the hover image that matches the button's state: "ready" images after a successful
        /// login, "normal" ones before.
        /// </summary>
        private void Play_MouseEnter(object sender, EventArgs e)
        {
            f_login.Image = f_playButtonList.Images[(f_login.Tag == "ready") ? "ready_hover" : "normal_hover"];
        }

        private void Play_MouseLeave(object sender, EventArgs e)
        {
            f_login.Image = f_playButtonList.Images[(f_login.Tag == "ready") ? "ready" : "normal"];
        }
        #endregion

        #region Windows Form Designer generated code
        private System.ComponentModel.IContainer components = null;
        private ProgressBar f_progress;
        private Label f_closeLabel;
        private Panel panel1;
        private Label f_rememberLabel;
        private Panel f_autoForm;
        private Panel f_loginForm;
        private CheckBox f_remember;
        private Label label2;
        private TextBox f_email;
        private Label label1;
        private TextBox f_password;
        private LinkLabel f_clearSettingsLink;
        private PictureBox f_close;
        private PictureBox pictureBox1;
        private Label f_status;
        private Panel f_newsPanel;
        private Label label3;
        private Label label4;
        private Panel f_dragPanel;
        private Label f_serverStatus;
        private LinkLabel f_updateLauncher;
        private PictureBox f_login;
        /// <summary>
        /// Images are looked up by the key names set in InitializeComponent, not by index.
        /// </summary>
        private ImageList f_playButtonList;
        private Panel f_newsContainer;

        /// <summary>
        /// components holds the ImageList, so disposing it frees the button images as well.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        /// <summary>
        /// Builds the fixed layout. f_login starts disabled and f_newsPanel hidden until the
        /// constructor and the launcher-info reply change them. The top strip, f_dragPanel, is the
        /// area that drags the window.
        /// </summary>
        private void InitializeComponent()
        {
            this.components = new System.ComponentModel.Container();
            System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(Launcher));
            this.f_progress = new ProgressBar();
            this.f_closeLabel = new Label();
            this.panel1 = new Panel();
            this.f_status = new Label();
            this.f_autoForm = new Panel();
            this.f_clearSettingsLink = new LinkLabel();
            this.f_rememberLabel = new Label();
            this.f_loginForm = new Panel();
            this.f_remember = new CheckBox();
            this.label2 = new Label();
            this.f_email = new TextBox();
            this.label1 = new Label();
            this.f_password = new TextBox();
            this.f_close = new PictureBox();
            this.pictureBox1 = new PictureBox();
            this.f_newsPanel = new Panel();
            this.f_newsContainer = new Panel();
            this.f_updateLauncher = new LinkLabel();
            this.f_serverStatus = new Label();
            this.label4 = new Label();
            this.label3 = new Label();
            this.f_dragPanel = new Panel();
            this.f_login = new PictureBox();
            this.f_playButtonList = new ImageList(this.components);
            this.panel1.SuspendLayout();
            this.f_autoForm.SuspendLayout();
            this.f_loginForm.SuspendLayout();
            ((System.ComponentModel.ISupportInitialize)(this.f_close)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this.pictureBox1)).BeginInit();
            this.f_newsPanel.SuspendLayout();
            ((System.ComponentModel.ISupportInitialize)(this.f_login)).BeginInit();
            this.SuspendLayout();
            // 
            // f_progress
            // 
            this.f_progress.Anchor = ((AnchorStyles)(((AnchorStyles.Bottom | AnchorStyles.Left) | AnchorStyles.Right)));
            this.f_progress.ForeColor = Color.DarkRed;
            this.f_progress.Location = new Point(12, 31);
            this.f_progress.MarqueeAnimationSpeed = 25;
            this.f_progress.Name = "f_progress";
            this.f_progress.Size = new Size(622, 23);
            this.f_progress.Step = 1;
            this.f_progress.Style = ProgressBarStyle.Continuous;
            this.f_progress.TabIndex = 11;
            this.f_progress.Value = 2;
            // 
            // f_closeLabel
            // 
            this.f_closeLabel.Anchor = ((AnchorStyles)((AnchorStyles.Top | AnchorStyles.Right)));
            this.f_closeLabel.AutoSize = true;
            this.f_closeLabel.BackColor = SystemColors.Control;
            this.f_closeLabel.Image = global::Launcher.Properties.Resources.close_button;
            this.f_closeLabel.Location = new Point(560, 163);
            this.f_closeLabel.Name = "f_closeLabel";
            this.f_closeLabel.Size = new Size(0, 13);
            this.f_closeLabel.TabIndex = 13;
            this.f_closeLabel.Click += new EventHandler(this.f_closeClick);
            // 
            // panel1
            // 
            this.panel1.Anchor = ((AnchorStyles)(((AnchorStyles.Bottom | AnchorStyles.Left) | AnchorStyles.Right)));
            this.panel1.BackColor = Color.Transparent;
            this.panel1.Controls.Add(this.f_progress);
            this.panel1.Location = new Point(12, 428);
            this.panel1.Name = "panel1";
            this.panel1.Size = new Size(643, 57);
            this.panel1.TabIndex = 14;
            // 
            // f_status
            // 
            this.f_status.Anchor = ((AnchorStyles)(((AnchorStyles.Top | AnchorStyles.Left) | AnchorStyles.Right)));
            this.f_status.AutoSize = true;
            this.f_status.BackColor = Color.Transparent;
            this.f_status.ForeColor = Color.White;
            this.f_status.Location = new Point(28, 488);
            this.f_status.Name = "f_status";
            this.f_status.Size = new Size(96, 13);
            this.f_status.TabIndex = 10;
            this.f_status.Text = "[Login Status Text]";
            // 
            // f_autoForm
            // 
            this.f_autoForm.BackColor = Color.Transparent;
            this.f_autoForm.Controls.Add(this.f_clearSettingsLink);
            this.f_autoForm.Controls.Add(this.f_rememberLabel);
            this.f_autoForm.ForeColor = Color.Transparent;
            this.f_autoForm.Location = new Point(256, 452);
            this.f_autoForm.Name = "f_autoForm";
            this.f_autoForm.Size = new Size(250, 34);
            this.f_autoForm.TabIndex = 22;
            this.f_autoForm.Visible = false;
            // 
            // f_clearSettingsLink
            // 
            this.f_clearSettingsLink.Anchor = ((AnchorStyles)((AnchorStyles.Left | AnchorStyles.Right)));
            this.f_clearSettingsLink.AutoSize = true;
            this.f_clearSettingsLink.LinkColor = Color.Red;
            this.f_clearSettingsLink.Location = new Point(3, 20);
            this.f_clearSettingsLink.MaximumSize = new Size(250, 0);
            this.f_clearSettingsLink.MinimumSize = new Size(250, 0);
            this.f_clearSettingsLink.Name = "f_clearSettingsLink";
            this.f_clearSettingsLink.Size = new Size(250, 13);
            this.f_clearSettingsLink.TabIndex = 21;
            this.f_clearSettingsLink.TabStop = true;
            this.f_clearSettingsLink.Text = "Delete autologin info";
            this.f_clearSettingsLink.TextAlign = ContentAlignment.MiddleCenter;
            this.f_clearSettingsLink.LinkClicked += new LinkLabelLinkClickedEventHandler(this.f_clearSettingsLink_LinkClicked);
            // 
            // f_rememberLabel
            // 
            this.f_rememberLabel.Anchor = ((AnchorStyles)((AnchorStyles.Left | AnchorStyles.Right)));
            this.f_rememberLabel.AutoSize = true;
            this.f_rememberLabel.ForeColor = Color.White;
            this.f_rememberLabel.Location = new Point(3, 2);
            this.f_rememberLabel.MaximumSize = new Size(250, 0);
            this.f_rememberLabel.MinimumSize = new Size(250, 0);
            this.f_rememberLabel.Name = "f_rememberLabel";
            this.f_rememberLabel.Size = new Size(250, 13);
            this.f_rememberLabel.TabIndex = 20;
            this.f_rememberLabel.Text = "Login info saved.";
            this.f_rememberLabel.TextAlign = ContentAlignment.MiddleCenter;
            // 
            // f_loginForm
            // 
            this.f_loginForm.BackColor = Color.Transparent;
            this.f_loginForm.Controls.Add(this.f_remember);
            this.f_loginForm.Controls.Add(this.label2);
            this.f_loginForm.Controls.Add(this.f_email);
            this.f_loginForm.Controls.Add(this.label1);
            this.f_loginForm.Controls.Add(this.f_password);
            this.f_loginForm.Location = new Point(13, 458);
            this.f_loginForm.Name = "f_loginForm";
            this.f_loginForm.Size = new Size(624, 30);
            this.f_loginForm.TabIndex = 21;
            // 
            // f_remember
            // 
            this.f_remember.Anchor = ((AnchorStyles)(((AnchorStyles.Top | AnchorStyles.Bottom) | AnchorStyles.Right)));
            this.f_remember.AutoSize = true;
            this.f_remember.BackColor = Color.Transparent;
            this.f_remember.ForeColor = Color.White;
            this.f_remember.Location = new Point(522, 5);
            this.f_remember.Name = "f_remember";
            this.f_remember.Size = new Size(95, 17);
            this.f_remember.TabIndex = 3;
            this.f_remember.Text = "Remember Me";
            this.f_remember.UseVisualStyleBackColor = false;
            // 
            // label2
            // 
            this.label2.AutoSize = true;
            this.label2.BackColor = Color.Transparent;
            this.label2.Font = new Font("Microsoft Sans Serif", 9F, FontStyle.Bold, GraphicsUnit.Point, ((byte)(0)));
            this.label2.ForeColor = Color.White;
            this.label2.Location = new Point(12, 5);
            this.label2.Name = "label2";
            this.label2.Size = new Size(48, 15);
            this.label2.TabIndex = 23;
            this.label2.Text = "Email:";
            // 
            // f_email
            // 
            this.f_email.Location = new Point(65, 4);
            this.f_email.Name = "f_email";
            this.f_email.Size = new Size(150, 20);
            this.f_email.TabIndex = 1;
            this.f_email.KeyDown += new KeyEventHandler(this.OnKeyDown);
            // 
            // label1
            // 
            this.label1.AutoSize = true;
            this.label1.BackColor = Color.Transparent;
            this.label1.Font = new Font("Microsoft Sans Serif", 9F, FontStyle.Bold, GraphicsUnit.Point, ((byte)(0)));
            this.label1.ForeColor = Color.White;
            this.label1.Location = new Point(251, 5);
            this.label1.Name = "label1";
            this.label1.Size = new Size(73, 15);
            this.label1.TabIndex = 21;
            this.label1.Text = "Password:";
            // 
            // f_password
            // 
            this.f_password.Location = new Point(330, 4);
            this.f_password.Name = "f_password";
            this.f_password.PasswordChar = '•';
            this.f_password.Size = new Size(150, 20);
            this.f_password.TabIndex = 2;
            this.f_password.KeyDown += new KeyEventHandler(this.OnKeyDown);
            // 
            // f_close
            // 
            this.f_close.BackColor = Color.Transparent;
            this.f_close.BackgroundImage = global::Launcher.Properties.Resources.close_button;
            this.f_close.ErrorImage = null;
            this.f_close.InitialImage = null;
            this.f_close.Location = new Point(730, 0);
            this.f_close.Name = "f_close";
            this.f_close.Size = new Size(17, 15);
            this.f_close.TabIndex = 15;
            this.f_close.TabStop = false;
            this.f_close.Click += new EventHandler(this.f_closeClick);
            // 
            // pictureBox1
            // 
            this.pictureBox1.BackColor = Color.Transparent;
            this.pictureBox1.BackgroundImage = global::Launcher.Properties.Resources.minimize_button;
            this.pictureBox1.ErrorImage = null;
            this.pictureBox1.InitialImage = null;
            this.pictureBox1.Location = new Point(707, 0);
            this.pictureBox1.Name = "pictureBox1";
            this.pictureBox1.Size = new Size(17, 15);
            this.pictureBox1.TabIndex = 16;
            this.pictureBox1.TabStop = false;
            this.pictureBox1.Click += new EventHandler(this.f_minimizeClick);
            // 
            // f_newsPanel
            // 
            this.f_newsPanel.BackColor = Color.Transparent;
            this.f_newsPanel.Controls.Add(this.f_newsContainer);
            this.f_newsPanel.Controls.Add(this.f_updateLauncher);
            this.f_newsPanel.Controls.Add(this.f_serverStatus);
            this.f_newsPanel.Controls.Add(this.label4);
            this.f_newsPanel.Controls.Add(this.label3);
            this.f_newsPanel.Location = new Point(28, 104);
            this.f_newsPanel.Name = "f_newsPanel";
            this.f_newsPanel.Size = new Size(503, 306);
            this.f_newsPanel.TabIndex = 23;
            this.f_newsPanel.Visible = false;
            // 
            // f_newsContainer
            // 
            this.f_newsContainer.Location = new Point(23, 129);
            this.f_newsContainer.Name = "f_newsContainer";
            this.f_newsContainer.Size = new Size(480, 171);
            this.f_newsContainer.TabIndex = 27;
            // 
            // f_updateLauncher
            // 
            this.f_updateLauncher.AutoSize = true;
            this.f_updateLauncher.Font = new Font("Arial", 10F);
            this.f_updateLauncher.LinkColor = Color.Red;
            this.f_updateLauncher.Location = new Point(21, 61);
            this.f_updateLauncher.Name = "f_updateLauncher";
            this.f_updateLauncher.Size = new Size(117, 16);
            this.f_updateLauncher.TabIndex = 25;
            this.f_updateLauncher.TabStop = true;
            this.f_updateLauncher.Text = "Update Launcher";
            this.f_updateLauncher.Visible = false;
            this.f_updateLauncher.LinkClicked += new LinkLabelLinkClickedEventHandler(this.f_updateLauncher_LinkClicked);
            // 
            // f_serverStatus
            // 
            this.f_serverStatus.Anchor = ((AnchorStyles)(((AnchorStyles.Top | AnchorStyles.Left) | AnchorStyles.Right)));
            this.f_serverStatus.AutoSize = true;
            this.f_serverStatus.BackColor = Color.Transparent;
            this.f_serverStatus.Font = new Font("Arial", 10F);
            this.f_serverStatus.ForeColor = Color.White;
            this.f_serverStatus.Location = new Point(20, 40);
            this.f_serverStatus.Name = "f_serverStatus";
            this.f_serverStatus.Size = new Size(102, 16);
            this.f_serverStatus.TabIndex = 25;
            this.f_serverStatus.Text = "[Server Status]";
            // 
            // label4
            // 
            this.label4.AutoSize = true;
            this.label4.BackColor = Color.Transparent;
            this.label4.Font = new Font("Arial", 16F, FontStyle.Bold, GraphicsUnit.Point, ((byte)(0)));
            this.label4.ForeColor = Color.White;
            this.label4.Location = new Point(3, 92);
            this.label4.Name = "label4";
            this.label4.Size = new Size(140, 26);
            this.label4.TabIndex = 1;
            this.label4.Text = "Latest News";
            // 
            // label3
            // 
            this.label3.AutoSize = true;
            this.label3.BackColor = Color.Transparent;
            this.label3.Font = new Font("Arial", 16F, FontStyle.Bold, GraphicsUnit.Point, ((byte)(0)));
            this.label3.ForeColor = Color.White;
            this.label3.Location = new Point(3, 3);
            this.label3.Name = "label3";
            this.label3.Size = new Size(152, 26);
            this.label3.TabIndex = 0;
            this.label3.Text = "Server Status";
            // 
            // f_dragPanel
            // 
            this.f_dragPanel.BackColor = Color.Transparent;
            this.f_dragPanel.Location = new Point(0, 0);
            this.f_dragPanel.Name = "f_dragPanel";
            this.f_dragPanel.Size = new Size(750, 100);
            this.f_dragPanel.TabIndex = 24;
            this.f_dragPanel.MouseDown += new MouseEventHandler(this.MoveWindow_MouseDown);
            // 
            // f_login
            // 
            this.f_login.BackColor = Color.Transparent;
            this.f_login.Enabled = false;
            this.f_login.InitialImage = null;
            this.f_login.Location = new Point(660, 427);
            this.f_login.Name = "f_login";
            this.f_login.Size = new Size(87, 88);
            this.f_login.TabIndex = 25;
            this.f_login.TabStop = false;
            this.f_login.Click += new EventHandler(this.Login_Click);
            this.f_login.MouseEnter += new EventHandler(this.Play_MouseEnter);
            this.f_login.MouseLeave += new EventHandler(this.Play_MouseLeave);
            // 
            // f_playButtonList
            // 
            this.f_playButtonList.ImageStream = ((ImageListStreamer)(resources.GetObject("f_playButtonList.ImageStream")));
            this.f_playButtonList.TransparentColor = Color.Transparent;
            this.f_playButtonList.Images.SetKeyName(0, "normal_hover");
            this.f_playButtonList.Images.SetKeyName(1, "ready_hover");
            this.f_playButtonList.Images.SetKeyName(2, "normal");
            this.f_playButtonList.Images.SetKeyName(3, "disabled");
            this.f_playButtonList.Images.SetKeyName(4, "ready");
            // 
            // Launcher
            // 
            this.AutoScaleDimensions = new SizeF(6F, 13F);
            this.AutoScaleMode = AutoScaleMode.Font;
            this.BackgroundImage = global::Launcher.Properties.Resources.back;
            this.BackgroundImageLayout = ImageLayout.Stretch;
            this.ClientSize = new Size(750, 517);
            this.Controls.Add(this.f_login);
            this.Controls.Add(this.f_status);
            this.Controls.Add(this.f_newsPanel);
            this.Controls.Add(this.f_autoForm);
            this.Controls.Add(this.f_loginForm);
            this.Controls.Add(this.pictureBox1);
            this.Controls.Add(this.f_close);
            this.Controls.Add(this.f_closeLabel);
            this.Controls.Add(this.panel1);
            this.Controls.Add(this.f_dragPanel);
            this.DoubleBuffered = true;
            this.FormBorderStyle = FormBorderStyle.None;
            this.Icon = ((Icon)(resources.GetObject("$this.Icon")));
            this.Name = "Launcher";
            this.StartPosition = FormStartPosition.CenterScreen;
            this.Text = "QUAKE LIVE Launcher";
            this.panel1.ResumeLayout(false);
            this.f_autoForm.ResumeLayout(false);
            this.f_autoForm.PerformLayout();
            this.f_loginForm.ResumeLayout(false);
            this.f_loginForm.PerformLayout();
            ((System.ComponentModel.ISupportInitialize)(this.f_close)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this.pictureBox1)).EndInit();
            this.f_newsPanel.ResumeLayout(false);
            this.f_newsPanel.PerformLayout();
            ((System.ComponentModel.ISupportInitialize)(this.f_login)).EndInit();
            this.ResumeLayout(false);
            this.PerformLayout();
        }
        #endregion
    }
}

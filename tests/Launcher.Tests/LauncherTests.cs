using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Windows.Forms;
using NUnit.Framework;
using Launcher.Properties;
using static Launcher.Tests.Harness;

namespace Launcher.Tests
{
    /// <summary>The jobs of the launcher window, against the site stand-in, under Xvfb.</summary>
    [TestFixture, Apartment(System.Threading.ApartmentState.STA)]
    public class LauncherTests
    {
        /// <summary>
        /// Every form a test opens, so CloseForms can dispose all of them even when an assertion
        /// fails partway.
        /// </summary>
        List<Form> forms = new List<Form>();
        string launchFile = Path.Combine(EnginePath, "launch.txt");

        [SetUp]
        public void ClearSettingsAndGameFolders()
        {
            // Saving empty values keeps a remembered login from an earlier test from switching a
            // new form into autologin.
            Settings.Default.autologin = "";
            Settings.Default.name = "";
            Settings.Default.Save();
            foreach (string folder in new[] { EnginePath, MediaPath })
            {
                if (Directory.Exists(folder))
                    Directory.Delete(folder, true);
            }
        }

        [TearDown]
        public void CloseForms()
        {
            forms.ForEach(form => form.Dispose());
        }

        /// <summary>
        /// Builds the options the form takes: realm plus one key per flag. Each flag's value is
        /// empty except gameParameters, which gets "+set r_mode 3". For example, Open(url,
        /// "skipDownloads") gives { realm: url, skipDownloads: "" }.
        /// </summary>
        Launcher Open(string realm, params string[] flags)
        {
            Dictionary<string, string> options = new Dictionary<string, string> { { "realm", realm } };
            foreach (string flag in flags)
                options[flag] = flag == "gameParameters" ? "+set r_mode 3" : "";
            Launcher form = new Launcher(options);
            forms.Add(form);
            form.Show();
            return form;
        }

        /// <summary>
        /// The login button stays disabled while the site is unreachable, so its becoming enabled
        /// marks that the site's info was handled.
        /// </summary>
        Launcher OpenOnline(params string[] flags)
        {
            Launcher form = Open(SiteUrl(), flags);
            WaitFor(() => Get<PictureBox>(form, "f_login").Enabled);
            return form;
        }

        void EnterLogin(Launcher form, string email, string password)
        {
            Get<TextBox>(form, "f_email").Text = email;
            Get<TextBox>(form, "f_password").Text = password;
        }

        void InstallGame()
        {
            Directory.CreateDirectory(EnginePath);
            File.Copy(Path.Combine(TestContext.CurrentContext.TestDirectory, "quakelive.exe"), Path.Combine(EnginePath, "quakelive.exe"));
        }

        string WaitForLaunch()
        {
            WaitFor(() => File.Exists(launchFile) && File.ReadAllText(launchFile).Contains("fs_homepath"));
            return File.ReadAllText(launchFile);
        }

        [Test]
        public void StartWithoutRealmPrintsTheOptions()
        {
            // With no arguments Main takes its usage branch: it prints the option list and returns
            // before any form opens.
            ProcessStartInfo start = new ProcessStartInfo("mono", "Launcher.exe") { UseShellExecute = false, RedirectStandardOutput = true, WorkingDirectory = TestContext.CurrentContext.TestDirectory };
            Process process = Process.Start(start);
            string output = process.StandardOutput.ReadToEnd();
            process.WaitForExit();
            Assert.That(output, Does.Contain("--realm=").And.Contain("--skipDownloads"));
        }

        [Test]
        public void StartOpensTheBorderlessWindowAndLogsTheInfoRequest()
        {
            Launcher form = OpenOnline();
            Assert.That(form.FormBorderStyle, Is.EqualTo(FormBorderStyle.None));
            Assert.That(form.BackgroundImage, Is.Not.Null);
            // Mono refuses a second open of the log in this process while the form writes it
            Process cat = Process.Start(new ProcessStartInfo("cat", Path.Combine(Path.GetTempPath(), "quakelive_launcher.log")) { UseShellExecute = false, RedirectStandardOutput = true });
            Assert.That(cat.StandardOutput.ReadToEnd(), Does.Contain("Got Launcher info from site"));
        }

        [TestCase("1.0.0.0", "QUAKE LIVE is Online.", false)]
        [TestCase("99.0", "Launcher update required.", true)]
        public void SiteStatusAndNewsAreShown(string siteLauncherVersion, string status, bool updateLink)
        {
            Launcher form = Open(SiteUrl(siteLauncherVersion));
            WaitFor(() => Get<PictureBox>(form, "f_login").Enabled);
            Assert.That(Get<Label>(form, "f_serverStatus").Text, Is.EqualTo(status));
            Assert.That(Get<LinkLabel>(form, "f_updateLauncher").Visible, Is.EqualTo(updateLink));
            Control.ControlCollection news = Get<Panel>(form, "f_newsContainer").Controls;
            // Each news item gives two controls, a date label and then a link label whose Tag is
            // the item's address, so four controls means two items.
            Assert.That(news.Count, Is.EqualTo(4));
            Assert.That(news[0].Text + " " + news[1].Text, Is.EqualTo("12/10 New maps in the standard pack"));
            Assert.That(((LinkLabel)news[1]).Tag, Is.EqualTo("https://example.com/news/maps"));
        }

        [Test]
        public void UnreachableSiteShowsOfflineAndKeepsPlayDisabled()
        {
            // A port with nothing listening makes the info request fail.
            Launcher form = Open("http://127.0.0.1:" + FreePort());
            WaitFor(() => Get<Label>(form, "f_serverStatus").Text == "QUAKE LIVE is Offline.");
            Assert.That(Get<PictureBox>(form, "f_login").Enabled, Is.False);
        }

        [Test]
        public void LinksOpenOnlyWebAddressesAndUpdateCloses()
        {
            // An xdg-open on PATH stands in for the browser and records what it was asked to open.
            string browser = Path.Combine(Path.GetTempPath(), "browser-" + Guid.NewGuid().ToString("N"));
            string opened = Path.Combine(browser, "opened");
            Directory.CreateDirectory(browser);
            // The script appends its first argument as a line, so the file lists every address
            // handed to the browser, in order.
            File.WriteAllText(Path.Combine(browser, "xdg-open"), "#!/bin/sh\necho \"$1\" >> " + opened + "\n");
            Process.Start("chmod", "+x " + Path.Combine(browser, "xdg-open")).WaitForExit();
            string path = Environment.GetEnvironmentVariable("PATH");
            // Prepending makes this script the first xdg-open found; the finally block restores
            // PATH for later tests.
            Environment.SetEnvironmentVariable("PATH", browser + Path.PathSeparator + path);
            try
            {
                Launcher form = OpenOnline();
                // The ftp link is dropped, so after the https one the file holds exactly one line,
                // and a news link leaves the form open.
                Call(form, "newsItem_LinkClicked", new LinkLabel { Tag = "ftp://example.com/news" }, null);
                Call(form, "newsItem_LinkClicked", new LinkLabel { Tag = "https://example.com/news" }, null);
                WaitFor(() => File.Exists(opened));
                Assert.That(File.ReadAllText(opened), Is.EqualTo("https://example.com/news\n"));
                Assert.That(form.Visible, Is.True);

                // Unlike a news link, the update link also hides the form.
                Call(form, "f_updateLauncher_LinkClicked", new LinkLabel { Tag = "http://example.com/update" }, null);
                WaitFor(() => !form.Visible && File.ReadAllText(opened).EndsWith("http://example.com/update\n"));
            }
            finally
            {
                Environment.SetEnvironmentVariable("PATH", path);
            }
        }

        [Test]
        public void WrongPasswordShowsTheSiteMessageAndGivesTheFormBack()
        {
            Launcher form = OpenOnline();
            // The status is cleared after each attempt so the next wait needs a fresh message, not
            // the previous one.
            for (int attempt = 0; attempt < 3; attempt++)
            {
                EnterLogin(form, "player@example.com", "wrong");
                Call(form, "Login_Click", null, EventArgs.Empty);
                WaitFor(() => Get<Label>(form, "f_status").Text == "Wrong email or password." && Get<PictureBox>(form, "f_login").Enabled);
                Get<Label>(form, "f_status").Text = "";
            }
            Assert.That(Get<Panel>(form, "f_loginForm").Visible, Is.True);
            // A failed login saves no user name.
            Assert.That(Settings.Default.name, Is.Empty);
        }

        [Test]
        public void RememberedLoginWithSkippedDownloadsLaunchesAtOnce()
        {
            InstallGame();
            Launcher form = OpenOnline("skipDownloads", "gameParameters");
            // The newcomer has no BINDS: replication fails, is logged, and the launch goes on.
            EnterLogin(form, "newcomer@example.com", "newcomer");
            Get<CheckBox>(form, "f_remember").Checked = true;
            // Return on the form starts the login just as the login button does.
            Call(form, "OnKeyDown", null, new KeyEventArgs(Keys.Return));

            string launch = WaitForLaunch();
            Assert.That(launch, Does.Contain("Working folder: " + EnginePath + "\n"));
            Assert.That(launch, Does.Contain("gt_user\nnewcomer\n").And.Contain("gt_realm\nlocal\n").And.Contain("+set\nr_mode\n3"));
            Assert.That(launch, Does.Contain("fs_basepath\n" + MediaPath + "\n"));
            Assert.That(Settings.Default.name, Is.EqualTo("newcomer"));
            Assert.That(Settings.Default.autologin, Does.Contain("local_alu=").And.Contain("local_alp="));
            // skipDownloads leaves the media folder untouched, and the failed replication leaves
            // no repconfig.cfg.
            Assert.That(Directory.Exists(Path.Combine(MediaPath, "baseq3")), Is.False);
            Assert.That(File.Exists(Path.Combine(MediaPath, "home/baseq3/repconfig.cfg")), Is.False);
        }

        [Test]
        public void AutologinUsesTheStoredCookiesUntilDeleted()
        {
            // Logs in through the API with remember set, then stores the cookies and name the way
            // a remembered login does. The form opened next therefore starts in autologin mode.
            QuakeLiveAPI api = new QuakeLiveAPI(SiteUrl());
            api.GetLauncherInfo((sender, e) => { });
            WaitFor(() => api.realm.valid);
            api.Login("player@example.com", "standard", true);
            Settings.Default.autologin = api.autologinCookies;
            Settings.Default.name = api.gt_user;
            InstallGame();

            Launcher form = OpenOnline("skipDownloads", "skipReplication");
            Assert.That(Get<Label>(form, "f_rememberLabel").Text, Is.EqualTo("Will automatically login as player."));
            Assert.That(Get<Panel>(form, "f_loginForm").Visible, Is.False);
            // No email or password is entered, so this login can only succeed through the stored
            // cookies.
            Call(form, "Login_Click", null, EventArgs.Empty);
            Assert.That(WaitForLaunch(), Does.Contain("gt_user\nplayer\n"));

            Launcher next = OpenOnline();
            // Clearing empties the saved autologin and swaps the auto panel back to the login
            // form.
            Call(next, "f_clearSettingsLink_LinkClicked", null, null);
            Assert.That(Settings.Default.autologin, Is.Null.Or.Empty);
            Assert.That(Get<Panel>(next, "f_loginForm").Visible, Is.True);
            Assert.That(Get<Panel>(next, "f_autoForm").Visible, Is.False);
        }

        [Test]
        public void UpdateDownloadsTheContentThenThePlayButtonLaunches()
        {
            Launcher form = Open(SiteUrl());
            List<string> statuses = new List<string>();
            Get<Label>(form, "f_status").TextChanged += (sender, e) => statuses.Add(((Label)sender).Text);
            EnterLogin(form, "player@example.com", "standard");
            // Enter is pressed while the site's info reply is handled, before that reply enables the
            // form: the reply must leave the form as the login set it.
            Panel news = Get<Panel>(form, "f_newsPanel");
            EventHandler enter = null;
            // The handler unsubscribes itself first, so Return is pressed only once even if the
            // panel's visibility changes again.
            enter = (sender, e) => { news.VisibleChanged -= enter; Call(form, "OnKeyDown", null, new KeyEventArgs(Keys.Return)); };
            news.VisibleChanged += enter;
            WaitFor(() => news.Visible);
            // The login has disabled the button while the info reply was being handled.
            Assert.That(Get<PictureBox>(form, "f_login").Enabled, Is.False);
            // The button's Tag becoming "ready" marks that downloading and replication are done.
            WaitFor(() => (string)Get<PictureBox>(form, "f_login").Tag == "ready");

            // A progress event can come after the last file is done, so the file number is not checked.
            Assert.That(statuses, Has.Some.Match(@"^Downloading file \d of 3 \(0\.0MB remaining\)$"));
            Assert.That(statuses, Has.Member("QUAKE LIVE is ready to play!"));
            Assert.That(File.Exists(Path.Combine(EnginePath, "quakelive.exe")), Is.True);
            // A standard user gets two media files and the engine, three downloads in all, with no
            // extended file.
            Assert.That(Directory.GetFiles(Path.Combine(MediaPath, "baseq3")), Has.Length.EqualTo(2));
            Assert.That(File.ReadAllText(Path.Combine(MediaPath, "home/baseq3/repconfig.cfg")), Does.Contain("bind F1 \"vote yes\"").And.Contain("seta cg_fov \"100\""));
            // Nothing is launched until the play button is pressed.
            Assert.That(File.Exists(launchFile), Is.False);

            Call(form, "Launch_Click", null, EventArgs.Empty);
            Assert.That(WaitForLaunch(), Does.Contain("gt_user\nplayer\n"));
        }

        [Test]
        public void MinimizeAndCloseButtons()
        {
            // Bare Xvfb has no window manager to iconify a window that is shown, so minimize is
            // pressed before the form is shown.
            Launcher form = new Launcher(new Dictionary<string, string> { { "realm", SiteUrl() } });
            forms.Add(form);
            Call(form, "f_minimizeClick", null, EventArgs.Empty);
            // Minimizing before Show needs no window manager, since it only sets the state the
            // window will open in.
            Assert.That(form.WindowState, Is.EqualTo(FormWindowState.Minimized));
            form.Show();
            Call(form, "f_closeClick", null, EventArgs.Empty);
            WaitFor(() => !form.Visible);
        }
    }
}

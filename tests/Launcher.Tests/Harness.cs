using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using NUnit.Framework;

namespace Launcher.Tests
{
    /// <summary>
    /// The tests run in a temporary HOME (the README's test command makes one; Mono reads HOME
    /// once, at start), so the user's settings and game folders stay as they are. The game
    /// stand-in's wrapper goes on PATH as in the README's start command.
    /// </summary>
    [SetUpFixture]
    public class Harness
    {
        static readonly Dictionary<string, string> sites = new Dictionary<string, string>();

        [OneTimeSetUp]
        public void CheckHomeAndPath()
        {
            // Because the local application data folder derives from HOME, a HOME outside the
            // temporary folder stops the run here.
            if (!LocalAppData.StartsWith(Path.GetTempPath()))
                throw new InvalidOperationException("Run the tests with HOME in a temporary folder, as the README says.");
            // Goes five levels up from the test output folder to reach the stubs folder.
            string wrapper = Path.GetFullPath(Path.Combine(TestContext.CurrentContext.TestDirectory, "../../../../../stubs/Game/path"));
            Environment.SetEnvironmentVariable("PATH", wrapper + Path.PathSeparator + Environment.GetEnvironmentVariable("PATH"));
        }

        public static string LocalAppData
        {
            get { return Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData); }
        }

        public static string EnginePath
        {
            get { return Path.GetFullPath(Path.Combine(LocalAppData, "quameRel/local")); }
        }

        public static string MediaPath
        {
            // Goes up one level from the local application data folder to its sibling LocalLow,
            // e.g. /tmp/h/.local/share gives /tmp/h/.local/LocalLow/quameRel/local.
            get { return Path.GetFullPath(Path.Combine(LocalAppData, "../LocalLow/quameRel/local")); }
        }

        /// <summary>The base URL of a site stand-in that wants the given launcher version.</summary>
        public static string SiteUrl(string launcherVersion = "1.0.0.0")
        {
            // The lock keeps tests that ask at the same time from starting two sites for the same
            // version.
            lock (sites)
            {
                if (!sites.ContainsKey(launcherVersion))
                {
                    int port = FreePort();
                    global::Site.Site site = new global::Site.Site(port, launcherVersion);
                    // A background thread doesn't keep the test process alive once the tests
                    // finish.
                    new Thread(site.Serve) { IsBackground = true }.Start();
                    sites[launcherVersion] = "http://127.0.0.1:" + port;
                }
                return sites[launcherVersion];
            }
        }

        public static int FreePort()
        {
            // Port 0 lets the system choose an unused loopback port; the listener is stopped so
            // the site can bind that port.
            TcpListener listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return port;
        }

        /// <summary>Pumps the form's events until the condition holds.</summary>
        public static void WaitFor(Func<bool> condition)
        {
            Stopwatch watch = Stopwatch.StartNew();
            while (!condition())
            {
                Assert.That(watch.Elapsed.TotalSeconds, Is.LessThan(30), "timed out");
                // Lets the form, which runs on the test's thread, handle its pending messages
                // between checks.
                Application.DoEvents();
                Thread.Sleep(20);
            }
        }

        public static T Get<T>(object target, string field)
        {
            return (T)target.GetType().GetField(field, BindingFlags.NonPublic | BindingFlags.Instance).GetValue(target);
        }

        public static void Call(object target, string method, params object[] arguments)
        {
            try
            {
                target.GetType().GetMethod(method, BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.DeclaredOnly).Invoke(target, arguments);
            }
            catch (TargetInvocationException e)
            {
                // Rethrows the invoked method's own exception so that tests can assert on its
                // type.
                throw e.InnerException;
            }
        }
    }
}

using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Forms;
using Mono.Options;

namespace Launcher
{
    static class Program
    {
        /// <summary>
        /// Reads the command line into the options the Launcher form expects and opens it.
        /// Without --realm the option list is printed and nothing starts.
        /// </summary>
        [STAThread]
        static void Main(string[] args)
        {
            Dictionary<string, string> options = new Dictionary<string, string>();
            OptionSet optionSet = new OptionSet()
            {
                { "realm=", "base URL of the site", v => options["realm"] = v },
                { "skipDownloads", "skip the game content check", v => { if (v != null) options["skipDownloads"] = v; } },
                { "skipReplication", "skip the config replication", v => { if (v != null) options["skipReplication"] = v; } },
                { "useLocal", "start the game from the current folder", v => { if (v != null) options["useLocal"] = v; } },
                { "gameParameters=", "extra parameters for the game", v => options["gameParameters"] = v },
            };
            optionSet.Parse(args);

            if (!options.ContainsKey("realm"))
            {
                Console.WriteLine("Usage: Launcher.exe --realm=URL [OPTIONS]");
                optionSet.WriteOptionDescriptions(Console.Out);
                return;
            }

            Application.EnableVisualStyles();
            Launcher launcher = new Launcher(options);
            if (Type.GetType("Mono.Runtime") != null)
            {
                // Mono can stack the form's child windows out of the order of its Controls when
                // they are shown, which leaves the drag strip over the close buttons and the
                // progress panel over the login form. Bringing each to the front, last first,
                // restores that order.
                EventHandler restack = (sender, e) =>
                {
                    foreach (Control control in launcher.Controls.Cast<Control>().Reverse().ToList())
                    {
                        control.BringToFront();
                    }
                };
                launcher.Shown += restack;
                foreach (Control control in launcher.Controls)
                {
                    control.VisibleChanged += restack;
                }
            }
            Application.Run(launcher);
        }
    }
}

/*
 * Turns the binds and cvars JSON objects into game config lines and writes them over the file at
 * path. Each bind gives a line 'bind NAME "VALUE"' and each cvar a line 'seta NAME "VALUE"'. All
 * binds come first, then all cvars, each in the objects' property order.
 */
using System;
using System.IO;
using System.Text;
using Newtonsoft.Json.Linq;

namespace Launcher
{
    /// <summary>
    /// Writes the user's binds and cvars from the site into a config file the game executes.
    /// </summary>
    class ConfigReplication
    {
        private JToken binds;
        private JToken cvars;

        public ConfigReplication(JToken binds, JToken cvars)
        {
            this.binds = binds;
            this.cvars = cvars;
        }

        public void WriteConfig(String path)
        {
            StringBuilder config = new StringBuilder();

            // A null binds or cvars throws here, before any folder or file is written.
            foreach (JProperty bind in binds.Children<JProperty>())
            {
                config.AppendLine("bind " + bind.Name + " \"" + bind.Value.ToString() + "\"");
            }

            foreach (JProperty cvar in cvars.Children<JProperty>())
            {
                config.AppendLine("seta " + cvar.Name + " \"" + cvar.Value.ToString() + "\"");
            }

            // Creates a parent folder such as home/baseq3 that a first run has not made yet;
            // nothing happens if it already exists.
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            File.WriteAllText(path, config.ToString());
            Console.WriteLine("Wrote replicated config to " + path);
        }
    }
}

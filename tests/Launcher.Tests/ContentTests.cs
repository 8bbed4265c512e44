using System.IO;
using Newtonsoft.Json.Linq;
using NUnit.Framework;
using static Launcher.Tests.Harness;

namespace Launcher.Tests
{
    /// <summary>The content check and the config replication, through QuakeLiveAPI and ConfigReplication.</summary>
    [TestFixture]
    public class ContentTests
    {
        /// <summary>
        /// A fresh path per test so runs never see each other's files; SetUp only names it, and
        /// Update or WriteConfig create the folders.
        /// </summary>
        string folder;

        [SetUp]
        public void NewFolder()
        {
            folder = Path.Combine(Path.GetTempPath(), "content-" + System.Guid.NewGuid().ToString("N"));
        }

        /// <summary>
        /// The level decides which files are wanted: "premium" also gets the file the site tags
        /// id_extended, "standard" does not.
        /// </summary>
        QuakeLiveAPI Update(string level)
        {
            QuakeLiveAPI api = new QuakeLiveAPI(new SiteConfiguration { cdnUrl = SiteUrl(), valid = true });
            api.userLevel = level;
            Directory.CreateDirectory(folder + "/engine");
            Directory.CreateDirectory(folder + "/media/baseq3");
            api.VerifyFiles(folder + "/engine/", folder + "/media/");
            api.UpdateFiles(null);
            WaitFor(() => !api.downloadInProgress);
            Assert.That(api.downloadSuccessful, Is.True);
            return api;
        }

        string Media(string name)
        {
            return Path.Combine(folder, "media/baseq3", name);
        }

        [Test]
        public void MissingOutdatedAndExtraFilesAreDownloadedReplacedAndRemoved()
        {
            // Into empty folders each wanted file is missing: the engine plus three media files,
            // four in all for premium.
            Assert.That(Update("premium").filesToUpdate, Has.Count.EqualTo(4));
            string maps = File.ReadAllText(Media("maps.pk3"));
            File.WriteAllText(Media("maps.pk3"), "outdated");
            File.WriteAllText(Media("extra.pk3"), "not in the manifest");

            // Only maps.pk3 differs from the manifest now, so one file is fetched again; extra.pk3
            // is not in the manifest and is deleted.
            Assert.That(Update("premium").filesToUpdate, Has.Count.EqualTo(1));
            Assert.That(File.ReadAllText(Media("maps.pk3")), Is.EqualTo(maps));
            Assert.That(File.Exists(Media("extra.pk3")), Is.False);
            Assert.That(File.Exists(Media("arena.pk3")), Is.True);
            Assert.That(File.Exists(Path.Combine(folder, "engine/quakelive.exe")), Is.True);
        }

        [Test]
        public void PremiumOnlyFileIsRemovedForAStandardUser()
        {
            // The folder is made first so the premium-only arena.pk3 is already on disk before a
            // standard user's check runs.
            Directory.CreateDirectory(Path.GetDirectoryName(Media("arena.pk3")));
            File.WriteAllText(Media("arena.pk3"), "premium");
            Update("standard");
            Assert.That(File.Exists(Media("arena.pk3")), Is.False);
            Assert.That(File.Exists(Media("maps.pk3")), Is.True);
        }

        [Test]
        public void ReplicationWritesBindsAndCvarsIntoANewFolder()
        {
            string config = Path.Combine(folder, "home/baseq3/repconfig.cfg");
            // The expected lines follow the JSON property order, binds before cvars, with each
            // value in double quotes.
            new ConfigReplication(JObject.Parse("{ 'MOUSE1': '+attack', 'F1': 'vote yes' }"), JObject.Parse("{ 'sensitivity': '2' }")).WriteConfig(config);
            Assert.That(File.ReadAllLines(config), Is.EqualTo(new[] { "bind MOUSE1 \"+attack\"", "bind F1 \"vote yes\"", "seta sensitivity \"2\"" }));
        }
    }
}

// Stand-in for the NetSparkleUpdater library (not served by the package registry): reads an RSS
// appcast, picks the releases newer than the running version and shows the update window.
// Downloading and installing are left to the host.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;
using System.Xml.Linq;
using NetSparkleUpdater.Enums;
using NetSparkleUpdater.Events;
using NetSparkleUpdater.Interfaces;
using NetSparkleUpdater.UI.WinForms;

namespace NetSparkleUpdater
{
    public class SparkleUpdater
    {
        private static readonly XNamespace SparkleNamespace = "http://www.andymatuschak.org/xml-namespaces/sparkle";
        private static readonly HttpClient HttpClient = new HttpClient();

        private readonly string _appcastUrl;
        private readonly ISignatureVerifier _signatureVerifier;

        /// <summary>
        /// The running version and name are the entry assembly's; in a host without one (a test
        /// runner) they are those of the assembly that creates the updater.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public SparkleUpdater(string appcastUrl, ISignatureVerifier signatureVerifier)
        {
            _appcastUrl = appcastUrl;
            _signatureVerifier = signatureVerifier;
            AssemblyName entry = (Assembly.GetEntryAssembly() ?? Assembly.GetCallingAssembly()).GetName();
            CurrentVersion = entry?.Version?.ToString();
            AppName = entry?.Name;
        }

        public UIFactory UIFactory { get; set; }
        public string CurrentVersion { get; set; }
        public string AppName { get; set; }

        public event UserRespondedToUpdate UserRespondedToUpdate;

        /// <summary>Downloads and reads the appcast; throws when that fails.</summary>
        public async Task<UpdateInfo> CheckForUpdatesQuietly()
        {
            string xml = await HttpClient.GetStringAsync(_appcastUrl).ConfigureAwait(false);
            Version current = Normalize(CurrentVersion);
            List<AppCastItem> updates = ParseAppCast(xml)
                .Select(item => (item, version: Normalize(item.Version)))
                .Where(pair => pair.version != null && (current == null || pair.version > current))
                .OrderByDescending(pair => pair.version)
                .Select(pair => pair.item)
                .ToList();
            return new UpdateInfo
            {
                Status = updates.Count > 0 ? UpdateStatus.UpdateAvailable : UpdateStatus.UpdateNotAvailable,
                Updates = updates
            };
        }

        /// <summary>
        /// Shows the factory's update window and passes its answer on through UserRespondedToUpdate;
        /// after an answer (install, remind me later, skip) the window is closed, as the library does.
        /// </summary>
        public void ShowUpdateNeededUI(List<AppCastItem> updates)
        {
            UIFactory ??= new UIFactory(null);
            IUpdateAvailable window = UIFactory.CreateUpdateAvailableWindow(updates, _signatureVerifier, CurrentVersion, AppName, false);
            window.UserResponded += (sender, e) =>
            {
                UserRespondedToUpdate?.Invoke(sender, e);
                if (e.Result != UpdateAvailableResult.None)
                {
                    window.Close();
                }
            };
            window.Show();
        }

        private static IEnumerable<AppCastItem> ParseAppCast(string xml)
        {
            foreach (XElement item in XDocument.Parse(xml).Descendants("item"))
            {
                XElement enclosure = item.Element("enclosure");
                yield return new AppCastItem
                {
                    Title = item.Element("title")?.Value,
                    Description = item.Element("description")?.Value,
                    ReleaseNotesLink = item.Element(SparkleNamespace + "releaseNotesLink")?.Value.Trim(),
                    DownloadLink = enclosure?.Attribute("url")?.Value,
                    Version = (enclosure?.Attribute(SparkleNamespace + "version")?.Value
                               ?? item.Element(SparkleNamespace + "version")?.Value)?.Trim()
                };
            }
        }

        /// <summary>Parses a version and fills missing parts with 0, so 1.2.3 equals 1.2.3.0.</summary>
        private static Version Normalize(string text)
        {
            if (!Version.TryParse(text?.Trim(), out Version version))
            {
                return null;
            }
            return new Version(version.Major, version.Minor, Math.Max(0, version.Build), Math.Max(0, version.Revision));
        }
    }
}

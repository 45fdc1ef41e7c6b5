/*
 * Creates an IIS site and its application pool for a web app folder. The site name, host name,
 * protocol and pool name come from app settings, and the port comes from settings or a console
 * prompt. The constructor gathers every value up front. ConfigureIIS then checks the values,
 * replaces any site and pool with the same names, commits, adds a .json MIME mapping to the site's
 * configuration and commits again. SitePort exposes the chosen port so the caller can open it in
 * the firewall afterwards, and UrlShortcutToDesktop stands apart, writing a single .url file.
 */
using Helper;
using Microsoft.Web.Administration;
using FenriRio.Core.Logging;
using ConfigurationManager = System.Configuration.ConfigurationManager;
using static System.Environment;
using System.Linq;
using static System.Int32;
using static System.Console;
using static System.IO.Directory;

namespace IIS_Gateway
{
    public class IisConfigurator
    {
        /// <summary>
        /// Uses the same logger name, "iisgateway", as the installer and program classes.
        /// </summary>
        static readonly NLogLogger _log = new NLogLogger("iisgateway");
        /// <summary>
        /// Fallback port used when the SitePort setting is missing or not an integer; in that case
        /// it is also the value offered at the port prompt.
        /// </summary>
        private static readonly int DefaultSitePortNumber = 8080;
        /// <summary>
        /// Used only in the closing console hint when no host name is configured; the binding
        /// itself uses "*" for the address.
        /// </summary>
        private static readonly string DefaultSiteAddress = "127.0.0.1";

        private readonly string pathToWa;

        private readonly string siteName;
        private readonly string siteHostName;
        private readonly string siteProtocol;
        private readonly string appPoolName;

        private readonly bool _silentMode;

        public int SitePort => sitePort;
        /// <summary>
        /// The constructor always overwrites this initializer through ObtainSitePort, and because
        /// the field is readonly the port is fixed once the object exists.
        /// </summary>
        private readonly int sitePort = DefaultSitePortNumber;

        public IisConfigurator(string pathToWa, bool silentMode)
        {
            this.pathToWa = pathToWa;
            // Must be assigned before ObtainSitePort runs below, because that method reads
            // _silentMode to decide whether to prompt; moved after it, the field would still be
            // false and every run would prompt.
            _silentMode = silentMode;

            siteName = ConfigurationManager.AppSettings["SiteName"];
            siteHostName = ConfigurationManager.AppSettings["SiteHostName"];
            // In interactive mode this waits for console input, so constructing the object can
            // block on the user.
            sitePort = ObtainSitePort();
            siteProtocol = ConfigurationManager.AppSettings["SiteProtocol"];
            appPoolName = ConfigurationManager.AppSettings["AppPoolName"];
        }

        /// <summary>
        /// Returns false only when VerifyConfigValues rejects the site name. Errors in the
        /// existing-site lookup are logged and skipped, but later ServerManager and commit errors
        /// are not caught here and reach the caller as exceptions. Both commits are needed: the
        /// first saves the site and pool, and the second saves the MIME change made through the
        /// site's web configuration.
        /// </summary>
        public bool ConfigureIIS()
        {
            var correctConfig = VerifyConfigValues();

            if (!correctConfig) return false;

            using (var serverManager = new ServerManager())
            {
                _log.Debug("Configuration of IIS started");
                WriteLine("Initializing configuration of IIS.");

                try
                {
                    // Any earlier site with the same name is dropped before the new one is added,
                    // so a rerun replaces the site instead of passing a duplicate name to
                    // Sites.Add.
                    var existingSite = serverManager.Sites[siteName];

                    if (existingSite != null)
                    {
                        _log.Warn("There's already a site configured. Remove it.");
                        WriteLine("There's already a site configured, removing it...");
                        serverManager.Sites.Remove(existingSite);
                    }
                }
                catch (System.Exception e)
                {
                    // The failure is only logged, and the flow goes on to add the site anyway.
                    _log.Error("Exception while checking if site already exist, skipping check.");
                    _log.ErrorException(e);
                }

                // The binding string is "address:port:host". With port 8080 and an empty host name
                // it becomes "*:8080:", so the site answers on every local address and any host
                // header, while host "app.local" gives "*:8080:app.local".
                Site site = serverManager.Sites.Add(siteName, siteProtocol, $"*:{sitePort}:{siteHostName}", pathToWa);
                var siteCreatedInfo = $"Site created with parameters:" + NewLine + 
                    $" [Site name = {siteName}] " + NewLine + 
                    $" [Site Host name = {siteHostName}] " + 
                    $"{NewLine} [Site Port = {sitePort}] " + NewLine + 
                    $" [App Pool name = {appPoolName}]";
                WriteLine(siteCreatedInfo);
                _log.Debug(siteCreatedInfo);

                // As with the site, a pool with the configured name is removed and created again,
                // so it starts with default pool settings.
                ApplicationPool appPool = serverManager.ApplicationPools[appPoolName];

                if (appPool != null)
                {
                    _log.Warn("There's already a pool app configured. Remove it.");
                    WriteLine("There's already a pool app configured, removing it...");
                    serverManager.ApplicationPools.Remove(appPool);
                }


                serverManager.ApplicationPools.Add(appPoolName);

                WriteLine("Adding site to app pool...");

                //https://msdn.microsoft.com/en-us/library/microsoft.web.administration.siteelementsection.applicationdefaults.aspx
                site.ApplicationDefaults.ApplicationPoolName = appPoolName;

                // Failed-request traces go to an InstallLog folder inside the web app folder, for
                // example "C:\wa\InstallLog" when pathToWa is "C:\wa".
                site.TraceFailedRequestsLogging.Enabled = true;
                site.TraceFailedRequestsLogging.Directory = pathToWa + @"\InstallLog";

                // Saves the site, pool and tracing settings before the site's own configuration is
                // opened by name below.
                serverManager.CommitChanges();

                //https://www.iis.net/learn/manage/configuring-security/understanding-iis-configuration-inheritance-and-precedence

                Configuration config = serverManager.GetWebConfiguration(siteName);
                ConfigurationSection staticContentSection = config.GetSection("system.webServer/staticContent");
                ConfigurationElementCollection staticContentCollection = staticContentSection.GetCollection();
                // Finds the first staticContent entry whose fileExtension equals ".json"; the
                // string comparison is ordinal and case-sensitive.
                ConfigurationElement mimeMap = staticContentCollection.Where(element => (string)element.Attributes["fileExtension"].Value == ".json").FirstOrDefault();

                // When no entry exists, a mimeMap element mapping .json to application/json is
                // added. An existing mapping is kept whatever MIME type it holds and is only
                // logged.
                if (mimeMap == null)
                {
                    _log.Debug("Adding json mimetype");
                    ConfigurationElement staticElement = staticContentCollection.CreateElement("mimeMap"); // <add fileExtension=".json" mimeType="application/json" />
                    staticElement["fileExtension"] = ".json";
                    staticElement["mimeType"] = "application/json";
                    staticContentCollection.Add(staticElement);
                }
                else
                {
                    _log.Debug(".json mimetype already exists : [" + mimeMap.Attributes["fileExtension"].Value + " - " + mimeMap.Attributes["mimeType"].Value + "]");
                    _log.Warn("Existing mime type is not replaced.");
                }

                // Second commit, saving the staticContent change made through the site's
                // configuration.
                serverManager.CommitChanges();

                WriteLine("Changes committed to IIS");
                _log.Debug("Changes committed to IIS");

                WriteLine("");
                WriteLine("Configuration process ended successfully!");
                WriteLine("");

                if (string.IsNullOrEmpty(siteHostName))
                {
                    WriteLine($"To open the web app, just open your web browser and visit the page [{DefaultSiteAddress}:{sitePort}]");
                }
                else
                {
                    WriteLine("Remember to configure your DNS server to resolve the new address: " + siteHostName);
                    WriteLine(@"Or if you want to use the web app only locally, add this line to the windows hosts file, located at ""C:\Windows\System32\drivers\etc\hosts"" :");
                    WriteLine(@"127.0.0.1    " + siteHostName);
                }

                WriteLine();
            }

            return true;
        }

        /// <summary>
        /// Returns false only for a site name containing a character from
        /// SiteCollection.InvalidSiteNameCharacters. A missing web app folder is created rather
        /// than rejected, so the path never causes a false result.
        /// </summary>
        private bool VerifyConfigValues()
        {
            var invalidChars = SiteCollection.InvalidSiteNameCharacters();
            if (siteName.IndexOfAny(invalidChars) > -1)
            {
                _log.Error("Site name contains invalid chars; can't continue with configuration. Exiting.");
                WriteLine("Invalid site name: {0}", siteName);
                return false;
            }

            // Exists and CreateDirectory come from the static import of System.IO.Directory, and
            // CreateDirectory also creates any missing parent folders.
            if (!Exists(pathToWa))
            {
                _log.Warn("Provided web app folder does not exist, creating it.");
                WriteLine("Provided site path does not exist: " + pathToWa);
                WriteLine("Creating it...");
                CreateDirectory(pathToWa);
            }

            return true;
        }

        /// <summary>
        /// Starts from the SitePort setting and falls back to 8080 when it is missing or not an
        /// integer. In interactive mode the user may keep that value or type another. For example,
        /// a setting of "9090" is offered first; if the confirmation returns false, typing "0",
        /// "70000" or "abc" repeats the prompt until a value from 1 to 65535 is entered.
        /// </summary>
        private int ObtainSitePort()
        {
            var sitePortSetting = ConfigurationManager.AppSettings["SitePort"];
            // TryParse here is Int32.TryParse through the static import; a missing setting arrives
            // as null and simply fails to parse.
            var isValidSetting = TryParse(sitePortSetting, out var port);

            if (!isValidSetting)
            {
                _log.Warn("Invalid site port settings value: {0}", sitePortSetting);
                port = DefaultSitePortNumber;
                _log.Warn($"Default port <{DefaultSitePortNumber}> used.");
            }

            if (!_silentMode)
            {
                var useDefaultSitePort = ConsoleHelper.AskForConfirmation($"Do you want to use the default port ({port}) for the web connection?", false);

                if (!useDefaultSitePort)
                {
                    _log.Debug("User wants to configure site port");
                    var isParsableValue = false;
                    while (!isParsableValue)
                    {
                        WriteLine("Insert port number to assing to web app, then press enter:");
                        string insertedSitePort = ReadLine();
                        // On failure TryParse sets port to 0, which the range check also rejects,
                        // so the loop can end only with a port from 1 to 65535.
                        isParsableValue = TryParse(insertedSitePort, out port) && port > 0 && port <= 65535;
                        if (!isParsableValue)
                        {
                            WriteLine("Inserted port is not valid, please insert a valid port number.");
                        }
                    }

                }
                else
                {
                    _log.Debug("User choosed to use default site port");
                }
            }
            else
            {
                // In silent mode no prompt is shown, and the settings value, or 8080, is returned
                // as it is.
                _log.Debug("Silent mode, default port used");
            }


            return port;
        }

        /// <summary>
        /// Writes "&lt;linkName&gt;.url" to the current user's desktop folder as an internet
        /// shortcut holding an [InternetShortcut] section and a URL= line; for linkName "App" the
        /// file is App.url. StreamWriter overwrites an existing file of that name.
        /// </summary>
        public void UrlShortcutToDesktop(string linkName, string linkUrl)
        {
            string deskDir = GetFolderPath(SpecialFolder.DesktopDirectory);
            using (var writer = new System.IO.StreamWriter(deskDir + System.IO.Path.DirectorySeparatorChar + linkName + ".url"))
            {
                writer.Flush();
                writer.WriteLine("[InternetShortcut]");
                writer.WriteLine("URL=" + linkUrl);
                writer.Flush();
            }
        }
    }
}

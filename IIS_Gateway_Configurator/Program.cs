/*
 * Console entry point with three stages: it installs IIS if asked, configures the site for the web
 * app folder given as the first argument, then opens the needed ports in Windows Firewall. Each
 * stage runs only after the previous one succeeds, except that a firewall failure is reported
 * without stopping the run. The port chosen during configuration is passed from IisConfigurator to
 * the firewall step.
 */
using System;
using System.Linq;
using Helper;
using FenriRio.Core.Logging;
using static System.Environment;
using static System.Console;

namespace IIS_Gateway
{
    public static class Program
    {
        #region fields

        public static readonly NLogLogger _log = new NLogLogger("iisgateway");

        #endregion

        /// <summary>
        /// Used in place of the prompt in silent mode, so silent runs always try to install IIS
        /// unless the third argument skips it.
        /// </summary>
        private const bool DefaultChoiceInstallIis = true;

        #region methods

        /// <summary>
        /// Arguments are positional: folder, silent flag, skip-install flag. Both flags go through
        /// bool.TryParse, so a missing or unparsable value leaves them false. For example, "C:\wa
        /// true" runs silently and installs IIS, while "C:\wa false true" prompts but skips
        /// installation.
        /// </summary>
        public static void Main(string[] args)
        {
            _log.Debug("IIS configurator started");
            _log.Debug("Parameters provided: " + string.Join(", ", args));

            // Only a missing folder stops the run before any work is done.
            if (args.Length == 0)
            {
                _log.Error("Path of web app is not provided. Exiting configuration");
                WriteLine("Please provide installation folder of web app as execution parameter. Configuration aborted.");
                ConsoleHelper.AskToContinue();
                return;
            }

            var pathToWa = args.ElementAtOrDefault(0);
            bool.TryParse(args.ElementAtOrDefault(1), out var silentMode);
            bool.TryParse(args.ElementAtOrDefault(2), out var skipInstallIisCL);

            if (!skipInstallIisCL)
            {
                // A false result covers both a declined installation and IIS not being detected
                // after DISM ran.
                if (!ManageIisInstall(silentMode))
                {
                    _log.Error("Installation of IIS ended badly. Exiting from configurator.");
                    ConsoleHelper.AskToContinue();
                    return;
                }

                _log.Debug("IIS installed successfully, proceding with configuration of web app");

                if (!silentMode)
                {
                    ConsoleHelper.AskToContinue();
                }
            }
            else
            {
                _log.Debug("Installation of IIS skipped due to CL parameter.");
            }

           


            // The constructor may already prompt for the port, before any IIS change is made.
            var manager = new IisConfigurator(pathToWa, silentMode);

            try
            {
                // False comes only from the site-name check, and ServerManager failures surface as
                // exceptions caught below; both paths return before the firewall step.
                var success = manager.ConfigureIIS();

                if (!success)
                {
                    WriteLine("An unexpected error occured while configuring IIS. Process ended badly.");
                    _log.Error("Impossible to configure IIS. IisConfigurator ended with negative result.");
                    ConsoleHelper.AskToContinue();
                    return;
                }
            }
            catch (Exception e)
            {
                _log.Error("Exception while configuring IIS.");
                _log.ErrorException(e);
                WriteLine("There was an unexpected error while trying to instruct IIS during configuration of Web App. Configuration is aborted");
                ConsoleHelper.AskToContinue();
                return;
            }

            try
            {
                WriteLine("Adding Windows firewall rule to let web app be visible from outside...");
                // Uses the port the configurator resolved, whether it came from settings, the
                // default or user input.
                WindowsFirewallConfigurator.AddFirewallRule(manager.SitePort);
            }
            catch (Exception e)
            {
                // A firewall failure is logged and shown but, unlike the earlier stages, does not
                // return, so the final pause still follows in interactive mode.
                WriteLine("Exception while configuring firewall. ");
                _log.Error("Exception while configuring IIS.");
                _log.ErrorException(e);
                ConsoleHelper.AskToContinue();
            }

            if (!silentMode)
            {
                ConsoleHelper.AskToContinue();
            }
        }

        /// <summary>
        /// Returns true only when installation was chosen and the detection check then finds IIS;
        /// declining the prompt returns false, so Main exits without configuring the site.
        /// </summary>
        private static bool ManageIisInstall(bool silentMode)
        {
            bool installIis;

            if (!silentMode)
            {
                _log.Debug("Asking to install IIS.");
                installIis = ConsoleHelper.AskForConfirmation("Do you want to install IIS?", true);

                if (installIis) _log.Debug("User confirmed iis installation;");
                else _log.Warn("User denied installation of iis");
            }
            else
            {
                _log.Debug($"Silent mode, default choice on iis install {DefaultChoiceInstallIis}.");
                installIis = DefaultChoiceInstallIis;
            }

            if (installIis)
            {
                _log.Debug("Installing iis...");
                WriteLine();
                WriteLine("Installation may take a few minutes, please wait...");
                WriteLine();

                // InstallIIS returns an empty string after a normal run or "Exception", so the
                // result is only logged and success is judged by the detection check.
                _log.Debug("Installation output:" + NewLine +" " + IisInstaller.InstallIIS());

                if (IisInstaller.IsIisCorrectlyInstalled()) return true;

                WriteLine("Unhandled error occured while trying to install IIS. Please try again or install it manually");

                return false;
            }

            _log.Warn("Installation of IIS aborted. Exiting.");
            WriteLine("Installation aborted.");
            WriteLine("Without iis is not possible to configure the web app");

            return false;
        }

        #endregion
    }
}

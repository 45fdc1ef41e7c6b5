/*
 * Turns the IIS Windows features on or off by running DISM through a hidden command prompt, and
 * can check afterwards whether IIS is present. Install and uninstall each build one DISM command
 * line from the shared feature list and hand it to Run. Run streams the tool's output and error
 * lines to the console and the log as they arrive.
 */
using FenriRio.Core.Logging;
using System;
using System.Diagnostics;
using System.Linq;
using static System.Environment;
using static System.Console;

namespace IIS_Gateway
{
    public static class IisInstaller
    {
        static readonly NLogLogger _log = new NLogLogger("iisgateway");

        /// <summary>
        /// On 64-bit Windows the sysnative path is used; from a 32-bit process it reaches the
        /// native System32 folder rather than the redirected 32-bit one.
        /// </summary>
        private static string CmdCommandName => Is64BitOperatingSystem ? @"c:\windows\sysnative\cmd.exe" : @"c:\windows\system32\cmd.exe";
        private static readonly string DismCommandName = "dism";

        /// <summary>
        /// Each name becomes a /FeatureName: argument, in this order, both when enabling and when
        /// disabling.
        /// </summary>
        private static readonly string[] featureNames =
        {
            "IIS-ApplicationDevelopment",
            "IIS-CommonHttpFeatures",
            "IIS-DefaultDocument",
            "IIS-ISAPIExtensions",
            "IIS-ISAPIFilter",
            "IIS-ManagementConsole",
            "IIS-NetFxExtensibility",
            "IIS-RequestFiltering",
            "IIS-Security",
            "IIS-StaticContent",
            "IIS-WebServer",
            "IIS-WebServerRole",
        };

        /// <summary>
        /// On Windows 10 or later, "/all" is added so DISM also enables parent features, giving
        /// arguments that start "/NoRestart /Online /Enable-Feature /all
        /// /FeatureName:IIS-ApplicationDevelopment /FeatureName:IIS-CommonHttpFeatures". The result
        /// is Run's empty string on completion, or "Exception" if starting or running the process
        /// threw. DISM's own failures leave it unchanged, so the caller checks IIS separately.
        /// </summary>
        public static string InstallIIS()
        {
            var windowsTenOrLater = OSVersion.Version.Major >= 10;
            string allParameter = windowsTenOrLater ? "/all " : "";
            var parameters = string.Format("/NoRestart /Online /Enable-Feature " + allParameter + "{0}", string.Join(" ", featureNames.Select(name => string.Format("/FeatureName:{0}", name))));


            // https://docs.microsoft.com/en-us/windows-server/administration/windows-commands/dism-feature-name-package-name-and-servicing-package-ids

            _log.Debug("Command parameters: " + parameters);

            var result= string.Empty;
            try
            {
                result = Run(DismCommandName, parameters);

            }
            catch (Exception e)
            {
                _log.Error("Exception while trying to install iis.");
                _log.ErrorException(e);
                result = "Exception";
            }


            return result;
        }

        /// <summary>
        /// Disables the same features without /NoRestart or /all; unlike InstallIIS, exceptions
        /// from Run are not caught here.
        /// </summary>
        public static string UninstallIIS()
        {
            return Run(DismCommandName, string.Format("/Online /Disable-Feature {0}", string.Join(" ", featureNames.Select(name => string.Format("/FeatureName:{0}", name)))));
        }

        public static bool IsIisCorrectlyInstalled()
        {
            // The detection call's answer alone decides the result, and a message is printed when
            // it is false.
            bool isIisInstalled = Campari.Software.InternetInformationServicesDetection.IsInstalled(Campari.Software.InternetInformationServicesVersion.IIS_7_0);

            if (!isIisInstalled)
                WriteLine("IIS not installed");

            return isIisInstalled;
        }

        /// <summary>
        /// Starts cmd.exe with all three streams redirected, types the command line and then "exit"
        /// into its standard input, and waits for cmd to end. Output and error lines are read
        /// asynchronously and passed to the two handlers below, so they appear while DISM runs. The
        /// return value is always an empty string.
        /// </summary>
        private static string Run(string fileName, string arguments)
        {
            ProcessStartInfo processStartInfo = new ProcessStartInfo();
            processStartInfo.FileName = CmdCommandName;
            processStartInfo.RedirectStandardOutput = true;
            processStartInfo.RedirectStandardError = true;
            processStartInfo.RedirectStandardInput = true;
            processStartInfo.UseShellExecute = false;
            processStartInfo.CreateNoWindow = true;

            using Process process = new Process();
            process.StartInfo = processStartInfo;

            process.ErrorDataReceived += cmd_Error;
            process.OutputDataReceived += cmd_DataReceived;

            process.EnableRaisingEvents = true;
            process.Start();
            // Asynchronous reading can only begin after Start, and draining both pipes keeps
            // either one from filling up and stalling the child process.
            process.BeginOutputReadLine();
            process.BeginErrorReadLine();
            process.StandardInput.WriteLine(fileName + " " + arguments);

            process.StandardInput.WriteLine("exit");
            process.WaitForExit();

            return "";
        }

        /// <summary>
        /// Called once per output line; at the end of the stream Data is null, and WriteLine prints
        /// an empty line.
        /// </summary>
        static void cmd_DataReceived(object sender, DataReceivedEventArgs e)
        {
            var output = e.Data;

            WriteLine(output);
            _log.Debug(output);
        }

        /// <summary>
        /// Works like the output handler but logs at error level, for lines that cmd or DISM write
        /// to standard error.
        /// </summary>
        static void cmd_Error(object sender, DataReceivedEventArgs e)
        {
            var output = e.Data;

            WriteLine(output);
            _log.Error(output);
        }
    }
}

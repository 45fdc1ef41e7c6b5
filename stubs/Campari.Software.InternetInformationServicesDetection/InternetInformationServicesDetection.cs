// Stand-in for Campari.Software's InternetInformationServicesDetection (IIS detection library, not served).
// Plain stand-in: IIS is a Windows host. On Windows it reads the installed IIS version where IIS setup writes it
// (HKLM\SOFTWARE\Microsoft\InetStp, MajorVersion/MinorVersion); on any other system IIS is not installed.
using System;
using Microsoft.Win32;

namespace Campari.Software
{
    public enum InternetInformationServicesVersion
    {
        IIS_7_0,
    }

    public static class InternetInformationServicesDetection
    {
        public static bool IsInstalled(InternetInformationServicesVersion iisVersion)
        {
            if (!OperatingSystem.IsWindows())
            {
                return false;
            }

            using (var key = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Microsoft\InetStp"))
            {
                if (key == null)
                {
                    return false;
                }
                var installed = new Version((int)key.GetValue("MajorVersion", 0), (int)key.GetValue("MinorVersion", 0));
                return installed >= RequiredVersion(iisVersion);
            }
        }

        private static Version RequiredVersion(InternetInformationServicesVersion iisVersion)
        {
            switch (iisVersion)
            {
                case InternetInformationServicesVersion.IIS_7_0:
                    return new Version(7, 0);
                default:
                    throw new ArgumentOutOfRangeException(nameof(iisVersion));
            }
        }
    }
}

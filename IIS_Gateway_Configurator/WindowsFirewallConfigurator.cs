/*
 * Adds one inbound allow rule to Windows Firewall covering the web app port plus five fixed ports.
 * It uses COM objects created from their ProgIDs and the interfaces declared in NetFwTypeLib.
 * Exceptions from COM activation or from adding the rule propagate to the caller.
 */
using System;

namespace IIS_Gateway
{
    public static class WindowsFirewallConfigurator
    {
        /// <summary>
        /// The five fixed ports follow the web app port in the rule's local port list and in the
        /// console summary.
        /// </summary>
        public static readonly string WebServicePort = "5000";
        public static readonly string DalveriaPort = "12345";
        public static readonly string DalveriaPortDevices = "1555";
        public static readonly string mqttBrokerPort = "1883";
        public static readonly string mqttBrokerWebSocketPort = "8083";

        /// <summary>
        /// Name given to the rule and repeated in the console summary.
        /// </summary>
        private static readonly string FirewallRuleName = "UVIX";

        //https://blogs.msdn.microsoft.com/securitytools/2011/03/29/programmatically-punching-a-hole-in-the-windows-firewall/
        //https://www.codeproject.com/articles/18371/managing-windows-firewall-with-c
        //https://net-informations.com/q/mis/firewall.html
        //https://msdn.microsoft.com/en-us/library/windows/desktop/dd323448(v=vs.85).aspx
        //http://stackoverflow.com/questions/5259286/is-there-a-c-sharp-nuget-library-for-managing-firewalls-ssl-certificates-and-ht
        //https://msdn.microsoft.com/en-us/library/windows/desktop/aa365344(v=vs.85).aspx

        public static bool AddFirewallRule(int webAppPort)
        {
            // The method returns true whenever it finishes, so failure shows only as an exception.
            // Type.GetTypeFromProgID looks up the COM class by its ProgID, and
            // Activator.CreateInstance creates an instance of it.
            Type firewallPolicyType = Type.GetTypeFromProgID("HNetCfg.FwPolicy2");

            NetFwTypeLib.INetFwPolicy2 firewallPolicy =
                (NetFwTypeLib.INetFwPolicy2)Activator.CreateInstance(firewallPolicyType);

            int NET_FW_PROFILE_DOMAIN = 1;
            int NET_FW_PROFILE_STANDARD = 2;
            int NET_FW_PROFILE_PUBLIC = 4;
            // 1 | 2 | 4 gives 7, so the rule applies to the domain, private and public profiles
            // together.
            int NET_FW_PROFILE_ALL = NET_FW_PROFILE_DOMAIN | NET_FW_PROFILE_STANDARD | NET_FW_PROFILE_PUBLIC;

            NetFwTypeLib.INetFwRule2 rule =
                (NetFwTypeLib.INetFwRule2)Activator.CreateInstance(Type.GetTypeFromProgID("HNetCfg.FWRule"));

            rule.Enabled = true;
            rule.Action = NetFwTypeLib.NET_FW_ACTION_.NET_FW_ACTION_ALLOW;

            // IP protocol number 6 is TCP, so only TCP traffic to the listed ports is allowed.
            int NET_FW_IP_PROTOCOL_TCP = 6;

            rule.Protocol = NET_FW_IP_PROTOCOL_TCP;

            // With the default web app port this becomes "8080,5000,12345,1555,1883,8083"; the
            // firewall takes local ports as a comma-separated list.
            rule.LocalPorts = $"{webAppPort},{WebServicePort},{DalveriaPort},{DalveriaPortDevices},{mqttBrokerPort},{mqttBrokerWebSocketPort}";
            
            
            rule.Name = FirewallRuleName;
            
            rule.Profiles = NET_FW_PROFILE_ALL;

            NetFwTypeLib.INetFwPolicy2 firewallPolicy2 =
                (NetFwTypeLib.INetFwPolicy2)Activator.CreateInstance(Type.GetTypeFromProgID("HNetCfg.FwPolicy2"));


            // The rule takes effect only once it is added to the policy's Rules collection, and
            // Add receives it through its INetFwRule base.
            firewallPolicy2.Rules.Add(rule);

            System.Console.WriteLine(
                $"Added to Windows firewall the rule:" + Environment.NewLine +
                $"  Tcp incoming connection from all profiles on ports: [{webAppPort},{WebServicePort},{DalveriaPort},{DalveriaPortDevices},{mqttBrokerPort},{mqttBrokerWebSocketPort}]{Environment.NewLine}" +
                $"  Rule name: [{FirewallRuleName}]" + Environment.NewLine);

            return true;
        }
    }
}

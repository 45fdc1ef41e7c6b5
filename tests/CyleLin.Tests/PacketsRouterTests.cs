/*
 * Drives PacketsRouter end to end, with a PtyDevice as the board and a TcpListener standing in for
 * DALVERIA. The router must announce itself to the board, connect over TCP and forward board
 * frames unchanged. It must also keep the two kinds of $U answer apart and pass DALVERIA's command
 * back to the board. Stopping sends a closing frame, and a router stopped before DALVERIA was up
 * must connect once it is started again.
 */
using System;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using NLog;
using NLog.Config;
using NLog.Targets;
using Xunit;

namespace CyleLin.Tests
{
    /// <summary>
    /// The name must match the Collection attributes on the MQTT, router and firmware-transfer test
    /// classes.
    /// </summary>
    [CollectionDefinition("PacketsRouterMqtt")]
    public class PacketsRouterMqttCollection
    {
        // PacketsRouter starts and stops the PacketsRouterMqtt singleton: these tests run one at a time
    }

    [Collection("PacketsRouterMqtt")]
    public class PacketsRouterTests
    {
        static PacketsRouterTests()
        {
            // as App does: PacketsRouter reads the USB bytes with code page 437
            Encoding.RegisterProvider(CodePagesEncodingProvider.Instance);
        }

        // T9: the main window's PacketsRouter relays a device frame to DALVERIA (also when split across two USB reads)
        // and DALVERIA's command back to the device; the board's answers (Wi-Fi parameters, then sensor pressure, code 5)
        // are kept apart, and the Wi-Fi password is not logged
        [Fact]
        public async Task RouterRelaysUsbFramesToDalveriaAndCommandsBack()
        {
            // The message-only layout lets the asserts search the raw logged text; the rule for
            // PacketsRouterLogger* loggers is removed again in finally.
            MemoryTarget log = new MemoryTarget("PacketsRouterTests") { Layout = "${message}" };
            LoggingConfiguration config = LogManager.Configuration ?? new LoggingConfiguration();
            config.AddRuleForAllLevels(log, "PacketsRouterLogger*");
            LogManager.Configuration = config;
            using PtyDevice device = new PtyDevice();
            TcpListener dalveria = new TcpListener(IPAddress.Loopback, 24110);
            dalveria.Start();
            PacketsRouter pr = new PacketsRouter();
            pr.Init("STMicroelectronics Virtual COM Port", device.PortName, "127.0.0.1", 24110);
            try
            {
                pr.StartRouting();
                Assert.True(pr.IsVirtualComOpen());
                // The same frame ends in 1 here and in 0 after StopRouting, as the last assert
                // checks.
                Assert.Equal("$I000000000000000000012|000;USB;1;1#", device.WaitForFrame());

                Task<TcpClient> accept = dalveria.AcceptTcpClientAsync();
                // WhenAny returns the accept task only if the router connected within 10 s;
                // otherwise the delay wins and Assert.Same fails instead of hanging.
                Assert.Same(accept, await Task.WhenAny(accept, Task.Delay(10000)));
                using TcpClient gateway = accept.Result;
                NetworkStream ns = gateway.GetStream();
                ns.ReadTimeout = 5000;

                string procVars = "$V016800000000000010014|000;1=2.5;2=7#";
                device.Write(procVars);
                byte[] buffer = new byte[1024];
                // A single Read must return the whole frame, so the router is expected to forward
                // it in one write.
                Assert.Equal(procVars, Encoding.ASCII.GetString(buffer, 0, ns.Read(buffer, 0, buffer.Length)));
                Assert.Equal("0168", pr.GetDeviceBoardId());
                Assert.Equal("2.5", pr.GetDeviceFwVersion());

                device.Write(procVars.Substring(0, 20));
                // The pause makes the two halves arrive as separate reads, which the router must
                // join before forwarding.
                Thread.Sleep(300);
                device.Write(procVars.Substring(20));
                Assert.Equal(procVars, Encoding.ASCII.GetString(buffer, 0, ns.Read(buffer, 0, buffer.Length)));

                device.Write("$U016800000000000010054|000;1=Plant;2=Secret77;3=10.0.0.5;4=1555;5=AA:BB;6=10#");
                device.Write("$U016800000000000010011|000;5=12.3#");
                string pressure = null, adc = null, ssid = null, pwd = null, host = null, port = null, mac = null, rate = null;
                // SpinUntil retries for up to 5 s until the pressure frame is parsed; the Wi-Fi
                // frame sent before it must still be readable afterwards.
                Assert.True(SpinWait.SpinUntil(() => pr.ReadBoardTestingCommands(ref pressure, ref adc), 5000));
                Assert.Equal("12.3", pressure);
                Assert.True(pr.ReadBoardWifiParameters(ref ssid, ref pwd, ref host, ref port, ref mac, ref rate));
                Assert.Equal(("Secret77", "AA:BB", "10"), (pwd, mac, rate));
                // Field 2, the password, is masked in the log line while field 3, the host, stays
                // readable.
                Assert.Contains(log.Logs, line => line.Contains("2=****;3=10.0.0.5"));
                Assert.DoesNotContain(log.Logs, line => line.Contains("Secret77"));

                string command = "$I016800000000000010011|000;REB;1#";
                ns.Write(Encoding.ASCII.GetBytes(command));
                Assert.Equal(command, device.WaitForFrame());
            }
            finally
            {
                pr.StopRouting();
                dalveria.Stop();
                config.RemoveTarget(log.Name);
                LogManager.Configuration = config;
            }
            // Checked after finally, once StopRouting has run; device is still open because its
            // using scope lasts to the end of the method.
            Assert.Equal("$I000000000000000000012|000;USB;1;0#", device.WaitForFrame());
        }

        // T9: stopped while DALVERIA is down, the router connects to it when started again
        [Fact]
        public async Task RouterStoppedWhileDalveriaIsDownConnectsWhenStartedAgain()
        {
            using PtyDevice device = new PtyDevice();
            PacketsRouter pr = new PacketsRouter();
            pr.Init("STMicroelectronics Virtual COM Port", device.PortName, "127.0.0.1", 24113);
            TcpListener dalveria = new TcpListener(IPAddress.Loopback, 24113);
            try
            {
                pr.StartRouting();
                // Gives the router time to try connecting while nothing listens on 24113.
                Thread.Sleep(300);
                pr.StopRouting();

                // The listener starts only now, so the accept below can succeed only through the
                // second StartRouting.
                dalveria.Start();
                pr.StartRouting();
                Task<TcpClient> accept = dalveria.AcceptTcpClientAsync();
                Assert.Same(accept, await Task.WhenAny(accept, Task.Delay(10000)));
                accept.Result.Dispose();
            }
            finally
            {
                pr.StopRouting();
                dalveria.Stop();
            }
        }
    }
}

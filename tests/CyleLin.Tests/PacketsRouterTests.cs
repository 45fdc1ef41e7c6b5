using System;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading.Tasks;
using Xunit;

namespace CyleLin.Tests
{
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

        // T9: the main window's PacketsRouter relays a device frame to DALVERIA and DALVERIA's command back to the device
        [Fact]
        public async Task RouterRelaysUsbFramesToDalveriaAndCommandsBack()
        {
            using PtyDevice device = new PtyDevice();
            TcpListener dalveria = new TcpListener(IPAddress.Loopback, 24110);
            dalveria.Start();
            PacketsRouter pr = new PacketsRouter();
            pr.Init("STMicroelectronics Virtual COM Port", device.PortName, "127.0.0.1", 24110);
            try
            {
                pr.StartRouting();
                Assert.True(pr.IsVirtualComOpen());
                Assert.Equal("$I000000000000000000012|000;USB;1;1#", device.WaitForFrame());

                Task<TcpClient> accept = dalveria.AcceptTcpClientAsync();
                Assert.Same(accept, await Task.WhenAny(accept, Task.Delay(10000)));
                using TcpClient gateway = accept.Result;
                NetworkStream ns = gateway.GetStream();
                ns.ReadTimeout = 5000;

                string procVars = "$V016800000000000010014|000;1=2.5;2=7#";
                device.Write(procVars);
                byte[] buffer = new byte[1024];
                Assert.Equal(procVars, Encoding.ASCII.GetString(buffer, 0, ns.Read(buffer, 0, buffer.Length)));
                Assert.Equal("0168", pr.GetDeviceBoardId());
                Assert.Equal("2.5", pr.GetDeviceFwVersion());

                string command = "$I016800000000000010011|000;REB;1#";
                ns.Write(Encoding.ASCII.GetBytes(command));
                Assert.Equal(command, device.WaitForFrame());
            }
            finally
            {
                pr.StopRouting();
                dalveria.Stop();
            }
            Assert.Equal("$I000000000000000000012|000;USB;1;0#", device.WaitForFrame());
        }
    }
}

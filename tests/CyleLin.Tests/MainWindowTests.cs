/*
 * Checks MainWindow's string helpers. Both port-name extractors return the COM12 found in
 * parentheses, from a device description or from an open-port line, and return an empty string
 * when there is no port. IsDrviBoardId accepts 0168 and 0245 and rejects 0271 and null.
 */
using Xunit;

namespace CyleLin.Tests
{
    public class MainWindowTests
    {
        private readonly MainWindow _window = new MainWindow();

        [Fact]
        public void PortNamesComeFromTheDeviceNameAndTheOpenComDescription()
        {
            Assert.Equal("COM12", _window.ExtractPortNameFromDevDescr("STMicroelectronics Virtual COM Port (COM12)"));
            Assert.Equal("COM12", _window.ExtractPortNameFromOpenCOMDescr("COM12: STMicroelectronics Virtual COM Port (COM12)"));
            Assert.Equal(string.Empty, _window.ExtractPortNameFromDevDescr("USB Serial Device"));
            Assert.Equal(string.Empty, _window.ExtractPortNameFromOpenCOMDescr("no port here"));
        }

        [Fact]
        public void DrviBoardsAreTheFocDrives()
        {
            Assert.True(_window.IsDrviBoardId("0168"));
            Assert.True(_window.IsDrviBoardId("0245"));
            Assert.False(_window.IsDrviBoardId("0271"));
            Assert.False(_window.IsDrviBoardId(null));
        }
    }
}

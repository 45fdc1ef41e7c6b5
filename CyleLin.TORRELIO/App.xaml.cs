using System.Text;
using System.Windows;

namespace CyleLin
{
    public partial class App : Application
    {
        protected override void OnStartup(StartupEventArgs e)
        {
            // PacketsRouter and PacketsRouterMqtt read the USB frames with code page 437
            Encoding.RegisterProvider(CodePagesEncodingProvider.Instance);
            base.OnStartup(e);
            // Shown only after the provider is registered, so code page 437 is available once
            // frames arrive.
            new MainWindow().Show();
        }
    }
}

// Stand-in for IPMaskedTextBox.dll (NewIPmaskedtextbox.IPMaskedTextBox), which is not served here:
// a plain WPF control of four octet boxes, FirstBox..FourthBox, as EthernetDeviceConfig uses them.
using System.Windows.Controls;

namespace NewIPmaskedtextbox
{
    public class IPMaskedTextBox : UserControl
    {
        public TextBox FirstBox { get; } = NewBox();
        public TextBox SecondBox { get; } = NewBox();
        public TextBox ThirdBox { get; } = NewBox();
        public TextBox FourthBox { get; } = NewBox();

        public IPMaskedTextBox()
        {
            StackPanel panel = new StackPanel { Orientation = Orientation.Horizontal };
            panel.Children.Add(FirstBox);
            panel.Children.Add(new Label { Content = "." });
            panel.Children.Add(SecondBox);
            panel.Children.Add(new Label { Content = "." });
            panel.Children.Add(ThirdBox);
            panel.Children.Add(new Label { Content = "." });
            panel.Children.Add(FourthBox);
            Content = panel;
        }

        private static TextBox NewBox()
        {
            return new TextBox { Width = 40, MaxLength = 3 };
        }
    }
}

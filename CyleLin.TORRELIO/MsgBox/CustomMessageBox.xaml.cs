/*
 * Shows a styled modal message box through one static Show call and returns the button the user
 * pressed. Three static fields are shared by all calls: the open window, the last result and an
 * optional owner. Show closes any box still open, builds a new one and shows only the buttons and
 * icon the arguments ask for. It then blocks in ShowDialog until a button handler stores its
 * choice in _result and closes the window. Call SetOwner before Show to center boxes over a window
 * other than the main window.
 */
using System;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;

namespace CyleLin.MsgBox
{
    public partial class CustomMessageBox : Window
    {
#pragma warning disable IDE0044 // Aggiungi modificatore di sola lettura
        /// <summary>
        /// Only one box exists at a time; each Show replaces this reference with the new window.
        /// </summary>
        static CustomMessageBox _instance = null;
        /// <summary>
        /// Written by the button handlers and read by Show once ShowDialog returns.
        /// </summary>
        static MessageBoxResult _result = MessageBoxResult.No;
        static Window _owner = null;
#pragma warning restore IDE0044 // Aggiungi modificatore di sola lettura
        /// <summary>
        /// Private, so boxes can only be created through Show.
        /// </summary>
        private CustomMessageBox()
        {
            InitializeComponent();
            ApplyCustomFont();
        }

        public static void SetOwner(Window owner)
        {
            // The owner persists for all later Show calls until it is set again.
            _owner = owner;
        }

        public static MessageBoxResult Show(string message, string title, MessageBoxButton btnEnum, MessageBoxImage imageEnum)
        {
            // close a previous message box if still open
            if (_instance != null)
            {
                try
                {
                    // A box closed this way records None as its answer. The shared field can then
                    // be overwritten by the new box.
                    _result = MessageBoxResult.None;
                    // Any exception from closing the old box is swallowed, so the new box is still
                    // shown.
                    _instance.Close();
                }
                catch
                {
                }
            }

            // create new instance
            _instance = new CustomMessageBox();

            // Set the owner window if it is already set otherwise try with the ActiveWindow
            if (_owner != null)
                _instance.Owner = _owner;
            else
                _instance.Owner = Application.Current.MainWindow;

            // set all visual elements of custom message box
            _instance.tbTitle.Text = title;
            // Assigned to Text, so the message appears as plain text with no markup applied.
            _instance.tbMessage.Text = message;

            // Every button and icon is hidden first, and the switches below reveal only the ones
            // needed. Hidden, unlike Collapsed, keeps their layout space.
            _instance.btnYes.Visibility = Visibility.Hidden;
            _instance.btnNo.Visibility = Visibility.Hidden;
            _instance.btnOk.Visibility = Visibility.Hidden;

            _instance.imgInfo.Visibility = Visibility.Hidden;
            _instance.imgError.Visibility = Visibility.Hidden;
            _instance.imgWarning.Visibility = Visibility.Hidden;
            _instance.imgQuestion.Visibility = Visibility.Hidden;

            // Only OK and YesNo have their own layouts. Any other value, such as OKCancel or
            // YesNoCancel, falls back to a lone OK button.
            switch (btnEnum)
            {
                case MessageBoxButton.OK:
                    _instance.btnOk.Visibility = Visibility.Visible;
                    break;
                case MessageBoxButton.YesNo:
                    _instance.btnYes.Visibility = Visibility.Visible;
                    _instance.btnNo.Visibility = Visibility.Visible;
                    break;
                default:
                    _instance.btnOk.Visibility = Visibility.Visible;
                    break;
            }

            // MessageBoxImage members share values: Information equals Asterisk, Warning equals
            // Exclamation, and Error equals Hand. Callers passing Information, Warning or Error
            // therefore land in these cases. None, or any unmatched value, shows no icon.
            switch (imageEnum)
            {
                case MessageBoxImage.Question:
                    _instance.imgQuestion.Visibility = Visibility.Visible;
                    break;
                case MessageBoxImage.Asterisk:
                    _instance.imgInfo.Visibility = Visibility.Visible;
                    break;
                case MessageBoxImage.Exclamation:
                    _instance.imgWarning.Visibility = Visibility.Visible;
                    break;
                case MessageBoxImage.Hand:
                    _instance.imgError.Visibility = Visibility.Visible;
                    break;
            }

            _instance.WindowStartupLocation = WindowStartupLocation.CenterOwner;
            _instance.WindowState = WindowState.Normal;

            // The activation is queued at ApplicationIdle, so it runs after loading and rendering
            // finish. It brings the box to the front and keeps it on top. The lambda reads the
            // static _instance, not the sender.
            _instance.Loaded += (sender, e) => { _instance.Dispatcher.BeginInvoke(new Action(() => {
                _instance.Activate();
                _instance.Focus();
                _instance.Topmost = true;
            }), DispatcherPriority.ApplicationIdle); };

            // ShowDialog blocks here until the window closes.
            _instance.ShowDialog();

            return _result;
        }

        private void ApplyCustomFont()
        {
            this.FontFamily = new FontFamily(new Uri("pack://application:,,,/"), "./Fonts/#Poppins");
        }

        private void btnOk_Click(object sender, RoutedEventArgs e)
        {
            _result = MessageBoxResult.OK;
            // Closing ends the ShowDialog call in Show, which then returns the value just stored.
            _instance.Close();
        }

        private void btnYes_Click(object sender, RoutedEventArgs e)
        {
            _result = MessageBoxResult.Yes;
            _instance.Close();
        }

        private void btnNo_Click(object sender, RoutedEventArgs e)
        {
            _result = MessageBoxResult.No;
            _instance.Close();
        }

        private void Window_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            try
            {
                base.OnMouseLeftButtonDown(e);
                // Same drag pattern as the log picker: the exception DragMove throws without a
                // pressed left button is swallowed.
                this.DragMove();
            }
            catch
            {

            }
        }
    }
}

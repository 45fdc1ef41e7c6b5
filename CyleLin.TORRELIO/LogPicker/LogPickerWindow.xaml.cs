/*
 * Lets the user pick a start and end date, fetches the logs for that range as zip bytes from
 * UtilityGetLogs, and saves them to a file the user chooses. Each check, outcome and failure is
 * reported through CustomMessageBox. The remaining handlers give the borderless window its close
 * button, hover highlight and drag-to-move behavior.
 */
using CyleLin.MsgBox;
using Microsoft.Win32;
using GetLogsUVIX;
using System;
using System.IO;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media;
using static GetLogsUVIX.UtilityGetLogs;

namespace CyleLin.LogPicker
{
    public partial class LogPickerWindow : Window
    {
        public LogPickerWindow()
        {
            InitializeComponent();
            // The font comes from the application's embedded resources; set on the window, it is
            // inherited by child elements that do not set their own.
            FontFamily = new FontFamily(new Uri("pack://application:,,,/"), "./Fonts/#Poppins");
        }

        /// <summary>
        /// Checks run in a fixed order, and only the first failing one shows a message: start
        /// chosen, end chosen, start not after end, start not after today. Only then are the logs
        /// fetched.
        /// </summary>
        private void Button_Click(object sender, RoutedEventArgs e)
        {
            // Verifica che le date siano state selezionate
            if (datePickerStart.SelectedDate.HasValue)
            {
                DateTime startDateTime = datePickerStart.SelectedDate.Value;

                if (datePickerEnd.SelectedDate.HasValue)
                {
                    DateTime endDateTime = datePickerEnd.SelectedDate.Value;

                    // Only the .Date parts are compared, so the chosen times are ignored and equal
                    // start and end dates pass.
                    if(startDateTime.Date > endDateTime.Date)
                    {
                        CustomMessageBox.Show("Start date can't be greater than end date!", Const.MSGBOX_CAPTION_WARNING, MessageBoxButton.OK, MessageBoxImage.Warning);
                        return;
                    }

                    // Compared against the local current date, so a start date of today is
                    // accepted.
                    if (startDateTime.Date > DateTime.Now.Date)
                    {
                        CustomMessageBox.Show("Start date can't be in the future!", Const.MSGBOX_CAPTION_WARNING, MessageBoxButton.OK, MessageBoxImage.Warning);
                        return;
                    }

                    try
                    {
                        UtilityGetLogs utility = new UtilityGetLogs();
                        byte[] zipBytes;

                        // zipBytes is used only on the two success results. SuccessWithErrors is
                        // handled exactly like Success, so the user is offered the save dialog and
                        // is not told about the errors.
                        LogSearchResult ret = utility.GetLogsUVIX(startDateTime, endDateTime, out zipBytes);
                        if (ret == LogSearchResult.Success || ret == LogSearchResult.SuccessWithErrors)
                        {
                            // Configura la finestra di dialogo Save File
                            SaveFileDialog saveFileDialog = new SaveFileDialog();
                            saveFileDialog.Title = "Save Logs";
                            saveFileDialog.Filter = "Zip files|*.zip"; // il filtro può essere personalizzato per file generici
                            DateTime currentTS = DateTime.Now;
                            // The default name comes from the local time at save, zero-padded, so
                            // month 3 and minute 7 become 03 and 07. Every name then has the same
                            // width and sorts by time.
                            saveFileDialog.FileName = string.Format("Uvix_logs_{0:D4}{1:D2}{2:D2}_{3:D2}{4:D2}.zip",
                                currentTS.Year,
                                currentTS.Month,
                                currentTS.Day,
                                currentTS.Hour,
                                currentTS.Minute
                                ); //OPZIONALE

                            // Mostra la finestra di dialogo e controlla se l'utente ha selezionato un file
                            if (saveFileDialog.ShowDialog() == true)
                            {
                                // Reached only when the user confirmed a path. A cancelled dialog
                                // writes nothing and shows no message.
                                try
                                {
                                    // Scrive l'array di byte sul file selezionato
                                    File.WriteAllBytes(saveFileDialog.FileName, zipBytes);
                                    CustomMessageBox.Show("Operation terminated", Const.MSGBOX_CAPTION_INFORMATION, MessageBoxButton.OK, MessageBoxImage.Information);
                                }
                                catch (Exception ex)
                                {
                                    // This inner catch covers write failures only, such as a bad
                                    // path or denied access. Its message differs from the outer
                                    // one, so the user can tell a save failure from a fetch
                                    // failure.
                                    CustomMessageBox.Show("Some problems happened during zip creation: " + ex.Message, Const.MSGBOX_CAPTION_ERROR, MessageBoxButton.OK, MessageBoxImage.Error);
                                }
                            }
                        }
                        else if (ret == LogSearchResult.LogsNotFound)
                        {
                            CustomMessageBox.Show("Logs not found", Const.MSGBOX_CAPTION_WARNING, MessageBoxButton.OK, MessageBoxImage.Warning);
                        }
                        else
                        {
                            CustomMessageBox.Show("Errors while getting logs", Const.MSGBOX_CAPTION_ERROR, MessageBoxButton.OK, MessageBoxImage.Error);
                        }
                    }
                    catch (Exception ex)
                    {
                        // Catches exceptions thrown while creating the utility or fetching logs,
                        // so a failure here shows a message instead of ending the click handler
                        // with an unhandled exception.
                        CustomMessageBox.Show("Some problems happened: " + ex.Message, Const.MSGBOX_CAPTION_ERROR, MessageBoxButton.OK, MessageBoxImage.Error);
                    }
                }

                else
                {
                    CustomMessageBox.Show("Please select an end date!", Const.MSGBOX_CAPTION_WARNING, MessageBoxButton.OK, MessageBoxImage.Warning);
                }
            }
            else
            {
                CustomMessageBox.Show("Please select a start date!", Const.MSGBOX_CAPTION_WARNING, MessageBoxButton.OK, MessageBoxImage.Warning);
            }
        }

        private void imgClose_MouseDown(object sender, MouseButtonEventArgs e)
        {
            // Any mouse button pressed on the close image closes the window at once.
            this.Close();
        }

        private void imgClose_MouseEnter(object sender, MouseEventArgs e)
        {
            borderImgClose.BorderBrush = Brushes.SandyBrown;
            // Hover highlight, undone by the MouseLeave handler below.
            borderImgClose.Background = Brushes.SandyBrown;
        }

        private void imgClose_MouseLeave(object sender, MouseEventArgs e)
        {
            borderImgClose.BorderBrush = Brushes.White;
            // A null background makes the border transparent again, restoring its look before the
            // hover.
            borderImgClose.Background = null;
        }

        private void Window_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            try
            {
                base.OnMouseLeftButtonDown(e);
                // DragMove throws when the left button is no longer pressed. The empty catch
                // swallows that, so a quick click cannot crash the window.
                this.DragMove();
            }
            catch
            {

            }
        }
    }
}

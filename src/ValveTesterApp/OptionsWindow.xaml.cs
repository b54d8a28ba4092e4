using Microsoft.Win32;
using System;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Input;
using System.Windows.Controls;
using PrileVel.Devices;

namespace ValveTesterApp {
    /// <summary>
    /// Interaction logic for OptionsWindow.xaml
    /// </summary>
    public partial class OptionsWindow : Window {

        #region PROPERTIES
        /// <summary>
        /// Settings
        /// </summary>
        public Options Options { get; private set; }

        /// <summary>
        /// Reference to the device
        /// </summary>
        public ValveTester Device { get; set; }

        /// <summary>
        /// Checks whether a device is available
        /// </summary>
        public bool DeviceOk { get { return Device?.ConnectionOk ?? false; } }
        #endregion

        #region PRIVATE PROPERTIES
        private readonly App App = (App)Application.Current;
        /// <summary>
        /// This is read once, when the window is built. Language buttons change the current
        /// language on the same Lang object, so later lookups of Words use the new language.
        /// </summary>
        private readonly Lang Lang = ((App)Application.Current).Lang;
        #endregion

        #region EVENTS
        /// <summary>
        /// Initializes Options window
        /// </summary>
        public OptionsWindow(Options options) {
            // Initialize the window first
            InitializeComponent();
            // Then set the options
            this.Options = options;
            // And set the data context for binding
            this.DataContext = this;
        }
        #endregion

        #region UI EVENTS
        /// <summary>
        /// Language button click
        /// </summary>
        private void LangButton_Click(object sender, RoutedEventArgs e) {
            // Extract the language identifier from the tag
            string id = (string)((Control)sender).Tag;
            // Update language
            Lang.Current = id;
            // Update the language option
            Options.Language = id;
        }

        /// <summary>
        /// Update button click
        /// </summary>
        private async void UpdateButton_Click(object sender, RoutedEventArgs e) {
            // Checking for updates uses the update settings held in Options. The device is passed
            // along even when DeviceOk is false.
            await new SoftwareUpdate(Options.Update).CheckNow(this, Device, false);
        }

        /// <summary>
        /// Keyboard events
        /// </summary>
        private void Window_KeyDown(object sender, KeyEventArgs e) {
            // Close window on escape
            if (e.KeyboardDevice.Modifiers == ModifierKeys.None &&
                e.Key == Key.Escape) {
                // Only a bare Escape closes the window. Escape pressed with any modifier key held
                // is ignored.
                Close();
            }
        }

        /// <summary>
        /// Create service request button click
        /// </summary>
        private async void CreateServiceRequestButton_Click(object sender, RoutedEventArgs e) {
            // Ask confirmation
            var q = YesNoWindow.Show(this, Lang.Words["SendServiceRequest?"]);
            if (q == true) {
                try {
                    // Query serial number and service counter
                    Device.SerialNumberRegister.QueryValue();
                    // Both registers are queried before the counter is advanced, so the log
                    // carries the device's current serial number and counter.
                    Device.ServiceCounterRegister.QueryValue();
                    // Update service counter
                    await Device.ServiceCounterRegister.NextValue();
                    // Prepare values for the log
                    var serial = Device.SerialNumber != 0xFFFFFFFF ? $"{Device.SerialNumber}" : "none";
                    // Send log
                    q = WaiterWindow.Show(this, Lang.Words["SendingServiceRequest"], async () => {
                        // Invariant formatting keeps the numbers in the log the same whatever
                        // interface language is active. The serial text was fixed before the
                        // upload, but the version and counter are read here, after the counter was
                        // advanced.
                        await SoftwareUpdate.ServiceLog(FormattableString.Invariant($"Request,fwVersion={Device.Version},Serial={serial},Counter={Device.ServiceCounter}"));
                    });
                    // The log is only reported as sent when the waiter window returns true. Any
                    // other result counts as a failure, just like an exception.
                    if (q == true) {
                        InfoWindow.Show(this, Lang.Words["ServiceRequestSuccess"]);
                    } else {
                        ErrorWindow.Show(this, Lang.Words["ServiceRequestFailure"]);
                    }
                } catch {
                    // Any exception from the device queries, the counter update or the upload ends
                    // here. The user sees the same failure message in every case, with no detail.
                    ErrorWindow.Show(this, Lang.Words["ServiceRequestFailure"]);
                }
            }
        }

        /// <summary>
        /// Execute service code button click
        /// </summary>
        private async void ExecuteServiceCodeButton_Click(object sender, RoutedEventArgs e) {
            // Show file open dialog
            var dlg = new OpenFileDialog() {
                Filter = "(*.txt)|*.txt|(*.*)|*.*",
                FileName = "ServiceCode.txt",
            };
            var res = dlg.ShowDialog();
            if (res == true) {
                try {
                    // Read file contents
                    var text = File.ReadAllText(dlg.FileName);
                    // Parse items
                    var items = text.Split(new[] { '-' });
                    // Convert them to bytes
                    byte[] data = new byte[items.Length];
                    for (int i = 0; i < items.Length; i++) {
                        data[i] = byte.Parse(items[i], NumberStyles.HexNumber);
                    }
                    // Files with more than 4096 bytes are refused before anything is sent to the
                    // device.
                    if (data.Length <= 4096) {
                        // Send data to the device
                        Device.IdRegister.Send(data);
                        // Check for acknowledge
                        if (await Device.IdRegister.Acknowledge()) {
                            InfoWindow.Show(this, Lang.Words["ServiceCodeSuccess"]);
                        } else {
                            ErrorWindow.Show(this, Lang.Words["ServiceCodeFailure"]);
                        }
                    } else {
                        ErrorWindow.Show(this, Lang.Words["ServiceCodeFailure"]);
                    }
                } catch (IOException) {
                    // Read errors are reported with the file name. Parse and device errors fall
                    // through to the general failure message below.
                    ErrorWindow.Show(this, string.Format(Lang.Words["CantReadFile"], dlg.FileName));
                } catch {
                    ErrorWindow.Show(this, Lang.Words["ServiceCodeFailure"]);
                }
            }
        }
        #endregion

    }
}

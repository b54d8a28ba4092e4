/*
 * Runs an L/R test on a ValveTester and captures its L and R readings into an LRTestResult shown
 * in a dialog. Assigning Device subscribes to its property changes, so that while the device runs
 * in LR mode each new L or R value is copied into Result. CanStart, CanStop and CanOk are raised
 * as change notifications, so the bound buttons follow the device and result state. After the
 * window loads, a background loop polls the device registers every 250 ms until the window closes.
 * Closing cancels that loop, stops the device if it is in LR mode, and detaches both event
 * handlers.
 */
using PrileVel;
using PrileVel.Devices;
using System;
using System.ComponentModel;
using System.Globalization;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Input;

namespace ValveTesterApp
{
    /// <summary>
    /// Interaction logic for LRTestWindow.xaml
    /// </summary>
    public partial class LRTestWindow : Window, INotifyPropertyChanged
    {
        private readonly App App = (App)Application.Current;
        private readonly Lang Lang = ((App)Application.Current).Lang;

        private LRTestResult _result;
        /// <summary>
        /// The setter moves the Result_PropertyChanged subscription from the old result to the new
        /// one, so only the current result drives CanOk. It raises CanOk because validity depends
        /// on the new object, which may be null after Clear.
        /// </summary>
        public LRTestResult Result
        {
            get
            {
                return _result;
            }
            private set
            {
                if(_result != null)
                {
                    _result.PropertyChanged -= Result_PropertyChanged;
                }
                _result = value;
                if(_result != null)
                {
                    _result.PropertyChanged += Result_PropertyChanged;
                }

                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(CanOk)));
            }
        }

        /// <summary>
        /// Any result property change re-raises CanOk, not only changes to L or R.
        /// </summary>
        private void Result_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(CanOk)));
        }

        private ValveTester _device;
        /// <summary>
        /// The setter detaches from the previous device first, so an old device can no longer write
        /// into Result. It snapshots the readings through InitResult before subscribing and then
        /// refreshes both button states.
        /// </summary>
        public ValveTester Device
        {
            get
            {
                return _device;
            }
            set
            {
                if (_device != null)
                {
                    _device.PropertyChanged -= Device_PropertyChanged;
                }

                _device = value;

                if (_device != null)
                {
                    InitResult();
                    _device.PropertyChanged += Device_PropertyChanged;
                }

                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(CanStart)));
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(CanStop)));
            }
        }

        public event PropertyChangedEventHandler PropertyChanged;

        public bool CanStart
        {
            get
            {
                // With no device, CanStart and CanStop are both false, so neither action is
                // offered.
                return Device?.Start == false;
            }
        }
        public bool CanStop
        {
            get
            {
                return Device?.Start == true;
            }
        }

        public bool CanOk
        {
            get
            {
                // OK is enabled only when both readings exist and neither is NaN; for example, L =
                // 3.2 with R = NaN gives false.
                return Result?.L != null && !double.IsNaN(Result.L.Value) && Result?.R != null && !double.IsNaN(Result.R.Value);
            }
        }
        public DB.Injector DBInjector { get; set; }

        private void Device_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            // A change to Start or to the mode re-evaluates the buttons and re-snapshots the
            // readings.
            switch (e.PropertyName)
            {
                case nameof(ValveTester.Start):
                case nameof(ValveTester.OperationModeStatus):
                    PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(CanStart)));
                    PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(CanStop)));
                    InitResult();
                    break;
                default:
                    // L and R updates are copied only while the device runs in LR mode. Otherwise
                    // Result keeps the last captured values, so stopping freezes them.
                    if (Device.OperationModeStatus == ValveTester.OperationModeEnum.LR && Device.Start == true)
                    {
                        switch (e.PropertyName)
                        {
                            case nameof(ValveTester.L):
                                Result.L = Device.L;
                                break;
                            case nameof(ValveTester.R):
                                Result.R = Device.R;
                                break;
                            default:
                                break;
                        }
                    }
                    break;
            }
        }
        private void InitResult()
        {
            // Only while running in LR mode does this copy both readings and stamp Date; in any
            // other state Result is left untouched.
            if(Device.OperationModeStatus == ValveTester.OperationModeEnum.LR && Device.Start == true)
            {
                Result.L = Device.L;
                Result.R = Device.R;
                Result.Date = DateTime.Now;
            }
        }

        public string InjectorNumber { get; set; }
        public ValveTester.InjectorTypeEnum InjectorType;

        /// <summary>
        /// Cancelled on Closed; the pending Task.Delay then throws, which is the only way out of
        /// the polling loop.
        /// </summary>
        private CancellationTokenSource AutoQueryCancel = new CancellationTokenSource();
        private Task AutoQueryTask;

        public LRTestWindow(LRTestResult result)
        {
            InitializeComponent();
            // A null argument is replaced, so Result is non-null until Clear is pressed.
            Result = result ?? new LRTestResult();

            // The binding is built in code so its culture can come from Lang. The path resolves
            // against the DataContext set below, and "f" gives the full date with short time.
            DateLabel.SetBinding(TextBlock.TextProperty, new Binding(nameof(Result) + "." + nameof(Result.Date))
            {
                StringFormat = "f",
                ConverterCulture = new CultureInfo(Lang.Words["Culture"])
            });

            DataContext = this;

            Loaded +=
                (object sender, RoutedEventArgs e) =>
                {
                    // Polling begins only once the window is loaded and runs on the thread pool.
                    AutoQueryTask = Task.Run(AutoQueryServer);
                };
            Closed += (object sender, EventArgs e) =>
            {
                // The device is stopped only if it is in LR mode, so a device running in another
                // mode is left alone.
                AutoQueryCancel.Cancel();


                if (Device?.OperationModeStatus == ValveTester.OperationModeEnum.LR)
                {
                    Device.Start = false;
                }

                if (_device != null)
                {
                    _device.PropertyChanged -= Device_PropertyChanged;
                }
                if (_result != null)
                {
                    _result.PropertyChanged -= Result_PropertyChanged;
                }
            };
        }

        private void OkButton_Click(object sender, RoutedEventArgs e)
        {
            // OK and Defective both close with DialogResult true and differ only in Success.
            Result.Success = true;
            DialogResult = true;
        }

        private void DefectiveButton_Click(object sender, RoutedEventArgs e)
        {
            Result.Success = false;
            DialogResult = true;
        }

        private void ClearButton_Click(object sender, RoutedEventArgs e)
        {
            // Clear detaches and nulls Result through the setter, yet still closes with
            // DialogResult true.
            Result = null;
            DialogResult = true;
        }

        private void StartButton_Click(object sender, RoutedEventArgs e)
        {
            Start();
        }

        private void StopButton_Click(object sender, RoutedEventArgs e)
        {
            Stop();
        }

        /// <summary>
        /// Injector type and required mode are written before Start is set to true.
        /// </summary>
        private void Start()
        {
            Device.InjectorType = InjectorType;
            Device.RequiredOperatingMode = ValveTester.OperationModeEnum.LR;
            Device.Start = true;
        }
        private void Stop()
        {
            Device.Start = false;
        }

        /// <summary>
        /// Only keys pressed without modifiers are handled. Space toggles the run but ignores
        /// auto-repeat, so holding it does not flip start and stop repeatedly.
        /// </summary>
        private void Window_KeyDown(object sender, KeyEventArgs e)
        {
            switch (e.KeyboardDevice.Modifiers)
            {
                case ModifierKeys.None:
                    switch (e.Key)
                    {
                        case Key.Space:
                            if (!e.IsRepeat)
                            {
                                if (CanStop)
                                {
                                    Stop();
                                }
                                else if (CanStart)
                                {
                                    Start();
                                }
                            }
                            break;
                        case Key.Escape:
                            Close();
                            break;
                    }
                    break;
            }
        }

        private async Task AutoQueryServer() // Workaround for bug, that the dynamic data is not displayed in the device
        {
            while (true)
            {
                if (Device != null)
                {
                    // The mode register is queried on every pass, so the LR check below and
                    // CanStart/CanStop follow the real device state.
                    Device.OperationModeStatusRegister.QueryValue();

                    if (Device.Start == true && Device.OperationModeStatus == ValveTester.OperationModeEnum.LR) // Continue Querying if started
                    {
                        // L and R are queried only when supported and only while running in LR
                        // mode.
                        if (Device.L_Register.IsSupported)
                        {
                            Device.L_Register.QueryValue();
                        }

                        if (Device.R_Register.IsSupported)
                        {
                            Device.R_Register.QueryValue();
                        }
                    }
                }
                await Task.Delay(250, AutoQueryCancel.Token);
            }
        }
    }
}

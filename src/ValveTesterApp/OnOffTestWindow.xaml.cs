/*
 * Drives the tester in Gap mode and copies its on and off currents and gap into an
 * OnOffTestResult, along with the gap dial and the current diagram. Assigning Device subscribes to
 * its changes. A change of Start or of the operation mode re-runs InitResult, and reading changes
 * redraw only while the tester is running in Gap mode. A background loop polls the mode register
 * every 250 ms and, while running, the reading registers, which in turn raise the device changes
 * this window listens to. OK and Defective close the dialog with a verdict, and Clear closes it
 * with no result.
 */
using PrileVel.Devices;
using System;
using System.ComponentModel;
using System.Globalization;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Input;

namespace ValveTesterApp
{
    /// <summary>
    /// The gap test, on the pattern of LRTestWindow: the tester runs in Gap mode and its readings
    /// go into Result.
    /// </summary>
    public partial class OnOffTestWindow : Window, INotifyPropertyChanged
    {
        /// <summary>
        /// The language comes from the running App and supplies the dial unit and the date culture.
        /// </summary>
        private readonly Lang Lang = ((App)Application.Current).Lang;

        private OnOffTestResult _result;
        public OnOffTestResult Result
        {
            get => _result;
            private set
            {
                // The handler moves from the old result to the new one, so CanOk follows changes
                // made inside the result.
                if (_result != null)
                    _result.PropertyChanged -= Result_PropertyChanged;
                _result = value;
                if (_result != null)
                    _result.PropertyChanged += Result_PropertyChanged;
                // A different result can hold different readings, so CanOk is raised again.
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(CanOk)));
            }
        }

        private void Result_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(CanOk)));
        }

        private ValveTester _device;
        public ValveTester Device
        {
            get => _device;
            set
            {
                // The handler is detached from the old device first, so one window never listens
                // to two devices.
                if (_device != null)
                    _device.PropertyChanged -= Device_PropertyChanged;
                _device = value;
                if (_device != null)
                {
                    // If the new device is already running in Gap mode, its readings show at once.
                    InitResult();
                    _device.PropertyChanged += Device_PropertyChanged;
                }
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(CanStart)));
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(CanStop)));
            }
        }

        public event PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// With no device, or Start null, both CanStart and CanStop are false.
        /// </summary>
        public bool CanStart => Device?.Start == false;
        public bool CanStop => Device?.Start == true;

        /// <summary>
        /// OK needs all three readings, none of them NaN.
        /// </summary>
        public bool CanOk => IsReading(Result?.OnCurrent) && IsReading(Result?.OffCurrent) && IsReading(Result?.Gap);

        /// <summary>
        /// Null and NaN do not count. OnCurrent 1.2 with OffCurrent NaN leaves OK disabled.
        /// </summary>
        private static bool IsReading(double? value) => value != null && !double.IsNaN(value.Value);

        public DB.Injector DBInjector { get; set; }
        public string InjectorNumber { get; set; }
        public ValveTester.InjectorTypeEnum InjectorType;

        /// <summary>
        /// This needs both Gap mode and Start true. Its callers check Device for null before using
        /// it.
        /// </summary>
        private bool Running => Device.OperationModeStatus == ValveTester.OperationModeEnum.Gap && Device.Start == true;

        private void Device_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            switch (e.PropertyName)
            {
                case nameof(ValveTester.Start):
                case nameof(ValveTester.OperationModeStatus):
                    PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(CanStart)));
                    PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(CanStop)));
                    // A start or a mode change re-reads the values and, when running, stamps a new
                    // Date.
                    InitResult();
                    break;
                case nameof(ValveTester.OnCurrent):
                case nameof(ValveTester.OffCurrent):
                case nameof(ValveTester.Gap):
                case nameof(ValveTester.IonCurrents):
                case nameof(ValveTester.IonAmps):
                case nameof(ValveTester.IoffCurrents):
                case nameof(ValveTester.IoffAmps):
                    // Values that arrive in another mode or while stopped leave Result untouched.
                    if (Running)
                        ShowReadings();
                    break;
            }
        }

        private void InitResult()
        {
            if (Running)
            {
                ShowReadings();
                // The date marks when the running test was taken up.
                Result.Date = DateTime.Now;
            }
        }

        private void ShowReadings()
        {
            Result.OnCurrent = Device.OnCurrent;
            Result.OffCurrent = Device.OffCurrent;
            Result.Gap = Device.Gap;
            // A null gap shows as 0 on the dial.
            GapDial.Value = Device.Gap ?? 0;
            // A new struct is assigned each time, so the diagram receives the whole data set anew.
            Diagram.Data = new OnOffDiagram.DataStruct
            {
                Ion = Device.IonCurrents,
                Pon = Device.IonAmps,
                Ioff = Device.IoffCurrents,
                Poff = Device.IoffAmps,
                TrueOnIndex = IndexOf(Device.IonCurrents, Device.OnCurrent),
                TrueOffIndex = IndexOf(Device.IoffCurrents, Device.OffCurrent),
            };
        }

        /// <summary>
        /// The match is an exact float comparison. For readings {0.5, 0.8, 1.1} and value 0.8 the
        /// index is 1. No array, no value or no match gives -1.
        /// </summary>
        private static int IndexOf(float[] readings, float? value) => readings != null && value != null ? Array.IndexOf(readings, value.Value) : -1;

        private CancellationTokenSource AutoQueryCancel = new CancellationTokenSource();

        public OnOffTestWindow(OnOffTestResult result)
        {
            InitializeComponent();
            // A null result passed in becomes a new empty one.
            Result = result ?? new OnOffTestResult();
            GapDial.Unit = Lang.Words["um"];

            // The path Result.Date follows the current Result object. The format "f" is a full
            // date with a short time, in the culture that Lang names.
            DateLabel.SetBinding(TextBlock.TextProperty, new Binding(nameof(Result) + "." + nameof(Result.Date))
            {
                StringFormat = "f",
                ConverterCulture = new CultureInfo(Lang.Words["Culture"])
            });

            DataContext = this;

            // Polling runs on a thread-pool thread from the moment the window is shown.
            Loaded += (sender, e) => Task.Run(AutoQueryServer);
            Closed += (sender, e) =>
            {
                // The cancel ends the loop's Task.Delay with an OperationCanceledException, which
                // ends the polling.
                AutoQueryCancel.Cancel();
                // The tester is only stopped if it is in Gap mode; other modes are left running.
                if (Device?.OperationModeStatus == ValveTester.OperationModeEnum.Gap)
                    Device.Start = false;
                // The fields are used here, so the handlers are removed without running the Device
                // setter or the Result setter.
                if (_device != null)
                    _device.PropertyChanged -= Device_PropertyChanged;
                if (_result != null)
                    _result.PropertyChanged -= Result_PropertyChanged;
            };
        }

        private void OkButton_Click(object sender, RoutedEventArgs e)
        {
            // Both verdicts return true. Whether the injector passed is carried by Success.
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
            // The caller turns a null Result into an empty one.
            Result = null;
            // Closing with true returns the cleared Result to the caller.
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

        private void Start()
        {
            // The injector type and the Gap mode are set before Start, so the run begins with
            // them.
            Device.InjectorType = InjectorType;
            Device.RequiredOperatingMode = ValveTester.OperationModeEnum.Gap;
            Device.Start = true;
        }

        private void Stop()
        {
            Device.Start = false;
        }

        private void Window_KeyDown(object sender, KeyEventArgs e)
        {
            // Keys pressed with any modifier are ignored.
            if (e.KeyboardDevice.Modifiers != ModifierKeys.None)
                return;
            switch (e.Key)
            {
                case Key.Space:
                    // Auto-repeat is ignored, so holding Space toggles only once. Space stops a
                    // running test, and otherwise starts one if starting is possible.
                    if (!e.IsRepeat)
                    {
                        if (CanStop)
                            Stop();
                        else if (CanStart)
                            Start();
                    }
                    break;
                case Key.Escape:
                    Close();
                    break;
            }
        }

        private async Task AutoQueryServer()
        {
            while (true)
            {
                if (Device != null)
                {
                    // The mode is queried on every pass, even when the tester is stopped, so
                    // Running can become true.
                    Device.OperationModeStatusRegister.QueryValue();
                    if (Running)
                    {
                        foreach (GenericDevice.IUserRegister r in new GenericDevice.IUserRegister[] { Device.OnCurrentRegister, Device.OffCurrentRegister, Device.GapRegister,
                            Device.IonCurrentsRegister, Device.IonAmpsRegister, Device.IoffCurrentsRegister, Device.IoffAmpsRegister })
                        {
                            // Registers the device does not support are skipped.
                            if (r.IsSupported)
                                r.QueryValue();
                        }
                    }
                }
                await Task.Delay(250, AutoQueryCancel.Token);
            }
        }
    }
}

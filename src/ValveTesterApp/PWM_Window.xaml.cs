/*
 * Drives a valve tester in PWM mode from a window. The Start and Stop buttons or the Space key
 * switch the device's Start flag, and mouse wheel handlers step text fields and the generator
 * duty. Once the window has loaded, a background loop queries the operation mode and the PWM duty,
 * frequency and current registers every 250 ms until the window closes. CanStart and CanStop
 * follow the device's Start property through the subscription made in the Device setter. Start and
 * Stop expect Device to be set.
 */
using System;
using System.ComponentModel;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;


using PrileVel.Devices;


namespace ValveTesterApp
{
	public partial class PWMWindow : Window, INotifyPropertyChanged
	{
		private ValveTester          _device;
		/// <summary>
		/// Moves the PropertyChanged subscription from the old device to the new one, so only the
		/// current device drives CanStart and CanStop, and raises both because swapping devices can
		/// change them.
		/// </summary>
		public  ValveTester          Device { get => _device; set { if (_device != null) _device.PropertyChanged -= Device_PropertyChanged; _device = value; if (_device != null) _device.PropertyChanged += Device_PropertyChanged; PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(CanStart))); PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(CanStop))); } }

		/// <summary>
		/// Copied to the device only when Start runs.
		/// </summary>
		public          ValveTester.InjectorTypeEnum InjectorType;



		public event PropertyChangedEventHandler     PropertyChanged;

		/// <summary>
		/// Both are false while Device is null, because Device?.Start is then null and equals
		/// neither true nor false.
		/// </summary>
		public bool CanStart => Device?.Start == false;
        public bool CanStop  => Device?.Start == true ;

		/// <summary>
		/// Only changes to Start are forwarded, since they are the only ones that affect CanStart
		/// and CanStop.
		/// </summary>
		private void         Device_PropertyChanged(object sender, PropertyChangedEventArgs e) { if (e.PropertyName == nameof(ValveTester.Start)) { PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(CanStart))); PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(CanStop))); } }



		public PWMWindow()
		{
			InitializeComponent();
			load();
		}


		private Task         AutoQueryTask;
		private CancellationTokenSource AutoQueryCancel = new CancellationTokenSource();

		void load()
        {
			DataContext = this;

			// Polling starts on a thread pool task only after the window has loaded.
			Loaded += delegate { AutoQueryTask = Task.Run(AutoQueryServer);   };
			// The device is stopped only if it reports PWM as its current mode, so a run in
			// another mode is left running. The handler is detached so the device stops notifying
			// a closed window.
			Closed += delegate { AutoQueryCancel.Cancel(); if (Device?.OperationModeStatus == ValveTester.OperationModeEnum.PWM) Device.Start = false; if (_device != null) _device.PropertyChanged -= Device_PropertyChanged; };
		}

		private void StartButton_Click(object sender, RoutedEventArgs e) { Start(); }
		private void StopButton_Click (object sender, RoutedEventArgs e) { Stop (); }

		private void Start()
		{
			// The injector type and the required mode are assigned before Start is set true, so
			// both are in place when the start is requested.
			Device.InjectorType         = InjectorType;
			Device.RequiredOperatingMode = ValveTester.OperationModeEnum.PWM;
			Device.Start                 = true;
		}
		private void Stop()
		{
			Device.Start = false;
		}

		private void Window_KeyDown(object sender, KeyEventArgs e)
		{
			if (e.KeyboardDevice.Modifiers == ModifierKeys.None)
			switch (e.Key)
			{
				case Key.Escape: Close(); break;
				// Stop takes precedence while running. Auto-repeat events from a held key are
				// ignored, so holding Space does not flip the state again and again.
				case Key.Space : if (!e.IsRepeat) { if      (CanStop ) Stop (); else if (CanStart) Start(); } break;
			}
		}

		private void TextBox_MouseWheel(object sender, MouseWheelEventArgs e)
		{
			if (e.Delta == 0) return;

			// Any failure, such as text that float.Parse rejects, is swallowed and the text keeps
			// its value.
			try
			{
				double step;
				     // Any other modifier combination leaves the text unchanged.
				     if      (Keyboard.Modifiers == ModifierKeys.None ) step = +100;
				else if (Keyboard.Modifiers == ModifierKeys.Shift) step = + 10;
				else return;

				var tb = (System.Windows.Controls.TextBox)sender;
				double value = float.Parse(tb.Text);
				// Snaps to the next multiple of step. With step 100: 1234 goes up to 1300 and down
				// to 1200, while 1200 goes to 1300 or 1100.
				tb.Text = e.Delta > 0 ? ( Math.Floor(value/step+1.01)*step ).ToString() : ( Math.Ceiling(value/step-1.01)*step ).ToString();
				// Pushes the new text into the bound source at once rather than waiting for the
				// binding's own update trigger.
				tb.GetBindingExpression(System.Windows.Controls.TextBox.TextProperty).UpdateSource();
			}
			catch
			{
			}
		}

		private void Duty_MouseWheel(object sender, MouseWheelEventArgs e)
		{
			if (e.Delta == 0) return;

			// Any exception, including one from a null Device, is swallowed and the duty stays as
			// it was.
			try
			{
				double step;
				     if      (Keyboard.Modifiers == ModifierKeys.None ) step = +1;
				else if (Keyboard.Modifiers == ModifierKeys.Shift) step = +0.1;
				else return;
				// An unknown duty counts as 0, so the first wheel step up from it gives one step.
				double value = Device.GeneratorPWMDuty ?? 0;
				// With step 1, a duty of 42.5 goes up to floor(43.51) = 43 and down to ceil(41.49)
				// = 42, while 42 goes to 43 or 41.
				Device.GeneratorPWMDuty = e.Delta > 0 ? (float) ( Math.Floor(value/step+1.01)*step ) : (float) ( Math.Ceiling(value/step-1.01)*step );
			}
			catch
			{
			}
		}

		/// <summary>
		/// The loop has no exit of its own. Once Closed cancels the token, Task.Delay throws and
		/// that ends the task. Device is read again on every pass, so a device assigned after load
		/// is polled from the next pass.
		/// </summary>
		async Task AutoQueryServer()
		{
			while (true)
			{
				if (Device != null)
				{
					Device.OperationModeStatusRegister.QueryValue();
					Device.GeneratorPWMDutyRegister   .QueryValue();
					Device.GeneratorPWMFrequencyRegister.QueryValue();
					Device.GeneratorPWMCurrentRegister .QueryValue();
				}

				await Task.Delay(250, AutoQueryCancel.Token);
			}
		}


	}
}

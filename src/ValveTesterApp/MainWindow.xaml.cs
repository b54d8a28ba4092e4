/*
 * Runs the main window of the valve tester. The window holds a session of at most eight injector
 * entries, which the user can add, delete, reorder, label, test in modal LR and on/off dialogs,
 * open, save and print. It also keeps one ValveTester device connected over HID or a COM port, and
 * picks up HID plugging through a monitor. On load the steps run in order: restore the last
 * session, ask for a language on first run, start a named-pipe command server, check for updates,
 * start the HID monitor and a 250 ms start-register poll, then try HID and finally the remembered
 * COM port. Every device change goes through the Device setter, which moves its event handlers. On
 * close, dirty options and session are written and the device is disconnected.
 */
using static ValveTesterApp.DB;
using PrileVel;
using PrileVel.Connection;
using PrileVel.Devices;
using Microsoft.Win32;
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.ComponentModel;
using System.IO;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Data;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Media;
using System.IO.Pipes;

namespace ValveTesterApp
{
    public partial class MainWindow : Window, INotifyPropertyChanged
    {
        
        /// <summary>
        /// Starts as an empty session built from no store node, and is replaced only through the
        /// Session setter. In the shown code, LoadSession is the only caller of that setter.
        /// </summary>
        private SessionData _session = new SessionData(null);
        public SessionData Session
        {
            get
            {
                return _session;
            }
            // The comparison is by reference. The handler comes off the old injector list before
            // the swap, so an abandoned list no longer raises CanClear or CanAdd. Both flags are
            // raised again afterwards because the new list may hold a different count.
            private set
            {
                if (_session != value)
                {
                    if (_session?.Injectors != null)
                    {
                        _session.Injectors.CollectionChanged -= SessionInjectors_CollectionChanged;
                    }
                    _session = value;
                    if (_session?.Injectors != null)
                    {
                        _session.Injectors.CollectionChanged += SessionInjectors_CollectionChanged;
                    }
                    
                    PropertyChanged?.Invoke(this, new PropertyChangedEventArgs("Session"));
                    PropertyChanged?.Invoke(this, new PropertyChangedEventArgs("CanClear"));
                    PropertyChanged?.Invoke(this, new PropertyChangedEventArgs("CanAdd"));
                }
            }
        }

        /// <summary>
        /// Any change to the list re-raises both count flags for binding, including a Move, which
        /// leaves the count as it was.
        /// </summary>
        private void SessionInjectors_CollectionChanged(object sender, NotifyCollectionChangedEventArgs e)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs("CanClear"));
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs("CanAdd"));
        }

        public bool CanClear
        {
            get
            {
                // Lifted comparison: if Session or Injectors is null, "null > 0" evaluates to
                // false. A count of 0 gives false and a count of 3 gives true.
                return (Session?.Injectors?.Count > 0);
            }
        }
        
        public bool CanAdd
        {
            get
            {
                // Uses the same cap of eight as Add. A count of 7 gives true, 8 gives false, and a
                // null list gives false.
                return (Session?.Injectors?.Count < 8);
            }
        }
        
        /// <summary>
        /// Throws if the file cannot be read or its root is not "ValveTester.Session". Each caller
        /// catches this: the Loaded handler and the pipe server stay silent, and Open shows an
        /// error. The session is replaced only after the root check and the SessionData constructor
        /// succeed. If the loaded session has an injector number, DBInjector is looked up in
        /// App.DB, and it becomes null when App.DB is null. When the number is null, DBInjector
        /// keeps its previous value.
        /// </summary>
        private void LoadSession(string filename)
        {
            Store.Node root = Store.Load(filename).Root;
            if (root.Name != "ValveTester.Session")
            {
                throw new Exception();
            }
            Session = new SessionData(root);
            if (Session.InjectorNumber != null)
            {
                DBInjector = App.DB?.Search(Session.InjectorNumber);
            }
        }

        /// <summary>
        /// The root name written here is the one LoadSession checks, so saved files load back. The
        /// target folder is not created here; the Closed handler creates it before calling this.
        /// </summary>
        private void SaveSession(string filename)
        {
            Store store = new Store("ValveTester.Session");
            Session.ToStore(store.Root);
            store.Save(filename);
        }

        /// <summary>
        /// Both are read once from Application.Current when the window is constructed.
        /// </summary>
        private readonly App App = (App)Application.Current;
        private readonly Lang Lang = ((App)Application.Current).Lang;

        private Injector _dbinjector;
        /// <summary>
        /// The database record chosen in the injector list popup or found by LoadSession. It is
        /// handed to the LR and on/off test windows. The event is raised only when the reference
        /// changes.
        /// </summary>
        public Injector DBInjector
        {
            get
            {
                return _dbinjector;
            }
            set
            {
                if (_dbinjector != value)
                {
                    _dbinjector = value;
                    PropertyChanged?.Invoke(this, new PropertyChangedEventArgs("DBInjector"));
                }
            }
        }
        
        public event PropertyChangedEventHandler PropertyChanged;
        
        /// <summary>
        /// Holds defaults built from no node until LoadOptions replaces it in the constructor. If
        /// loading fails, these defaults remain.
        /// </summary>
        public Options Options { get; private set; } = new Options(null);
        
        /// <summary>
        /// Stays null until the Loaded handler creates it after the update check, and is disposed
        /// in Closing.
        /// </summary>
        HIDMonitor HIDMonitor;
        /// <summary>
        /// Cancelled in Closed. The pending Task.Delay in AutoQueryServer then throws, which ends
        /// the polling loop.
        /// </summary>
        CancellationTokenSource AutoQueryCancel = new CancellationTokenSource();
        
        /// <summary>
        /// The panel highlighted while a popup is open. The injector popup and the mouse-opened
        /// connect or disconnect popups set it, and Popup_Closed clears the highlight.
        /// </summary>
        Panel PopupSender;

        /// <summary>
        /// Matches pipe lines of the form name or name=value. The name starts with a letter or
        /// underscore and may continue with letters, digits, underscores and dots. The value is
        /// everything after the "=". For example, "Open=C:\a.injv" gives name "Open" and value
        /// "C:\a.injv", and "Activate" gives only a name.
        /// </summary>
        private static Regex ControlRegex = new Regex(@"^(?<name>[_a-zA-Z][_a-zA-Z0-9\.]*)(=(?<value>.*))?$", RegexOptions.Compiled);

        /// <summary>
        /// Visible only when the command line has an "Engineer" key. The "== true" turns a null
        /// CommandLine into false. Hidden, not Collapsed, is returned, so the element keeps its
        /// layout space.
        /// </summary>
        public Visibility EngineerVisible
        {
            get
            {
                if (App.CommandLine?.Arguments.ContainsKey("Engineer") == true)
                {
                    return Visibility.Visible;
                }
                return Visibility.Hidden;
            }
        }

        /// <summary>
        /// The window is its own binding source, so Session, Device and the flags are bound
        /// directly. Options load before the language is applied so the saved language can be used.
        /// A failed load keeps the defaults.
        /// </summary>
        public MainWindow()
        {
            {
                InitializeComponent();
            }
            // The first session comes from the field's initializer, not the setter, so its handler
            // is attached here.
            _session.Injectors.CollectionChanged += SessionInjectors_CollectionChanged;
            DataContext = this;
            {
                try
                {
                    LoadOptions();
                }
                catch
                {
                }
                
                // When Lang.Current is "*", the saved language is not applied, and the first-run
                // prompt in Loaded is also skipped. A language that the setter rejects is ignored,
                // and the current language stays.
                if (Lang.Current != "*"  &&  Options.Language != null)
                {
                    try
                    {
                        Lang.Current = Options.Language;
                    }
                    catch
                    {
                    }
                }
                
                // Captured by both the Loaded and Closed lambdas, so the session is read from and
                // written to the same file.
                string SessionFilePath = Path.Combine(App.LocalStorage, "Session.xml");
                
                // Device work waits for Loaded so that dialogs can use this window as their Owner.
                Loaded += async (sender, e) =>
                {
                    // Subscribed here and removed in Closed.
                    Lang.PropertyChanged += Lang_PropertyChanged;

                    try
                    {
                        // A missing or unreadable last session leaves the empty session in place.
                        LoadSession(SessionFilePath);
                    }
                    catch
                    {
                    }
                    
                    // On first run no language is saved, so the options dialog is shown modally.
                    // If the user still picks none, the current language is stored so
                    // Options.Language is no longer null.
                    if (Lang.Current != "*"  &&  Options.Language == null)
                    {
                        new OptionsWindow(Options) { Owner = this, Device = Device }.ShowDialog();
                        if (Options.Language == null)
                        {
                            Options.Language = Lang.Current;
                        }
                    }

                    // Started on the thread pool and not awaited. It runs until an exception ends
                    // it.
                    Task.Run(ControlPipeServer);
                    
                    // Awaited before the HID monitor starts, so device detection and connection
                    // wait until the update check finishes.
                    await new SoftwareUpdate(Options.Update).Check(this, Device);
                    
                    HIDMonitor = new HIDMonitor(this, "VID_0483&PID_4f53");
                    HIDMonitor.DeviceConnected += HIDMonitor_DeviceConnected;
                    HIDMonitor.DeviceDisconnected += HIDMonitor_DeviceDisconnected;
                    
                    // Started before any connection is made. The loop reads Device on each pass,
                    // so it picks up whichever device is installed later.
                    AutoQueryTask = Task.Run(AutoQueryServer);
                    
                    // If a device answers, HIDPath is set before connecting, and the HID button
                    // becomes visible.
                    ValveTester device = await HIDSearch();
                    if (device != null)
                    {
                        HIDPath = device.Path;
                        await ConnectApp(device);
                    }
                    // Falls back to COM only when no HID device connected, a port is remembered
                    // and AutoConnect is on. Failures here are ignored, whereas
                    // ConnectButton_Click shows an error.
                    if (Device == null  &&  Options.SerialPort != null  &&  Options.AutoConnect)
                    {
                        try
                        {
                            await Connect(new TransportCOM(Options.SerialPort, ValveTester.COM_Mode));
                        }
                        catch
                        {
                        }
                    }
                };
                
                // The monitor is disposed first, so no connect or disconnect events arrive while
                // the window shuts down.
                Closing += (sender, e) =>
                {
                    HIDMonitor?.Dispose();
                    HIDMonitor = null;
                };

                Closed += async (sender, e) =>
                {
                    // Polling is stopped first so that it does not query a device that is being
                    // disconnected below.
                    AutoQueryCancel.Cancel();
                    
                    Lang.PropertyChanged -= Lang_PropertyChanged;
                    
                    // Options are written only when changed, and their failures are swallowed. The
                    // session is written only when dirty, into a folder made if missing, and its
                    // failures are swallowed too, so the device is still disconnected.
                    if (Options.IsDirty)
                    {
                        try
                        {
                            SaveOptions();
                        }
                        catch
                        {
                        }
                    }
                    if (Session.IsDirty)
                    {
                        try
                        {
                            Directory.CreateDirectory(App.LocalStorage);
                            SaveSession(SessionFilePath);
                        }
                        catch
                        {
                        }
                    }

                    if (Device != null)
                    {
                        await Disconnect();
                    }
                };
            }
        }

        /// <summary>
        /// Calls Session.FireUpdate on any Lang property change.
        /// </summary>
        private void Lang_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            Session.FireUpdate();
        }

        /// <summary>
        /// The cap matches CanAdd. Position is the count before adding plus one, so with 3 entries
        /// the new one gets "4". Positions are plain text and are not renumbered when entries move
        /// or are removed.
        /// </summary>
        private void Add()
        {
            if (Session.Injectors.Count < 8)
            {
                Session.Injectors.Add(new InjectorData(null)
                {
                    Position = $"{Session.Injectors.Count + 1}"
                });
            }
        }

        /// <summary>
        /// n is a list index, but the confirmation text shows the entry's Position string. An index
        /// outside the list throws.
        /// </summary>
        private void Delete(int n)
        {
            if (YesNoWindow.Show(this, String.Format(Lang.Words["RemoveInjector?"], Session.Injectors[n].Position)) == true)
            {
                Session.Injectors.RemoveAt(n);
            }
        }

        /// <summary>
        /// The list's CollectionChanged event updates CanClear and CanAdd after the clear.
        /// </summary>
        private void Clear()
        {
            if (YesNoWindow.Show(this, Lang.Words["RemoveAllInjectors?"]) == true)
            {
                Session.Injectors.Clear();
            }
        }
        
        /// <summary>
        /// A failure while reading or checking the chosen file shows an error and leaves the
        /// current session in place.
        /// </summary>
        private void Open()
        {
            OpenFileDialog dlg = new OpenFileDialog
            {
                Filter = $"{Lang.Words["InjectorDataFiles"]} (*.injv)|*.injv|{Lang.Words["AllFiles"]} (*.*)|*.*"
            };
            
            if (dlg.ShowDialog() == true)
            {
                try
                {
                    LoadSession(dlg.FileName);
                }
                catch
                {
                    ErrorWindow.Show(this, String.Format(Lang.Words["CantReadFile"], dlg.FileName));
                }
            }
        }
        
        /// <summary>
        /// Any write failure is reported with the chosen file name.
        /// </summary>
        private void Write()
        {
            SaveFileDialog dlg = new SaveFileDialog
            {
                Filter = $"{Lang.Words["InjectorDataFiles"]} (*.injv)|*.injv|{Lang.Words["AllFiles"]} (*.*)|*.*"
            };
            
            if (dlg.ShowDialog() == true)
            {
                try
                {
                    SaveSession(dlg.FileName);
                }
                catch
                {
                    ErrorWindow.Show(this, String.Format(Lang.Words["CantWriteFile"], dlg.FileName));
                }
            }
        }

        private void Print()
        {
            // Opens modally with the current session and the report part of the options.
            new ReportWindow(Session, Options.Report) { Owner = this }.ShowDialog();
        }

        private void OpenOptions()
        {
            // Device may be null here when nothing is connected.
            new OptionsWindow(Options) { Owner = this, Device = Device }.ShowDialog();
        }

        private void PWM()
        {
            // Opens modally with the current device, which may be null, and the session's injector
            // type.
            new PWMWindow() { Owner = this, Device = Device, InjectorType = Session.InjectorType }.ShowDialog();
        }

        private void AddButton_Click(object sender, RoutedEventArgs e)
        {
            Add();
        }

        private void Delete_MouseDown(object sender, MouseButtonEventArgs e)
        {
            // The sender's Tag must hold the boxed int index of its injector row, or the cast
            // throws.
            Delete((int)((Control)sender).Tag);
        }
        
        private void ClearButton_Click(object sender, RoutedEventArgs e)
        {
            Clear();
        }

        private void OpenButton_Click(object sender, RoutedEventArgs e)
        {
            Open();
        }

        private void WriteButton_Click(object sender, RoutedEventArgs e)
        {
            Write();
        }

        private void PrintButton_Click(object sender, RoutedEventArgs e)
        {
            Print();
        }

        private void OptionsButton_Click(object sender, RoutedEventArgs e)
        {
            OpenOptions();
        }

        private void PWM_MouseDown(object sender, MouseButtonEventArgs e)
        {
            PWM();
        }
        
        /// <summary>
        /// Space and Return act as a click. Setting Handled stops the key from routing further.
        /// </summary>
        private void PWM_KeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Space  ||  e.Key == Key.Return)
            {
                PWM();
                e.Handled = true;
            }
        }
        
        private void Connect_KeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Space || e.Key == Key.Return)
            {
                // Space or Return opens the connect or disconnect popup, anchored by keyboard
                // placement.
                ConnectDisconnectKbd();
                e.Handled = true;
            }
        }

        /// <summary>
        /// The sender's Tag holds the injector index. The dialog gets a new LRTestResult built from
        /// the stored one. The stored result is replaced only when the dialog returns true, and a
        /// null result is replaced by one built from null, so the entry never holds null. The row
        /// is highlighted while the modal dialog is open. ClearValue then removes the local
        /// background rather than setting a colour.
        /// </summary>
        private void LR_ShowDialog(object sender)
        {
            Panel panel = (Panel)sender;
            int n = (int)panel.Tag;
            LRTestWindow window = new LRTestWindow(new LRTestResult(Session.Injectors[n].LRTestResult))
            {
                Owner = this,
                Device = Device,
                InjectorNumber = Session.InjectorNumber,
                InjectorType = Session.InjectorType,
                DBInjector = DBInjector,
            };
            panel.Background = new SolidColorBrush(Colors.AliceBlue);
            if (window.ShowDialog() == true)
            {
                Session.Injectors[n].LRTestResult = window.Result ?? new LRTestResult(null);
            }
            panel.ClearValue(Panel.BackgroundProperty);
        }

        private void LR_MouseDown(object sender, MouseButtonEventArgs e)
        {
            LR_ShowDialog(sender);
        }

        /// <summary>
        /// Keys other than Space and Return go to the shared handler, which provides Ctrl+Up,
        /// Ctrl+Down and Ctrl+Minus.
        /// </summary>
        private void LR_KeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Space  ||  e.Key == Key.Return)
            {
                LR_ShowDialog(sender);
                e.Handled = true;
            }
            else
            {
                InjectorCommon_KeyDown(sender, e);
            }
        }

        /// <summary>
        /// Follows the same pattern as LR_ShowDialog, but for the on/off test result.
        /// </summary>
        private void OnOff_ShowDialog(object sender)
        {
            Panel panel = (Panel)sender;
            int n = (int)panel.Tag;
            OnOffTestWindow window = new OnOffTestWindow(new OnOffTestResult(Session.Injectors[n].OnOffTestResult))
            {
                Owner = this,
                Device = Device,
                InjectorNumber = Session.InjectorNumber,
                InjectorType = Session.InjectorType,
                DBInjector = DBInjector,
            };
            panel.Background = new SolidColorBrush(Colors.AliceBlue);
            if (window.ShowDialog() == true)
            {
                Session.Injectors[n].OnOffTestResult = window.Result ?? new OnOffTestResult(null);
            }
            panel.ClearValue(Panel.BackgroundProperty);
        }
        
        private void OnOff_MouseDown(object sender, MouseButtonEventArgs e)
        {
            OnOff_ShowDialog(sender);
        }
        
        /// <summary>
        /// Follows the same key split as LR_KeyDown.
        /// </summary>
        private void OnOff_KeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Space  ||  e.Key == Key.Return)
            {
                OnOff_ShowDialog(sender);
                e.Handled = true;
            }
            else
            {
                InjectorCommon_KeyDown(sender, e);
            }
        }
        
        /// <summary>
        /// Space and Return delete this row after confirmation. Other keys go to the shared reorder
        /// and delete handler.
        /// </summary>
        private void Delete_KeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Space  ||  e.Key == Key.Return)
            {
                Delete((int)((Control)sender).Tag);
                e.Handled = true;
            }
            else
            {
                InjectorCommon_KeyDown(sender, e);
            }
        }
        
        /// <summary>
        /// Device must not be null. Window_KeyDown checks CanStart first. The injector type and
        /// mode are set before Start is set.
        /// </summary>
        private void Train()
        {
            Device.InjectorType = Session.InjectorType;
            Device.RequiredOperatingMode = ValveTester.OperationModeEnum.Train;
            Device.Start = true;
        }
        
        /// <summary>
        /// Requires exactly Ctrl, because the modifiers are compared with "==", so Ctrl+Shift does
        /// nothing. Tag is the row index. Up at index 0 and Down at the last index do nothing; for
        /// example, with 3 entries, Down on index 2 is ignored. Only the delete case sets Handled.
        /// </summary>
        private void InjectorCommon_KeyDown(object sender, KeyEventArgs e)
        {
            if (e.KeyboardDevice.Modifiers == ModifierKeys.Control)
            {
                switch(e.Key)
                {
                    case Key.Up:
                    {
                        int n = (int)((FrameworkElement)sender).Tag;
                        if (n > 0)
                        {
                            Session.Injectors.Move(n, n - 1);
                        }
                        break;
                    }
                    case Key.Down:
                    {
                        int n = (int)((FrameworkElement)sender).Tag;
                        if (n < Session.Injectors.Count - 1)
                        {
                            Session.Injectors.Move(n, n + 1);
                        }
                        break;
                    }
                    case Key.OemMinus:
                    {
                        Delete((int)((FrameworkElement)sender).Tag);
                        e.Handled = true;
                        break;
                    }
                }
            }
        }

        private void TrainButton_Click(object sender, RoutedEventArgs e)
        {
            Train();
        }
        
        /// <summary>
        /// Shortcuts also require exactly Ctrl. Ctrl+Minus deletes the last entry after
        /// confirmation. Ctrl+F1 sets ToolsOpen in the options and then opens the PWM window.
        /// </summary>
        private void Window_KeyDown(object sender, KeyEventArgs e)
        {
            if (e.KeyboardDevice.Modifiers == ModifierKeys.Control)
            {
                switch (e.Key)
                {
                    case Key.Space:
                        // As the Train button, only when a device is connected and idle.
                        if (CanStart)
                        {
                            Train();
                        }
                        e.Handled = true;
                        break;
                        
                    case Key.N:
                        Clear();
                        e.Handled = true;
                        break;
            
                    case Key.O:
                        Open();
                        e.Handled = true;
                        break;
                        
                    case Key.S:
                        Write();
                        e.Handled = true;
                        break;

                    case Key.P:
                        Print();
                        e.Handled = true;
                        break;

                    case Key.Oem3:
                        OpenOptions();
                        e.Handled = true;
                        break;
                        
                    case Key.OemPlus:
                        Add();
                        e.Handled = true;
                        break;
                        
                    case Key.OemMinus:
                        if (Session.Injectors.Count > 0)
                        {
                            Delete(Session.Injectors.Count - 1);
                        }
                        break;

                    case Key.C:
                        ConnectDisconnectKbd();
                        break;
                        
                    case Key.F1:
                        Options.ToolsOpen = true;
                        PWM();
                        break;
                }
            }
        }

        /// <summary>
        /// Throws when the file is missing, unreadable, or its root is not App.Name. The
        /// constructor catches this and keeps the default options.
        /// </summary>
        private void LoadOptions()
        {
            Store.Node root = Store.Load(Path.Combine(App.LocalStorage, "Options.xml")).Root;
            if (root.Name != App.Name)
            {
                throw new Exception();
            }
            Options = new Options(root);
        }

        /// <summary>
        /// Writes a root named App.Name so LoadOptions accepts the file. The storage folder is
        /// created first, in case this is the first save.
        /// </summary>
        private void SaveOptions()
        {
            Store store = new Store(App.Name);
            Store.Node root = store.Root;
            Options.ToStore(root);
            Options.IsDirty = false;
            Directory.CreateDirectory(App.LocalStorage);
            store.Save(Path.Combine(App.LocalStorage, "Options.xml"));
        }
        
        /// <summary>
        /// The row index is stored on the popup's Tag so the number buttons and Up and Down know
        /// which entry to change. The Info binding is rebuilt on each opening with that index; for
        /// example, tag 2 gives "Session.Injectors[2].Info". A null Info shows as empty, and the
        /// source updates on every keystroke.
        /// </summary>
        private void InjectorNumber_ShowPopup(object sender)
        {
            PopupSender = (Panel)sender;
            int tag = (int)PopupSender.Tag;
            InjectorPopup.Tag = tag;
            InfoEditBox.SetBinding(
                TextBox.TextProperty,
                new Binding($"Session.Injectors[{tag}].Info")
                {
                    TargetNullValue = "",
                    UpdateSourceTrigger = UpdateSourceTrigger.PropertyChanged
                }
            );
            PopupSender.Background = new SolidColorBrush(Colors.AliceBlue);
            InjectorPopup.IsOpen = true;
            Keyboard.Focus(InfoEditBox);
        }

        /// <summary>
        /// Mouse clicks place the popup at the pointer. The keyboard path places it below the row.
        /// </summary>
        private void InjectorNumber_MouseUp(object sender, MouseButtonEventArgs e)
        {
            InjectorPopup.Placement = PlacementMode.MousePoint;
            InjectorNumber_ShowPopup(sender);
        }

        private void InjectorNumber_KeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Space  ||  e.Key == Key.Return)
            {
                InjectorPopup.Placement = PlacementMode.Bottom;
                InjectorPopup.PlacementTarget = (UIElement)sender;
                InjectorNumber_ShowPopup(sender);
                e.Handled = true;
            }
            else
            {
                InjectorCommon_KeyDown(sender, e);
            }
        }
        
        /// <summary>
        /// The clicked button's Content, which must be a string, becomes the Position text of the
        /// entry the popup refers to.
        /// </summary>
        private void NumberButton_Click(object sender, RoutedEventArgs e)
        {
            int n = (int)InjectorPopup.Tag;
            Session.Injectors[n].Position = (string)((Button)sender).Content;
        }

        private void UpButton_Click(object sender, RoutedEventArgs e)
        {
            Up();
        }

        private void DownButton_Click(object sender, RoutedEventArgs e)
        {
            Down();
        }

        /// <summary>
        /// Moves the entry up and updates the popup's Tag, so repeated clicks keep following it.
        /// Tag 2 moves the entry to 1 and sets Tag to 1. Index 0 is left as it is.
        /// </summary>
        private void Up()
        {
            int n = (int)InjectorPopup.Tag;
            if (n > 0)
            {
                Session.Injectors.Move(n, n - 1);
                InjectorPopup.Tag = n - 1;
            }
        }

        /// <summary>
        /// Moves the entry down. With 3 entries, Tag 1 moves it to 2, and Tag 2 is left as it is.
        /// </summary>
        private void Down()
        {
            int n = (int)InjectorPopup.Tag;
            if (n < Session.Injectors.Count - 1)
            {
                Session.Injectors.Move(n, n + 1);
                InjectorPopup.Tag = n + 1;
            }
        }

        private void InjectorPopup_KeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Escape)
            {
                InjectorPopup.IsOpen = false;
            }
        }

        private void InfoEditBox_KeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Return)
            {
                InjectorPopup.IsOpen = false;
            }
        }

        /// <summary>
        /// PopupSender is null when a popup was opened from the keyboard, hence the null check. It
        /// is reset so a later popup does not clear an old panel.
        /// </summary>
        private void Popup_Closed(object sender, EventArgs e)
        {
            PopupSender?.ClearValue(Panel.BackgroundProperty);
            PopupSender = null;
        }

        /// <summary>
        /// With no device, the ports are listed sorted and the saved port is preselected. If that
        /// port is absent, the selection stays null and Connect is disabled. Any earlier search
        /// result is cleared. With a device connected, only the disconnect popup is offered.
        /// </summary>
        private void ConnectDisconnect()
        {
            if (Device == null)
            {
                string[] ports = TransportCOM.GetPortNames();
                Array.Sort(ports);
                PortList.ItemsSource = ports;
                PortList.SelectedValue = Options.SerialPort;

                ConnectButton.IsEnabled = PortList.SelectedValue != null;
                SearchResultBox.Content = null;
                
                ConnectPopup.IsOpen = true;
                Keyboard.Focus(ConnectButton);
            }
            else
            {
                DisconnectPopup.IsOpen = true;
                Keyboard.Focus(DisconnectButton);
            }
        }
        
        /// <summary>
        /// The clicked panel stays highlighted until Popup_Closed, and both popups open at the
        /// pointer.
        /// </summary>
        private void ConnectionStatus_MouseUp(object sender, MouseButtonEventArgs e)
        {
            Panel panel = (Panel)sender;
            panel.Background = new SolidColorBrush(Colors.AliceBlue);
            PopupSender = panel;

            ConnectPopup.Placement = PlacementMode.MousePoint;
            DisconnectPopup.Placement = PlacementMode.MousePoint;

            ConnectDisconnect();
        }
        
        /// <summary>
        /// Both popups are anchored below ConnectionPanel. PopupSender is not set here, so nothing
        /// is highlighted.
        /// </summary>
        private void ConnectDisconnectKbd()
        {
            ConnectPopup.Placement = PlacementMode.Bottom;
            ConnectPopup.PlacementTarget = ConnectionPanel;
            DisconnectPopup.Placement = PlacementMode.Bottom;
            DisconnectPopup.PlacementTarget = ConnectionPanel;

            ConnectDisconnect();
        }
        
        /// <summary>
        /// Probes COM devices one at a time. The first device that ValveTester.Inherit accepts
        /// gives its path, and is then disposed so the port is free for ConnectButton_Click. After
        /// that, the callback returns false for every later candidate without probing it. A failed
        /// probe is ignored and the port stays null. Setting a null selection disables Connect
        /// through PortList_SelectionChanged.
        /// </summary>
        private async void SearchButton_Click(object sender, RoutedEventArgs e)
        {
            SearchResultBox.Content = Lang.Words["Searching"];

            string port = null;
            await TransportCOM.DiscoverDevices(new ProtocolCRC(), ValveTester.COM_Mode, async device =>
            {
                if (port != null)
                {
                    return false;
                }
                
                try
                {
                    ValveTester valve = await ValveTester.Inherit(device);
                    port = device.Path;
                    await valve.Dispose(true);
                }
                catch
                {
                }
                
                return true;
            });

            PortList.SelectedValue = port;
            
            if (port != null)
            {
                SearchResultBox.Content = String.Format(Lang.Words["DeviceIsFound"], port);
            }
            else
            {
                SearchResultBox.Content = Lang.Words["DeviceNotFound"];
            }
        }

        private void PortList_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            ConnectButton.IsEnabled = PortList.SelectedValue != null;
        }

        /// <summary>
        /// The port is saved to Options only after the connection succeeds. The error message uses
        /// the selected port.
        /// </summary>
        private async void ConnectButton_Click(object sender, RoutedEventArgs e)
        {
            ConnectPopup.IsOpen = false;
            
            try
            {
                string port = (string)PortList.SelectedValue;
                
                await Connect(new TransportCOM(port, ValveTester.COM_Mode));
                
                Options.SerialPort = port;
            }
            catch
            {
                ErrorWindow.Show(this, String.Format(Lang.Words["Can'tConnect"], PortList.SelectedValue));
            }
        }

        private async void DisconnectButton_Click(object sender, RoutedEventArgs e)
        {
            DisconnectPopup.IsOpen = false;
            await Disconnect();
        }

        /// <summary>
        /// Uses the HID path remembered by HIDSearch or the monitor. The button is shown only while
        /// HIDPath is set.
        /// </summary>
        private async void HIDButton_Click(object sender, RoutedEventArgs e)
        {
            ConnectPopup.IsOpen = false;

            try
            {
                await Connect(new TransportHID(HIDPath));
            }
            catch
            {
                ErrorWindow.Show(this, String.Format(Lang.Words["Can'tConnect"], HIDPath));
            }
        }

        private void ConnectPopup_KeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Escape)
            {
                ConnectPopup.IsOpen = false;
            }
        }
        
        private void DisconnectPopup_KeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Escape)
            {
                DisconnectPopup.IsOpen = false;
            }
        }

        private ValveTester _device;
        /// <summary>
        /// The only place that attaches and detaches the device's Disconnected and PropertyChanged
        /// handlers. This is why every change of device, including clearing it, goes through this
        /// setter. CanStart is raised too because it depends on the device.
        /// </summary>
        public ValveTester Device
        {
            get
            {
                return _device;
            }
            private set
            {
                if (_device != null)
                {
                    _device.Disconnected -= Device_Disconnected;
                    _device.PropertyChanged -= Device_PropertyChanged;
                }
                _device = value;
                if (_device != null)
                {
                    _device.Disconnected += Device_Disconnected;
                    _device.PropertyChanged += Device_PropertyChanged;
                }
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs("Device"));
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs("CanStart"));
            }
        }

        /// <summary>
        /// True only with a connected device whose Start is false. With no device, "null == false"
        /// gives false.
        /// </summary>
        public bool CanStart
        {
            get
            {
                return Device?.Start == false;
            }
        }

        private string _HIDPath;
        /// <summary>
        /// The setter raises HIDVisible, the value that bindings depend on.
        /// </summary>
        private string HIDPath
        {
            get
            {
                return _HIDPath;
            }
            set
            {
                _HIDPath = value;
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs("HIDVisible"));
            }
        }
        
        public Visibility HIDVisible
        {
            get
            {
                if (HIDPath == null)
                {
                    return Visibility.Hidden;
                }
                return Visibility.Visible;
            }
        }

        /// <summary>
        /// Returns the first HID device with the given id string that Inherit accepts, still open
        /// so the caller can install it. The callback returns false for later candidates once one
        /// is found. Returns null when none answers.
        /// </summary>
        private async Task<ValveTester> HIDSearch()
        {
            ValveTester valve = null;
            await TransportHID.DiscoverDevices("VID_0483&PID_4f53", new ProtocolCRC(), async device =>
            {
                if (valve != null)
                {
                    return false;
                }
                
                try
                {
                    valve = await ValveTester.Inherit(device);
                }
                catch
                {
                }
                
                return true;
            });
            return valve;
        }

        /// <summary>
        /// ValveTester.Connect opens the transport. ConnectApp then installs the result or rejects
        /// it.
        /// </summary>
        private async Task Connect(Transport t)
        {
            ValveTester valve = await ValveTester.Connect(t);
            await ConnectApp(valve);
        }

        /// <summary>
        /// Only one device may be installed at a time. A second one is logged, disposed and the
        /// exception is rethrown, so the calling connect path reports the failure. The window's
        /// dispatcher is handed to the device before it becomes Device. After that, the serial
        /// number is queried and the update service runs on the thread pool without being awaited.
        /// </summary>
        private async Task ConnectApp(ValveTester device)
        {
            ConnectPopup.IsOpen = false;
            DisconnectPopup.IsOpen = false;

            try
            {
                if (Device != null)
                {
                    throw new Exception("Device already connected");
                }
            }
            catch (Exception e)
            {
                Logger.Write("GUI", Logger.LogLevel.Error, "{0}", e);
                await device.Dispose(true);
                throw;
            }

            device.Dispatcher = Dispatcher;
            
            Device = device;
            Device.SerialNumberRegister.QueryValue();
            Task.Run(() => { return SoftwareUpdate.Service(this, device); });
        }
        
        /// <summary>
        /// When ConnectionOk turns false, the device is disposed. A change to Start re-raises
        /// CanStart so the Train controls follow the device.
        /// </summary>
        private async void Device_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            switch (e.PropertyName)
            {
                case nameof(ValveTester.ConnectionOk):
                    if (!Device.ConnectionOk)
                    {
                        await Device.Dispose(true);
                    }
                    break;
                    
                case nameof(ValveTester.Start):
                    PropertyChanged?.Invoke(this, new PropertyChangedEventArgs("CanStart"));
                    break;
            }
        }
        
        /// <summary>
        /// Device must not be null. The device is stopped first, and its transmit queue is awaited
        /// before disposal so the stop request is sent.
        /// </summary>
        private async Task Disconnect()
        {
            Device.Start = false;
            await Device.TxQueueEmpty(-1);
            await Device.Dispose(true);
        }
        
        /// <summary>
        /// Both popups are closed because their choices no longer match the connection state.
        /// Clearing Device detaches the handlers.
        /// </summary>
        private void Device_Disconnected()
        {
            ConnectPopup.IsOpen = false;
            DisconnectPopup.IsOpen = false;
            Device = null;
        }
        
        /// <summary>
        /// Connects to the new path before deciding. If no device is installed, the new one is
        /// installed. Otherwise the user is asked; Device is checked again after the dialog because
        /// it may have dropped while the dialog was open. Declining disposes the new device.
        /// WrongDeviceException is ignored silently. Any other failure shows an error through the
        /// dispatcher.
        /// </summary>
        private async void HIDMonitor_DeviceConnected(string path)
        {
            try
            {
                ValveTester device = await ValveTester.Connect(new TransportHID(path));
                if (Device == null)
                {
                    HIDPath = device.Path;
                    await ConnectApp(device);
                }
                else
                {
                    if (YesNoWindow.Show(this, Lang.Words["UseNewdevice?"]) == true)
                    {
                        if (Device != null)
                        {
                            await Disconnect();
                        }
                        HIDPath = device.Path;
                        await ConnectApp(device);
                    }
                    else
                    {
                        await device.Dispose(true);
                    }
                }
            }
            catch (GenericDevice.WrongDeviceException)
            {
            }
            catch
            {
                Dispatcher.Invoke(() =>
                {
                    ErrorWindow.Show(this, String.Format(Lang.Words["Can'tConnect"], path));
                });
            }
        }

        /// <summary>
        /// HIDPath is cleared when nothing is connected or when the connected device is on the
        /// removed path. For example, with a device on "COM3", removing an HID path leaves HIDPath
        /// as it is. If the removed path belongs to Device, it is disposed and the connection state
        /// is cleared here directly.
        /// </summary>
        private async void HIDMonitor_DeviceDisconnected(string path)
        {
            if ((Device?.Path ?? path) == path)
            {
                HIDPath = null;
            }
            if (Device?.Path == path)
            {
                await Device.Dispose(true);
                Device_Disconnected();
            }
        }

        /// <summary>
        /// Keeps a single registers window. It is created again when it was never opened or has
        /// been closed, in which case IsLoaded is false. Otherwise it is restored from minimized
        /// and brought forward. The device is captured when the window is created.
        /// </summary>
        private RegistersWindow RegistersView;
        private void RegistersButton_Click(object sender, RoutedEventArgs e)
        {
            if (RegistersView == null || RegistersView.IsLoaded == false)
            {
                RegistersView = new RegistersWindow(Device) { Owner = this };
                RegistersView.Show();
            }
            else
            {
                if (RegistersView.WindowState == WindowState.Minimized)
                {
                    RegistersView.WindowState = WindowState.Normal;
                }
                RegistersView.Activate();
            }
        }

        /// <summary>
        /// Follows the same single-instance pattern as RegistersView.
        /// </summary>
        private TraceWindow TraceWindow;
        private void TraceButton_Click(object sender, RoutedEventArgs e)
        {
            if (TraceWindow == null || TraceWindow.IsLoaded == false)
            {
                TraceWindow = new TraceWindow() { Owner = this };
                TraceWindow.Show();
            }
            else
            {
                if (TraceWindow.WindowState == WindowState.Minimized)
                {
                    TraceWindow.WindowState = WindowState.Normal;
                }
                TraceWindow.Activate();
            }
        }

        private Task AutoQueryTask;
        
        /// <summary>
        /// Every 250 ms, asks the current device to query its StartRegister. The loop ends only
        /// when cancellation makes Task.Delay throw.
        /// </summary>
        private async Task AutoQueryServer()
        {
            while (true)
            {
                // Read once, so a disconnect on the UI thread between the check and the call
                // cannot leave it null.
                ValveTester device = Device;
                if (device != null)
                {
                    device.StartRegister.QueryValue();
                }
                await Task.Delay(250, AutoQueryCancel.Token);
            }
        }
        
        /// <summary>
        /// Serves one client at a time on a pipe named App.Name, reading lines until that client
        /// disconnects, then waits for the next. Lines that do not match ControlRegex and unknown
        /// names are ignored. Any exception outside the Open case ends the server and is logged.
        /// </summary>
        private async Task ControlPipeServer()
        {
            NamedPipeServerStream pipe = new NamedPipeServerStream(App.Name);
            StreamReader stream = new StreamReader(pipe);

            try
            {
                while (true)
                {
                    await pipe.WaitForConnectionAsync();
                    while (pipe.IsConnected)
                    {
                        string line = await stream.ReadLineAsync();
                        if (line == null)
                        {
                            Logger.Write("PIPE", Logger.LogLevel.Info, "null");
                        }
                        else
                        {
                            Logger.Write("PIPE", Logger.LogLevel.Info, "{0}", line);
                            Match match = ControlRegex.Match(line);
                            if (match.Success)
                            {
                                switch (match.Groups["name"].Value)
                                {
                                    case "Activate":
                                    {
                                        // Activate must run on the UI thread, so it goes through
                                        // the dispatcher.
                                        Dispatcher.Invoke(Activate);
                                        break;
                                    }
                                    
                                    case "Open":
                                    {
                                        try
                                        {
                                            Dispatcher.Invoke(() =>
                                            {
                                                // When a modal dialog is open, only Activate runs. A
                                                // test window then keeps an injector index into the
                                                // current session and writes back through it after
                                                // closing, so the session must not be replaced
                                                // meanwhile.
                                                if (ComponentDispatcher.IsThreadModal == false)
                                                {
                                                    LoadSession(match.Groups["value"].Value);
                                                }
                                                else
                                                {
                                                    Activate();
                                                }
                                            });
                                        }
                                        catch
                                        {
                                        }
                                        break;
                                    }
                                }
                            }
                        }
                    }
                    pipe.Disconnect();
                }
            }
            catch (Exception e)
            {
                Logger.Write("GUI", Logger.LogLevel.Error, "{0}", e);
            }
        }

        private void IText_KeyUp(object sender, KeyEventArgs e)
        {
        }

        private void CollectionViewSource_Filter(object sender, FilterEventArgs e)
        {
            // The match is a case-insensitive substring test, done by uppercasing both sides, so
            // the text "ab" matches "XAB12". Records with a null Number are never shown. Empty
            // text accepts every record that has a number.
            e.Accepted = ((Injector) e.Item).Number?.ToUpper().Contains(IText.Text.ToUpper()) ?? false;
        }

        private void IText_PreviewKeyDown(object sender, KeyEventArgs e)
        {
        }

        /// <summary>
        /// Handled in the preview phase, before the list acts on the key.
        /// </summary>
        private void IList_PreviewKeyDown(object sender, KeyEventArgs e)
        {
            switch (e.Key)
            {
                case Key.Up:
                {
                    // Up on the first item returns focus to the search box with the caret at the
                    // end. On other items the list moves normally.
                    if (IList.SelectedIndex == 0)
                    {
                        Keyboard.Focus(IText);
                        IText.Select(IText.Text.Length, 0);
                        e.Handled = true;
                    }
                    break;
                }
                    
                case Key.Return:
                {
                    // Return with no selection does nothing. Otherwise the record becomes
                    // DBInjector, and its number and type are copied into the session. A null type
                    // becomes the type's default value.
                    if (IList.SelectedValue == null)
                    {
                        break;
                    }
                    DBInjector = (Injector)IList.SelectedValue;
                    Session.InjectorNumber = DBInjector.Number;
                    Session.InjectorType = DBInjector.Type.GetValueOrDefault();
                    IPop.IsOpen = false;
                    Keyboard.Focus(IText);
                    IText.Select(IText.Text.Length, 0);
                    e.Handled = true;
                    break;
                }
                    
                case Key.Escape:
                {
                    IPop.IsOpen = false;
                    Keyboard.Focus(IText);
                    IText.Select(IText.Text.Length, 0);
                    e.Handled = true;
                    break;
                }

                // Navigation keys are left to the list.
                case Key.PageUp:
                case Key.PageDown:
                case Key.End:
                case Key.Home:
                case Key.Down:
                {
                    break;
                }

                default:
                {
                    // пишем в поле ввода
                    Keyboard.Focus(IText);
                    // The caret goes to the end, so the typed key is appended to the filter text.
                    IText.Select(IText.Text.Length, 0);
                    break;
                }
            }
        }

        /// <summary>
        /// Performs the same selection steps as Return. A click with no selection does nothing.
        /// </summary>
        private void IList_MouseUp(object sender, MouseButtonEventArgs e)
        {
            if (IList.SelectedValue == null)
            {
                return;
            }
            DBInjector = (Injector)IList.SelectedValue;
            Session.InjectorNumber = DBInjector.Number;
            Session.InjectorType = DBInjector.Type.GetValueOrDefault();
            IPop.IsOpen = false;
            Keyboard.Focus(IText);
            IText.Select(IText.Text.Length, 0);
            e.Handled = true;
        }

        /// <summary>
        /// Toggles the database popup. On opening, the default view is refreshed so the current
        /// filter text applies. UpdateLayout generates the item containers, so ContainerFromIndex
        /// can return the selected item's container for focus. Without a selection, focus goes to
        /// the first element in the list.
        /// </summary>
        private void DbButton_Click(object sender, RoutedEventArgs e)
        {
            if (IPop.IsOpen == false)
            {
                CollectionViewSource.GetDefaultView(IList.ItemsSource)?.Refresh();
                IPop.IsOpen = true;
                IList.UpdateLayout();
                if (IList.Items.Count > 0 && IList.SelectedIndex != -1)
                {
                    ((ListViewItem)IList.ItemContainerGenerator.ContainerFromIndex(IList.SelectedIndex)).MoveFocus(new TraversalRequest(FocusNavigationDirection.First));
                }
                else
                {
                    IList.MoveFocus(new TraversalRequest(FocusNavigationDirection.First));
                }
            }
            else
            {
                IPop.IsOpen = false;
            }
        }
    }
}

/*
 * Shows every ValveTester property that carries a ValueAttribute as a row, ordered by the
 * attribute's Number. The values are kept fresh by auto-querying each field marked with
 * RegisterAttribute every 250 ms while the window is open. Device PropertyChanged events refresh
 * the matching rows. Enter in a writable row's box parses the text to the property's type and sets
 * it through reflection, and a parse failure redraws the box with the current value. With a null
 * device the list is empty and nothing is polled.
 */
using PrileVel.Devices;
using System;
using System.Collections;
using System.Collections.Generic;
using System.ComponentModel;
using System.Globalization;
using System.Linq;
using System.Reflection;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace ValveTesterApp
{
    /// <summary>
    /// Engineer's view of the tester's registers: each property that carries a register value,
    /// polled while the window is open; a property with a setter is written on Enter.
    /// </summary>
    public partial class RegistersWindow : Window
    {
        public class Row : INotifyPropertyChanged
        {
            private readonly ValveTester Device;
            public readonly PropertyInfo Property;

            public Row(ValveTester device, PropertyInfo property)
            {
                Device = device;
                Property = property;
            }

            /// <summary>
            /// The attribute is read on each call. Rows exist only for properties that carry it.
            /// </summary>
            public byte Number => Property.GetCustomAttribute<GenericDevice.ValueAttribute>().Number;
            public string Name => Property.Name;
            /// <summary>
            /// A property without a setter gives a read-only row, and Enter does nothing there.
            /// </summary>
            public bool IsReadOnly => !Property.CanWrite;

            public string Value
            {
                get
                {
                    object value = Property.GetValue(Device);
                    // Collections are joined with spaces in the invariant culture, so a float
                    // array {1.5, 2} shows "1.5 2". A string is excluded because it is itself a
                    // sequence of characters.
                    if (value is IEnumerable items && !(value is string))
                        return string.Join(" ", items.Cast<object>().Select(x => Convert.ToString(x, CultureInfo.InvariantCulture)));
                    return Convert.ToString(value, CultureInfo.InvariantCulture);
                }
            }

            /// <summary>
            /// Writes the text as the property's type; empty text writes null.
            /// </summary>
            public void Write(string text)
            {
                // A nullable property is parsed as its underlying type.
                Type type = Nullable.GetUnderlyingType(Property.PropertyType) ?? Property.PropertyType;
                object value = null;
                if (text != "")
                    value = type.IsEnum ? Enum.Parse(type, text) : Convert.ChangeType(text, type, CultureInfo.InvariantCulture);
                Property.SetValue(Device, value);
            }

            public void Refresh()
            {
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(Value)));
            }

            public event PropertyChangedEventHandler PropertyChanged;
        }

        private readonly ValveTester Device;
        private readonly List<Row> Rows = new List<Row>();
        private readonly List<GenericDevice.IUserRegister> Registers = new List<GenericDevice.IUserRegister>();

        public RegistersWindow(ValveTester device)
        {
            InitializeComponent();
            Device = device;
            if (Device != null)
            {
                // Only public properties of ValveTester are scanned, and rows are ordered by
                // register number.
                Rows.AddRange(typeof(ValveTester).GetProperties()
                    .Where(p => p.GetCustomAttribute<GenericDevice.ValueAttribute>() != null)
                    .Select(p => new Row(Device, p))
                    .OrderBy(r => r.Number));
                // The register objects are read from the fields once, when the window opens.
                Registers.AddRange(typeof(ValveTester).GetFields()
                    .Where(f => f.GetCustomAttribute<GenericDevice.RegisterAttribute>() != null)
                    .Select(f => (GenericDevice.IUserRegister)f.GetValue(Device)));
                Device.PropertyChanged += Device_PropertyChanged;
                // The same list and interval are passed when the auto-query is cancelled on close.
                Device.Autoquery(Registers, 250);
                Closed += (sender, e) =>
                {
                    Device.CancelAutoquery(Registers, 250);
                    Device.PropertyChanged -= Device_PropertyChanged;
                };
            }
            // The list is bound even without a device, so the window shows no rows.
            List.ItemsSource = Rows;
        }

        /// <summary>
        /// Each notification refreshes every row whose Name equals the changed property's name.
        /// </summary>
        private void Device_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            // A null name may stand for any property.
            foreach (Row row in Rows)
                if (e.PropertyName == null || e.PropertyName == row.Name)
                    row.Refresh();
        }

        private void Value_KeyDown(object sender, KeyEventArgs e)
        {
            var box = (TextBox)sender;
            var row = (Row)box.DataContext;
            // Only Return on a writable row writes. Other keys pass through to the box.
            if (e.Key != Key.Return || row.IsReadOnly)
                return;
            try
            {
                // The text is trimmed, so a box holding only spaces writes null.
                row.Write(box.Text.Trim());
            }
            catch (Exception ex) when (ex is FormatException || ex is ArgumentException || ex is OverflowException || ex is InvalidCastException)
            {
                // A text that does not parse is discarded, and the box shows the device's current
                // value again.
                row.Refresh();
            }
            // Return is marked handled only on a writable row.
            e.Handled = true;
        }

        private void QueryAllButton_Click(object sender, RoutedEventArgs e)
        {
            // Without a device the button does nothing.
            Device?.QueryAll();
        }
    }
}

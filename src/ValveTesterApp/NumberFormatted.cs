/*
 * Turns a boxed double into display text plus a unit label for two readings, current and gap,
 * keeping the number within four characters. Null or NaN gives a dashed placeholder, negatives
 * show as below zero, and values too wide show as above 99.9. The unit label comes from the App's
 * word table.
 */
using System.Windows;

namespace ValveTesterApp
{
    public class CurrentFormatted : FormattedValue
    {
        /// <summary>
        /// This is read once, when the class is first used, so Application.Current must already be
        /// an App by then.
        /// </summary>
        private static Lang Lang = ((App)Application.Current).Lang;

        public CurrentFormatted(object value)
        {
            if (value == null)
            {
                Value = "−.−−";
                Unit = Lang.Words["A"];
                return;
            }

            // This throws InvalidCastException if value is anything but a boxed double.
            var v = (double)value;
            if (double.IsNaN(v))
            {
                Value = "−.−−";
                Unit = Lang.Words["A"];
                return;
            }

            if (v < 0)
            {
                Value = string.Format("<{0:0.00}", 0.0d);
                Unit = Lang.Words["A"];
                return;
            }

            Value = string.Format("{0:0.00}", v);
            // For example, 3.456 gives "3.46" and stops here, while 12.34 gives "12.34", which is
            // five characters, so it falls through.
            if (Value.Length <= 4)
            {
                Unit = Lang.Words["A"];
                return;
            }

            Value = string.Format("{0:00.0}", v);
            // With one decimal place, 12.34 becomes "12.3", but 123.4 stays five characters, so it
            // is capped.
            if (Value.Length <= 4)
            {
                Unit = Lang.Words["A"];
                return;
            }

            Value = string.Format(">{0:00.0}", 99.9d);
            Unit = Lang.Words["A"];
        }
    }

    public class GapFormatted : FormattedValue
    {
        private static Lang Lang = ((App)Application.Current).Lang;

        public GapFormatted(object value)
        {
            if (value == null)
            {
                Value = "−−.−";
                Unit = Lang.Words["um"];
                return;
            }

            var v = (double)value;
            if (double.IsNaN(v))
            {
                Value = "−−.−";
                Unit = Lang.Words["um"];
                return;
            }

            if (v < 0)
            {
                Value = string.Format("<{0:#0.0}", 0.0d);
                Unit = Lang.Words["um"];
                return;
            }

            // For example, 5 gives "5.0" and 123.4 gives "123.4", which is too long.
            Value = string.Format("{0:#0.0}", v);
            if (Value.Length <= 4)
            {
                Unit = Lang.Words["um"];
                return;
            }

            Value = string.Format(">{0:#0.0}", 99.9d);
            Unit = Lang.Words["um"];
        }
    }
}

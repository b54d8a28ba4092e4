/*
 * Turns a measured inductance or resistance, passed as a boxed double or null, into display text
 * plus a localized unit name from the application's Lang.Words. Both constructors try cases in
 * order: a dash placeholder for null or NaN, "<0.00" for negatives, a whole number in the smaller
 * unit if it fits three digits, two decimals in the base unit if it fits four characters,
 * otherwise ">9.99".
 */
using System;

namespace ValveTesterApp
{
    public class FormattedValue
    {
        public string Value;
        public string Unit;
    }
    public class LFormatted : FormattedValue
    {
        /// <summary>
        /// Read once, when the class is first used, so the running App must already hold its Lang.
        /// </summary>
        private static Lang Lang = ((App)System.Windows.Application.Current).Lang;
        public LFormatted(object value)
        {
            if (value == null)
            {
                Value = "−.−−";
                Unit = Lang.Words["mH"];
                return;
            }
            // Unboxing throws InvalidCastException unless value is a boxed double.
            double L = (double)value;
            if (Double.IsNaN(L))
            {
                Value = "−.−−";
                Unit = Lang.Words["mH"];
                return;
            }
            if (L < 0.0)
            {
                Value = String.Format("<{0:0.00}", 0.0);
                Unit = Lang.Words["mH"];
                return;
            }
            Value = String.Format("{0:##0}", L * 1000000.0);
            // Rounding decides the branch: 0.0005 H gives "500" (µH), while 0.0009996 H gives
            // "1000" and falls through to "1.00" mH.
            if (Value.Length <= 3)
            {
                Unit = Lang.Words["uH"];
                return;
            }
            Value = String.Format("{0:0.00}", L * 1000.0);
            // "9.99" is the widest accepted; 0.012 H gives "12.00" and is capped.
            if (Value.Length <= 4)
            {
                Unit = Lang.Words["mH"];
                return;
            }
            Value = String.Format(">{0:0.00}", 9.99);
            Unit = Lang.Words["mH"];
        }

    }
    public class RFormatted : FormattedValue
    {
        private static Lang Lang = ((App)System.Windows.Application.Current).Lang;
        public RFormatted(object value)
        {
            if (value == null)
            {
                Value = "−.−−";
                Unit = Lang.Words["Ohms"];
                return;
            }
            double R = (double)value;
            if (Double.IsNaN(R))
            {
                Value = "−.−−";
                Unit = Lang.Words["Ohms"];
                return;
            }
            if (R < 0.0)
            {
                Value = String.Format("<{0:0.00}", 0.0);
                Unit = Lang.Words["Ohms"];
                return;
            }
            Value = String.Format("{0:##0}", R * 1000.0);
            // 0.25 Ω gives "250" mΩ; 3.456 Ω gives "1000"+ digits and falls to "3.46" Ω.
            if (Value.Length <= 3)
            {
                Unit = Lang.Words["mOhms"];
                return;
            }
            Value = String.Format("{0:0.00}", R);
            if (Value.Length <= 4)
            {
                Unit = Lang.Words["Ohms"];
                return;
            }
            Value = String.Format(">{0:0.00}", 9.99);
            Unit = Lang.Words["Ohms"];
        }

    }
}

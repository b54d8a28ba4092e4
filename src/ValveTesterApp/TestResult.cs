/*
 * Holds one injector test's outcome for data binding and for the program's store files. TestResult
 * keeps the date and verdict and supplies Set, which every property setter here goes through, so a
 * change raises PropertyChanged for the property and for any displayed text that depends on it.
 * LRTestResult adds inductance and resistance, and OnOffTestResult adds the two currents and the
 * gap. Each type has a copying constructor, a constructor that reads a Store node, and ToStore,
 * which writes the same attribute names back.
 */
using System;
using System.ComponentModel;
using static PrileVel.Store;

namespace ValveTesterApp
{
    /// <summary>
    /// What the LR and gap results share: the date of the readings, the verdict, and change
    /// notification.
    /// </summary>
    public abstract class TestResult : INotifyPropertyChanged
    {
        private DateTime? _date;
        public DateTime? Date { get => _date; set => Set(ref _date, value, nameof(Date)); }

        private bool? _success;
        public bool? Success { get => _success; set => Set(ref _success, value, nameof(Success)); }

        public event PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// Copies from another result; a null source leaves both values null, which the derived
        /// classes' optional arguments rely on.
        /// </summary>
        protected TestResult(TestResult data)
        {
            if (data != null)
            {
                Date = data.Date;
                Success = data.Success;
            }
        }

        protected TestResult(Node node)
        {
            // An attribute absent from the node leaves its value null, so a partial node still
            // loads.
            node.TryGetAttribute(nameof(Date), typeof(DateTime), x => Date = (DateTime)x);
            node.TryGetAttribute(nameof(Success), (bool x) => Success = x);
        }

        public virtual void ToStore(Node node)
        {
            node.TrySetAttribute(nameof(Date), Date);
            node.TrySetAttribute(nameof(Success), Success);
        }

        /// <summary>
        /// Stores a new value and raises the names given; an equal value changes nothing.
        /// </summary>
        protected void Set<T>(ref T field, T value, params string[] names)
        {
            // Equals on the boxed values treats two nulls as equal, so assigning null to a null
            // field raises nothing.
            if (Equals(field, value))
                return;
            field = value;
            foreach (string name in names)
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
        }
    }

    public class LRTestResult : TestResult
    {
        private double? _l;
        /// <summary>
        /// L also names NFactor because the displayed text is built from both L and R and must
        /// refresh when either changes.
        /// </summary>
        public double? L { get => _l; set => Set(ref _l, value, nameof(L), nameof(NFactor)); }

        private double? _r;
        public double? R { get => _r; set => Set(ref _r, value, nameof(R), nameof(NFactor)); }

        /// <summary>
        /// L and R with their units, as the main window's LR cell shows them; empty while both are
        /// unknown.
        /// </summary>
        public string NFactor
        {
            get
            {
                // Only when both are null; with one known, the other still goes through its
                // formatter.
                if (L == null && R == null)
                    return "";
                var l = new LFormatted(L);
                var r = new RFormatted(R);
                return $"{l.Value} {l.Unit} / {r.Value} {r.Unit}";
            }
        }

        /// <summary>
        /// The default null makes new LRTestResult() an empty result, which the tests then fill
        /// with an object initializer.
        /// </summary>
        public LRTestResult(LRTestResult data = null) : base(data)
        {
            if (data != null)
            {
                L = data.L;
                R = data.R;
            }
        }

        public LRTestResult(Node node) : base(node)
        {
            node.TryGetAttribute(nameof(L), typeof(double), x => L = (double)x);
            node.TryGetAttribute(nameof(R), typeof(double), x => R = (double)x);
        }

        public override void ToStore(Node node)
        {
            // The base attributes are written first, then this type's, under the same node the
            // Node constructor reads.
            base.ToStore(node);
            node.TrySetAttribute(nameof(L), L);
            node.TrySetAttribute(nameof(R), R);
        }
    }

    public class OnOffTestResult : TestResult
    {
        private double? _onCurrent;
        public double? OnCurrent { get => _onCurrent; set => Set(ref _onCurrent, value, nameof(OnCurrent)); }

        private double? _offCurrent;
        public double? OffCurrent { get => _offCurrent; set => Set(ref _offCurrent, value, nameof(OffCurrent)); }

        private double? _gap;
        public double? Gap { get => _gap; set => Set(ref _gap, value, nameof(Gap)); }

        public OnOffTestResult(OnOffTestResult data = null) : base(data)
        {
            if (data != null)
            {
                OnCurrent = data.OnCurrent;
                OffCurrent = data.OffCurrent;
                Gap = data.Gap;
            }
        }

        public OnOffTestResult(Node node) : base(node)
        {
            node.TryGetAttribute(nameof(OnCurrent), typeof(double), x => OnCurrent = (double)x);
            node.TryGetAttribute(nameof(OffCurrent), typeof(double), x => OffCurrent = (double)x);
            node.TryGetAttribute(nameof(Gap), typeof(double), x => Gap = (double)x);
        }

        public override void ToStore(Node node)
        {
            base.ToStore(node);
            node.TrySetAttribute(nameof(OnCurrent), OnCurrent);
            node.TrySetAttribute(nameof(OffCurrent), OffCurrent);
            node.TrySetAttribute(nameof(Gap), Gap);
        }

        /// <summary>
        /// The three readings with their units, as the main window's gap cell shows them; empty
        /// while none is known.
        /// </summary>
        public override string ToString()
        {
            // Any one known reading is enough to show all three, each through its formatter.
            if (OnCurrent == null && OffCurrent == null && Gap == null)
                return "";
            var on = new CurrentFormatted(OnCurrent);
            var off = new CurrentFormatted(OffCurrent);
            var gap = new GapFormatted(Gap);
            return $"{on.Value} {on.Unit} / {off.Value} {off.Unit} / {gap.Value} {gap.Unit}";
        }
    }
}

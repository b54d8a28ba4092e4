/*
 * Keeps how often to look for updates and when that last happened, and tracks whether either has
 * changed since loading or since IsDirty was last cleared. Setting Period or LastCheck to a new
 * value marks the object dirty and raises PropertyChanged. The Node constructor reads both and
 * then clears the mark, and ToStore writes them back.
 */
using System;
using System.ComponentModel;
using static PrileVel.Store;

namespace ValveTesterApp
{
    public class UpdateOptions : INotifyPropertyChanged
    {
        /// <summary>
        /// How often SoftwareUpdate checks; the names are the language tables' words.
        /// </summary>
        public enum PeriodEnum
        {
            Never,
            Daily,
            Weekly,
            Monthly
        }

        private bool _isDirty;
        public bool IsDirty
        {
            get => _isDirty;
            set
            {
                if (IsDirty != value)
                {
                    _isDirty = value;
                    PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(IsDirty)));
                }
            }
        }

        /// <summary>
        /// Weekly is the default when the store holds no Period.
        /// </summary>
        private PeriodEnum _period = PeriodEnum.Weekly;
        public PeriodEnum Period
        {
            get => _period;
            set
            {
                if (Period != value)
                {
                    _period = value;
                    IsDirty = true;
                    PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(Period)));
                }
            }
        }

        private DateTime? _lastCheck;
        public DateTime? LastCheck
        {
            get => _lastCheck;
            set
            {
                if (LastCheck != value)
                {
                    _lastCheck = value;
                    IsDirty = true;
                    PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(LastCheck)));
                }
            }
        }

        public UpdateOptions(UpdateOptions data = null)
        {
            if (data != null)
            {
                Period = data.Period;
                LastCheck = data.LastCheck;
                // Assigned to the field so the copy keeps the source's flag rather than the true
                // that the two setters above have just set, and without raising an event.
                _isDirty = data._isDirty;
            }
        }

        public UpdateOptions(Node node)
        {
            node.TryGetAttribute(nameof(Period), typeof(PeriodEnum), x => Period = (PeriodEnum)x);
            node.TryGetAttribute(nameof(LastCheck), typeof(DateTime), x => LastCheck = (DateTime)x);
            // The setters run by the callbacks mark the object dirty; clearing the mark here makes
            // a freshly read file count as unchanged.
            _isDirty = false;
        }

        public void ToStore(Node node)
        {
            node.TrySetAttribute(nameof(Period), Period);
            node.TrySetAttribute(nameof(LastCheck), LastCheck);
        }

        public event PropertyChangedEventHandler PropertyChanged;
    }
}

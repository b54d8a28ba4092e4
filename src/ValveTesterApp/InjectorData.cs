/*
 * Holds one injector's position, info and two test results as bindable properties. A change to any
 * of these to a different value marks the injector dirty. Change calls Set and then raises
 * IsDirty, and IsDirty itself uses Set, so setting the flag never re-marks it. An instance is
 * built empty, copied from another, or read from a store node, and ToStore writes the same
 * attributes and child element names that the node constructor reads back.
 */
using System.ComponentModel;
using static PrileVel.Store;

namespace ValveTesterApp
{
    /// <summary>
    /// One injector of the session: its position, its info and its two test results.
    /// </summary>
    public class InjectorData : INotifyPropertyChanged
    {
        private bool _isDirty;
        /// <summary>
        /// This uses Set rather than Change, so setting the flag raises only its own notification.
        /// </summary>
        public bool IsDirty { get => _isDirty; set => Set(ref _isDirty, value, nameof(IsDirty)); }

        private string _position;
        public string Position { get => _position; set => Change(ref _position, value, nameof(Position)); }

        private string _info;
        public string Info { get => _info; set => Change(ref _info, value, nameof(Info)); }

        /// <summary>
        /// A new injector starts with empty results, not null ones.
        /// </summary>
        private LRTestResult _lrTestResult = new LRTestResult();
        public LRTestResult LRTestResult { get => _lrTestResult; set => Change(ref _lrTestResult, value, nameof(LRTestResult)); }

        private OnOffTestResult _onOffTestResult = new OnOffTestResult();
        public OnOffTestResult OnOffTestResult { get => _onOffTestResult; set => Change(ref _onOffTestResult, value, nameof(OnOffTestResult)); }

        public event PropertyChangedEventHandler PropertyChanged;

        public InjectorData(InjectorData data = null)
        {
            if (data != null)
            {
                Position = data.Position;
                Info = data.Info;
                // New result objects are built from the source's results rather than sharing the
                // same instances.
                LRTestResult = new LRTestResult(data.LRTestResult);
                OnOffTestResult = new OnOffTestResult(data.OnOffTestResult);
                // The setters marked the copy dirty; it takes the source's flag instead.
                _isDirty = data._isDirty;
            }
        }

        public InjectorData(Node node)
        {
            // A missing attribute leaves the field null. A value that is present goes through the
            // setter, which marks the object dirty.
            node.TryGetAttribute(nameof(Position), (string x) => Position = x);
            node.TryGetAttribute(nameof(Info), (string x) => Info = x);
            // Children are matched by name, other names are ignored, and for a repeated name the
            // last child wins.
            foreach (var n in node.Nodes)
            {
                if (n.Name == nameof(LRTestResult))
                    LRTestResult = new LRTestResult(n);
                if (n.Name == nameof(OnOffTestResult))
                    OnOffTestResult = new OnOffTestResult(n);
            }
            // The flag is cleared at the field, so a freshly loaded injector is clean and raises
            // no IsDirty notification.
            _isDirty = false;
        }

        public void ToStore(Node node)
        {
            // A null Position or Info writes no attribute, so it reads back as null.
            node.TrySetAttribute(nameof(Position), Position);
            node.TrySetAttribute(nameof(Info), Info);
            // Each result goes into its own child element named after the property, which is the
            // name the node constructor matches.
            LRTestResult.ToStore(node.MakeNode(nameof(LRTestResult)));
            OnOffTestResult.ToStore(node.MakeNode(nameof(OnOffTestResult)));
        }

        /// <summary>
        /// Re-raises every property, so bound texts are drawn anew (after a language change).
        /// </summary>
        public void FireUpdate()
        {
            // The event is raised even for values that have not changed.
            foreach (string name in new[] { nameof(IsDirty), nameof(Position), nameof(Info), nameof(LRTestResult), nameof(OnOffTestResult) })
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
        }

        /// <summary>
        /// A property changed to a new value marks the injector dirty.
        /// </summary>
        private void Change<T>(ref T field, T value, string name)
        {
            // Only a real change sets the flag. Setting an equal value leaves IsDirty as it was.
            if (Set(ref field, value, name))
                IsDirty = true;
        }

        private bool Set<T>(ref T field, T value, string name)
        {
            // The static Equals treats two nulls as equal and otherwise uses the field's Equals.
            if (Equals(field, value))
                return false;
            field = value;
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
            return true;
        }
    }
}

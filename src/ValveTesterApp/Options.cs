/*
 * Holds the application settings (serial port, language, auto-connect, tools panel state) plus
 * nested update and report settings, and raises PropertyChanged whenever one changes. An instance
 * can start empty, be copied from another instance, or be read from a store node, and ToStore
 * writes it back as attributes and child nodes. Unsaved edits are tracked by a private dirty flag.
 * IsDirty joins that flag with the nested settings' own flags, so clearing it after a save also
 * clears the nested ones.
 */
using System.ComponentModel;

namespace ValveTesterApp
{
    public class Options : INotifyPropertyChanged
    {
        private bool _autoConnect = true;
        private UpdateOptions _update = new UpdateOptions();
        private ReportOptions _report = new ReportOptions();

        public bool IsDirty
        {
            // A null Update or Report counts as clean, so IsDirty is true only if this object's
            // flag or a present child's flag is set.
            get { return _isDirty || (Update?.IsDirty ?? false) || (Report?.IsDirty ?? false); }
            set
            {
                // Compares against the combined value: if only Update is dirty, IsDirty reads
                // true, so assigning false still runs and clears Update too.
                if (IsDirty != value)
                {
                    _isDirty = value;
                    // clear dirtiness on sub boxes also if option box is clean
                    if (Update != null)
                        Update.IsDirty = value;
                    if (Report != null)
                        Report.IsDirty = value;
                    PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(IsDirty)));
            }
        }
        }

        public string SerialPort
        {
            get { return _serialPort; }
            set
            {
                if (SerialPort == value) return;
                _serialPort = value;
                // Writes the field directly rather than IsDirty, so an edit marks the options
                // dirty without raising a change notification for IsDirty.
                _isDirty = true;
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(SerialPort)));
            }
        }
        public string Language
        {
            get { return _language; }
            set
            {
                if (Language == value) return;
                _language = value;
                _isDirty = true;
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(Language)));
            }
        }
        public bool AutoConnect
        {
            get { return _autoConnect; }
            set
            {
                if (AutoConnect == value) return;
                _autoConnect = value;
                _isDirty = true;
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(AutoConnect)));
            }
        }
        public UpdateOptions Update
        {
            get { return _update; }
            set
            {
                // This is a reference comparison, so assigning a different UpdateOptions with
                // equal content still counts as a change.
                if (Update == value) return;
                _update = value;
                _isDirty = true;
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(Update)));
            }
        }
        public bool ToolsOpen
        {
            get { return _toolsOpen; }
            set
            {
                if (ToolsOpen == value) return;
                _toolsOpen = value;
                _isDirty = true;
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(ToolsOpen)));
            }
        }
        public ReportOptions Report
        {
            get { return _report; }
            set
            {
                if (_report == value) return;
                _report = value;
                _isDirty = true;

                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(Report)));
            }
        }

        bool _isDirty;
        string _serialPort;
        string _language;
        bool _toolsOpen;

        public event PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// With no source the defaults stay in place; with one, each value goes through its setter.
        /// </summary>
        public Options(Options options = null)
        {
            if (options != null)
            {
                SerialPort = options.SerialPort;
                Language = options.Language;
                AutoConnect = options.AutoConnect;
                ToolsOpen = options.ToolsOpen;
                // Builds new nested objects from the source's instead of sharing them with the
                // source.
                Update = new UpdateOptions(options.Update);
                Report = new ReportOptions(options.Report);
                // The setters above marked this copy dirty, so the source's own flag is restored
                // here.
                _isDirty = options._isDirty;
            }
        }

        public Options(PrileVel.Store.Node node)
        {
            node.TryGetAttribute("SerialPort", (string x) => this.SerialPort = x);
            node.TryGetAttribute("Language", (string x) => this.Language = x);
            node.TryGetAttribute("AutoConnect", (bool x) => this.AutoConnect = x);
            node.TryGetAttribute("ToolsOpen", (bool x) => this.ToolsOpen = x);
            foreach (var child in node.Nodes)
            {
                // Child nodes with any name other than Update or Report are skipped.
                switch (child.Name)
                {
                    case nameof(Update):
                        this.Update = new UpdateOptions(child);
                        break;
                    case nameof(Report):
                        this.Report = new ReportOptions(child);
                        break;

                }
            }
            // Only this object's flag is reset after the setters dirtied it; the nested flags are
            // left as their node constructors set them.
            this._isDirty = false;
        }

        public void ToStore(PrileVel.Store.Node node)
        {
            node.TrySetAttribute(nameof(SerialPort), this.SerialPort);
            node.TrySetAttribute(nameof(Language), this.Language);
            node.TrySetAttribute(nameof(AutoConnect), (bool?)this.AutoConnect);
            node.TrySetAttribute(nameof(ToolsOpen), (bool?)this.ToolsOpen);
            // A null nested setting writes no child node.
            Update?.ToStore(node.MakeNode(nameof(Update)));
            Report?.ToStore(node.MakeNode(nameof(Report)));
        }
    }
}

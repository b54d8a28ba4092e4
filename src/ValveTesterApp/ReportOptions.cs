/*
 * Keeps the report's service logo path as a bindable setting that raises change notifications and
 * tracks unsaved edits through IsDirty. It can be copied from another instance, or loaded from and
 * saved to a Store Node.
 */
using static PrileVel.Store;
using System.ComponentModel;


namespace ValveTesterApp
{
    public class ReportOptions : INotifyPropertyChanged
    {
        private bool _isDirty;
        public bool IsDirty
        {
            get => _isDirty;
            set
            {
                // Only a real change raises an event, so assigning the current value does nothing.
                if (IsDirty != value)
                {
                    _isDirty = value;
                    PropertyChanged?.Invoke(this, new PropertyChangedEventArgs("IsDirty"));
                }
            }
        }
        private string _serviceLogoPath;
        public string ServiceLogoPath
        {
            get => _serviceLogoPath;
            set
            {
                if (ServiceLogoPath != value)
                {
                    _serviceLogoPath = value;
                    // Any real change to the path marks the options dirty, and IsDirty's
                    // notification fires before ServiceLogoPath's.
                    IsDirty = true;
                    PropertyChanged?.Invoke(this, new PropertyChangedEventArgs("ServiceLogoPath"));
                }
            }
        }

        public ReportOptions(ReportOptions data = null)
        {
            if (data != null)
            {
                ServiceLogoPath = data.ServiceLogoPath;
                // The path setter above has already marked this copy dirty, so the source's flag
                // is restored directly without raising an event.
                _isDirty = data._isDirty;
            }
        }

        public ReportOptions(Node node)
        {
            node.TryGetAttribute("ServiceLogoPath", (string x) => ServiceLogoPath = x);
            // A found attribute goes through the setter and sets the dirty flag, so freshly loaded
            // options are reset to clean.
            _isDirty = false;
        }

        public void ToStore(Node node)
        {
            node.TrySetAttribute("ServiceLogoPath", ServiceLogoPath);
        }

        public event PropertyChangedEventHandler PropertyChanged;
    }
}

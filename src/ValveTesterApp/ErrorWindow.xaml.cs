using System.Windows;

namespace ValveTesterApp
{
    /// <summary>
    /// Interaction logic for ErrorWindow.xaml
    /// </summary>
    public partial class ErrorWindow : Window
    {
        /// <summary>
        /// Read once by the binding when DataContext is set, so the constructor assigns it
        /// before that.
        /// </summary>
        public string Message { get; set; }

        private ErrorWindow(string message)
        {
            InitializeComponent();
            Message = message;
            DataContext = this;
        }

        /// <summary>
        /// Blocks until the dialog closes; the private constructor makes this the only way in.
        /// </summary>
        public static void Show(Window owner, string message)
        {
            var win = new ErrorWindow(message) { Owner = owner };
            win.ShowDialog();
        }
    }
}

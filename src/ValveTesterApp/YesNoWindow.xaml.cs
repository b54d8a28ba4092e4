/*
 * Modal yes/no prompt: Show opens it owned by the given window and returns ShowDialog's result,
 * which is true when the Yes button is clicked.
 */
using System.Windows;

namespace ValveTesterApp
{
    /// <summary>
    /// Interaction logic for YesNoWindow.xaml
    /// </summary>
    public partial class YesNoWindow : Window
    {
        public string Message { get; set; }

        private YesNoWindow(string message)
        {
            InitializeComponent();
            Message = message;
            DataContext = this;
        }

        public static bool? Show(Window owner, string message)
        {
            var win = new YesNoWindow(message) { Owner = owner };
            return win.ShowDialog();
        }

        private void YesButton_Click(object sender, RoutedEventArgs e)
        {
            // Setting DialogResult closes the modal window and becomes the value Show returns.
            DialogResult = true;
        }
    }
}

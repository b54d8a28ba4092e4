/*
 * Mirrors Trace output into the window's Text box for as long as the window is open, through a
 * private TraceListener that is registered on Loaded and removed on Closed.
 */
using System;
using System.Diagnostics;
using System.Windows;

namespace ValveTesterApp
{
    /// <summary>
    /// Shows the Logger output as it comes, while the window is open.
    /// </summary>
    public partial class TraceWindow : Window
    {
        private class Listener : TraceListener
        {
            private readonly TraceWindow Window;

            public Listener(TraceWindow window)
            {
                Window = window;
            }

            public override void Write(string message)
            {
                // Trace writes can arrive on any thread; BeginInvoke queues the append on the
                // window's dispatcher without blocking the writer.
                Window.Dispatcher.BeginInvoke(new Action(() =>
                {
                    Window.Text.AppendText(message);
                    Window.Text.ScrollToEnd();
                }));
            }

            public override void WriteLine(string message)
            {
                Write(message + Environment.NewLine);
            }
        }

        public TraceWindow()
        {
            InitializeComponent();
            var listener = new Listener(this);
            Loaded += (sender, e) => Trace.Listeners.Add(listener);
            // Removing the listener on Closed stops the closed window from receiving output.
            Closed += (sender, e) => Trace.Listeners.Remove(listener);
        }
    }
}

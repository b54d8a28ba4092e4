using System;
using System.Windows;

namespace ValveTesterApp
{

public partial class InfoWindow: Window
{

public String Message { get; set; }

/// <summary>
/// Binding to itself lets the XAML show Message directly.
/// </summary>
private InfoWindow ()
{
InitializeComponent ();
this.DataContext = this;
}

/// <summary>
/// Blocks until the user closes the window.
/// </summary>
public static void Show (Window owner, String message)
{
InfoWindow window = new InfoWindow ();
window.Owner = owner;
// Message is a plain property with no change notification. It is set before ShowDialog, so the
// binding reads it when the window first renders.
window.Message = message;

window.ShowDialog ();
}

}

}

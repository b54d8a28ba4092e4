using System;
using System.Windows;

namespace ValveTesterApp
{

public partial class InfoWindow: Window
{

public String Message { get; set; }

/// <summary>
/// Binding to itself lets the XAML show Message directly. Message has no change notification, so
/// it is set before the binding reads it.
/// </summary>
private InfoWindow (String message)
{
InitializeComponent ();
Message = message;
this.DataContext = this;
}

/// <summary>
/// Blocks until the user closes the window.
/// </summary>
public static void Show (Window owner, String message)
{
InfoWindow window = new InfoWindow (message);
window.Owner = owner;

window.ShowDialog ();
}

}

}

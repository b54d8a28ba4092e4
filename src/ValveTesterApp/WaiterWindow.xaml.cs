/*
 * Shows a modal wait window with a message while an async routine runs. It returns true if the
 * routine finished and false if it threw.
 */
using System;
using System.ComponentModel;
using System.Threading.Tasks;
using System.Windows;

namespace ValveTesterApp
{

public partial class WaiterWindow: Window
{

public delegate Task Routine ();


public static Boolean? Show (Window owner, String message, Routine routine)
{
WaiterWindow window = new WaiterWindow (owner, message, routine);                            
return window.ShowDialog ();
}


public String Message { get; }

private WaiterWindow (Window owner, String message, Routine routine)
{
InitializeComponent ();

Owner = owner;

Message = message;
this.DataContext = this;

Loaded += delegate
  {                                             
  // The routine is marshalled back onto the UI thread, so its code and continuations run there.
  Task.Run (delegate { 
    return Dispatcher.Invoke (async delegate
      {
      try
        {
        await routine ();
        DialogResult = true;
        }
       
      catch
        {
        DialogResult = false;
        }
        
      finally
        {
        Close ();
        }
      } );} );
  };
  
Closing += delegate (Object sender, CancelEventArgs e)
  {
  // This keeps the user from closing the window until the routine has set a result.
  if (DialogResult == null)
    e.Cancel = true;
  };
}

}

}

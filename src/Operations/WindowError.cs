using Manager.ViewModels;
using System;
using System.ComponentModel;

namespace Manager.Operations
{
    class WindowError : IWindowService
    {
        public bool WindowOpen = false;
        public bool ViewDestroyed = false;   // A flag to say if the user has tried to close the window

        private Manager.Views.Error error;

        /// <summary>
        /// Must be called before CreateWindow; CreateWindow and ShowWindow use the view made here
        /// and would fail on null.
        /// </summary>
        public void AttachViewModel(ErrorViewModel vm)
        {
            error = new Manager.Views.Error() { DataContext = vm };
        }

        public void CreateWindow()
        {
            if (WindowOpen == false)
            {
                // Handlers are added each time WindowOpen is false, including after a hide, so any
                // pair from an earlier show is removed first.
                error.Closing -= HideWindow;
                error.Closed -= CloseWindow;
                error.Closing += HideWindow;
                error.Closed += CloseWindow;
                error.Show();
                WindowOpen = true;
                ViewDestroyed = false;
            }
            else
            {
                this.ShowWindow();
            }
        }

        public void ShowWindow()
        {
            if (!error.IsVisible)
                error.Show();

            if (error.WindowState == System.Windows.WindowState.Minimized)
                error.WindowState = System.Windows.WindowState.Normal;

            error.Activate();       // Ensure the error window has focus
            error.Topmost = true;   // Move the error window to the top...
            error.Topmost = false;  // ...and restrict its ability to move there, until its closed
            error.Focus();
        }

        /// <summary>
        /// While logs remain the close is cancelled and the window is only hidden, keeping the same
        /// view and its entries for the next show.
        /// </summary>
        public void HideWindow(object sender, CancelEventArgs e)
        {
            WindowOpen = false; // This is temporary, since the function will only being called on Closing. In the Hiding case, we do not into this function
            var vm = (ErrorViewModel)error.DataContext;

            if (vm.ErrorLogs.Count > 0)
            {
                e.Cancel = true;    // This prevents us from destroying the error window, which is what we want to do
                error.Hide();
            }
            else    // With no errors in the view, let the window close instead of hiding an empty window
            {
                // An empty log lets the close go ahead, so AttachViewModel must be called again
                // before the window can be shown.
                ViewDestroyed = true;
                vm.Visibility = "Hidden";
            }
        }

        public void CloseWindow(object sender, EventArgs e)
        {
            WindowOpen = false;
        }
    }
}

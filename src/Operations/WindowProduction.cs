using Manager.ViewModels;
using System;
using System.ComponentModel;

namespace Manager.Operations
{
    class WindowProduction : IWindowService
    {
        public bool WindowOpen = false;
        public bool ViewDestroyed = false;   // A flag to say if the user has tried to close the window

        private Manager.Views.Production production;

        /// <summary>
        /// Must be called before CreateWindow; CreateWindow and ShowWindow use the view made here
        /// and would fail on null.
        /// </summary>
        public void AttachViewModel(ProductionViewModel vm)
        {
            production = new Manager.Views.Production() { DataContext = vm };
        }

        public void CreateWindow()
        {
            if (WindowOpen == false)
            {
                // Handlers are added each time WindowOpen is false, so reopening after a close
                // adds them again to the same view.
                production.Closing += HideWindow;
                production.Closed += CloseWindow;
                production.Show();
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
            if (!production.IsVisible)
                production.Show();

            if (production.WindowState == System.Windows.WindowState.Minimized)
                production.WindowState = System.Windows.WindowState.Normal;

            production.Activate();       // Ensure the production window has focus
            production.Topmost = true;   // Move the production window to the top...
            production.Topmost = false;  // ...and restrict its ability to move there, until its closed
            production.Focus();
        }

        /// <summary>
        /// The close is not cancelled here, so the view is destroyed and cannot be shown again
        /// until AttachViewModel gives a new one.
        /// </summary>
        public void HideWindow(object sender, CancelEventArgs e)
        {
            WindowOpen = false; // This is temporary, since the function will only being called on Closing. In the Hiding case, we do not into this function
            ViewDestroyed = true;
        }

        public void CloseWindow(object sender, EventArgs e)
        {
            WindowOpen = false;
        }
    }
}

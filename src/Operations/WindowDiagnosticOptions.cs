/*
 * Opens the diagnostic options window on the first request and brings the same window forward on
 * later ones. WindowOpen is shared between CreateWindow and CloseWindow: the Closed event clears
 * it, so the next request builds a new window.
 */
using Manager.ViewModels;
using Manager.Views;
using System;

namespace Manager.Operations
{
    class WindowDiagnosticOptions : IWindowService
    {
        public bool WindowOpen = false;

        private Manager.Views.DiagnosticOptions diagnosticOptions = null;

        public void CreateWindow()
        {
            if (WindowOpen == false)
            {
                // A new view model goes with each new window, so nothing set in a closed window
                // carries over.
                diagnosticOptions = new DiagnosticOptions() { DataContext = new DiagnosticOptionsViewModel() };
                diagnosticOptions.Closed += CloseWindow;
                diagnosticOptions.Show();
                WindowOpen = true;
            }
            else
            {
                this.ShowWindow();
            }
        }

        /// <summary>
        /// Needs CreateWindow to have run first, since diagnosticOptions starts as null.
        /// </summary>
        public void ShowWindow()
        {
            if (!diagnosticOptions.IsVisible)
                diagnosticOptions.Show();

            if (diagnosticOptions.WindowState == System.Windows.WindowState.Minimized)
                diagnosticOptions.WindowState = System.Windows.WindowState.Normal;

            diagnosticOptions.Activate();
            diagnosticOptions.Topmost = true;
            // Toggling Topmost raises the window above others without leaving it pinned there.
            diagnosticOptions.Topmost = false;
            diagnosticOptions.Focus();
        }

        public void CloseWindow(object sender, EventArgs e)
        {
            WindowOpen = false;
        }
    }
}

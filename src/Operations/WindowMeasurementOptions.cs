/*
 * Keeps at most one measurement options window open at a time. The first request creates the
 * window and view model and shows it; later requests bring it forward. Closing it clears
 * WindowOpen through the Closed handler, so the next request starts afresh.
 */
using Manager.ViewModels;
using Manager.Views;
using System;

namespace Manager.Operations
{
    class WindowMeasurementOptions : IWindowService
    {
        public bool WindowOpen = false;

        private Manager.Views.MeasurementOptions measurementOptions = null;

        public void CreateWindow()
        {
            if (WindowOpen == false)
            {
                // The view model is created together with the window, so values from an earlier,
                // closed window are not kept.
                measurementOptions = new MeasurementOptions() { DataContext = new MeasurementOptionsViewModel() };
                measurementOptions.Closed += CloseWindow;
                measurementOptions.Show();
                WindowOpen = true;
            }
            else
            {
                this.ShowWindow();
            }
        }

        /// <summary>
        /// Relies on measurementOptions having been set by CreateWindow.
        /// </summary>
        public void ShowWindow()
        {
            if (!measurementOptions.IsVisible)
                measurementOptions.Show();

            if (measurementOptions.WindowState == System.Windows.WindowState.Minimized)
                measurementOptions.WindowState = System.Windows.WindowState.Normal;

            measurementOptions.Activate();
            measurementOptions.Topmost = true;
            // Setting Topmost and clearing it at once lifts the window to the front but lets
            // others cover it later.
            measurementOptions.Topmost = false;
            measurementOptions.Focus();
        }

        public void CloseWindow(object sender, EventArgs e)
        {
            WindowOpen = false;
        }
    }
}

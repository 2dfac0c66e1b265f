/*
 * Shows the settings window, creating it with a new view model when none is open. Otherwise it
 * restores and raises the open one. The Closed event resets WindowOpen, so the next CreateWindow
 * creates a new window.
 */
using Manager.ViewModels;
using System;

namespace Manager.Operations
{
    class WindowSettings : IWindowService
    {
        public bool WindowOpen = false;

        private Manager.Views.Settings settings = null;

        public void CreateWindow()
        {
            if (WindowOpen == false)
            {
                settings = new Manager.Views.Settings() { DataContext = new SettingsViewModel() };
                settings.Closed += CloseWindow;
                settings.Show();
                WindowOpen = true;
            }
            else
            {
                this.ShowWindow();
            }
        }

        /// <summary>
        /// settings is null until CreateWindow has built it.
        /// </summary>
        public void ShowWindow()
        {
            if (!settings.IsVisible)
                settings.Show();

            if (settings.WindowState == System.Windows.WindowState.Minimized)
                settings.WindowState = System.Windows.WindowState.Normal;

            settings.Activate();
            // Brief Topmost puts the window in front, then clearing it restores normal stacking.
            settings.Topmost = true;
            settings.Topmost = false;
            settings.Focus();
        }

        public void CloseWindow(object sender, EventArgs e)
        {
            WindowOpen = false;
        }
    }
}

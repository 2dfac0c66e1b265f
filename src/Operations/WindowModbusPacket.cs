using Manager.ViewModels;
using System;
using System.ComponentModel;

namespace Manager.Operations
{
    class WindowModbusPacket : IWindowService
    {
        public bool WindowOpen = false;
        private Manager.Views.ModbusPacket modbus_packet;
        public bool ViewDestroyed = false;   // A flag to say if the user has tried to close the window

        /// <summary>
        /// Must be called before CreateWindow; CreateWindow and ShowWindow use the view made here
        /// and would fail on null.
        /// </summary>
        public void AttachViewModel(ModbusPacketViewModel vm)
        {
            modbus_packet = new Manager.Views.ModbusPacket() { DataContext = vm };
        }

        public void CreateWindow()
        {
            if (WindowOpen == false)
            {
                // Handlers are added each time WindowOpen is false, which is true after every
                // hide, so the pair from an earlier show is removed first.
                modbus_packet.Closing -= HideWindow;
                modbus_packet.Closed -= CloseWindow;
                modbus_packet.Closing += HideWindow;
                modbus_packet.Closed += CloseWindow;

                // Show modbus packet window
                modbus_packet.Show();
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
            if (!modbus_packet.IsVisible)
                modbus_packet.Show();

            if (modbus_packet.WindowState == System.Windows.WindowState.Minimized)
                modbus_packet.WindowState = System.Windows.WindowState.Normal;

            modbus_packet.Activate();       // Ensure the modbus packet window has focus
            modbus_packet.Topmost = true;   // Move the modbus packet window to the top...
            modbus_packet.Topmost = false;  // ...and restrict its ability to move there, until its closed
            modbus_packet.Focus();
        }

        /// <summary>
        /// The close is always cancelled, so this window is never destroyed by the user and keeps
        /// its packet view between shows.
        /// </summary>
        public void HideWindow(object sender, CancelEventArgs e)
        {
            WindowOpen = false; // This is temporary, since the function will only being called on Closing. In the Hiding case, we do not into this function

            e.Cancel = true;    // This prevents us from destroying the modbus packet window, which is what we want to do
            modbus_packet.Hide();
        }

        public void CloseWindow(object sender, EventArgs e)
        {
            WindowOpen = false;
        }
    }
}

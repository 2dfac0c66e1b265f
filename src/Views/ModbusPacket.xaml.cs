using System.Windows;

namespace Manager.Views
{
    /// <summary>
    /// Interaction logic for ModbusPacket.xaml
    /// </summary>
    public partial class ModbusPacket : Window
    {
        public ModbusPacket()
        {
            InitializeComponent();
        }
    }
}

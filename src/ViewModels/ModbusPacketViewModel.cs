/*
 * A view model with a public msg field that, when constructed, writes its class name to the trace
 * with msg as the category.
 */
namespace Manager.ViewModels
{
    internal class ModbusPacketViewModel : ViewModelBase
    {
        public string msg;

        public ModbusPacketViewModel()
        {
            System.Diagnostics.Trace.WriteLine("ModbusPacketViewModel", msg);
        }
    }
}

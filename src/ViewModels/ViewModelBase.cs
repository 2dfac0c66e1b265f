/*
 * Base for view models: NotifyPropertyChanged raises PropertyChanged and, by default, names the
 * calling member through CallerMemberName.
 */
using System.ComponentModel;
using System.Runtime.CompilerServices;

namespace Manager.ViewModels
{
    public class ViewModelBase : INotifyPropertyChanged
    {
        protected virtual void NotifyPropertyChanged([CallerMemberName] string? propertyName = null)
        {
            // The null-conditional call does nothing when no handler is attached.
            this.PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }
        public event PropertyChangedEventHandler? PropertyChanged;
    }
}

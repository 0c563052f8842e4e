/*
 * Base class for view models: SetProperty stores a new field value and raises PropertyChanged with
 * the caller's property name, filled in by CallerMemberName.
 */
using System.ComponentModel;
using System.Runtime.CompilerServices;

namespace DLLErrorSetup.ViewModel
{
    public class ViewModelBase : INotifyPropertyChanged
    {
        public event PropertyChangedEventHandler PropertyChanged;

        protected void OnPropertyChanged([CallerMemberName] string propertyName = null)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }

        protected bool SetProperty<T>(ref T field, T value, [CallerMemberName] string propertyName = null)
        {
            // object.Equals treats two nulls as equal, so setting an unchanged value raises no
            // event and returns false.
            if (Equals(field, value)) return false;

            field = value;
            OnPropertyChanged(propertyName);
            return true;
        }

    }
}

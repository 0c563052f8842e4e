/*
 * Base class that gives services a public OnPropertyChanged; it uses the caller's member name, so
 * property setters can notify bindings without passing names.
 */
using System.ComponentModel;
using System.Management;
using System.Runtime.CompilerServices;

namespace DLLErrorSetup.Help
{
    public abstract class BaseService : INotifyPropertyChanged
    {

        public event PropertyChangedEventHandler PropertyChanged;
        public void OnPropertyChanged([CallerMemberName] string propertyName = null)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }
    }
}

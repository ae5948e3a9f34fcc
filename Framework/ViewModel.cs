using System;
using System.ComponentModel;
using System.Runtime.CompilerServices;
using KeyLibrary.New;

namespace Framework
{
    /// <summary>
    /// Base of the framework's view models: change notification for bound properties, and
    /// commands built from delegates.
    /// </summary>
    abstract class ViewModel : INotifyPropertyChanged
    {
        public event PropertyChangedEventHandler? PropertyChanged;

        /// <summary>
        /// Raises PropertyChanged on every set, even when the value is unchanged, as LicensingVM
        /// does.
        /// </summary>
        protected void SetField<T>(ref T field, T value, [CallerMemberName] string? propertyName = null)
        {
            field = value;
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }

        protected DelegateCommand Command(Action<object?> execute) => new DelegateCommand { ExecuteHandler = execute };

        public class DelegateCommand : LicensingVM.DelegateCommand
        {
        }
    }
}

using System;
using System.ComponentModel;

namespace KeyLibrary
{
    /// <summary>
    /// LicensingVM's command built from delegates. With a source, every PropertyChanged of the
    /// source raises CanExecuteChanged.
    /// </summary>
    public class DelegateCommand : New.LicensingVM.DelegateCommand
    {
        public DelegateCommand(Action<object> execute, Func<object, bool>? canExecute = null, INotifyPropertyChanged? source = null)
        {
            ExecuteHandler = execute;
            CanExecuteHandler = canExecute;
            if (source != null) { source.PropertyChanged += (sender, e) => SignalCanExecuteChanged(); }
        }
    }
}

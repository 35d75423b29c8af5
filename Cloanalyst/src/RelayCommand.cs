/*
 * Implements ICommand by forwarding Execute to a required delegate and CanExecute to an optional
 * predicate. CanExecuteChanged is tied to WPF's CommandManager, so bound controls re-query
 * availability whenever the command manager suggests it.
 */
using System;
using System.Windows.Input;

namespace Cloanalyst
{
    /// <summary>
    /// Class containing a generic implementation of ICommand
    /// on which data validation can be based. 
    /// </summary>
    public class RelayCommand : ICommand
    {
        private readonly Action<object> _execute;
        private readonly Predicate<object> _canExecute;
        public RelayCommand(Action<object> execute)
            : this(execute, null)
        {

        }
        public RelayCommand(Action<object> execute, Predicate<object> canExecute)
        {
            if (execute == null)
            {
                // Without an action, the command could never run, so construction fails
                // immediately.
                throw new ArgumentNullException("execute");     
            }
            _execute = execute;
            _canExecute = canExecute;      
        }
        [System.Diagnostics.DebuggerStepThrough]
        public bool CanExecute(object parameters)
        {
            // With no predicate, the command is always enabled.
            return _canExecute == null ? true : _canExecute(parameters);  
        }
        public event EventHandler CanExecuteChanged
        {
            // Handlers subscribe to the global RequerySuggested event; this class never raises a
            // change itself.
            add { CommandManager.RequerySuggested += value; }
            remove { CommandManager.RequerySuggested -= value; }
        }
        public void Execute(object parameters)
        {
            _execute(parameters);
        }
    }
}

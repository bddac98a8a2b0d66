/*
 * Wraps delegates as an ICommand. Execute calls the action, and CanExecute returns true when no
 * predicate was given. CanExecuteChanged forwards to CommandManager.RequerySuggested, so WPF
 * re-queries on its own input events.
 */
using System;
using System.Windows.Input;

namespace WF5220_InstrumentPanel
{
    public class RelayCommand : ICommand
    {
        private readonly Predicate<object> _canExecute;
        private readonly Action<object> _execute;

        public RelayCommand(Action<object> execute, Predicate<object> canExecute = null)
        {
            _canExecute = canExecute;
            _execute = execute;
        }

        public bool CanExecute(object parameter)
        {
            return _canExecute == null || _canExecute(parameter);
        }

        public void Execute(object parameter) => _execute(parameter);

        public event EventHandler CanExecuteChanged
        {
            // Handlers go onto the static RequerySuggested event rather than being stored in this
            // instance.
            add => CommandManager.RequerySuggested += value;
            remove => CommandManager.RequerySuggested -= value;
        }
    }
}

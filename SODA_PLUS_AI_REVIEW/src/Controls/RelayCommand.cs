/*
 * Adapts a parameterless action and an optional predicate to WPF's ICommand, and both ignore the
 * command parameter. With no predicate the command is always enabled, and WPF re-queries it
 * whenever CommandManager raises RequerySuggested.
 */
using System;
using System.Windows.Input;

namespace SODA_PLUS_AI_REVIEW.Controls
{
    public class RelayCommand : ICommand
    {
        private readonly Action _execute;
        private readonly Func<bool> _canExecute;

        public RelayCommand(Action execute, Func<bool> canExecute = null)
        {
            _execute = execute ?? throw new ArgumentNullException(nameof(execute));
            _canExecute = canExecute;
        }

        public event EventHandler CanExecuteChanged
        {
            add => CommandManager.RequerySuggested += value;
            remove => CommandManager.RequerySuggested -= value;
        }

        public bool CanExecute(object parameter) => _canExecute?.Invoke() ?? true;
        public void Execute(object parameter) => _execute();
    }
}

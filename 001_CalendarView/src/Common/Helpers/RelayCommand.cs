/*
 * ICommand adapters that run a delegate when WPF invokes the command. Both forward
 * CanExecuteChanged to CommandManager.RequerySuggested. WPF therefore re-asks CanExecute on its
 * own requery passes, not when the command raises anything.
 */
using System;
using System.Windows.Input;

namespace Common.Helpers
{
    public class RelayCommand : ICommand
    {
        private readonly Action _execute;
        private readonly Func<bool>? _canExecute;

        public RelayCommand(Action execute, Func<bool>? canExecute = null)
        {
            _execute = execute ?? throw new ArgumentNullException(nameof(execute));
            _canExecute = canExecute;
        }

        public event EventHandler? CanExecuteChanged
        {
            add => CommandManager.RequerySuggested += value;
            remove => CommandManager.RequerySuggested -= value;
        }

        /// <summary>
        /// Without a canExecute delegate the command is always enabled.
        /// </summary>
        public bool CanExecute(object? parameter) => _canExecute?.Invoke() ?? true;

        public void Execute(object? parameter) => _execute();
    }

    public class RelayCommand<T> : ICommand
    {
        private readonly Action<T> _execute;

        public RelayCommand(Action<T> execute)
        {
            _execute = execute ?? throw new ArgumentNullException(nameof(execute));
        }

        public event EventHandler? CanExecuteChanged
        {
            add => CommandManager.RequerySuggested += value;
            remove => CommandManager.RequerySuggested -= value;
        }

        /// <summary>
        /// Always enabled. Execute turns a parameter of the wrong type into default(T), so a string
        /// passed to a RelayCommand&lt;DateTime&gt; runs with DateTime.MinValue.
        /// </summary>
        public bool CanExecute(object? parameter) => true;

        // A null parameter for a value type (e.g. DateTime) becomes its default.
        public void Execute(object? parameter) => _execute(parameter is T value ? value : default!);
    }
}

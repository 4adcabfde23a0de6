/*
 * Synchronous ICommand that forwards to the given delegates. CanExecuteChanged is wired to
 * CommandManager.RequerySuggested, so WPF rechecks CanExecute on its own requery cycles.
 */
using System;
using System.Windows.Input;

namespace home_file_manager;

public class RelayCommand<T> : ICommand
{
    private readonly Action<T>? _execute;
    private readonly Predicate<T>? _canExecute;

    public RelayCommand(Action<T>? execute, Predicate<T>? canExecute = null)
    {
        _execute = execute;
        _canExecute = canExecute;
    }

    public event EventHandler? CanExecuteChanged
    {
        add => CommandManager.RequerySuggested += value;
        remove => CommandManager.RequerySuggested -= value;
    }

    public bool CanExecute(object? parameter)
    {
        if (_canExecute == null) {
            return true;
        }
        // With no predicate, the command is always executable. A parameter of a type other than T
        // makes the cast throw.
        return _canExecute(((T?) parameter)!);
    }

    public void Execute(object? parameter)
    {
        _execute!.Invoke((T)parameter!);
    }
}

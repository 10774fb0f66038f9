/*
 * Wraps a synchronous action in a delegate returning a completed Task so both constructors share
 * one execute path; with no predicate the command is always executable.
 */
using System;
using System.Threading.Tasks;
using System.Windows.Input;

namespace EvvoDex.Utils;

/// <summary>Команда WPF над делегатом; CanExecute перечитывается по RaiseCanExecuteChanged.</summary>
public sealed class RelayCommand : ICommand
{
    private readonly Func<Task> _execute;
    private readonly Func<bool>? _canExecute;

    public RelayCommand(Func<Task> execute, Func<bool>? canExecute = null)
    {
        _execute = execute;
        _canExecute = canExecute;
    }

    public RelayCommand(Action execute, Func<bool>? canExecute = null)
        : this(() => { execute(); return Task.CompletedTask; }, canExecute)
    {
    }

    public event EventHandler? CanExecuteChanged;

    public bool CanExecute(object? parameter) => _canExecute?.Invoke() ?? true;

    public async void Execute(object? parameter) => await _execute();

    /// <summary>
    /// WPF re-queries CanExecute only when this is called; nothing raises it automatically.
    /// </summary>
    public void RaiseCanExecuteChanged() => CanExecuteChanged?.Invoke(this, EventArgs.Empty);
}

using System.Windows.Input;

namespace RENTATRO.Recovery.App.ViewModels;

/// <summary>
/// Comando de la interfaz que ejecuta una tarea; WPF vuelve a consultar si puede ejecutarse.
/// </summary>
public sealed class RelayCommand(Func<Task> execute, Func<bool>? canExecute = null) : ICommand
{
    public event EventHandler? CanExecuteChanged
    {
        // Enablement is refreshed on WPF input or on InvalidateRequerySuggested, not per command.
        add => CommandManager.RequerySuggested += value;
        remove => CommandManager.RequerySuggested -= value;
    }

    public bool CanExecute(object? parameter) => canExecute?.Invoke() ?? true;

    /// <summary>
    /// Every command in MainViewModel wraps its work in RunAsync, which catches exceptions before
    /// they reach this async void.
    /// </summary>
    public async void Execute(object? parameter) => await execute();
}

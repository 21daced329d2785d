using System.ComponentModel;
using System.Runtime.CompilerServices;
using System.Windows.Input;

namespace EvteVik.Desktop.ViewModels;

/// <summary>Base of the view models: property change notification by member name.</summary>
public abstract class Observable : INotifyPropertyChanged
{
    public event PropertyChangedEventHandler? PropertyChanged;

    protected void Changed([CallerMemberName] string? name = null) => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));

    protected bool Set<T>(ref T field, T value, [CallerMemberName] string? name = null)
    {
        if (EqualityComparer<T>.Default.Equals(field, value)) return false;
        field = value;
        Changed(name);
        return true;
    }
}

/// <summary>Runs an asynchronous action; a failure goes to the error handler instead of the dispatcher.</summary>
public sealed class AsyncCommand(Func<Task> run, Action<Exception> error) : ICommand
{
    public event EventHandler? CanExecuteChanged { add { } remove { } }
    public bool CanExecute(object? parameter) => true;
    public async void Execute(object? parameter)
    {
        try { await run(); }
        catch (Exception ex) { error(ex); }
    }
}

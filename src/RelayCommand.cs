using System.Windows.Input;

namespace ZENTATIX;

/// <summary>
/// A command that runs an asynchronous action; it is always available.
/// </summary>
internal sealed class RelayCommand : ICommand
{
    private readonly Func<Task> _execute;

    public RelayCommand(Func<Task> execute)
    {
        _execute = execute;
    }

    // Availability never changes, so there is nothing to announce.
    public event EventHandler? CanExecuteChanged
    {
        add { }
        remove { }
    }

    public bool CanExecute(object? parameter)
    {
        return true;
    }

    /// <summary>
    /// async void is needed for ICommand; the action handles its own errors.
    /// </summary>
    public async void Execute(object? parameter)
    {
        await _execute();
    }
}

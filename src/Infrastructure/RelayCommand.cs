using System.Windows.Input;

namespace LordaVan.Win.Infrastructure;

/// <summary>
/// A command that runs one action; every command of this program can always run, so
/// CanExecuteChanged is never raised.
/// </summary>
public sealed class RelayCommand : ICommand
{
    private readonly Action execute;

    public RelayCommand(Action execute)
    {
        this.execute = execute;
    }

    public event EventHandler? CanExecuteChanged
    {
        add { }
        remove { }
    }

    public bool CanExecute(object? parameter) => true;

    public void Execute(object? parameter) => execute();
}

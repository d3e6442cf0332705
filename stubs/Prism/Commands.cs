// Stand-in for Prism's Prism.Commands.DelegateCommand (Prism is not served here).
using System.Windows.Input;

namespace Prism.Commands;

public class DelegateCommand : ICommand
{
    private readonly Action executeMethod;
    private readonly Func<bool> canExecuteMethod;

    public DelegateCommand(Action executeMethod) : this(executeMethod, () => true)
    {
    }

    /// <summary>
    /// Null delegates are stored as given in this stub, unlike Prism, whose constructor throws
    /// ArgumentNullException.
    /// </summary>
    public DelegateCommand(Action executeMethod, Func<bool> canExecuteMethod)
    {
        this.executeMethod = executeMethod;
        this.canExecuteMethod = canExecuteMethod;
    }

    public event EventHandler? CanExecuteChanged;

    public void Execute() => executeMethod();

    public bool CanExecute() => canExecuteMethod();

    public void RaiseCanExecuteChanged() => CanExecuteChanged?.Invoke(this, EventArgs.Empty);

    void ICommand.Execute(object? parameter) => Execute();

    bool ICommand.CanExecute(object? parameter) => CanExecute();
}

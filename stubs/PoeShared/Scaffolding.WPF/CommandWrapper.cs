// Stand-in for the maker's PoeShared library (not served by any registry): a command that runs
// an action, for editor views to bind.
using System;
using System.Windows.Input;

namespace PoeShared.Scaffolding.WPF;

public sealed class CommandWrapper : ICommand
{
    private readonly Action execute;

    private CommandWrapper(Action execute)
    {
        this.execute = execute;
    }

    public event EventHandler CanExecuteChanged;

    public static CommandWrapper Create(Action execute)
    {
        return new CommandWrapper(execute);
    }

    public bool CanExecute(object parameter)
    {
        return true;
    }

    public void Execute(object parameter)
    {
        execute();
    }
}

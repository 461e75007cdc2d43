// Stand-in for the maker's PoeShared library (not served by any registry): an ICommand around an
// action or a task, enabled while a given sequence last said so; a failure of the task is logged and
// kept in Error.
using System;
using System.Threading.Tasks;
using System.Windows.Input;
using PoeShared.Logging;
using PoeShared.Scaffolding;

namespace PoeShared.Scaffolding.WPF;

public sealed class CommandWrapper : DisposableReactiveObject, ICommand
{
    private static readonly IFluentLog Log = typeof(CommandWrapper).PrepareLogger();

    private readonly Func<object, Task> execute;
    private bool isBusy;
    private bool canExecuteValue = true;
    private Exception error;

    private CommandWrapper(Func<object, Task> execute)
    {
        this.execute = execute;
    }

    public event EventHandler CanExecuteChanged;

    public bool IsBusy
    {
        get => isBusy;
        private set => RaiseAndSetIfChanged(ref isBusy, value);
    }

    public Exception Error
    {
        get => error;
        private set => RaiseAndSetIfChanged(ref error, value);
    }

    public static CommandWrapper Create(Action execute) => new(_ => { execute(); return Task.CompletedTask; });

    public static CommandWrapper Create(Func<Task> execute) => new(_ => execute());

    public static CommandWrapper Create(Action execute, IObservable<bool> canExecute) => Create(execute).EnabledBy(canExecute);

    public static CommandWrapper Create<T>(Action<T> execute) => new(x => { execute((T) x); return Task.CompletedTask; });

    public static CommandWrapper Create<T>(Func<T, Task> execute) => new(x => execute((T) x));

    public static CommandWrapper Create(Func<Task> execute, IObservable<bool> canExecute) => Create(execute).EnabledBy(canExecute);

    private CommandWrapper EnabledBy(IObservable<bool> canExecute)
    {
        canExecute.Subscribe(x =>
        {
            canExecuteValue = x;
            RaiseCanExecuteChanged();
        }).AddTo(Anchors);
        return this;
    }

    public bool CanExecute(object parameter) => !IsBusy && canExecuteValue;

    public async void Execute(object parameter)
    {
        await ExecuteAsync(parameter);
    }

    public async Task ExecuteAsync(object parameter)
    {
        IsBusy = true;
        RaiseCanExecuteChanged();
        try
        {
            Error = null;
            await execute(parameter);
        }
        catch (Exception e)
        {
            Log.Warn("Command failed", e);
            Error = e;
        }
        finally
        {
            IsBusy = false;
            RaiseCanExecuteChanged();
        }
    }

    public void RaiseCanExecuteChanged()
    {
        CanExecuteChanged?.Invoke(this, EventArgs.Empty);
    }
}

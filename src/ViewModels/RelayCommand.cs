/*
 * ICommand wrappers for view models: RelayCommand runs a synchronous action, and AsyncRelayCommand
 * awaits a task and disables itself while the task runs.
 */
using System;
using System.Threading.Tasks;
using System.Windows.Input;

namespace PelleNor.ViewModels;

public sealed class RelayCommand(Action<object?> execute,Func<object?,bool>? canExecute=null):ICommand
{
    public event EventHandler? CanExecuteChanged;
    public bool CanExecute(object? parameter)=>canExecute?.Invoke(parameter)??true;
    public void Execute(object? parameter)=>execute(parameter);
    public void RaiseCanExecuteChanged()=>CanExecuteChanged?.Invoke(this,EventArgs.Empty);
}

public sealed class AsyncRelayCommand(Func<Task> execute,Func<bool>? canExecute=null):ICommand
{
    private bool _isExecuting;
    public event EventHandler? CanExecuteChanged;
    /// <summary>
    /// False while a run is in progress, so a second invocation during the await is ignored.
    /// </summary>
    public bool CanExecute(object? parameter) => !_isExecuting && (canExecute?.Invoke()??true);
    public async void Execute(object? parameter)
    {
        if(!CanExecute(parameter))return;
        _isExecuting=true;RaiseCanExecuteChanged();
        // The flag is cleared in finally, so the command becomes usable again even when the task
        // throws.
        try{await execute();}finally{_isExecuting=false;RaiseCanExecuteChanged();}
    }
    public void RaiseCanExecuteChanged()=>CanExecuteChanged?.Invoke(this,EventArgs.Empty);
}

/*
 * Wraps an async delegate as a WPF ICommand that refuses to start while a previous run is still in
 * progress. An integer flag, changed with Interlocked, is 1 while ExecuteImpl runs; CanExecute
 * reports false during that time, and WPF is told to requery before and after each run. Execute
 * and CheckedExecute both go through ExecuteImpl, which also rejects overlapping calls on its own.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Input;
using NLog;

namespace home_file_manager
{
    /// <summary>
    /// 非同期タスクを呼び出すデリゲートコマンドクラスです。
    /// また、非同期タスクの同時実行を抑止します。
    /// </summary>
    public class AsyncRelayCommand<T> : ICommand
    {
        private static readonly Logger _logger = LogManager.GetCurrentClassLogger();

        private readonly Func<T?, Task> _execute;
        private readonly Func<T?, bool>? _canExecute;
        /// <summary>
        /// 0 when idle, 1 while the delegate runs.
        /// </summary>
        private int _isExecuting;

        public AsyncRelayCommand(Func<T?, Task> execute, Func<T?, bool>? canExecute = null)
        {
            _execute = execute;
            _canExecute = canExecute;
            _isExecuting = 0;
        }

        public event EventHandler? CanExecuteChanged
        {
            add => CommandManager.RequerySuggested += value;
            remove => CommandManager.RequerySuggested -= value;
        }

        public bool CanExecute(object? parameter)
        {
            // CompareExchange with equal values acts as an atomic read of the flag.
            if (Interlocked.CompareExchange(ref _isExecuting, 0, 0) != 0)
            {
                return false;
            }
            try
            {
                if (_canExecute == null)
                {
                    return true;
                }
                // A parameter that is not a T, null included, is replaced by default(T);
                // ExecuteImpl applies the same rule to the delegate.
                if (parameter is T t)
                {
                    return _canExecute(t);
                }
                else
                {
                    return _canExecute(default(T));
                }
            }
            catch (Exception)
            {
                // A throwing predicate disables the command instead of propagating the exception.
                return false;
            }
        }

        /// <summary>
        /// 非同期タスクを実行します。
        /// 具体的には_executeデリゲートを実行します。
        /// </summary>
        private async Task ExecuteImpl(object? parameter)
        {
            // ここで同時実行を抑止しています。
            if (Interlocked.Exchange(ref _isExecuting, 1) == 1)
            {
                return;
            }
            // Notifies WPF before awaiting, so bound controls are disabled while the task runs.
            RaiseCanExecuteChanged();
            try
            {
                if (parameter is T t)
                {
                    await _execute(t);
                }
                else
                {
                    await _execute(default(T));
                }
            }
            catch (OperationCanceledException ex)
            {
                // Cancellation is logged and swallowed; any other exception propagates to an
                // awaiting caller, or out of Execute through its async void body.
                _logger.ForDebugEvent().Exception(ex).Log();
            }
            finally
            {
                Interlocked.Exchange(ref _isExecuting, 0);
                RaiseCanExecuteChanged();
            }
        }

        public async void Execute(object? parameter)
        {
            await ExecuteImpl(parameter);
        }

        /// <summary>
        /// 非同期タスクを実行します。
        /// CanExecuteでチェックしていることが保証されている時に呼び出します。
        /// CanExecuteでチェックしていないことが保証されている時はExecuteメソッドを利用します。
        /// </summary>
        public async Task CheckedExecute(object? parameter)
        {
            if (CanExecute(parameter))
            {
                await ExecuteImpl(parameter);
            }
        }

        /// <summary>
        /// CommandManager.InvalidateRequerySuggested()を実行します。
        /// </summary>
        public void RaiseCanExecuteChanged()
        {
            var dispatcher = System.Windows.Application.Current?.Dispatcher;
            if (dispatcher?.CheckAccess() == true)
            {
                CommandManager.InvalidateRequerySuggested();
            }
            else
            {
                // With no Application there is no dispatcher and nothing is raised; from another
                // thread the requery is invoked synchronously on the UI thread.
                dispatcher?.Invoke(CommandManager.InvalidateRequerySuggested);
            }
        }
    }
}

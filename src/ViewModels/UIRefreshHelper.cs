/*
 * Runs a caller's action, then its completion callback, then asks WPF to re-check every command's
 * CanExecute so bound buttons update right away.
 */
using System;
using System.Windows.Input;
using System.Windows.Threading;

namespace RemedyGate.ViewModels
{
    /// <summary>
    /// UI刷新辅助类，用于立即刷新命令状态
    /// </summary>
    public static class UIRefreshHelper
    {
        /// <summary>
        /// 立即执行操作并刷新UI命令状态
        /// </summary>
        /// <param name="action">要执行的操作</param>
        /// <param name="onComplete">操作完成后执行的回调</param>
        public static void ExecuteWithUIRefresh(Action action, Action? onComplete = null)
        {
            try
            {
                action?.Invoke();
            }
            finally
            {
                // Placed in finally, so the callback and the requery still run when the action
                // throws; the exception then propagates to the caller.
                onComplete?.Invoke();
                
                // 立即刷新UI命令状态
                System.Windows.Application.Current.Dispatcher.Invoke(() =>
                {
                    // Dispatcher.Invoke blocks the calling thread until this runs at Background
                    // priority.
                    CommandManager.InvalidateRequerySuggested();
                }, DispatcherPriority.Background);
            }
        }
    }
}

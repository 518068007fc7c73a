/*
 * Each Schedule overload wraps its action as a function that returns a task and passes it to
 * ScheduleCore. Under a lock, ScheduleCore cancels the pending run, stores a fresh source linked
 * to the caller's token and starts RunAsync without awaiting it. RunAsync waits out the delay,
 * runs the action on the scheduler, swallows cancellation and logs any other failure. At the end
 * it forgets and disposes its own source.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using Serilog;

namespace QuickImage.Utilities
{
    /// <summary>
    /// A debounce: each Schedule cancels the pending action and runs the new one after the delay,
    /// unless a later Schedule or the token cancels it first. Without a scheduler the action runs
    /// on TaskScheduler.Default.
    /// </summary>
    public class ScheduledContinuation
    {
        private readonly object _lock = new object();
        /// <summary>
        /// The source of the latest run that is still delaying or running; null when no run is
        /// outstanding.
        /// </summary>
        private CancellationTokenSource _pending;

        public void Schedule(TimeSpan delay, Action action, TaskScheduler scheduler, CancellationToken cancellationToken)
        {
            ScheduleCore(delay, () =>
            {
                // A synchronous action is wrapped so that every overload shares the same path.
                action();
                return Task.CompletedTask;
            }, scheduler, cancellationToken);
        }

        public void Schedule(TimeSpan delay, Func<Task> action, CancellationToken cancellationToken)
        {
            ScheduleCore(delay, action, TaskScheduler.Default, cancellationToken);
        }

        public void Schedule(TimeSpan delay, Func<Task> action, TaskScheduler scheduler, CancellationToken cancellationToken)
        {
            ScheduleCore(delay, action, scheduler, cancellationToken);
        }

        public void Schedule<T>(TimeSpan delay, T state, Func<T, Task> action, CancellationToken cancellationToken)
        {
            ScheduleCore(delay, () => action(state), TaskScheduler.Default, cancellationToken);
        }

        public void Schedule<T>(TimeSpan delay, T state, Func<T, Task> action, TaskScheduler scheduler, CancellationToken cancellationToken)
        {
            ScheduleCore(delay, () => action(state), scheduler, cancellationToken);
        }

        private void ScheduleCore(TimeSpan delay, Func<Task> action, TaskScheduler scheduler, CancellationToken cancellationToken)
        {
            CancellationTokenSource cancellationTokenSource;
            lock (_lock)
            {
                _pending?.Cancel();
                // Linked, so either the caller's token or a later Schedule cancels this run.
                cancellationTokenSource = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
                _pending = cancellationTokenSource;
            }

            // Not awaited: Schedule returns at once, and RunAsync handles its own exceptions.
            _ = RunAsync(delay, action, scheduler ?? TaskScheduler.Default, cancellationTokenSource);
        }

        private async Task RunAsync(TimeSpan delay, Func<Task> action, TaskScheduler scheduler, CancellationTokenSource cancellationTokenSource)
        {
            var cancellationToken = cancellationTokenSource.Token;
            try
            {
                await Task.Delay(delay, cancellationToken).ConfigureAwait(false);
                // Unwrap makes the await cover the whole asynchronous action, so its failures are
                // logged here. The token only prevents the start; an action that is already
                // running never receives it and finishes even if superseded.
                await Task.Factory.StartNew(action, cancellationToken, TaskCreationOptions.DenyChildAttach, scheduler).Unwrap().ConfigureAwait(false);
            }
            catch (OperationCanceledException)
            {
                // Superseded by a newer Schedule or cancelled by the caller's token.
            }
            catch (Exception exception)
            {
                Log.Warning(exception, "A scheduled continuation failed.");
            }
            finally
            {
                // Disposed under the lock, so Schedule never cancels a disposed source.
                lock (_lock)
                {
                    // A newer Schedule may already have replaced _pending; only this run's own
                    // source is cleared.
                    if (_pending == cancellationTokenSource)
                    {
                        _pending = null;
                    }

                    cancellationTokenSource.Dispose();
                }
            }
        }
    }
}

/*
 * Raises PortsChanged after Plug and Play entities with (COM in their name are created, deleted or
 * modified, as reported by a WMI event subscription polled every second. A one-shot timer
 * collapses bursts of events: each arrival pushes it back, so subscribers get one notification
 * after a quiet period, 400 ms by default. The event fires on a thread-pool thread. Start and Stop
 * are guarded by _started, so repeated calls are harmless, and Dispose just stops.
 */
using System;
using System.Management;
using System.Threading;

namespace com_management
{
    public sealed class ComPortWatcher : IDisposable
    {
        private const string Source = nameof(ComPortWatcher);
        private readonly TimeSpan _debounce;
        private Timer _debounceTimer;
        private ManagementEventWatcher _watcher;
        private EventArrivedEventHandler _handler;
        private bool _started;

        public event EventHandler PortsChanged;

        public ComPortWatcher(TimeSpan? debounce = null)
        {
            _debounce = debounce ?? TimeSpan.FromMilliseconds(400);
        }

        public void Start()
        {
            if (_started)
                return;

            try
            {
                string q = "TargetInstance ISA 'Win32_PnPEntity' AND TargetInstance.Name LIKE '%(COM%'";
                // __InstanceOperationEvent covers creation, deletion and modification. The
                // one-second interval is how often WMI polls for these changes.
                var query = new WqlEventQuery("__InstanceOperationEvent", TimeSpan.FromSeconds(1), q);
                _watcher = new ManagementEventWatcher(query);

                _handler = (_, __) => DebouncedRaise();
                _watcher.EventArrived += _handler;
                _watcher.Start();
                _started = true;
            }
            catch (Exception ex)
            {
                // Releases any partly created watcher before the exception reaches the caller.
                Stop();
                throw;
            }
        }

        public void Stop()
        {
            if (!_started && _watcher == null)
                return;

            try
            {
                if (_watcher != null)
                {
                    if (_handler != null)
                        _watcher.EventArrived -= _handler;
                    _watcher.Stop();
                    _watcher.Dispose();
                    _watcher = null;
                }
            }
            catch (Exception ex)
            {
            }
            finally
            {
                _handler = null;
                // Disposing the timer cancels a pending notification, so stopping within the quiet
                // period drops it.
                _debounceTimer?.Dispose();
                _debounceTimer = null;
                _started = false;
            }
        }

        private void DebouncedRaise()
        {
            if (_debounceTimer == null)
            {
                // Created on the first event with no due time; the Change call below arms it.
                _debounceTimer = new Timer(_ =>
                {
                    PortsChanged?.Invoke(this, EventArgs.Empty);
                });
            }
            // Each call resets the due time and sets no period. With the 400 ms default, events at
            // 0, 300 and 600 ms produce one PortsChanged at about 1000 ms.
            _debounceTimer.Change(_debounce, Timeout.InfiniteTimeSpan);
        }

        public void Dispose()
        {
            Stop();
        }
    }
}

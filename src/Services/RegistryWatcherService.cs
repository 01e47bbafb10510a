/*
 * Polls one registry value, chosen by the practice software package, and raises RegistryChange
 * when the value read differs from the last one seen. Initialise must run first: it picks the key,
 * records the starting value in _currentRegValues and starts a one-shot timer. The timer's
 * callback, CheckRegistry, compares the values, raises the event, stores the new value and re-arms
 * the timer. The event is raised on a thread-pool thread, and Dispose ends polling by disposing
 * the timer.
 */
using Microsoft.Win32;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;

namespace LanraTec.Common.Services
{
    public class RegistryWatcherService : IDisposable
    {
        private Dictionary<Tuple<string, string>, object> _currentRegValues;
        private bool _disposed;
        private Timer _timer;
        private Tuple<string, string>[] _watching;

        public event EventHandler<RegistryChangeEventArgs> RegistryChange;

        public RegistryWatcherService()
        {
        }

        public void CheckRegistry(object state)
        {
            foreach (var key in _watching)
            {
                var regValue = Registry.GetValue(key.Item1, key.Item2, null);
                // A missing value (null) raises no event and leaves the stored value unchanged.
                // Values are compared by their string form: with 12 stored and 15 read, "12" !=
                // "15", so the event carries 15 and 15 is stored, and the next poll stays quiet.
                if (regValue != null && _currentRegValues[key]?.ToString() != regValue.ToString())
                {
                    RegistryChange?.Invoke(this, new RegistryChangeEventArgs(key.Item1, key.Item2, regValue));
                    _currentRegValues[key] = regValue;
                }
            }
            // The timer is re-armed only after the loop finishes, so checks never overlap; an
            // exception above stops polling for good. A watch disposed during the check is not
            // re-armed.
            try
            {
                _timer.Change(Constants.Registry.RegistryWatchPollingPeriod, Timeout.Infinite);
            }
            catch (ObjectDisposedException)
            {
            }
        }

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        protected virtual void Dispose(bool disposing)
        {
            if (_disposed)
                return;

            if (disposing)
                _timer?.Dispose();

            _disposed = true;
        }

        public void Initialise(string package)
        {
            if (string.IsNullOrEmpty(package))
                throw new ArgumentNullException(nameof(package));

            // A one-element array, so exactly one pair is watched, and each supported package
            // fills slot 0.
            Tuple<string, string>[] keys = { null };
            // The case constants are matched against the lower-cased input, so a constant
            // containing capitals would never match.
            switch (package.ToLowerInvariant())
            {
                case Constants.PracticeSoftware.BestPractice:
                    keys[0] = Tuple.Create(Constants.Registry.BPSubKey, Constants.Registry.BPDoctorKey);
                    break;

                case Constants.PracticeSoftware.MedicalDirector:
                    keys[0] = Tuple.Create(Constants.Registry.MDSubKey, Constants.Registry.MDDoctorKey);
                    break;

                default:
                    if (string.IsNullOrEmpty(package))
                        throw new ArgumentNullException(nameof(package), "Practice software package has not been configured.");
                    throw new NotSupportedException($"Practice software package \"{package}\" is not supported.");
            }
            _watching = keys;

            if (keys.Length == 0)
                return;

            // The starting value is read now, so the first poll reports only changes made after
            // Initialise.
            _currentRegValues = keys.ToDictionary(key => key, key => Registry.GetValue(key.Item1, key.Item2, null));

            // A real event can't be determined as the key doesn't raise events.
            if (_timer != null)
                _timer.Dispose();

            // The due time is the polling period and the period is Infinite, so the timer fires
            // once per arming; calling Initialise again replaces the old timer and resets the
            // baseline.
            _timer = new Timer(CheckRegistry, null, Constants.Registry.RegistryWatchPollingPeriod, Timeout.Infinite);
        }
    }
}

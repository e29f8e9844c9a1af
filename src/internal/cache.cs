/*
 * Holds devices keyed by a 64-bit id behind one mutex, so each lookup, insert, removal and
 * snapshot runs with the lock held and released in a finally block. Misses and duplicates come
 * back as shared error values rather than exceptions. Disposal snapshots the devices, disposes
 * each on its own task, waits for all of them, then clears the map and the mutex.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Linq;
using common_agent;
using System.Threading.Tasks;

namespace opcua_agent
{
    public class Cache : ICache, IDisposable
    {
        /// <summary>
        /// Guards _devices; every public method except Dispose holds it for the whole dictionary
        /// access.
        /// </summary>
        private Mutex _lock;
        private Dictionary<ulong, IDevice> _devices;

        public Cache()
        {
            _lock = new Mutex();
            _devices = new Dictionary<ulong, IDevice>();
        }

        public IDevice[] All()
        {
            // Values are copied into a new array under the lock, so callers can iterate the result
            // while other threads add or delete.
            var devices = new List<IDevice>();
            _lock.WaitOne();
            try
            {
                foreach (var kvp in _devices)
                {
                    devices.Add(kvp.Value);
                }
            }
            finally
            {
                _lock.ReleaseMutex();
            }
            return devices.ToArray();
        }

        /// <summary>
        /// Returns null on success; an existing id keeps its first device and yields
        /// ErrAlreadyExists, e.g. Add(7, a) then Add(7, b) leaves a stored and returns the error.
        /// </summary>
        public Errors Add(ulong id, IDevice dev)
        {
            Errors err = null;
            _lock.WaitOne();
            try
            {
                if (!_devices.ContainsKey(id))
                {
                    _devices.Add(id, dev);
                }
                else
                {
                    err = Defaults.ErrAlreadyExists;
                }
            }
            finally
            {
                _lock.ReleaseMutex();
            }
            return err;
        }

        /// <summary>
        /// On a hit the error is null; on a miss the device is null and the error is ErrNotFound.
        /// </summary>
        public (IDevice, Errors) Get(ulong id)
        {
            Errors err = null;
            IDevice dev = null;
            _lock.WaitOne();
            try
            {
                if (!_devices.ContainsKey(id))
                {
                    err = Defaults.ErrNotFound;
                }
                else
                {
                    dev = _devices[id];
                }
            }
            finally
            {
                _lock.ReleaseMutex();
            }
            return (dev, err);
        }

        /// <summary>
        /// Returns null after removing, or ErrNotFound when the id was absent; the removed device
        /// is not disposed here.
        /// </summary>
        public Errors Delete(ulong id)
        {
            Errors err = null;
            _lock.WaitOne();
            try
            {
                if (!_devices.ContainsKey(id))
                {
                    err = Defaults.ErrNotFound;
                }
                else
                {
                    _devices.Remove(id);
                }
            }
            finally
            {
                _lock.ReleaseMutex();
            }
            return err;
        }

        public void Dispose()
        {
            // Tasks are created unstarted so this loop only collects work, and each lambda
            // captures its own device from the snapshot taken by All.
            List<Task> tasks = new List<Task>();
            foreach (var device in All())
            {
                tasks.Add(new Task(() => { device.Dispose(); }));
            }
            // Start all device task in order to stop them
            Parallel.ForEach(tasks, task =>
            {
                task.Start();
            });
            // Wait them to be safely released
            Task.WhenAll(tasks)
                .ContinueWith((done) =>
                {
                    // Runs only after every device Dispose task has finished; the mutex is
                    // disposed afterwards because All above still needed it.
                    _devices.Clear();
                }).Wait();
            _lock?.Dispose();
        }
    }
}

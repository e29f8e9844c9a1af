/*
 * Errors is an exception type that the code returns as a plain error value. ErrorNotifications
 * keeps at most one error per property name in a concurrent dictionary, so a later Save for the
 * same name replaces the earlier error.
 */
using System;
using System.Collections.Concurrent;
using System.Linq;

namespace common_agent
{
    public class Errors : Exception
    {
        public Errors(string message) : base(message)
        {
        }
    }

    /// Thread-safe errors of a thing, by property name
    public class ErrorNotifications
    {
        private readonly ConcurrentDictionary<string, Errors> _errors = new ConcurrentDictionary<string, Errors>();

        public void Save(string name, Errors err)
        {
            _errors[name] = err;
        }

        public void Remove(string name)
        {
            // Removing a name that is not present does nothing.
            _errors.TryRemove(name, out _);
        }

        public bool Contains(string name)
        {
            return _errors.ContainsKey(name);
        }

        public int Count()
        {
            return _errors.Count;
        }

        public string Message()
        {
            // Example: errors saved under "b" (x) and then "a" (y) give "a: y; b: x". With no
            // errors the result is an empty string.
            return string.Join("; ", _errors.OrderBy(kvp => kvp.Key).Select(kvp => $"{kvp.Key}: {kvp.Value.Message}"));
        }
    }
}

/*
 * Reads the gateway's messages as JSON lines, turns each into a Gateway.Message and sends it to
 * the device kept in the cache under the message's thing id. Writes every update back to the
 * gateway as one JSON line. A Config message for an id with no device creates the device and adds
 * it to the cache, and then configures it. Each device gets this Program as its IService, so
 * devices report through UpdateValue, which is shared with Handle's error reports. The cache is
 * disposed only after the input ends.
 */
using Google.Protobuf;
using Google.Protobuf.WellKnownTypes;
using Opc.Ua;
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using common_agent;

namespace opcua_agent
{
    /// The start: reads the gateway's messages as JSON lines and writes the devices' updates as JSON lines
    public class Program : IService
    {
        /// <summary>
        /// WithFormatDefaultValues(true) writes fields that hold their default value (zero, false,
        /// empty) into the JSON instead of dropping them.
        /// </summary>
        private static readonly JsonFormatter Formatter = new JsonFormatter(JsonFormatter.Settings.Default.WithFormatDefaultValues(true));
        private readonly TextWriter _output;
        private readonly Cache _cache = new Cache();
        /// <summary>
        /// A single configuration object that Configure hands to every device's connection.
        /// </summary>
        private readonly ApplicationConfiguration _application = new ApplicationConfiguration();
        /// <summary>
        /// Its token is passed to every device this Program creates.
        /// </summary>
        private readonly CancellationTokenSource _ctx = new CancellationTokenSource();

        public Program(TextWriter output)
        {
            _output = output;
        }

        public static int Main()
        {
            // Returns 0 once the input ends, because Run catches a failing line itself instead of
            // letting it escape.
            new Program(Console.Out).Run(Console.In, Console.Error);
            return 0;
        }

        public void Run(TextReader input, TextWriter error)
        {
            string line;
            // ReadLine gives null at the end of the input, which ends the loop and leads to
            // disposing the cache.
            while ((line = input.ReadLine()) != null)
            {
                try
                {
                    Handle(Gateway.Message.Parser.ParseJson(line));
                }
                catch (Exception e)
                {
                    // A line that fails to parse or to dispatch is only written to the error
                    // stream, and the loop goes on with the next line.
                    error.WriteLine($"Message not handled: {e.Message}");
                }
            }
            _cache.Dispose();
        }

        public void UpdateValue(Gateway.Update update)
        {
            // Locking on the writer keeps each JSON line whole when several callers write at once,
            // and Flush sends the line out immediately.
            lock (_output)
            {
                _output.WriteLine(Formatter.Format(update));
                _output.Flush();
            }
        }

        public void Handle(Gateway.Message message)
        {
            ulong id = message.ThingId;
            var (device, err) = _cache.Get(id);
            // Only a Config payload may create a device; if Add fails, its error skips the
            // dispatch below and is reported instead.
            if (device == null && message.PayloadCase == Gateway.Message.PayloadOneofCase.Config)
            {
                device = new Device(id, this, _ctx.Token);
                err = _cache.Add(id, device);
            }
            if (err == null)
            {
                // For Property, only the error half of SaveProperty's result is kept.
                err = message.PayloadCase switch
                {
                    Gateway.Message.PayloadOneofCase.Config => Configure(id, device, message.Config),
                    Gateway.Message.PayloadOneofCase.Property => device.SaveProperty(message.Property).Item2,
                    Gateway.Message.PayloadOneofCase.Delete => device.DeleteProperty(message.Delete),
                    Gateway.Message.PayloadOneofCase.Write => device.WriteProperty(message.Write),
                    Gateway.Message.PayloadOneofCase.Remove => Remove(id, device),
                    _ => throw new InvalidDataException("The message holds nothing to do")
                };
            }
            // Any error from the cache or the payload goes back to the gateway as a "with_error"
            // state carrying the error's message. An unknown payload throws instead and only
            // reaches the error stream.
            if (err != null)
            {
                UpdateValue(ProtoUtils.StateUpdate(id, "with_error", err.Message));
            }
        }

        private Errors Configure(ulong id, IDevice device, Gateway.Config config)
        {
            // Example: if the saved keys come back as {namespace: true}, the nodes are rebuilt and
            // then the device disconnects. If nothing changed, both steps are skipped, but the
            // connect below still runs.
            var (changed, err) = device.SaveConfiguration(config);
            if (err == null && changed.ContainsKey(Defaults.NamespaceKey))
            {
                err = device.RebuildNodesProperties();
            }
            if (err == null && changed.Count > 0)
            {
                err = device.Disconnect();
            }
            if (err != null)
            {
                return err;
            }
            // Only the username and password fields that the config actually holds are copied; a
            // missing one is simply left out.
            var opcuaConfig = new Dictionary<string, object> { [Defaults.ApplicationConfigurationKey] = _application };
            foreach (string key in new[] { Defaults.UsernameKey, Defaults.PasswordKey })
            {
                if (config.Value.Fields.TryGetValue(key, out Value value))
                {
                    opcuaConfig[key] = value;
                }
            }
            (err, _) = device.ConnectOpcUaServer(opcuaConfig);
            if (err == null)
            {
                // The device is reported "connected" with the message "Active" only when the
                // connect returned no error.
                UpdateValue(ProtoUtils.StateUpdate(id, "connected", "Active"));
            }
            return err;
        }

        private Errors Remove(ulong id, IDevice device)
        {
            // The device is disposed even when the cache delete fails; that error is still
            // returned.
            Errors err = _cache.Delete(id);
            device.Dispose();
            return err;
        }
    }
}

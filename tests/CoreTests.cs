/*
 * Unit tests for the agent parts that need no server: the thing cache, a device's property and
 * configuration handling, the conversion of OPC UA data values, and the loading of a server
 * certificate. Devices are built with a null second argument and no cancellation, and the results
 * are checked directly rather than through output.
 */
using Google.Protobuf.WellKnownTypes;
using Opc.Ua;
using opcua_agent;
using System.Threading;
using Xunit;

namespace opcua_agent_tests
{
    public class CoreTests
    {
        /// <summary>
        /// A configuration with all five fields, where only the namespace varies between calls.
        /// </summary>
        private static Gateway.Config Config(int ns) =>
            Gateway.Config.Parser.ParseJson($"{{\"value\": {{\"url\": \"opc.tcp://127.0.0.1:4840\", \"interval\": 100, \"namespace\": {ns}, \"securityMethod\": \"None\", \"securityPolicy\": \"None\"}}}}");

        /// <summary>
        /// Saves a double property on thing 1 and returns the error message, or null when the save
        /// succeeds.
        /// </summary>
        private static string SaveProperty(Device device, string name) =>
            device.SaveProperty(new Gateway.Property { Id = new Gateway.PropertyId { ThingId = 1, Name = name }, Type = common_agent.DataTypes.Opcuadouble }).Item2?.Message;

        [Fact]
        public void CacheRefusesASecondAddAndFindsNoUnknownId()
        {
            using var cache = new Cache();
            using var device = new Device(1, null, CancellationToken.None);
            // Add gives null on success. Assert.Same checks that the errors are the shared
            // instances from Defaults, not merely equal ones.
            Assert.Null(cache.Add(1, device));
            Assert.Same(Defaults.ErrAlreadyExists, cache.Add(1, device));
            Assert.Same(Defaults.ErrNotFound, cache.Get(2).Item2);
            Assert.Same(Defaults.ErrNotFound, cache.Delete(2));
        }

        [Fact]
        public void PropertiesMapToNodesOfTheConfiguredNamespace()
        {
            using var withoutNamespace = new Device(1, null, CancellationToken.None);
            withoutNamespace.SaveConfiguration(Gateway.Config.Parser.ParseJson("{\"value\": {\"url\": \"opc.tcp://127.0.0.1:4840\"}}"));
            // A plain name needs a namespace to become a node id, so without one the save is
            // refused.
            Assert.Equal("Impossible to build node id", SaveProperty(withoutNamespace, "level"));

            using var device = new Device(1, null, CancellationToken.None);
            device.SaveConfiguration(Config(2));
            Assert.Null(SaveProperty(device, "temperature"));
            // s=temperature gets the configured namespace 2 and lands on the node temperature
            // already holds.
            Assert.Equal("Already registered as ns=2;s=temperature for this namespace", SaveProperty(device, "s=temperature"));
            Assert.Null(SaveProperty(device, "i=7"));
            // An explicit ns=2;i=7 is the same node as i=7 under namespace 2.
            Assert.Equal("Already registered as ns=2;i=7 for this namespace", SaveProperty(device, "ns=2;i=7"));

            Assert.Null(device.DeleteProperty("temperature"));
            Assert.Equal("Already registered as ns=2;s=temperature for this namespace", SaveProperty(device, "temperature"));
        }

        [Fact]
        public void SaveConfigurationGivesTheChangedFields()
        {
            using var device = new Device(1, null, CancellationToken.None);
            // The first save reports all five fields as changed, and the result's first item is
            // keyed by field name.
            Assert.Equal(5, device.SaveConfiguration(Config(2)).Item1.Count);
            Assert.Empty(device.SaveConfiguration(Config(2)).Item1);
            // Changing only the namespace reports only that field.
            Assert.Equal(new[] { "namespace" }, device.SaveConfiguration(Config(3)).Item1.Keys);
        }

        [Fact]
        public void ToValueFollowsThePropertyType()
        {
            Assert.True(Encoder.ToValue(common_agent.DataTypes.Opcuabool, new DataValue { Value = true }).Item1.BoolValue);
            // For an integer type a whole double is accepted and converted, and the result is
            // carried as a number value.
            Assert.Equal(7, Encoder.ToValue(common_agent.DataTypes.Opcuai32, new DataValue { Value = 7.0 }).Item1.NumberValue);
            Assert.Equal("on", Encoder.ToValue(common_agent.DataTypes.Opcuastring, new DataValue { Value = "on" }).Item1.StringValue);

            // Each of these gives an error: a bad status code, a string where a double is
            // expected, 300 outside the byte range of 0 to 255, and a number for a bool.
            Assert.NotNull(Encoder.ToValue(common_agent.DataTypes.Opcuadouble, new DataValue { Value = 1.0, StatusCode = new StatusCode(StatusCodes.BadNodeIdUnknown) }).Item2);
            Assert.NotNull(Encoder.ToValue(common_agent.DataTypes.Opcuadouble, new DataValue { Value = "1" }).Item2);
            Assert.NotNull(Encoder.ToValue(common_agent.DataTypes.Opcuabyte, new DataValue { Value = 300.0 }).Item2);
            Assert.NotNull(Encoder.ToValue(common_agent.DataTypes.Opcuabool, new DataValue { Value = 1.0 }).Item2);
        }

        [Fact]
        public void PrepareCertificateRefusesAnInvalidCertificate()
        {
            var application = new ApplicationConfiguration();
            // With no certificate field there is nothing to load and no error.
            Assert.Null(Encoder.PrepareCertificate(application, Config(2).Value.Fields));
            var fields = Config(2).Value.Fields;
            // A base64 value that the test expects to be refused as a certificate.
            fields[Defaults.ServerCertificateKey] = Value.ForString("bm90IGEgY2VydGlmaWNhdGU=");
            Assert.NotNull(Encoder.PrepareCertificate(application, fields));
            // A refused certificate must leave the trusted peer list empty.
            Assert.Empty(application.TrustedPeerCertificates);
        }
    }
}

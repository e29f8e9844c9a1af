using opcua_agent;
using opcua_server;
using System;
using System.Diagnostics;
using System.IO;
using System.Text.Json.Nodes;
using System.Threading;
using Xunit;

namespace opcua_agent_tests
{
    /// The start, against the OPC UA server stand-in
    public class AgentTests
    {
        private static readonly Server StandIn = new Server(0, null);
        private readonly StringWriter _output = new StringWriter();
        private readonly Program _agent;

        public AgentTests()
        {
            _agent = new Program(_output);
        }

        private static string Config(int thing, int ns, string security = "\"securityMethod\": \"None\", \"securityPolicy\": \"None\"") =>
            $"{{\"thingId\": \"{thing}\", \"config\": {{\"value\": {{\"url\": \"{StandIn.Url}\", \"interval\": 100, \"namespace\": {ns}, {security}}}}}}}";

        private static string Property(int thing, string name, string type) =>
            $"{{\"thingId\": \"{thing}\", \"property\": {{\"id\": {{\"thingId\": \"{thing}\", \"name\": \"{name}\"}}, \"type\": \"{type}\"}}}}";

        private static string Write(int thing, string name, string value) =>
            $"{{\"thingId\": \"{thing}\", \"write\": {{\"id\": {{\"thingId\": \"{thing}\", \"name\": \"{name}\"}}, \"value\": {value}}}}}";

        /// <summary>
        /// Parses each line with the protobuf JSON parser and hands the messages to the agent one
        /// by one in the given order, so a later line sees the effects of the earlier ones.
        /// </summary>
        private void Handle(params string[] lines)
        {
            foreach (string line in lines)
            {
                _agent.Handle(Gateway.Message.Parser.ParseJson(line));
            }
        }

        /// Waits for an update line that holds the text
        private void Expect(string text)
        {
            // Polls every 20 ms and fails after 10 seconds, printing the output seen so far.
            // Updates only come after the server pushes a change over its socket, so a single
            // check could miss them.
            var watch = Stopwatch.StartNew();
            while (true)
            {
                string output;
                // Reads under the writer's lock, so the snapshot does not interleave with code
                // that writes under the same lock.
                lock (_output)
                {
                    output = _output.ToString();
                }
                if (output.Contains(text))
                {
                    return;
                }
                Assert.True(watch.Elapsed < TimeSpan.FromSeconds(10), $"No update with {text} in:\n{output}");
                Thread.Sleep(20);
            }
        }

        [Fact]
        public void ServerValueChangesBecomeUpdates()
        {
            Handle(Config(1, 2), Property(1, "temperature", "OPCUADOUBLE"));
            Expect("{ \"thingId\": \"1\", \"name\": \"connected\"");
            // With namespace 2, the plain property name temperature is looked up as node
            // ns=2;s=temperature.
            StandIn.Set("ns=2;s=temperature", JsonNode.Parse("21.5"));
            Expect("{ \"thingId\": \"1\", \"name\": \"temperature\", \"type\": \"SET_VALUE\", \"value\": 21.5 }");

            // Saving temperature again must not add a second subscription. A name already in node
            // id notation keeps its own namespace 12 instead of the configured 2.
            Handle(Property(1, "temperature", "OPCUADOUBLE"), Property(1, "ns=12;s=humidity", "OPCUADOUBLE"));
            StandIn.Set("ns=2;s=temperature", JsonNode.Parse("22.5"));
            StandIn.Set("ns=12;s=humidity", JsonNode.Parse("40"));
            Expect("{ \"thingId\": \"1\", \"name\": \"ns=12;s=humidity\", \"type\": \"SET_VALUE\", \"value\": 40 }");
            // Splitting on this text gives two pieces only if 22.5 appears exactly once, so the
            // change produced a single update despite the repeated property.
            Assert.Equal(2, _output.ToString().Split("\"value\": 22.5").Length);
        }

        [Fact]
        public void WritesReachTheServerNode()
        {
            StandIn.Set("ns=2;s=setpoint", JsonNode.Parse("0"));
            StandIn.Set("ns=2;s=mode", JsonNode.Parse("\"auto\""));
            Handle(Config(2, 2), Property(2, "setpoint", "OPCUAI32"), Property(2, "mode", "OPCUAI32"), Write(2, "setpoint", "42"));
            // The value is read right after Handle with no polling, so this expects the write to
            // have finished before Handle returns.
            Assert.Equal(42, (int)StandIn.Get("ns=2;s=setpoint"));

            // mode holds a JSON string on the server, so writing the number 1 gives
            // BadTypeMismatch, which the agent reports in its output.
            Handle(Write(2, "mode", "1"));
            Expect("Error while writing property mode OPC UA error: BadTypeMismatch");
        }

        [Fact]
        public void NamespaceChangeMovesPropertiesToTheNewNode()
        {
            // level maps to ns=3;s=level until the namespace changes to 4, which moves it to
            // ns=4;s=level, the node of the explicit property. Deleting that explicit property
            // must leave level subscribed, as the update named level then shows.
            Handle(Config(3, 3), Property(3, "level", "OPCUADOUBLE"), Property(3, "ns=4;s=level", "OPCUADOUBLE"), Config(3, 4),
                "{\"thingId\": \"3\", \"delete\": \"ns=4;s=level\"}");
            StandIn.Set("ns=4;s=level", JsonNode.Parse("2"));
            Expect("{ \"thingId\": \"3\", \"name\": \"level\", \"type\": \"SET_VALUE\", \"value\": 2 }");
        }

        [Fact]
        public void SecuredEndpointNeedsTheServerCertificate()
        {
            string security = "\"securityMethod\": \"SignAndEncrypt\", \"securityPolicy\": \"Basic256Sha256\"";
            Handle(Config(4, 2, security));
            // Without a trusted server certificate the secured connection fails. The match stops
            // at the status name because the message text continues after it.
            Expect("{ \"thingId\": \"4\", \"name\": \"with_error\", \"type\": \"SET_STATE\", \"value\": \"BadCertificateUntrusted");

            Handle(Config(5, 2, $"{security}, \"serverCertificate\": \"{Convert.ToBase64String(StandIn.Certificate)}\""));
            Expect("{ \"thingId\": \"5\", \"name\": \"connected\"");
        }

        [Fact]
        public void UnofferedSecurityPolicyFindsNoEndpoint()
        {
            Handle(Config(6, 2, "\"securityMethod\": \"SignAndEncrypt\", \"securityPolicy\": \"Aes128_Sha256_RsaOaep\""));
            Expect("{ \"thingId\": \"6\", \"name\": \"with_error\", \"type\": \"SET_STATE\", \"value\": \"Endpoint not found\" }");
        }

        [Fact]
        public void RemovedThingIsNotFound()
        {
            var error = new StringWriter();
            // Run reads these lines as one text stream. The line that is not a message goes to the
            // error writer and reading continues, so the write after it still runs and finds thing
            // 7 removed.
            string lines = string.Join("\n", Config(7, 2), "{\"thingId\": \"7\", \"remove\": true}", "not a message", Write(7, "setpoint", "1"));
            _agent.Run(new StringReader(lines), error);
            Expect("{ \"thingId\": \"7\", \"name\": \"with_error\", \"type\": \"SET_STATE\", \"value\": \"not found\" }");
            // StartsWith also shows that the config and remove lines wrote nothing to the error
            // writer before it.
            Assert.StartsWith("Message not handled", error.ToString());
        }
    }
}

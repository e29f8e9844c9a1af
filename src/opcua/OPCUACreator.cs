/*
 * Implements IPLCCreator by returning a new OpcuaConnector built from the given id, configuration
 * and publisher, each passed through unchanged.
 */
using System.Collections.Generic;
using common_agent;

namespace opcua_agent
{
    public class OPCUACreator : IPLCCreator
    {
        public IPLCConnector CreateConnector(
            ulong id,
            Dictionary<string, object> configuration,
            PublishUpdate publisher
        )
        {
            // Each call creates a separate connector; this class keeps no state between calls.
            return new OpcuaConnector(id, configuration, publisher);
        }
    }
}

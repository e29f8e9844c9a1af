/*
 * Operations that Program calls on one device: configuration, node rebuild, disconnect and
 * connect, and saving, deleting and writing properties. Program treats a null Errors value as
 * success.
 */
using System;
using System.Collections.Generic;

namespace opcua_agent {

  public interface IDevice : IDisposable {
    (Dictionary<string, bool>, common_agent.Errors) SaveConfiguration( Gateway.Config config );
    common_agent.Errors RebuildNodesProperties();
    common_agent.Errors Disconnect();
    (common_agent.Errors, common_agent.ErrorNotifications ) ConnectOpcUaServer( Dictionary<string, object> opcuaConfig );
    ( bool, common_agent.Errors ) SaveProperty( Gateway.Property property );
    common_agent.Errors DeleteProperty( string name );
    common_agent.Errors WriteProperty( Gateway.Write write );
  }
}

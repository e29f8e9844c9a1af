// Replacement of the OPC UA .NET Standard SDK's client (namespace Opc.Ua.Client), not the SDK: only the members that the agent calls.
// A session talks to the OPC UA server stand-in in stubs/server; its subscriptions hand on the data changes that the server pushes.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Threading.Tasks;

namespace Opc.Ua.Client {

  public class Session : IDisposable {
    private readonly Channel _channel;
    private readonly List<Subscription> _subscriptions = new List<Subscription>();

    public Subscription DefaultSubscription { get; } = new Subscription( null );

    public bool Connected => _channel.Connected;

    private Session( Channel channel ) {
      _channel = channel;
      _channel.Pushed += Deliver;
    }

    /// Opens a session on the endpoint; refuses a secured endpoint whose certificate the configuration does not trust
    public static Task<Session> Create( ApplicationConfiguration configuration, ConfiguredEndpoint endpoint, bool updateBeforeConnect,
                                        string sessionName, uint sessionTimeout, UserIdentity identity, IList<string> preferredLocales ) {
      // Here updateBeforeConnect, sessionTimeout and preferredLocales are ignored, unlike the SDK,
      // which uses them to set up the session.
      EndpointDescription description = endpoint.Description;
      if ( description.SecurityMode != MessageSecurityMode.None &&
           !configuration.TrustedPeerCertificates.Any( c => c.RawData.AsSpan().SequenceEqual( description.ServerCertificate ) ) ) {
        throw new ServiceResultException( StatusCodes.BadCertificateUntrusted, "the server certificate is not trusted" );
      }
      var channel = new Channel( new Uri( description.EndpointUrl ) );
      uint status = (uint)channel.Call( new JsonObject { ["op"] = "session", ["name"] = sessionName, ["user"] = identity.UserName, ["password"] = identity.Password } )["status"];
      if ( StatusCode.IsBad( new StatusCode( status ) ) ) {
        channel.Dispose();
        throw new ServiceResultException( status, "the server refused the session" );
      }
      return Task.FromResult( new Session( channel ) );
    }

    public void AddSubscription( Subscription subscription ) {
      subscription.Session = this;
      lock ( _subscriptions ) {
        _subscriptions.Add( subscription );
      }
    }

    /// <summary>
    /// The request header is ignored and the diagnostics always come back empty in this stub.
    /// </summary>
    public void Write( object requestHeader, WriteValueCollection nodesToWrite, out StatusCodeCollection results, out DiagnosticInfoCollection diagnosticInfos ) {
      results = new StatusCodeCollection();
      foreach ( WriteValue write in nodesToWrite ) {
        JsonNode reply = _channel.Call( new JsonObject { ["op"] = "write", ["node"] = write.NodeId.ToString(), ["value"] = JsonSerializer.SerializeToNode( write.Value.Value ) } );
        results.Add( new StatusCode( (uint)reply["status"] ) );
      }
      diagnosticInfos = new DiagnosticInfoCollection();
    }

    internal void Monitor( NodeId node, bool enable ) {
      _channel.Call( new JsonObject { ["op"] = enable ? "monitor" : "unmonitor", ["node"] = node.ToString() } );
    }

    private void Deliver( JsonNode change ) {
      JsonNode value = change["value"];
      // Every JSON number arrives here as a double, whereas the SDK gives the value in the node's
      // own built-in type, such as int or uint.
      var dataValue = new DataValue {
        Value = value?.GetValueKind() switch {
          JsonValueKind.Number => value.GetValue<double>(),
          JsonValueKind.String => value.GetValue<string>(),
          JsonValueKind.True or JsonValueKind.False => value.GetValue<bool>(),
          _ => null
        }
      };
      Subscription[] subscriptions;
      lock ( _subscriptions ) {
        subscriptions = _subscriptions.ToArray();
      }
      foreach ( Subscription subscription in subscriptions ) {
        subscription.Deliver( (string)change["node"], dataValue );
      }
    }

    public void Dispose() => _channel.Dispose();
  }

  public class Subscription : IDisposable {
    private readonly List<MonitoredItem> _items = new List<MonitoredItem>();
    private MonitoredItem[] _applied = new MonitoredItem[0];

    internal Session Session { get; set; }
    public string DisplayName { get; set; }
    public int PublishingInterval { get; set; }
    public bool PublishingEnabled { get; set; }
    public MonitoredItem DefaultItem { get; } = new MonitoredItem( null );

    public IEnumerable<MonitoredItem> MonitoredItems {
      get {
        lock ( _items ) {
          return _items.ToArray();
        }
      }
    }

    /// <summary>
    /// The template is ignored here, and Create does nothing, whereas the SDK's Create makes the
    /// subscription on the server.
    /// </summary>
    public Subscription( Subscription template ) { }

    public void Create() { }

    public MonitoredItem AddItem( MonitoredItem item ) {
      lock ( _items ) {
        _items.Add( item );
      }
      return item;
    }

    public void RemoveItem( MonitoredItem item ) {
      lock ( _items ) {
        _items.Remove( item );
      }
    }

    /// Monitors on the server the items added since the last call, and stops the removed ones
    public void ApplyChanges() {
      lock ( _items ) {
        MonitoredItem[] old = _applied;
        _applied = _items.ToArray();
        foreach ( MonitoredItem item in old.Except( _applied ) ) {
          Session.Monitor( item.StartNodeId, false );
        }
        foreach ( MonitoredItem item in _applied.Except( old ) ) {
          Session.Monitor( item.StartNodeId, true );
        }
      }
    }

    internal void Deliver( string node, DataValue value ) {
      foreach ( MonitoredItem item in _applied.Where( i => i.StartNodeId.ToString() == node ) ) {
        item.Deliver( value );
      }
    }

    public void Dispose() { }
  }

  public delegate void MonitoredItemNotificationEventHandler( MonitoredItem monitoredItem, MonitoredItemNotificationEventArgs e );

  public class MonitoredItemNotificationEventArgs : EventArgs { }

  public class MonitoredItem {
    private readonly ConcurrentQueue<DataValue> _values = new ConcurrentQueue<DataValue>();

    public NodeId StartNodeId { get; set; }
    public uint AttributeId { get; set; }
    public MonitoringMode MonitoringMode { get; set; }
    public int SamplingInterval { get; set; }
    public uint QueueSize { get; set; }
    public bool DiscardOldest { get; set; }

    public event MonitoredItemNotificationEventHandler Notification;

    /// <summary>
    /// The template is ignored, and SamplingInterval, QueueSize and DiscardOldest are never sent to
    /// the server here, unlike the SDK, which passes them as monitoring parameters.
    /// </summary>
    public MonitoredItem( MonitoredItem template ) { }

    public IList<DataValue> DequeueValues() {
      var values = new List<DataValue>();
      while ( _values.TryDequeue( out DataValue value ) ) {
        values.Add( value );
      }
      return values;
    }

    internal void Deliver( DataValue value ) {
      _values.Enqueue( value );
      Notification?.Invoke( this, new MonitoredItemNotificationEventArgs() );
    }
  }
}

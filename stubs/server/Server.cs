// Stand-in for an OPC UA server (the device), not a real one: on a loopback port it speaks the JSON lines of the client
// replacement in stubs/client, offers a None and a SignAndEncrypt/Basic256Sha256 endpoint, holds node values and pushes their changes.
// Usage: OpcUaServer <port> [user:password]; then type `set <nodeId> <JSON value>` lines to create or change a node.
using Opc.Ua;
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Threading;

namespace opcua_server {

  public class Server {
    private const string PolicyUri = "http://opcfoundation.org/UA/SecurityPolicy#";
    private readonly TcpListener _listener;
    private readonly string _credentials;
    private readonly Dictionary<string, JsonNode> _nodes = new Dictionary<string, JsonNode>();
    private readonly Dictionary<StreamWriter, HashSet<string>> _monitors = new Dictionary<StreamWriter, HashSet<string>>();

    public string Url { get; }
    public byte[] Certificate { get; }

    public Server( int port, string credentials ) {
      _credentials = credentials;
      _listener = new TcpListener( IPAddress.Loopback, port );
      _listener.Start();
      Url = $"opc.tcp://127.0.0.1:{( (IPEndPoint)_listener.LocalEndpoint ).Port}";
      using RSA rsa = RSA.Create( 2048 );
      var request = new CertificateRequest( "CN=OPC UA server stand-in", rsa, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1 );
      Certificate = request.CreateSelfSigned( DateTimeOffset.Now.AddDays( -1 ), DateTimeOffset.Now.AddYears( 1 ) ).RawData;
      new Thread( Accept ) { IsBackground = true }.Start();
    }

    public static void Main( string[] args ) {
      var server = new Server( int.Parse( args[0] ), args.Length > 1 ? args[1] : null );
      Console.WriteLine( server.Url );
      Console.WriteLine( Convert.ToBase64String( server.Certificate ) );
      string line;
      while ( ( line = Console.ReadLine() ) != null ) {
        string[] parts = line.Split( ' ', 3 );
        try {
          if ( parts[0] != "set" ) {
            throw new FormatException( line );
          }
          server.Set( parts[1], JsonNode.Parse( parts[2] ) );
        } catch ( Exception ) {
          Console.Error.WriteLine( "usage: set <nodeId> <JSON value>" );
        }
      }
      Thread.Sleep( Timeout.Infinite );
    }

    public JsonNode Get( string node ) {
      lock ( _nodes ) {
        return _nodes.GetValueOrDefault( node );
      }
    }

    /// Creates or changes a node and tells its monitors
    public uint Set( string node, JsonNode value ) {
      lock ( _nodes ) {
        _nodes[node] = value;
        Console.WriteLine( $"{node} = {value.ToJsonString()}" );
        foreach ( var (writer, nodes) in _monitors ) {
          if ( nodes.Contains( node ) ) {
            Push( writer, node, value );
          }
        }
      }
      return StatusCodes.Good;
    }

    private void Accept() {
      while ( true ) {
        TcpClient tcp = _listener.AcceptTcpClient();
        new Thread( () => Serve( tcp ) ) { IsBackground = true }.Start();
      }
    }

    private void Serve( TcpClient tcp ) {
      var reader = new StreamReader( tcp.GetStream() );
      var writer = new StreamWriter( tcp.GetStream() ) { AutoFlush = true };
      lock ( _nodes ) {
        _monitors[writer] = new HashSet<string>();
      }
      try {
        string line;
        while ( ( line = reader.ReadLine() ) != null ) {
          JsonObject reply = Handle( writer, JsonNode.Parse( line ) );
          lock ( writer ) {
            writer.WriteLine( reply.ToJsonString() );
          }
        }
      } catch ( Exception ) {
        // the client is gone or sent what this server does not read
      }
      lock ( _nodes ) {
        _monitors.Remove( writer );
      }
      tcp.Dispose();
    }

    private JsonObject Handle( StreamWriter writer, JsonNode request ) {
      string node = (string)request["node"];
      uint status = StatusCodes.Good;
      lock ( _nodes ) {
        switch ( (string)request["op"] ) {
          case "endpoints":
            // The two endpoints are fixed and returned whatever the request holds. A real OPC UA
            // server's GetEndpoints can filter its list by the profile URIs the client sends.
            var endpoints = new EndpointDescriptionCollection {
              new EndpointDescription { EndpointUrl = Url, SecurityMode = MessageSecurityMode.None, SecurityPolicyUri = PolicyUri + "None" },
              new EndpointDescription { EndpointUrl = Url, SecurityMode = MessageSecurityMode.SignAndEncrypt, SecurityPolicyUri = PolicyUri + "Basic256Sha256", ServerCertificate = Certificate }
            };
            return new JsonObject { ["status"] = status, ["endpoints"] = JsonSerializer.SerializeToNode( endpoints ) };
          case "session":
            if ( _credentials != null && _credentials != $"{request["user"]}:{request["password"]}" ) {
              status = StatusCodes.BadUserAccessDenied;
            }
            break;
          case "monitor":
            _monitors[writer].Add( node );
            if ( _nodes.TryGetValue( node, out JsonNode current ) ) {
              Push( writer, node, current );
            }
            break;
          case "unmonitor":
            _monitors[writer].Remove( node );
            break;
          case "write":
            JsonNode value = request["value"];
            status = !_nodes.TryGetValue( node, out JsonNode old ) ? StatusCodes.BadNodeIdUnknown
              : Kind( old ) != Kind( value ) ? StatusCodes.BadTypeMismatch
              : Set( node, value.DeepClone() );
            break;
        }
      }
      return new JsonObject { ["status"] = status };
    }

    /// The kind of value a node holds: number, string or bool
    private static JsonValueKind Kind( JsonNode value ) {
      // Numbers of any size or sign are one kind here, so writing 1.5 to a node holding 0 passes.
      // A real OPC UA server compares the variable's data type, so a Double written to an Int32
      // node fails with BadTypeMismatch.
      JsonValueKind kind = value?.GetValueKind() ?? JsonValueKind.Null;
      return kind == JsonValueKind.False ? JsonValueKind.True : kind;
    }

    private static void Push( StreamWriter writer, string node, JsonNode value ) {
      lock ( writer ) {
        writer.WriteLine( new JsonObject { ["op"] = "change", ["node"] = node, ["value"] = value.DeepClone() }.ToJsonString() );
      }
    }
  }
}

// Replacement of the OPC UA .NET Standard SDK's client (namespace Opc.Ua), not the SDK: only the members that the agent calls.
// It speaks JSON lines over TCP, without encryption, to the OPC UA server stand-in in stubs/server.
using System;
using System.Collections;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Sockets;
using System.Security.Cryptography.X509Certificates;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using System.Threading;

namespace Opc.Ua {

  public static class Attributes {
    public const uint Value = 13;
  }

  public enum MonitoringMode { Disabled, Sampling, Reporting }

  public enum MessageSecurityMode { Invalid, None, Sign, SignAndEncrypt }

  public static class StatusCodes {
    public const uint Good = 0;
    public const uint BadUnexpectedError = 0x80010000;
    public const uint BadCertificateUntrusted = 0x801A0000;
    public const uint BadUserAccessDenied = 0x801F0000;
    public const uint BadNodeIdInvalid = 0x80330000;
    public const uint BadNodeIdUnknown = 0x80340000;
    public const uint BadTypeMismatch = 0x80740000;
    public const uint BadNotConnected = 0x808A0000;
  }

  public struct StatusCode {
    public uint Code { get; }

    public StatusCode( uint code ) {
      Code = code;
    }

    public static bool IsBad( StatusCode status ) => ( status.Code & 0x80000000 ) != 0;

    public override string ToString() {
      uint code = Code;
      return typeof( StatusCodes ).GetFields().FirstOrDefault( f => (uint)f.GetValue( null ) == code )?.Name ?? $"0x{code:X8}";
    }
  }

  public class StatusCodeCollection : List<StatusCode> { }

  public class DiagnosticInfoCollection : List<string> { }

  public class ServiceResultException : Exception {
    public ServiceResultException( uint code, string message ) : base( $"{new StatusCode( code )}: {message}" ) { }
  }

  /// A node id written as ns=N;s=…, ns=N;i=…, ns=N;g=… or ns=N;b=…; ToString gives back the same text
  public class NodeId {
    private static readonly Regex Notation = new Regex( @"^ns=(\d+);([isgb])=(.+)$" );
    private readonly string _text;

    /// <summary>
    /// Text without the ns= prefix throws in this stub, whereas the SDK's parsing accepts a form
    /// such as i=2258 in namespace 0.
    /// </summary>
    public NodeId( string text ) {
      Match m = Notation.Match( text );
      string id = m.Groups[3].Value;
      bool valid = m.Success && ushort.TryParse( m.Groups[1].Value, out _ ) && m.Groups[2].Value switch {
        "i" => uint.TryParse( id, out _ ),
        "g" => Guid.TryParse( id, out _ ),
        "b" => Convert.TryFromBase64String( id, new byte[id.Length], out _ ),
        _ => true
      };
      if ( !valid ) {
        throw new ServiceResultException( StatusCodes.BadNodeIdInvalid, text );
      }
      _text = text;
    }

    public override string ToString() => _text;
  }

  public class DataValue {
    public object Value { get; set; }
    public StatusCode StatusCode { get; set; }
  }

  public class WriteValue {
    public NodeId NodeId { get; set; }
    public uint AttributeId { get; set; }
    public DataValue Value { get; } = new DataValue();
  }

  public class WriteValueCollection : List<WriteValue> { }

  public static class ClientBase {
    public static void ValidateResponse( ICollection response, ICollection request ) {
      if ( response == null || response.Count != request.Count ) {
        throw new ServiceResultException( StatusCodes.BadUnexpectedError, "the response does not match the request" );
      }
    }

    public static void ValidateDiagnosticInfos( ICollection response, ICollection request ) {
      if ( response != null && response.Count > 0 && response.Count != request.Count ) {
        throw new ServiceResultException( StatusCodes.BadUnexpectedError, "the diagnostics do not match the request" );
      }
    }
  }

  public class ApplicationConfiguration {
    public X509Certificate2Collection TrustedPeerCertificates { get; } = new X509Certificate2Collection();
  }

  public class EndpointConfiguration {
    public static EndpointConfiguration Create( ApplicationConfiguration applicationConfiguration = null ) => new EndpointConfiguration();
  }

  public class EndpointDescription {
    public string EndpointUrl { get; set; }
    public MessageSecurityMode SecurityMode { get; set; }
    public string SecurityPolicyUri { get; set; }
    public byte[] ServerCertificate { get; set; }
  }

  public class EndpointDescriptionCollection : List<EndpointDescription> { }

  public class ConfiguredEndpoint {
    public EndpointDescription Description { get; }

    public ConfiguredEndpoint( object collection, EndpointDescription description, EndpointConfiguration configuration ) {
      Description = description;
    }
  }

  public class AnonymousIdentityToken { }

  public class UserIdentity {
    public string UserName { get; } = "";
    public string Password { get; } = "";

    public UserIdentity( AnonymousIdentityToken token ) { }

    public UserIdentity( string userName, string password ) {
      UserName = userName;
      Password = password;
    }
  }

  public class DiscoveryClient : IDisposable {
    private Uri _uri;

    public static DiscoveryClient Create( Uri uri, EndpointConfiguration configuration ) => new DiscoveryClient { _uri = uri };

    /// <summary>
    /// profileUris is ignored here, and every endpoint the server lists is returned, unlike the
    /// SDK, which uses the profiles to filter the endpoints.
    /// </summary>
    public EndpointDescriptionCollection GetEndpoints( IList<string> profileUris ) {
      using var channel = new Channel( _uri );
      return channel.Call( new JsonObject { ["op"] = "endpoints" } )["endpoints"].Deserialize<EndpointDescriptionCollection>();
    }

    public void Dispose() { }
  }

  /// One TCP connection to the server: each request waits for its reply, data changes are pushed in between
  internal class Channel : IDisposable {
    private readonly TcpClient _tcp;
    private readonly StreamWriter _writer;
    private readonly BlockingCollection<JsonNode> _replies = new BlockingCollection<JsonNode>();

    public event Action<JsonNode> Pushed;

    public bool Connected => !_replies.IsAddingCompleted;

    public Channel( Uri uri ) {
      _tcp = new TcpClient( uri.Host, uri.Port );
      _writer = new StreamWriter( _tcp.GetStream() ) { AutoFlush = true };
      var reader = new StreamReader( _tcp.GetStream() );
      new Thread( () => Read( reader ) ) { IsBackground = true }.Start();
    }

    private void Read( StreamReader reader ) {
      try {
        string line;
        while ( ( line = reader.ReadLine() ) != null ) {
          JsonNode message = JsonNode.Parse( line );
          if ( (string)message["op"] == "change" ) {
            Pushed?.Invoke( message );
          } else {
            _replies.Add( message );
          }
        }
      } catch ( Exception ) {
        // the connection is gone
      }
      _replies.CompleteAdding();
    }

    /// <summary>
    /// The wait for a reply has no time limit here, whereas SDK requests fail once the operation
    /// timeout runs out.
    /// </summary>
    public JsonNode Call( JsonObject request ) {
      lock ( _writer ) {
        _writer.WriteLine( request.ToJsonString() );
        if ( !_replies.TryTake( out JsonNode reply, Timeout.Infinite ) ) {
          throw new ServiceResultException( StatusCodes.BadNotConnected, "the connection is closed" );
        }
        return reply;
      }
    }

    public void Dispose() => _tcp.Dispose();
  }
}

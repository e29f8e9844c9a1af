/*
 * Converts OPC UA data values into gateway protobuf Values according to the property's declared
 * type. It also adds a configured server certificate to the configuration's trust list. Both
 * methods return an Errors value rather than throwing.
 */
using Google.Protobuf.Collections;
using Google.Protobuf.WellKnownTypes;
using Opc.Ua;
using System;
using System.Globalization;
using System.Security.Cryptography.X509Certificates;

namespace opcua_agent {

  public static class Encoder {

    ///Return the gateway value of an OPC UA value of the property's type, or an error
    public static (Value, common_agent.Errors) ToValue( common_agent.DataTypes type, DataValue data ) {
      // A bad status ends the conversion before any cast, and the error names the status.
      if ( StatusCode.IsBad( data.StatusCode ) ) {
        return ( null, new common_agent.Errors( $"OPC UA error: {data.StatusCode}" ) );
      }
      try {
        switch ( type ) {
          // A cast to the wrong runtime type throws InvalidCastException, which the catch below
          // turns into a "does not fit" error.
          case common_agent.DataTypes.Opcuabool:
            return ( Value.ForBool( (bool)data.Value ), null );
          case common_agent.DataTypes.Opcuastring:
            return ( Value.ForString( (string)data.Value ), null );
          case common_agent.DataTypes.Unknown:
            return ( null, new common_agent.Errors( $"Unknown or not supported type {type}" ) );
        }
        // Convert.ChangeType would turn the string "12" into 12 and true into 1, so strings and
        // booleans are rejected for numeric types.
        if ( data.Value is bool || data.Value is string ) {
          throw new InvalidCastException( $"{data.Value} is not a number" );
        }
        // Any type not listed here, double included, is converted as double.
        System.Type numberType = type switch {
          common_agent.DataTypes.Opcuasbyte => typeof( sbyte ), common_agent.DataTypes.Opcuabyte => typeof( byte ),
          common_agent.DataTypes.Opcuai16 => typeof( short ), common_agent.DataTypes.Opcuau16 => typeof( ushort ),
          common_agent.DataTypes.Opcuai32 => typeof( int ), common_agent.DataTypes.Opcuau32 => typeof( uint ),
          common_agent.DataTypes.Opcuai64 => typeof( long ), common_agent.DataTypes.Opcuau64 => typeof( ulong ),
          common_agent.DataTypes.Opcuafloat => typeof( float ), _ => typeof( double ) };
        // ChangeType checks the range and rounds to even. For example, 300 for Opcuabyte throws an
        // OverflowException, which becomes an error, and 2.5 for Opcuai32 becomes 2.
        object number = Convert.ChangeType( data.Value, numberType, CultureInfo.InvariantCulture );
        // The gateway value is always a double, so integers above 2^53, such as large u64 values,
        // can lose precision.
        return ( Value.ForNumber( Convert.ToDouble( number, CultureInfo.InvariantCulture ) ), null );
      } catch ( Exception e ) {
        return ( null, new common_agent.Errors( $"Value {data.Value} does not fit type {type}: {e.Message}" ) );
      }
    }

    ///Trust the optional server certificate of the configuration (base64 DER)
    public static common_agent.Errors PrepareCertificate( ApplicationConfiguration applicationCfg, MapField<string, Value> fields ) {
      // A missing key or an empty string leaves the trust list unchanged and is not an error.
      if ( !fields.TryGetValue( Defaults.ServerCertificateKey, out Value certificate ) || string.IsNullOrEmpty( certificate.StringValue ) ) {
        return null;
      }
      try {
        // Bad base64 or certificate bytes that cannot be loaded come back as an "Invalid server
        // certificate" error. Certificates that load are added to the trust list on every call.
        applicationCfg.TrustedPeerCertificates.Add( X509CertificateLoader.LoadCertificate( Convert.FromBase64String( certificate.StringValue ) ) );
      } catch ( Exception e ) {
        return new common_agent.Errors( $"Invalid server certificate: {e.Message}" );
      }
      return null;
    }
  }
}

using System.Text.Json.Serialization;
using common_agent.warn;

///<summary>Namespace of the OPCUA agent, containing all logic and configurations.</summary>
namespace opcua_agent
{
    ///<summary>Configuration for an OPC UA connection. Supports turning Endpoint to an actual URI.</summary>
    public class Configuration : common_agent.wot.things.IConfig
    {
        ///<summary>OPC UA endpoint, containing an Address and a Port.</summary>
        [JsonPropertyName("endpoint")]
        public Endpoint Endpoint { get; set; }

        ///<summary>OPC UA method of an Application's end-point. Used with SecurityPolicy. One of the following (see Spec V1.03, section 7.15.1)<br></br>
        ///`Anonymous`: No authentication required<br></br>
        ///`SignAndEncrypt`: Requires SecurityPolicy to be `Basic128Rsa15`, `Basic256`, or `Basic256Sha256`. Will require a certificate for an authentication context.<br></br>
        ///See further information on Security here: https://reference.opcfoundation.org/Core/Part2/v104/docs/7.15.1
        ///</summary>
        [JsonPropertyName("securityMethod")]
        public string SecurityMethod { get; set; }

        ///<summary>Policy of an Application's end-point of the message  Used with SecurityMethod. One of the following (see Spec V1.03, section 7.15.1)<br></br>
        ///`Anonymous`: No authentication or authorization required.<br></br>
        ///`None`: No security required.<br></br>
        ///`Basic128Rsa15`: Requires SecurityMethod to be `SignAndEncrypt`.<br></br>
        ///`Basic256`: Requires SecurityMethod to be `SignAndEncrypt`.<br></br>
        ///`Basic256Sha256`: Requires SecurityMethod to be `SignAndEncrypt`.<br></br>
        ///See further information on Security here: https://reference.opcfoundation.org/Core/Part2/v104/docs/7.15.1
        ///</summary>
        [JsonPropertyName("securityPolicy")]
        public string SecurityPolicy { get; set; }

        //<summary>An optional parameter. Define the server certificate this agent uses to authenticate with the specific OPC-UA server.</summary>
        [JsonPropertyName("serverCertificate")]
        public object ServerCertificate { get; set; }

        ///<summary>Implement the necessary fields to validate this Configuration.<summary>
        public string[] RequiredFields() => new[]{
            "endpoint",
            "securityMethod",
            "securityPolicy"
        };
    }
    ///<summary>The OPC UA endpoint, containing an Address and a Port.</summary>
    public struct Endpoint
    {
        ///<summary>IP-address of the OPC UA Server.</summary>
        [JsonPropertyName("address")]
        public string Address { get; set; }

        ///<summary>Port of the OPC UA Server.</summary>
        [JsonPropertyName("port")]
        public int Port { get; set; }

        ///<summary>Convert this Endpoint into an actual URI for easy consumption.</summary>
        public (System.Uri, Errors) AddressAndPortUri()
        {
            // The result is (uri, null) on success and (null, error) when building fails. It is
            // (uri, error) when the URI parses but is not well formed, so callers must check error
            // rather than uri.
            Errors error = null;
            System.Uri uri = null;
            try
            {
                uri = new System.UriBuilder(this.Address)
                 {
                    Port = this.Port,
                }.Uri;
            }
            catch (System.Exception e)
            {
                // A null or unparsable Address lands here and leaves uri null.
                error = new Errors($"Invalid URI: {e.Message}");
            }

            // Runs only when building succeeded. A URI can parse yet still fail this check, and it
            // is then returned alongside the error.
            if (uri != null && !uri.IsWellFormedOriginalString()) {
                error = new Errors($"Invalid URI: The provided address '{uri}' is not allowed");
            }
            return (uri, error);
        }
    }
}

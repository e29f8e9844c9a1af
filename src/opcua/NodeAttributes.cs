using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using common_agent.wot.attributes;
using Opc.Ua;
using Opc.Ua.Client;
using Opc.Ua.Configuration;
using Utils = common_agent.agent.Utils;


///<summary>Namespace of the OPCUA agent, containing all logic and configurations.</summary>
namespace opcua_agent
{
    ///<summary> Describes the mapping of an Azure Thing-Model attributes to OPCUA-Server Address Space.</summary>
    public struct NodeAttributes: IAttributes {
        /// <summary>Identifier of a Node, as defined by the OPCUA-Server. Usually a string-encoded GUID.
        [System.Text.Json.Serialization.JsonPropertyName("identifier")]
        public string Identifier {get;set;}
        /// <summary>Type of an OPCUA-Server node, one of<br></br>
        /// `String`: Node is identifier by a String-like identifier.<br></br>
        /// `Numeric`: Node is a numeric-identifier.<br></br>
        /// `Guid`: Node is a globally-unique identifier.<br></br>
        /// `Opaque`: Node is identifier by a binary encoded string.<br></br>
        /// </summary>
        [System.Text.Json.Serialization.JsonPropertyName("identifier_type")]
        public string Type {get;set;}

        /// <summary> The OPCUA-Server namespace, defaults to 0.</summary>
        [System.Text.Json.Serialization.JsonPropertyName("namespace")]
        public ushort Namespace {get;set;}

        /// <summary> Maps a string-identifier of an OPCUA-Server namespace to it's expected NodeIdentifier sign. Used to construct the namespace-ID String before parsing occurs.</summary>
        private static readonly Dictionary<string, string> Types = new(){
            {"String", "s="},
            {"Numeric", "i="},
            {"Guid", "g="},
            {"Opaque", "b="}
        };

        /// <summary>Implement the necessary fields to validate this set of Attributes.<summary>
        public string[] RequiredFields() => new[]{
            "identifier",
            "identifier_type",
            "namespace"
        };

        /// <summary>Generate an OPCUA NodeID from the given parameters.<summary>
        public NodeId GenerateNodeId() {
            // The lookup is case-sensitive, so "string" is rejected. A null Type throws
            // ArgumentNullException from the dictionary instead of this ServiceResultException.
            if (!Types.TryGetValue(this.Type, out var id)) throw new ServiceResultException(StatusCodes.BadNodeIdInvalid, $"'{this.Type}' is not a valid identifier type");
            // Identifier "42" with Namespace 2 gives ns=2;i=42. Non-numeric text throws
            // FormatException, a value above uint.MaxValue throws OverflowException, and a null
            // Identifier becomes 0.
            if (id.StartsWith("i=", StringComparison.Ordinal)) return new NodeId(Convert.ToUInt32(this.Identifier, CultureInfo.InvariantCulture), this.Namespace);
            if (id.StartsWith("s=", StringComparison.Ordinal)) return new NodeId(this.Identifier, this.Namespace);
            // Requires a parsable GUID text, otherwise throws FormatException.
            if (id.StartsWith("g=", StringComparison.Ordinal)) return new NodeId(new Guid(this.Identifier), this.Namespace);
            // The Identifier must be Base64 text. The decoded bytes form the opaque identifier.
            if (id.StartsWith("b=", StringComparison.Ordinal)) return new NodeId(Convert.FromBase64String(this.Identifier), this.Namespace);
            // Reached only if Types gains a prefix with no branch above, so any new entry there
            // needs a branch here.
            throw new ServiceResultException(StatusCodes.BadNodeIdInvalid, "invalid node id");
        }
    }
}

using CommandLine;
using CommandLine.Text;
using YamlDotNet.Serialization;

namespace opcua_agent
{
    ///<summary>Specifies the command-line interface helptext for OPCUAAgent.</summary>
    internal class OpcuaOptions : common_agent.agent.arguments.RequiredArguments
    {
        ///<summary>An optional parameter. Determines if an shared certificate for multiple agents should be used. Deprecated.</summary>
        [Option('s', "shared-cert", Required = false, HelpText = "Determines if an shared certificate for multiple agents should be used. Deprecated: This option is deprecated")]
        [YamlMember(Alias = "shared-cert")]
        public bool? IsCertificateShared { get; set; }

        ///<summary>An optional parameter. Determines if SHA1 signed certificates should be rejected.</summary>
        [Option('x', "reject-sha1", Required = false, HelpText = "Explicitly reject SHA1 signed certificates")]
        [YamlMember(Alias = "reject-sha1")]
        public bool? RejectSha1SignedCerts { get; set; }

        ///<summary>An optional parameter. Determines if untrusted certificates should automatically be accepted.</summary>
        [Option('n', "accept-untrusted", Required = false, HelpText = "Explicitly auto accept untrusted certificates. This option will suppress BadCertificateUntrusted, BadCertificateTimeInvalid, and BadCertificateHostNameInvalid errors")]
        [YamlMember(Alias = "accept-untrusted")]
        public bool? AcceptUntrustedCerts { get; set; }

        ///<summary>An optional parameter. Determines the path to a folder of one or multiple certificates to be added to the agents trust store.</summary>
        [Option('p', "trusted-certs", HelpText = "Path to folder with trusted certificates. All files in this path will be transferred to the Trusted Store")]
        [YamlMember(Alias = "trusted-certs")]
        public string CustomTrustedCertsPath { get; set; }

        ///<summary>An optional parameter. Trace value update ACKs between agent and IoTHub.</summary>
        [Option('z', "trace-acks", Required = false, HelpText = "Trace value update ACKs between agent and IoTHub")]
        [YamlMember(Alias = "trace-acks")]
        public bool? TraceAcks { get; set; }
    }
}

/*
 * Collects the constants the agent shares: the agent type tag, the configuration key names and
 * default security values, two patterns for checking node id text, and the error instances
 * returned by lookups such as the device cache.
 */
using System.Text.RegularExpressions;
using common_agent;

namespace opcua_agent
{
    public static class Defaults
    {
        public const string AgentType = "opc.ua";
        public const string IntervalKey = "interval";
        public const string UrlKey = "url";
        public const string SecurityPolicyKey = "securityPolicy";
        /// <summary>
        /// The key text differs from the constant's name: the mode is read under securityMethod.
        /// </summary>
        public const string SecurityModeKey = "securityMethod";
        public const string ApplicationConfigurationKey = "ApplicationConfiguration";
        public const string UsernameKey = "username";
        public const string PasswordKey = "password";
        public const string NamespaceKey = "namespace";
        public const string SecurityPolicyDefaultValue = "None";
        public const string SecurityModeDefaultValue = "None";
        public const string ServerCertificateKey = "serverCertificate";

        /// <summary>
        /// Matches a complete node id with a namespace index, e.g. "ns=2;i=1001" or
        /// "ns=3;s=Temp.Sensor"; the s= branch accepts any text, including spaces and semicolons,
        /// up to the end.
        /// </summary>
        public static readonly Regex FullNodeIdRegex = new Regex(@"^ns=\d+;(i=\d+|s=.+|g=\S+|b=\S+)$");
        /// <summary>
        /// Same identifier forms without the ns= prefix, so "i=85" matches but "ns=0;i=85" does
        /// not.
        /// </summary>
        public static readonly Regex PartialNodeIdRegex = new Regex(@"^(i=\d+|s=.+|g=\S+|b=\S+)$");

        /// <summary>
        /// These are single shared instances; the cache returns these same objects rather than
        /// building new ones.
        /// </summary>
        public readonly static Errors ErrNotFound = new Errors("not found");
        public readonly static Errors ErrAlreadyExists = new Errors("already exists");
        public readonly static Errors ErrBuildNodeId = new Errors("Impossible to build node id");
        public readonly static Errors ErrDeviceDisconnected = new Errors("Device is disconnected");
        public readonly static Errors ErrConfigNotFound = new Errors("Configuration not found");
        public readonly static Errors ErrConfigEmpty = new Errors("Empty configuration");
        public readonly static Errors ErrIntervalKeyNotFound = new Errors("Interval not found");
        public readonly static Errors ErrUrlKeyNotFound = new Errors("URL not found");
        public readonly static Errors ErrSecurityPolicyKeyNotFound = new Errors("Security policy not found");
        public readonly static Errors ErrSecurityModeKeyNotFound = new Errors("Security mode not found");
        public readonly static Errors ErrNamespaceKeyNotFound = new Errors("Namespace not found");
    }
}

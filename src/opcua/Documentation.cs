using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace opcua_agent
{
    ///<summary> Describes the Documentation helper class for OPCUAAgent.</summary>
    internal static class Documentation
    {
        ///<summary>Specifies the folders that support clean searching.</summary>
        private const string Directory = "opcua_agent._docs";

        ///<summary>Specifies the files under the Directory.</summary>
        private static readonly List<string> Files = new()
        {
            "about-agent.md",
            "compatibility.md",
            "device-settings.md",
            "how-to-execute.md"
        };

        ///<summary>Loads the descriptions from files under ~/OPCUA/_docs/*.md.</summary>
        public static IEnumerable<string> LoadContents()
        {
            var assembly = System.Reflection.Assembly.GetExecutingAssembly();
            var mdOutput = new List<string>();
            foreach (var stream in Files
                                     .Select(src => assembly.GetManifestResourceStream($"{Directory}.{src}"))
                                     .Where(stream => stream != null))
            {
                using var file = new StreamReader(stream);
                // Blocks on the async read. A read failure surfaces wrapped in an
                // AggregateException.
                mdOutput.Add(file.ReadToEndAsync().Result);

            }

            return mdOutput;
        }
    }
}

using System.Globalization;

namespace opcua_agent {

  public static class Validator {

    ///Return true if the property name is already written as a node id
    public static bool HasNodeIdNotation( string name ) {
      string lowerName = name.ToLower( CultureInfo.InvariantCulture );
      return Defaults.FullNodeIdRegex.Match( lowerName ).Success || Defaults.PartialNodeIdRegex.Match( lowerName ).Success;
    }
  }
}

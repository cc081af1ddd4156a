using System.Reflection;
using UnityEngine;

/// <summary>
/// What this build is: the application version and the source revision it was built from.
/// </summary>
public static class GameInstanceBuildData
{
    public static readonly string versionString = Application.version;

    /// <summary>
    /// The short revision the build tools stamp after '+' in the informational version, or "dev" when none was stamped.
    /// </summary>
    public static readonly string versionHash = ReadVersionHash();

    private static string ReadVersionHash()
    {
        AssemblyInformationalVersionAttribute attribute = typeof(GameInstanceBuildData).Assembly.GetCustomAttribute<AssemblyInformationalVersionAttribute>();
        int plus = attribute != null ? attribute.InformationalVersion.IndexOf('+') : -1;
        if (plus < 0)
        {
            return "dev";
        }
        string hash = attribute.InformationalVersion.Substring(plus + 1);
        return hash.Length > 7 ? hash.Substring(0, 7) : hash;
    }
}

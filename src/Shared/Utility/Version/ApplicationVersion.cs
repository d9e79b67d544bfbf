/*
 * Reports the running program's version: the entry assembly's informational version, else its
 * assembly version, using this assembly when there is no entry assembly.
 */
using System.Reflection;

namespace Shared.Utility.Version;

/// <summary>The version of the running client.</summary>
public class ApplicationVersion
{
    public string Version { get; private init; }

    public static ApplicationVersion Current()
    {
        var assembly = Assembly.GetEntryAssembly() ?? typeof(ApplicationVersion).Assembly;
        var version = assembly.GetCustomAttribute<AssemblyInformationalVersionAttribute>()?.InformationalVersion
                      ?? assembly.GetName().Version?.ToString();
        // Drops everything from the first '+', so "1.2.3+abc" gives "1.2.3"; null when neither
        // version exists.
        return version == null ? null : new ApplicationVersion { Version = version.Split('+')[0] };
    }
}

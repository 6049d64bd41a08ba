/*
 * Reads the version once, on first use: the informational version up to its first '+' (1.2.0+abc
 * gives 1.2.0), else the assembly version, else "0.0.0".
 */
using System.Reflection;

namespace NorveRio.Pos.Desktop;

public static class AppVersion
{
    public static string Current { get; } = ReadFromAssembly();

    private static string ReadFromAssembly()
    {
        var informational = Assembly.GetExecutingAssembly()
            .GetCustomAttribute<AssemblyInformationalVersionAttribute>()
            ?.InformationalVersion;

        if (!string.IsNullOrEmpty(informational))
        {
            return informational.Split('+')[0];
        }

        return Assembly.GetExecutingAssembly().GetName().Version?.ToString() ?? "0.0.0";
    }
}

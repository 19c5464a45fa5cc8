using System.Reflection;

namespace TachoCardBridge;

/// <summary>
/// The Valvidor GPS API key, resolved once. It is read from this assembly's own metadata
/// (<c>&lt;AssemblyMetadata Key="ValvidorGpsApiKey"&gt;</c>); an empty or missing value yields null.
/// </summary>
public static class BuildConfig
{
    /// <summary>
    /// Resolved at most once per process and shared by all threads; a failed or blank read stays
    /// null for the life of the process.
    /// </summary>
    private static readonly Lazy<string?> _apiKey = new(() => Read("ValvidorGpsApiKey"), true);

    public static string? ValvidorGpsApiKey => _apiKey.Value;

    private static string? Read(string key)
    {
        try
        {
            var value = typeof(BuildConfig).Assembly
                .GetCustomAttributes<AssemblyMetadataAttribute>()
                .FirstOrDefault(a => a.Key == key)?.Value;
            return string.IsNullOrWhiteSpace(value) ? null : value;
        }
        catch
        {
            return null;
        }
    }
}

/*
 * Holds the plugin's constant identifier, display name and version strings as compile-time values.
 */
namespace SimpleHQ;

public static class PluginInfo
{
    public const string Guid = "local.simplehq";
    public const string Name = "SimpleHQ";
    public const string Version = "0.4.20";
}

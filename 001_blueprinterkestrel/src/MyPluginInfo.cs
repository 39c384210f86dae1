/*
 * Identity constants passed to BepInPlugin and used as the Harmony id.
 */
namespace blueprinter.kestrel;

public static class MyPluginInfo
{
    public const string PLUGIN_GUID = "blueprinter.kestrel";
    public const string PLUGIN_NAME = "FQ-106";
    public const string PLUGIN_VERSION = "2.2.0";
}

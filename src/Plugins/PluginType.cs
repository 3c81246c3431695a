/*
 * Two plugin kinds with fixed values: Command is 0 and Theme is 1.
 */
namespace ReSI.Plugins
{
    public enum PluginType
    {
        Command = 0,
        Theme = 1
    }
}

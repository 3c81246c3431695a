/*
 * Three proxy choices, with NoProxy first and so the default value 0.
 */
namespace ReSI.SSH
{
    public enum SshProxyTypes
    {
        NoProxy,
        SystemProxy,
        ConfiguredProxy
    }
}

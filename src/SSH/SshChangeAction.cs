/*
 * Whether a change adds or removes; Add is 0 and Remove is 1.
 */
namespace ReSI.SSH
{
    public enum SshChangeAction
    {
        Add,
        Remove
    }
}

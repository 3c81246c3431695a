/*
 * A pre-shared key that reuses the passphrase's encrypted storage unchanged.
 */
namespace ReSI.L2TP
{
    public class L2tpPsk : L2tpPassphrase
    {
    }
}

/*
 * API versions in ascending order, with implicit values counting up from Version10 at 0.
 */
namespace ReSI.SSH
{
    public enum ApiVersion
    {
        Version10,
        Version11,
        Version12,
        Version54,
        Version55,
        Version60,
        Version61,
        Version70,
        Version71,
        Version72,
        Version73
    }
}

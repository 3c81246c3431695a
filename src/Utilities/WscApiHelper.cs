using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;

namespace ReSI.Utilities
{
    /// <summary>
    /// The Windows security center's view of this computer: firewall, automatic updates and virus
    /// protection.
    /// </summary>
    public static class WscApiHelper
    {
        private const int HealthGood = 0;

        private static readonly Dictionary<int, string> Providers = new Dictionary<int, string>
        {
            { 1, "Firewall" },
            { 2, "Automatic updates" },
            { 4, "Antivirus" }
        };

        public static bool IsHealthy() => !Unhealthy().Any();

        /// <summary>
        /// The providers that are not healthy, for the error message.
        /// </summary>
        public static string ErrorString() => string.Join(", ", Unhealthy());

        private static IEnumerable<string> Unhealthy()
        {
            foreach (var provider in Providers)
            {
                if (WscGetSecurityProviderHealth(provider.Key, out var health) != 0 || health != HealthGood)
                    yield return provider.Value;
            }
        }

        [DllImport("wscapi.dll")]
        private static extern int WscGetSecurityProviderHealth(int providers, out int health);
    }
}

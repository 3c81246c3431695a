using System;
using Microsoft.Win32;
using ReSI.Models;

namespace ReSI
{
    public static class RegistryHelper
    {
        /// <summary>
        /// A machine-wide switch: a DWORD (non-zero is true) or a text "true"/"false"; null when the
        /// value is missing or unreadable.
        /// </summary>
        public static bool? GetBool(RegistryKey root, string path, string name)
        {
            try
            {
                using (var key = root.OpenSubKey(path))
                {
                    var value = key?.GetValue(name);
                    switch (value)
                    {
                        case int number:
                            return number != 0;
                        case string text when bool.TryParse(text, out var flag):
                            return flag;
                        case string text when int.TryParse(text, out var number):
                            return number != 0;
                        default:
                            return null;
                    }
                }
            }
            catch (Exception ex)
            {
                Logging.Debug("Unable to read registry value " + name, ex);
                return null;
            }
        }
    }
}

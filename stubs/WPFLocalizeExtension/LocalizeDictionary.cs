// Stand-in for the WPFLocalizeExtension library, written from the program's callers: the culture
// the texts are shown in. Setting it sets the UI culture that the resources are read in.
using System.Collections.Generic;
using System.Globalization;
using System.Threading;
using WPFLocalizeExtension.Providers;

namespace WPFLocalizeExtension.Providers
{
    public class ResxLocalizationProvider
    {
        /// <summary>
        /// The cultures texts are looked up in, in order.
        /// </summary>
        public List<CultureInfo> SearchCultures { get; set; } = new List<CultureInfo>();
    }
}

namespace WPFLocalizeExtension.Engine
{
    public class LocalizeDictionary
    {
        private CultureInfo _culture = Thread.CurrentThread.CurrentUICulture;

        public static LocalizeDictionary Instance { get; } = new LocalizeDictionary();

        public ResxLocalizationProvider DefaultProvider { get; } = new ResxLocalizationProvider();

        public CultureInfo Culture
        {
            get => _culture;
            set
            {
                _culture = value;
                Thread.CurrentThread.CurrentUICulture = value;
                CultureInfo.DefaultThreadCurrentUICulture = value;
            }
        }
    }
}

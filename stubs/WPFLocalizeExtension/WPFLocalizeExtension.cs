// Stand-in for the WPFLocalizeExtension package, which is not served here: only the members that
// MapDrive calls. A localized value is asked of the provider set as the default.
using System.Globalization;
using System.Windows;

namespace WPFLocalizeExtension.Providers
{
    public interface ILocalizationProvider
    {
        /// <summary>
        /// The value of a key ("Assembly:Dictionary:Key") in the given culture, or null.
        /// </summary>
        object GetLocalizedObject(string key, DependencyObject target, CultureInfo culture);
    }
}

namespace WPFLocalizeExtension.Engine
{
    using WPFLocalizeExtension.Providers;

    public class LocalizeDictionary
    {
        private static readonly LocalizeDictionary instance = new LocalizeDictionary();

        public static LocalizeDictionary Instance
        {
            get { return instance; }
        }

        public CultureInfo Culture { get; set; }

        public ILocalizationProvider DefaultProvider { get; private set; }

        public static void SetDefaultProvider(DependencyObject obj, ILocalizationProvider provider)
        {
            instance.DefaultProvider = provider;
        }

        /// <summary>
        /// Values are not cached here, so there is nothing to turn off.
        /// </summary>
        public static void SetDisableCache(DependencyObject obj, bool value)
        {
        }
    }
}

namespace WPFLocalizeExtension.Extensions
{
    using WPFLocalizeExtension.Engine;

    public class LocExtension
    {
        public static T GetLocalizedValue<T>(string key)
        {
            LocalizeDictionary dictionary = LocalizeDictionary.Instance;
            if (dictionary.DefaultProvider == null)
                return default(T);
            object value = dictionary.DefaultProvider.GetLocalizedObject(key, null, dictionary.Culture ?? CultureInfo.CurrentUICulture);
            return value is T ? (T)value : default(T);
        }
    }
}

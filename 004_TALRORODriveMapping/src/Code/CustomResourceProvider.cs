/*
 * Splits a localization key into assembly, dictionary and entry names. It uses the assembly if it
 * is already loaded, or loads it by name. It then picks the embedded .resources stream whose name
 * ends with that dictionary and reads the entry for the requested culture through a
 * ResourceManager.
 */
using System;
using System.Globalization;
using System.Linq;
using System.Reflection;
using System.Resources;
using System.Windows;
using WPFLocalizeExtension.Providers;

namespace TALRORO.DriveMapping.Code
{
    /// <summary>
    /// Resolves "Assembly:Dictionary:Key" from the Dictionary resources compiled into Assembly,
    /// e.g. "LiveFileStream:TextResx:SysTitle"; a dictionary that is not there falls back to
    /// TextResx.
    /// </summary>
    public class CustomResourceProvider : ILocalizationProvider
    {
        public object GetLocalizedObject(string key, DependencyObject target, CultureInfo culture)
        {
            string[] parts = key.Split(':');
            if (parts.Length != 3)
                return null;
            // An assembly not yet in the app domain is loaded by name; a name that cannot be found
            // makes Assembly.Load throw rather than give null.
            Assembly assembly = AppDomain.CurrentDomain.GetAssemblies().FirstOrDefault(a => a.GetName().Name == parts[0]) ?? Assembly.Load(parts[0]);
            string baseName = FindResource(assembly, parts[1]) ?? FindResource(assembly, "TextResx");
            if (baseName == null)
                return null;
            return new ResourceManager(baseName, assembly).GetObject(parts[2], culture);
        }

        private static string FindResource(Assembly assembly, string dictionary)
        {
            // The match ignores case and needs a dot before the dictionary name, so "MyTextResx"
            // is not taken for TextResx; when several names match, the first listed wins.
            string name = assembly.GetManifestResourceNames().FirstOrDefault(n => n.EndsWith("." + dictionary + ".resources", StringComparison.OrdinalIgnoreCase));
            // ResourceManager wants the base name, so "App.Lang.TextResx.resources" becomes
            // "App.Lang.TextResx".
            return name == null ? null : name.Substring(0, name.Length - ".resources".Length);
        }
    }
}

using System.Diagnostics;
using System.Globalization;
using System.Resources;

namespace MelvaTix.WordAddIn
{
    /// <summary>
    /// Reads texts from a ResourceManager; a name with no text is traced and shown as itself.
    /// </summary>
    internal static class ResourceText
    {
        internal static string Get(ResourceManager manager, string name)
        {
            return Get(manager, name, null);
        }

        internal static string Get(ResourceManager manager, string name, CultureInfo culture)
        {
            string text = manager.GetString(name, culture);
            if (!string.IsNullOrEmpty(text)) { return text; }
            Trace.WriteLine("MelvaTix: the resource '" + name + "' has no text; showing its name instead.");
            return name;
        }

        internal static string Format(ResourceManager manager, string name, params object[] args)
        {
            return string.Format(CultureInfo.CurrentCulture, Get(manager, name), args);
        }
    }
}

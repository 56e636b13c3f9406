/*
 * Maps ribbon control ids to the text Office shows for them, with one table each for labels,
 * screentips and supertips. Each table entry holds a function rather than a string, so the text is
 * read from the resources at every lookup. A lookup for an id with no entry writes a trace line
 * naming the callback and returns the id itself, so a gap shows on the ribbon instead of an empty
 * control.
 */
using System.Diagnostics;

namespace MelvaTix.WordAddIn
{
    /// <summary>
    /// The words the ribbon's controls show, looked up by control id.
    /// </summary>
    internal static class RibbonLabels
    {
        internal const string RibbonResourceName = "MelvaTix.WordAddIn.Ribbon.xml";

        internal static string VersionText
        {
            get
            {
                try
                {
                    System.Version version = typeof(RibbonLabels).Assembly.GetName().Version;
                    return version == null ? "" : version.ToString(3);
                }
                catch (System.Exception) { return ""; }
            }
        }

        /// <summary>
        /// The ids each table covers, exposed so they can be checked against the ids the ribbon XML
        /// uses.
        /// </summary>
        internal static System.Collections.Generic.ICollection<string> LabelledIds { get { return Labels.Keys; } }
        internal static System.Collections.Generic.ICollection<string> ScreentippedIds { get { return Screentips.Keys; } }
        internal static System.Collections.Generic.ICollection<string> SupertippedIds { get { return Supertips.Keys; } }

        /// <summary>
        /// The callback name passed along is used only in the trace message for a missing entry.
        /// </summary>
        internal static string LabelFor(string id) { return WordFor(Labels, "getLabel", id); }
        internal static string ScreentipFor(string id) { return WordFor(Screentips, "getScreentip", id); }
        internal static string SupertipFor(string id) { return WordFor(Supertips, "getSupertip", id); }

        /// <remarks>
        /// A miss is not silent: it is traced, and the control's id is shown instead.
        /// </remarks>
        static string WordFor(System.Collections.Generic.IDictionary<string, System.Func<string>> words, string callback, string id)
        {
            // An empty id, as IdOf gives for a null control, answers "" without tracing.
            if (string.IsNullOrEmpty(id)) return "";
            System.Func<string> word;
            // The function is run on every call, so the text follows the resources at that moment.
            if (words.TryGetValue(id, out word)) return word();
            Trace.WriteLine("MelvaTix: the ribbon control '" + id + "' has no " + callback + " entry in RibbonLabels; showing its id instead.");
            // For example, a control "ExportButton" with no label entry is traced and labelled
            // "ExportButton".
            return id;
        }

        /// <summary>
        /// Ordinal keys, so ids must match the ribbon XML in exact case.
        /// </summary>
        private static readonly System.Collections.Generic.IDictionary<string, System.Func<string>> Labels =
            new System.Collections.Generic.Dictionary<string, System.Func<string>>(System.StringComparer.Ordinal)
            {
                { "MelvaTixTab", () => Strings.ProductName },
                { "TogglePane", () => Strings.RibbonToggleLabel },
                { "MelvaTixHelpGroup", () => Strings.RibbonHelpGroupLabel },
                { "AboutButton", () => Strings.RibbonAboutLabel }
            };

        /// <summary>
        /// Only two controls have screentips; the tab and the group are not listed here.
        /// </summary>
        private static readonly System.Collections.Generic.IDictionary<string, System.Func<string>> Screentips =
            new System.Collections.Generic.Dictionary<string, System.Func<string>>(System.StringComparer.Ordinal)
            {
                { "TogglePane", () => Strings.RibbonToggleScreentip },
                { "AboutButton", () => Strings.RibbonAboutScreentip }
            };

        private static readonly System.Collections.Generic.IDictionary<string, System.Func<string>> Supertips =
            new System.Collections.Generic.Dictionary<string, System.Func<string>>(System.StringComparer.Ordinal)
            {
                { "TogglePane", () => Strings.RibbonToggleSupertip },
                { "AboutButton", () => Strings.RibbonAboutSupertip }
            };
    }
}

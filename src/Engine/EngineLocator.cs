using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Microsoft.Win32;

namespace MelvaTix.WordAddIn.Engine
{
    public enum EngineReadiness { Ready, Missing, TooOld }

    /// <summary>
    /// One product's engine as the About dialog lists it.
    /// </summary>
    public class EngineAvailability
    {
        public string Product { get; internal set; }
        public EngineReadiness Readiness { get; internal set; }
        /// <summary>The installed version, or null.</summary>
        public string Version { get; internal set; }
        public string Minimum { get; internal set; }
    }

    /// <summary>
    /// Which product a model belongs to, and where that product's engine is installed: an
    /// installer writes Path and Version under HKCU\Software\MelvaTix\Engines\&lt;product&gt;.
    /// </summary>
    public static class EngineLocator
    {
        /// <summary>The first engine version that makes batch reports.</summary>
        internal const string Minimum = "2.0";

        private const string EnginesKey = @"Software\MelvaTix\Engines\";

        private static readonly Dictionary<string, string> Products =
            new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase) { { ".mdl", "Frame" } };

        public static string ProductForExtension(string path)
        {
            string product;
            return path != null && Products.TryGetValue(Path.GetExtension(path), out product) ? product : null;
        }

        public static bool IsSupportedModel(string path)
        {
            return ProductForExtension(path) != null;
        }

        /// <summary>The engine program for the model, or null when none is installed.</summary>
        public static string Locate(string modelPath)
        {
            string product = ProductForExtension(modelPath);
            string version;
            return product == null ? null : Installed(product, out version);
        }

        public static IList<EngineAvailability> Survey()
        {
            List<EngineAvailability> engines = new List<EngineAvailability>();
            foreach (string product in Products.Values.Distinct())
            {
                string version;
                string program = Installed(product, out version);
                engines.Add(new EngineAvailability
                {
                    Product = product,
                    Readiness = program == null ? EngineReadiness.Missing
                              : IsCapable(version) ? EngineReadiness.Ready : EngineReadiness.TooOld,
                    Version = program == null ? null : version,
                    Minimum = Minimum
                });
            }
            return engines;
        }

        /// <summary>
        /// The product's engine program, or null when it has no entry or its file is gone.
        /// </summary>
        internal static string Installed(string product, out string version)
        {
            version = null;
            using (RegistryKey key = Registry.CurrentUser.OpenSubKey(EnginesKey + product))
            {
                if (key == null) { return null; }
                string program = key.GetValue("Path") as string;
                if (string.IsNullOrEmpty(program) || !File.Exists(program)) { return null; }
                version = key.GetValue("Version") as string;
                return program;
            }
        }

        /// <summary>An unreadable version counts as too old.</summary>
        internal static bool IsCapable(string version)
        {
            Version installed;
            return Version.TryParse(version, out installed) && installed >= new Version(Minimum);
        }
    }
}

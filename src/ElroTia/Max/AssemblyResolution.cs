using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;

namespace ElroTia.Max
{
    /// <summary>
    /// Resolves the plugin's private dependencies from the plugin's own folder
    /// when the host cannot bind them. The handler is wired on
    /// AppDomain.AssemblyResolve by the module initializer.
    /// </summary>
    internal static class AssemblyResolution
    {
        internal static readonly string[] PrivateAssemblies =
        {
            "System.Memory", "System.Buffers", "System.Numerics.Vectors",
            "System.Runtime.CompilerServices.Unsafe",
            "System.Threading.Tasks.Extensions", "Microsoft.Bcl.AsyncInterfaces",
            "System.Text.Encoding.CodePages", "SharpCompress",
            "Newtonsoft.Json", "Microsoft.Web.WebView2.Core",
            "Microsoft.Web.WebView2.WinForms", "Microsoft.Web.WebView2.Wpf",
        };

        private static readonly HashSet<string> Names =
            new HashSet<string>(PrivateAssemblies, StringComparer.OrdinalIgnoreCase);

        private static readonly object Gate = new object();
        private static readonly List<string> Events = new List<string>();
        internal static IReadOnlyList<string> Resolved
        {
            // ToArray hands out a snapshot, so callers can enumerate it without the lock while the
            // handler keeps appending.
            get { lock (Gate) { return Events.ToArray(); } }
        }
        private static bool _installed;

        /// <summary>
        /// Runs when this module is loaded.
        /// </summary>
        [ModuleInitializer]
        internal static void Initialize() { Install(); }

        /// <summary>Idempotent.</summary>
        internal static void Install()
        {
            // The flag is set under the lock, so a second call returns before subscribing and the
            // handler is never attached twice.
            lock (Gate) { if (_installed) return; _installed = true; }
            AppDomain.CurrentDomain.AssemblyResolve += OnResolve;
        }

        /// <summary>The folder holding this assembly, or an empty string
        /// when it cannot be determined.</summary>
        private static string PluginFolder()
        {
            try
            {
                var location = typeof(AssemblyResolution).Assembly.Location;
                return string.IsNullOrEmpty(location)
                    ? "" : Path.GetDirectoryName(location) ?? "";
            }
            catch { return ""; }
        }

        private static Assembly OnResolve(object sender, ResolveEventArgs args)
        {
            // An exception thrown from a resolve handler would surface in the failing load, so any
            // error is reported as not found.
            try
            {
                var folder = PluginFolder();
                // Without a folder, Path.Combine would yield a bare file name resolved against the
                // current directory, so resolution is declined instead.
                if (folder.Length == 0) return null;

                var requested = new AssemblyName(args.Name);
                var found = ResolveFrom(folder, requested);
                // Only successful resolutions are recorded; a request without a version shows an
                // empty version.
                if (found != null) lock (Gate)
                    Events.Add(requested.Name + " " + requested.Version
                        + " -> " + found.GetName().Version);
                return found;
            }
            catch { return null; }
        }

        /// <summary>
        /// Only list-assemblies, only adjacent, only when what's there is at
        /// least as new as what's asked and carries the requested public-key
        /// token; an already loaded matching copy is returned instead of
        /// loading it again. Returns null when nothing suitable is on disk.
        /// </summary>
        internal static Assembly ResolveFrom(string folder, AssemblyName requested)
        {
            // Names ignores case, so a request for "newtonsoft.json" matches.
            if (requested.Name == null || !Names.Contains(requested.Name)) return null;

            // resource assemblies are never resolved here
            if (requested.Name.EndsWith(".resources", StringComparison.OrdinalIgnoreCase)) return null;

            var path = Path.Combine(folder, requested.Name + ".dll");
            if (!File.Exists(path)) return null;

            AssemblyName onDisk;
            // GetAssemblyName reads the identity without loading the file and throws for a file
            // that is not an assembly.
            try { onDisk = AssemblyName.GetAssemblyName(path); }
            catch { return null; }

            if (!string.Equals(onDisk.Name, requested.Name, StringComparison.OrdinalIgnoreCase)) return null;

            // newer-or-equal is fine; never hand back an ancestor
            if (requested.Version != null && onDisk.Version != null
                && onDisk.Version < requested.Version) return null;

            // a mismatched public-key token is refused
            var wantedToken = requested.GetPublicKeyToken();
            // A request with no token skips this check, so a file with any token, or none, passes.
            if (wantedToken != null && wantedToken.Length > 0)
            {
                var diskToken = onDisk.GetPublicKeyToken();
                if (diskToken == null
                    || !wantedToken.SequenceEqual(diskToken)) return null;
            }

            // an already loaded copy with the same name, version and token is reused
            foreach (var loaded in AppDomain.CurrentDomain.GetAssemblies())
            {
                // Loading the same identity a second time from a path gives distinct types, so a
                // copy already present is reused instead.
                var have = loaded.GetName();
                if (string.Equals(have.Name, onDisk.Name, StringComparison.OrdinalIgnoreCase)
                    && have.Version == onDisk.Version
                    && have.GetPublicKeyToken() != null && onDisk.GetPublicKeyToken() != null
                    && have.GetPublicKeyToken().SequenceEqual(onDisk.GetPublicKeyToken()))
                    return loaded;
            }

            return Assembly.LoadFrom(path);
        }
    }
}

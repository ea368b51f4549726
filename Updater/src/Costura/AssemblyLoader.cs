/*
 * Resolves assemblies the runtime cannot find by loading them from manifest resources embedded in
 * the executing assembly. Attach hooks ResolveAssembly to AppDomain.AssemblyResolve once. Each
 * request is checked against three sources in turn: a cache of names that failed before, the
 * assemblies already loaded in the domain (matched by simple name and culture), and the resource
 * map built in the static constructor. Map keys are lowercase simple names, with a culture prefix
 * for satellite assemblies. Resources whose names end in ".compressed" are inflated into memory
 * before Assembly.Load, and names that no resource matches are cached so later requests return
 * null at once.
 */
using System;
using System.IO;
using System.IO.Compression;
using System.Reflection;
using System.Collections.Generic;
using System.Threading;

namespace Costura
{
    static class AssemblyLoader
    {
        /// <summary>
        /// Guards nullCache, because AssemblyResolve can be raised on several threads at once.
        /// </summary>
        static Object nullCacheLock = new object();

        /// <summary>
        /// Full request names (e.Name) that no embedded resource matched; only membership is
        /// checked, and the value is only ever set to true.
        /// </summary>
        static Dictionary<string, bool> nullCache = new Dictionary<string, bool>();

        /// <summary>
        /// Maps a lowercase simple name, prefixed with a culture name for satellite assemblies, to
        /// a manifest resource name; it is filled once in the static constructor.
        /// </summary>
        static Dictionary<string, string> assemblyNames = new Dictionary<string, string>();

        /// <summary>
        /// Uses the same keys as assemblyNames, mapped to resources whose bytes are passed to
        /// Assembly.Load as symbol data next to the image.
        /// </summary>
        static Dictionary<string, string> symbolNames = new Dictionary<string, string>();

        /// <summary>
        /// Is 0 until Attach first runs and 1 afterwards; it is an int so Interlocked.Exchange can
        /// switch it atomically.
        /// </summary>
        static int isAttached;

        static AssemblyLoader()
        {
            // Keys match what ReadFromEmbeddedResources builds: the culture name, a dot, then the
            // lowercase simple name, e.g. "de" + "." + "microsoft.win32.taskscheduler.resources".
            assemblyNames.Add("de.microsoft.win32.taskscheduler.resources", "costura.de.microsoft.win32.taskscheduler.resources.dll.compressed");
            assemblyNames.Add("es.microsoft.win32.taskscheduler.resources", "costura.es.microsoft.win32.taskscheduler.resources.dll.compressed");
            assemblyNames.Add("fr.microsoft.win32.taskscheduler.resources", "costura.fr.microsoft.win32.taskscheduler.resources.dll.compressed");
            assemblyNames.Add("it.microsoft.win32.taskscheduler.resources", "costura.it.microsoft.win32.taskscheduler.resources.dll.compressed");
            assemblyNames.Add("jetbrains.annotations", "costura.jetbrains.annotations.dll.compressed");
            assemblyNames.Add("microsoft.win32.taskscheduler", "costura.microsoft.win32.taskscheduler.dll.compressed");
            assemblyNames.Add("ndesk.options", "costura.ndesk.options.dll.compressed");
            // ReadFromEmbeddedResources does not lowercase the culture part, so this key keeps the
            // mixed-case culture name.
            assemblyNames.Add("zh-CN.microsoft.win32.taskscheduler.resources", "costura.zh-CN.microsoft.win32.taskscheduler.resources.dll.compressed");
        }

        /// <summary>
        /// Turns a missing culture into the empty string, so a neutral assembly compares equal
        /// whether its CultureInfo is null or invariant (whose Name is "").
        /// </summary>
        static string CultureToString(System.Globalization.CultureInfo culture)
        {
            if (culture == null)
            {
                return "";
            }
            return culture.Name;
        }

        public static void Attach()
        {
            // Exchange returns the previous value, so only the first caller sees 0 and subscribes;
            // later or concurrent calls return without adding the handler twice.
            if (Interlocked.Exchange(ref isAttached, 1) == 1)
            {
                return;
            }

            AppDomain.CurrentDomain.AssemblyResolve += ResolveAssembly;
        }

        /// <summary>
        /// Matches loaded assemblies by simple name and culture, ignoring case; version and public
        /// key token are not compared, so any loaded version satisfies the request.
        /// </summary>
        static Assembly ReadExistingAssembly(AssemblyName name)
        {
            foreach (var assembly in AppDomain.CurrentDomain.GetAssemblies())
            {
                AssemblyName an = assembly.GetName();

                if (String.Equals(an.Name, name.Name, StringComparison.InvariantCultureIgnoreCase) && String.Equals(CultureToString(an.CultureInfo), CultureToString(name.CultureInfo), StringComparison.InvariantCultureIgnoreCase))
                {
                    return assembly;
                }
            }
            return null;
        }

        static void CopyTo(Stream source, Stream destination)
        {
            var buffer = new byte[81920];
            int read;

            // Copies in 81920-byte chunks until Read returns 0 at the end of the stream.
            while ((read = source.Read(buffer, 0, buffer.Length)) != 0)
            {
                destination.Write(buffer, 0, read);
            }
        }

        /// <summary>
        /// A ".compressed" resource is inflated fully into a MemoryStream rewound to 0, because the
        /// resource stream and the DeflateStream are disposed on return. Other names get the
        /// resource stream itself, which is null if the resource is absent.
        /// </summary>
        static Stream LoadStream(string fullname)
        {
            var executingAssembly = Assembly.GetExecutingAssembly();
            if (fullname.EndsWith(".compressed"))
            {
                using (var input = executingAssembly.GetManifestResourceStream(fullname))
                using (var deflatedStream = new DeflateStream(input, CompressionMode.Decompress))
                {
                    var output = new MemoryStream();
                    CopyTo(deflatedStream, output);
                    output.Position = 0;
                    return output;
                }
            }

            return executingAssembly.GetManifestResourceStream(fullname);
        }

        /// <summary>
        /// Returns null when the key has no entry, which callers treat as "not embedded".
        /// </summary>
        static Stream LoadStream(Dictionary<string, string> resourceNames, string name)
        {
            string resourceName;
            return resourceNames.TryGetValue(name, out resourceName) ? LoadStream(resourceName) : null;
        }

        /// <summary>
        /// Sizes the buffer from stream.Length, so the stream must report its length, as the
        /// MemoryStream from LoadStream does.
        /// </summary>
        static byte[] ReadStream(Stream stream)
        {
            var buffer = new byte[stream.Length];
            stream.Read(buffer, 0, buffer.Length);
            return buffer;
        }

        public static Assembly ResolveAssembly(object sender, ResolveEventArgs e)
        {
            lock (nullCacheLock)
            {
                // The cache is keyed by the full name string, so a request that differs only in
                // version is looked up on its own.
                if (nullCache.ContainsKey(e.Name))
                {
                    return null;
                }
            }

            AssemblyName assemblyName = new AssemblyName(e.Name);
            var existingAssembly = ReadExistingAssembly(assemblyName);

            if (existingAssembly != null)
            {
                return existingAssembly;
            }

            var assembly = ReadFromEmbeddedResources(assemblyNames, symbolNames, assemblyName);
            if (assembly == null)
            {
                lock (nullCacheLock)
                {
                    // Recorded so that the next request with this exact name skips both lookups
                    // and returns null.
                    nullCache[e.Name] = true;
                }

                // Only retargetable names are handed to Assembly.Load for normal binding; any
                // other miss returns null, and the runtime then reports the failure.
                if((assemblyName.Flags & AssemblyNameFlags.Retargetable) == AssemblyNameFlags.Retargetable)
                {
                    return Assembly.Load(assemblyName);
                }
            }

            return assembly;
        }

        static Assembly ReadFromEmbeddedResources(Dictionary<string, string> assemblyNames, Dictionary<string, string> symbolNames, AssemblyName requestedAssemblyName)
        {
            // Example: "Microsoft.Win32.TaskScheduler.resources, Culture=de" becomes
            // "de.microsoft.win32.taskscheduler.resources", which matches a constructor key.
            var name = requestedAssemblyName.Name.ToLowerInvariant();
            // A neutral request has a null CultureInfo or an empty Name, and either way the key
            // stays unprefixed.
            if (requestedAssemblyName.CultureInfo != null && !string.IsNullOrEmpty(requestedAssemblyName.CultureInfo.Name))
            {
                var cultureName = requestedAssemblyName.CultureInfo.Name;
                name = string.Format("{0}.{1}", cultureName, name);
            }

            byte[] assemblyData;
            using (var stream = LoadStream(assemblyNames, name))
            {
                if (stream == null)
                {
                    return null;
                }
                assemblyData = ReadStream(stream);
            }

            // Symbols are optional; the overload taking symbolData is used only when the symbol
            // map has this key.
            using (var stream = LoadStream(symbolNames, name))
            {

                if (stream != null)
                {
                    var symbolData = ReadStream(stream);
                    return Assembly.Load(assemblyData, symbolData);
                }
                return Assembly.Load(assemblyData);
            }
        }
    }
}

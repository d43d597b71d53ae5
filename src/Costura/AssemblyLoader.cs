/*
 * Resolves assembly load requests that the runtime cannot satisfy on its own, first from
 * assemblies already loaded in the application domain and then from manifest resources embedded in
 * this assembly. Attach runs as a module initializer and subscribes ResolveAssembly to
 * AssemblyResolve. ResolveAssembly first checks a cache of names that failed before. It then
 * searches the loaded assemblies by name and culture. Finally it maps the lowercased short name
 * through assemblyNames to a resource, inflates it when the resource name ends in ".compressed",
 * and loads the image, with symbols when symbolNames has an entry for the same key.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Threading;

namespace Costura
{
    [ExcludeFromCodeCoverage]
    internal static class AssemblyLoader
    {
        /// <summary>
        /// Guards nullCache, because AssemblyResolve can be raised on several threads at once.
        /// </summary>
        private static readonly object nullCacheLock = new object();
        /// <summary>
        /// Holds the full request strings from ResolveEventArgs.Name that resolved to nothing; the
        /// bool value is only a presence marker.
        /// </summary>
        private static readonly Dictionary<string, bool> nullCache = new Dictionary<string, bool>();

        /// <summary>
        /// Maps a lookup key to a manifest resource name for the assembly image. The key is the
        /// lowercased short name, prefixed with the culture name and a dot for satellite
        /// assemblies; symbolNames uses the same keys for symbol files.
        /// </summary>
        private static readonly Dictionary<string, string> assemblyNames = new Dictionary<string, string>();
        private static readonly Dictionary<string, string> symbolNames = new Dictionary<string, string>();

        /// <summary>
        /// Set to 1 by the first Attach call and accessed only through Interlocked.
        /// </summary>
        private static int isAttached = 0;

        /// <summary>
        /// Treats a missing culture like the invariant one, so a neutral loaded assembly matches a
        /// request that carries no culture.
        /// </summary>
        private static string CultureToString(CultureInfo culture)
        {
            if (culture == null)
            {
                return "";
            }
            return culture.Name;
        }

        /// <summary>
        /// Matches on simple name and culture name only, both case-insensitive, so any loaded
        /// version or public key satisfies the request; the first match in GetAssemblies order is
        /// returned.
        /// </summary>
        private static Assembly ReadExistingAssembly(AssemblyName name)
        {
            var currentDomain = AppDomain.CurrentDomain;
            var assemblies = currentDomain.GetAssemblies();

            foreach (var assembly in assemblies)
            {
                var assemblyName = assembly.GetName();

                if (string.Equals(assemblyName.Name, name.Name, StringComparison.InvariantCultureIgnoreCase))
                {
                    if (string.Equals(CultureToString(assemblyName.CultureInfo), CultureToString(name.CultureInfo), StringComparison.InvariantCultureIgnoreCase))
                    {
                        return assembly;
                    }
                }
            }

            return null;
        }

        [ModuleInitializer]
        public static void Attach()
        {
            // Exchange returns the previous value, so only the first caller on any thread adds the
            // handler, and later calls cannot subscribe it twice.
            if (Interlocked.Exchange(ref isAttached, 1) == 1)
            {
                return;
            }

            AppDomain.CurrentDomain.AssemblyResolve += ResolveAssembly;
        }

        private static void CopyTo(Stream source, Stream destination)
        {
            var buffer = new byte[81920];

            int read;
            // Copies in 81920-byte chunks until Read reports end of stream by returning 0.
            while ((read = source.Read(buffer, 0, buffer.Length)) != 0)
            {
                destination.Write(buffer, 0, read);
            }
        }

        private static Stream LoadStream(string fullname)
        {
            var executingAssembly = Assembly.GetExecutingAssembly();

            // Compressed resources hold raw deflate data. They are inflated fully into memory and
            // rewound, so the caller reads from the start and gets a Length, which ReadStream
            // needs.
            if (fullname.EndsWith(".compressed"))
            {
                using (var arch = executingAssembly.GetManifestResourceStream(fullname))
                using (var compStream = new DeflateStream(arch, CompressionMode.Decompress))
                {
                    var str = new MemoryStream();
                    CopyTo(compStream, str);
                    str.Position = 0;
                    return str;
                }
            }

            return executingAssembly.GetManifestResourceStream(fullname);
        }

        private static Stream LoadStream(Dictionary<string, string> resourceNames, string name)
        {
            string resourceName;

            // A key with no entry yields null, which the caller treats as not embedded.
            if (resourceNames.TryGetValue(name, out resourceName))
            {
                return LoadStream(resourceName);
            }

            return null;
        }

        private static byte[] ReadStream(Stream stream)
        {
            // Sizes the buffer from Length, so the stream must report its length, as the
            // MemoryStream built by LoadStream does.
            var buffer = new byte[stream.Length];
            stream.Read(buffer, 0, buffer.Length);
            return buffer;
        }

        private static Assembly ReadFromEmbeddedResources(Dictionary<string, string> assemblyNames, Dictionary<string, string> symbolNames, AssemblyName requestedAssemblyName)
        {
            // Example: a request for "Foo, Culture=de-DE" gives the key "de-DE.foo", while a
            // neutral "Foo" gives "foo"; only the short name is lowercased.
            var assemblyShortName = requestedAssemblyName.Name.ToLowerInvariant();

            if (requestedAssemblyName.CultureInfo != null && !string.IsNullOrEmpty(requestedAssemblyName.CultureInfo.Name))
            {
                assemblyShortName = string.Format("{0}.{1}", requestedAssemblyName.CultureInfo.Name, assemblyShortName);
            }

            byte[] assemblyData;

            using (var stream = LoadStream(assemblyNames, assemblyShortName))
            {
                if (stream == null)
                {
                    return null;
                }
                assemblyData = ReadStream(stream);
            }

            // Symbols are optional. When symbolNames has the same key, they are loaded together
            // with the image.
            using (var stream = LoadStream(symbolNames, assemblyShortName))
            {
                if (stream != null)
                {
                    var symbolData = ReadStream(stream);
                    return Assembly.Load(assemblyData, symbolData);
                }
            }

            return Assembly.Load(assemblyData);
        }

        public static Assembly ResolveAssembly(object sender, ResolveEventArgs e)
        {
            lock (nullCacheLock)
            {
                // The cache will contain null'ed assembly name
                // if the assembly has already been examined.
                // This prevents us from iterating over the whole
                // embedded resources space each time a reference
                // another assembly.
                if (nullCache.ContainsKey(e.Name)) return null;
            }

            // First, try to resolve the name against already loaded assemblies
            var requestedAssemblyName = new AssemblyName(e.Name);

            var assembly = ReadExistingAssembly(requestedAssemblyName);
            if (assembly != null)
            {
                return assembly;
            }

            // Then resolve against embedded resources.
            assembly = ReadFromEmbeddedResources(assemblyNames, symbolNames, requestedAssemblyName);
            // A failure is recorded under the exact request string, so a later request whose
            // version or culture text differs is examined again. Retargetable requests are then
            // passed to Assembly.Load. Because the name is cached first, a nested AssemblyResolve
            // raised by that Load returns null at once instead of repeating the search.
            if (assembly == null)
            {
                // Still not resolved.
                // If this is a request for a satellite assembly (e.g. en-US, de-DE, etc),
                // then we will return null because (for some reason)
                // the CLR seems to ask every possible exeuting assembly
                // to resolve that request
                lock (nullCacheLock)
                {
                    nullCache[e.Name] = true;
                }

                // Let CLR resolve Retargetable assemblies
                if ((requestedAssemblyName.Flags & AssemblyNameFlags.Retargetable) != 0)
                    assembly = Assembly.Load(requestedAssemblyName);
            }

            return assembly;
        }
    }
}

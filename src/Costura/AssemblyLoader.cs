/*
 * Resolves assembly load failures in the current application domain by serving assemblies embedded
 * as manifest resources of the executing assembly. Attach hooks ResolveAssembly to
 * AppDomain.AssemblyResolve once, and the static constructor fills two maps from lowercase
 * assembly keys to resource names: one for assemblies and one for optional symbol files. For each
 * resolve request the handler checks a cache of names that already failed, then the assemblies
 * already loaded, and then the embedded resources. It inflates any resource whose name ends in
 * .compressed before loading the bytes, together with matching symbols when the symbol map has
 * them.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Reflection;
using System.Threading;

namespace Costura
{
    internal static class AssemblyLoader
    {
        /// <summary>
        /// Guards nullCache only, since ResolveAssembly can run on several threads at once; the
        /// lock is released before any lookup or loading, so it never covers the loading itself.
        /// </summary>
        private static readonly object nullCacheLock = new object();

        /// <summary>
        /// Holds the full requested names that no embedded resource could satisfy, exactly as given
        /// in ResolveEventArgs.Name, version and key included; only key presence is checked and the
        /// bool value is never read.
        /// </summary>
        private static readonly Dictionary<string, bool> nullCache = new Dictionary<string, bool>();

        /// <summary>
        /// Keys are lowercase simple names, prefixed with the culture name and a dot for satellite
        /// assemblies, matching what GetAssemblyResourceName produces; values are manifest resource
        /// names.
        /// </summary>
        private static readonly Dictionary<string, string> assemblyNames = new Dictionary<string, string>();
        /// <summary>
        /// Uses the same keys as assemblyNames but holds only the assemblies that have symbols; a
        /// key missing here just means the assembly loads without them.
        /// </summary>
        private static readonly Dictionary<string, string> symbolNames = new Dictionary<string, string>();

        /// <summary>
        /// Stays 0 until the first Attach call sets it to 1; it is an int so that
        /// Interlocked.Exchange can test and set it in one atomic step.
        /// </summary>
        private static int isAttached;

        /// <summary>
        /// Runs once before the class is first used, so both maps are complete before any resolve
        /// request reads them; a duplicate key would make Dictionary.Add throw and the type would
        /// fail to initialize.
        /// </summary>
        static AssemblyLoader()
        {
            assemblyNames.Add("antlr3.runtime", "costura.antlr3.runtime.dll.compressed");
            assemblyNames.Add("bouncycastle.crypto", "costura.bouncycastle.crypto.dll.compressed");
            assemblyNames.Add("costura", "costura.costura.dll.compressed");
            symbolNames.Add("costura", "costura.costura.pdb.compressed");
            assemblyNames.Add("dotliquid", "costura.dotliquid.dll.compressed");
            assemblyNames.Add("fido2net", "costura.fido2net.dll.compressed");
            symbolNames.Add("fido2net", "costura.fido2net.pdb.compressed");
            assemblyNames.Add("it.dotliquid.resources", "costura.it.dotliquid.resources.dll.compressed");
            assemblyNames.Add("alvonexutil", "costura.alvonexutil.dll.compressed");
            symbolNames.Add("alvonexutil", "costura.alvonexutil.pdb.compressed");
            assemblyNames.Add("microsoft.bcl.asyncinterfaces", "costura.microsoft.bcl.asyncinterfaces.dll.compressed");
            assemblyNames.Add("microsoft.bcl.hashcode", "costura.microsoft.bcl.hashcode.dll.compressed");
            assemblyNames.Add("microsoft.extensions.configuration.abstractions", "costura.microsoft.extensions.configuration.abstractions.dll.compressed");
            assemblyNames.Add("microsoft.extensions.dependencyinjection.abstractions", "costura.microsoft.extensions.dependencyinjection.abstractions.dll.compressed");
            assemblyNames.Add("microsoft.extensions.logging.abstractions", "costura.microsoft.extensions.logging.abstractions.dll.compressed");
            assemblyNames.Add("microsoft.extensions.primitives", "costura.microsoft.extensions.primitives.dll.compressed");
            assemblyNames.Add("nager.publicsuffix", "costura.nager.publicsuffix.dll.compressed");
            assemblyNames.Add("newtonsoft.json", "costura.newtonsoft.json.dll.compressed");
            symbolNames.Add("newtonsoft.json", "costura.newtonsoft.json.pdb.compressed");
            assemblyNames.Add("otp.net", "costura.otp.net.dll.compressed");
            assemblyNames.Add("pcsc", "costura.pcsc.dll.compressed");
            assemblyNames.Add("pcsc.iso7816", "costura.pcsc.iso7816.dll.compressed");
            symbolNames.Add("pcsc.iso7816", "costura.pcsc.iso7816.pdb.compressed");
            symbolNames.Add("pcsc", "costura.pcsc.pdb.compressed");
            assemblyNames.Add("system.buffers", "costura.system.buffers.dll.compressed");
            assemblyNames.Add("system.diagnostics.diagnosticsource", "costura.system.diagnostics.diagnosticsource.dll.compressed");
            assemblyNames.Add("system.formats.cbor", "costura.system.formats.cbor.dll.compressed");
            assemblyNames.Add("system.memory", "costura.system.memory.dll.compressed");
            assemblyNames.Add("system.net.http.winhttphandler", "costura.system.net.http.winhttphandler.dll.compressed");
            assemblyNames.Add("system.numerics.vectors", "costura.system.numerics.vectors.dll.compressed");
            assemblyNames.Add("system.runtime.compilerservices.unsafe", "costura.system.runtime.compilerservices.unsafe.dll.compressed");
            assemblyNames.Add("system.security.principal.windows", "costura.system.security.principal.windows.dll.compressed");
            assemblyNames.Add("system.threading.tasks.extensions", "costura.system.threading.tasks.extensions.dll.compressed");
            assemblyNames.Add("system.valuetuple", "costura.system.valuetuple.dll.compressed");
            assemblyNames.Add("yubico.core", "costura.yubico.core.dll.compressed");
            assemblyNames.Add("yubico.dotnetpolyfills", "costura.yubico.dotnetpolyfills.dll.compressed");
            assemblyNames.Add("yubico.yubikey", "costura.yubico.yubikey.dll.compressed");
            assemblyNames.Add("zxing", "costura.zxing.dll.compressed");
            symbolNames.Add("zxing", "costura.zxing.pdb.compressed");
            assemblyNames.Add("zxing.presentation", "costura.zxing.presentation.dll.compressed");
            symbolNames.Add("zxing.presentation", "costura.zxing.presentation.pdb.compressed");
        }

        /// <summary>
        /// Only the first call across all threads gets past the exchange, and any later call
        /// returns at once whatever its subscribe value, so a first call with false leaves the
        /// handler unsubscribed for good.
        /// </summary>
        public static void Attach(bool subscribe)
        {
            if (Interlocked.Exchange(ref isAttached, 1) == 1)
            {
                return;
            }

            if (subscribe)
            {
                var current = AppDomain.CurrentDomain;

                current.AssemblyResolve += ResolveAssembly;
            }
        }

        /// <summary>
        /// Maps a null culture to the empty string, which is also the invariant culture's name, so
        /// a missing culture and the invariant culture compare as equal.
        /// </summary>
        private static string CultureToString(CultureInfo culture)
        {
            if (culture == null)
            {
                return string.Empty;
            }

            return culture.Name;
        }

        /// <summary>
        /// Scans every assembly already loaded in the domain and returns the first whose simple
        /// name and culture match, ignoring case. Version and public key token are not compared, so
        /// an already loaded copy of any version satisfies the request. Returns null when nothing
        /// matches.
        /// </summary>
        private static Assembly ReadExistingAssembly(AssemblyName name)
        {
            var currentDomain = AppDomain.CurrentDomain;

            var assemblies = currentDomain.GetAssemblies();

            foreach (var assembly in assemblies)
            {
                var assemblyName = assembly.GetName();

                if (string.Equals(assemblyName.Name, name.Name, StringComparison.InvariantCultureIgnoreCase) &&
                    string.Equals(CultureToString(assemblyName.CultureInfo), CultureToString(name.CultureInfo), StringComparison.InvariantCultureIgnoreCase))
                {
                    return assembly;
                }
            }

            return null;
        }

        private static string GetAssemblyResourceName(AssemblyName requestedAssemblyName)
        {
            var name = requestedAssemblyName.Name.ToLowerInvariant();

            if (requestedAssemblyName.CultureInfo != null &&
                !string.IsNullOrEmpty(requestedAssemblyName.CultureInfo.Name))
            {
                name = (CultureToString(requestedAssemblyName.CultureInfo) + "." + name).ToLowerInvariant();
            }

            return name;
        }

        /// <summary>
        /// Copies in 81920-byte blocks until Read returns 0, which for the DeflateStream passed in
        /// marks the end of the inflated data.
        /// </summary>
        private static void CopyTo(Stream source, Stream destination)
        {
            var buffer = new byte[81920];

            int read;
            while ((read = source.Read(buffer, 0, buffer.Length)) != 0)
            {
                destination.Write(buffer, 0, read);
            }
        }

        /// <summary>
        /// For names ending in .compressed, inflates the raw DEFLATE resource into a new
        /// MemoryStream that the caller owns and must dispose; the resource and deflate streams are
        /// disposed here before returning. Other names return the manifest resource stream itself.
        /// </summary>
        private static Stream LoadStream(string fullName)
        {
            var currentAssembly = Assembly.GetExecutingAssembly();

            if (fullName.EndsWith(".compressed"))
            {
                using (var compressedStream = currentAssembly.GetManifestResourceStream(fullName))
                using (var deflateStream = new DeflateStream(compressedStream, CompressionMode.Decompress))
                {
                    var decompressedStream = new MemoryStream();
                    CopyTo(deflateStream, decompressedStream);
                    // Rewinds after the copy; without this the caller would start reading at the
                    // end and get no bytes.
                    decompressedStream.Position = 0;

                    return decompressedStream;
                }
            }

            return currentAssembly.GetManifestResourceStream(fullName);
        }

        /// <summary>
        /// Returns null when the key is absent, which ReadFromEmbeddedResources takes to mean that
        /// the assembly or its symbols are not embedded.
        /// </summary>
        private static Stream LoadStream(Dictionary<string, string> resourceNames, string name)
        {
            string resourceName;

            if (resourceNames.TryGetValue(name, out resourceName))
            {
                return LoadStream(resourceName);
            }

            return null;
        }

        /// <summary>
        /// Sizes the array from stream.Length, so the stream must support Length, as the
        /// MemoryStream from LoadStream does, and fills it with a single Read call.
        /// </summary>
        private static byte[] ReadStream(Stream stream)
        {
            var buffer = new byte[stream.Length];
            stream.Read(buffer, 0, buffer.Length);

            return buffer;
        }

        /// <summary>
        /// Returns null when no embedded assembly matches the computed key. The assembly stream is
        /// read and disposed before the symbol stream is opened, and symbol bytes go to
        /// Assembly.Load only when the symbol map has the same key.
        /// </summary>
        private static Assembly ReadFromEmbeddedResources(Dictionary<string, string> assemblyNames, Dictionary<string, string> symbolNames, AssemblyName requestedAssemblyName)
        {
            var assemblyResourceName = GetAssemblyResourceName(requestedAssemblyName);

            byte[] assemblyBytes;
            using (var assemblyStream = LoadStream(assemblyNames, assemblyResourceName))
            {
                if (assemblyStream == null)
                {
                    return null;
                }

                assemblyBytes = ReadStream(assemblyStream);
            }

            using (var pdbStream = LoadStream(symbolNames, assemblyResourceName))
            {
                if (pdbStream != null)
                {
                    var pdbBytes = ReadStream(pdbStream);

                    return Assembly.Load(assemblyBytes, pdbBytes);
                }
            }

            return Assembly.Load(assemblyBytes);
        }

        /// <summary>
        /// Handles AssemblyResolve, where returning null means this handler has no assembly for the
        /// name. The order of checks matters: the failure cache skips repeated lookups for names
        /// known to be absent, and checking loaded assemblies first stops a second copy of one from
        /// being loaded out of resources.
        /// </summary>
        public static Assembly ResolveAssembly(object sender, ResolveEventArgs e)
        {
            var name = e.Name;

            // Parses the display name so that simple name, culture and flags can be checked
            // separately, while the raw string remains the cache key.
            var requestedAssemblyName = new AssemblyName(name);

            lock (nullCacheLock)
            {
                if (nullCache.ContainsKey(name))
                {
                    return null;
                }
            }

            var existing = ReadExistingAssembly(requestedAssemblyName);

            if (existing != null)
            {
                return existing;
            }

            var loaded = ReadFromEmbeddedResources(assemblyNames, symbolNames, requestedAssemblyName);

            if (loaded == null)
            {
                lock (nullCacheLock)
                {
                    // Recorded before the Retargetable fallback below, so if that Assembly.Load
                    // raises AssemblyResolve again with the same name string, the nested call
                    // returns null at once instead of recursing.
                    nullCache[name] = true;
                }

                // Retargetable references get one more try through the normal loader with the
                // parsed name; any exception from that load propagates to the caller.
                if ((requestedAssemblyName.Flags & AssemblyNameFlags.Retargetable) != 0)
                {
                    return Assembly.Load(requestedAssemblyName);
                }

                return null;
            }

            return loaded;
        }
    }
}

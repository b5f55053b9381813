// Replacement of the Performance Toolkit SDK's runtime (plug-in discovery): written from the callers in this repository.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Reflection.Metadata;
using System.Reflection.PortableExecutable;
using Microsoft.Performance.SDK.Processing;
using Microsoft.Performance.SDK.Runtime.Discovery;

namespace Microsoft.Performance.SDK.Runtime
{
    /// <summary>A processing source found in a plug-in, created with the plug-in assemblies that were loaded.</summary>
    public sealed class ProcessingSourceReference
    {
        public ProcessingSourceReference(Type type, IEnumerable<Assembly> plugins)
        {
            var attribute = type.GetCustomAttribute<ProcessingSourceAttribute>()
                ?? throw new ArgumentException($"{type} is not a processing source.", nameof(type));
            this.Guid = attribute.Guid;
            this.Name = attribute.Name;
            this.Instance = (IProcessingSource)Activator.CreateInstance(type, plugins.ToArray());
        }

        public Guid Guid { get; }

        public string Name { get; }

        public IProcessingSource Instance { get; }
    }
}

namespace Microsoft.Performance.SDK.Runtime.Discovery
{
    /// <summary>Decides, before an assembly is loaded, whether it may be loaded as a plug-in.</summary>
    public interface IPreloadValidator
    {
        /// <summary>False for an assembly that is no plug-in (error null) or may not be loaded (error says why).</summary>
        bool IsAssemblyAllowed(string path, out string error);
    }

    /// <summary>Knows which SDK versions a plug-in may be built against: this SDK's major version, no newer.</summary>
    public sealed class VersionChecker
    {
        private VersionChecker(AssemblyName sdk)
        {
            this.Sdk = sdk;
        }

        public AssemblyName Sdk { get; }

        public static VersionChecker Create() => new VersionChecker(typeof(VersionChecker).Assembly.GetName());

        public bool IsVersionSupported(Version version) =>
            version.Major == this.Sdk.Version.Major && version <= this.Sdk.Version;
    }
}

namespace Microsoft.Performance.SDK.Runtime.NetCoreApp.Discovery
{
    /// <summary>
    ///     Allows only assemblies inside the plug-in directories that are this SDK or reference a
    ///     supported version of it; reads their metadata without loading them.
    /// </summary>
    public sealed class SandboxPreloadValidator : IPreloadValidator
    {
        private readonly string[] directories;
        private readonly VersionChecker versionChecker;

        public SandboxPreloadValidator(IEnumerable<string> directories, VersionChecker versionChecker)
        {
            this.directories = directories.Select(d => Path.TrimEndingDirectorySeparator(Path.GetFullPath(d)) + Path.DirectorySeparatorChar).ToArray();
            this.versionChecker = versionChecker;
        }

        public bool IsAssemblyAllowed(string path, out string error)
        {
            error = null;
            var fullPath = Path.GetFullPath(path);
            if (!this.directories.Any(d => fullPath.StartsWith(d, StringComparison.Ordinal)))
            {
                error = $"{fullPath} is outside the plug-in directories.";
                return false;
            }

            using var stream = File.OpenRead(fullPath);
            using var peReader = new PEReader(stream);
            if (!peReader.HasMetadata)
            {
                return false;
            }

            var reader = peReader.GetMetadataReader();
            if (!reader.IsAssembly)
            {
                return false;
            }

            var sdkName = this.versionChecker.Sdk.Name;
            if (reader.GetString(reader.GetAssemblyDefinition().Name) == sdkName)
            {
                return true;
            }

            foreach (var handle in reader.AssemblyReferences)
            {
                var reference = reader.GetAssemblyReference(handle);
                if (reader.GetString(reference.Name) != sdkName)
                {
                    continue;
                }

                if (!this.versionChecker.IsVersionSupported(reference.Version))
                {
                    error = $"{Path.GetFileName(fullPath)} is built against SDK {reference.Version}; this host supports {this.versionChecker.Sdk.Version.Major}.x up to {this.versionChecker.Sdk.Version}.";
                    return false;
                }

                return true;
            }

            return false;
        }
    }
}

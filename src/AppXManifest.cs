/*
 * Reads an AppX package manifest, from a file path or from XML text, and answers queries about its
 * package identity and its applications through XPath. Both constructors load the document and
 * then fill a namespace manager that every query needs. Required attributes that are missing raise
 * PramException, while a few attributes fall back to defaults. The package family name comes from
 * a kernel32 call on Windows only, and the application user model ID and the full package name are
 * built as strings from it.
 */
using System;
using System.IO;
using System.Linq;
using System.Text;
using System.Xml;
using System.Runtime.InteropServices;
using NiceIO;
using Pram.Exceptions;

namespace Pram {
    public class AppXManifest {
        public NPath FilePath { get; }

        protected readonly XmlDocument appXManifest;
        /// <summary>
        /// Filled once by SetupNamespaceManager; every XPath below resolves its prefixes through
        /// it.
        /// </summary>
        protected readonly XmlNamespaceManager appXManifestNamespaceManager = new XmlNamespaceManager(new NameTable());

        [DllImport("kernel32.dll", CharSet = CharSet.Unicode, ExactSpelling = true)]
        private static extern UInt32 PackageFamilyNameFromId(
            PACKAGE_ID packageId,
            ref uint packageFamilyNameLength,
            StringBuilder packageFamilyName
        );

        /// <summary>
        /// Marshaled to the native PACKAGE_ID, so the field order, the Unicode strings and Pack=4
        /// must match it; only name and publisher are ever set here.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode, Pack=4)]
        private class PACKAGE_ID {
            public uint reserved;
            public uint processorArchitecture;
            public ulong version;
            public string name;
            public string publisher;
            public string resourceId;
            public string publisherId;
        }

        public const int PACKAGE_FULL_NAME_MAX_LENGTH = 127;

        public AppXManifest(NPath manifestFile) {
            FilePath = manifestFile;
            appXManifest = new XmlDocument();
            try {
                appXManifest.Load(manifestFile.ToString());
            } catch(FileNotFoundException ex) {
                // Only a missing file is rewrapped with the quoted path; malformed XML and other
                // load errors propagate unchanged.
                throw new PramFileNotFoundException("AppX manifest not found at " + manifestFile.InQuotes(), ex);
            }
            SetupNamespaceManager();
        }

        public AppXManifest(string manifestFileContent) {
            // A manifest built from text has no path, so FilePath is null.
            FilePath = null;
            appXManifest = new XmlDocument();
            appXManifest.LoadXml(manifestFileContent);
            SetupNamespaceManager();
        }

        protected virtual void SetupNamespaceManager() {
            // XPath cannot match elements in a default namespace without a prefix, so the root's
            // default xmlns is bound to "x", which all the queries use; prefixed declarations keep
            // their own prefix.
            foreach(var attribute in appXManifest.DocumentElement.Attributes.Cast<XmlAttribute>()) {
                if(attribute.Prefix == "" && attribute.LocalName == "xmlns") {
                    appXManifestNamespaceManager.AddNamespace("x", attribute.Value);
                } else if(attribute.Prefix == "xmlns") {
                    appXManifestNamespaceManager.AddNamespace(attribute.LocalName, attribute.Value);
                }
            }
            // Bound after the loop so that queries naming desktop4 or uap5 resolve even when the
            // root element declares neither prefix.
            appXManifestNamespaceManager.AddNamespace("desktop4", "http://schemas.microsoft.com/appx/manifest/desktop/windows10/4");
            appXManifestNamespaceManager.AddNamespace("uap5", "http://schemas.microsoft.com/appx/manifest/uap/windows10/5");
        }

        private string GetAttribute(string path, string attribute, string fallback = null) {
            // The [@attribute] predicate picks the first matching element that carries the
            // attribute, so for applications this can be a later Application if the first one
            // lacks it.
            var xmlNode = appXManifest.SelectSingleNode($"{path}[@{attribute}]", appXManifestNamespaceManager);
            // If no element has the attribute, the fallback is returned; with a null fallback,
            // callers see null.
            return (xmlNode?.Attributes == null) ? fallback : (xmlNode.Attributes[attribute].Value ?? fallback);
        }

        private string GetPackageIdentityAttribute(string attribute, string fallback = null) {
            // With a non-null fallback the throw cannot happen, so ProcessorArchitecture yields
            // "neutral" instead of failing.
            return GetAttribute("//x:Package/x:Identity", attribute, fallback)
                ?? throw new PramException($"The application's manifest does not define a package identity with a {attribute} attribute.");
        }

        public string IdentityName {
            get { return GetPackageIdentityAttribute("Name"); }
        }

        public string ProcessorArchitecture {
            get { return GetPackageIdentityAttribute("ProcessorArchitecture", "neutral"); }
        }

        public string Version {
            get { return GetPackageIdentityAttribute("Version"); }
        }

        public string Publisher {
            get { return GetPackageIdentityAttribute("Publisher"); }
        }

        private string GetFirstApplicationAttribute(string attribute, string fallback = null) {
            return GetAttribute("//x:Package/x:Applications/x:Application", attribute, fallback)
                ?? throw new PramException($"The application's manifest does not define an application with a {attribute} attribute.");
        }

        public string ApplicationId {
            get { return GetFirstApplicationAttribute("Id"); }
        }

        public string ApplicationExecutable {
            get { return GetFirstApplicationAttribute("Executable"); }
        }

        public string ApplicationSubsystem {
            get { return GetFirstApplicationAttribute("desktop4:Subsystem", "windows"); }
        }

        public string ExecutionAlias {
            get {
                // Takes the Alias of the first ExecutionAlias found anywhere under any
                // Application's extensions.
                var value = appXManifest.SelectSingleNode("//x:Package/x:Applications/x:Application/x:Extensions/uap5:Extension/uap5:AppExecutionAlias/uap5:ExecutionAlias[@Alias]", appXManifestNamespaceManager)?.Attributes?["Alias"].Value;

                if(value == null) {
                    throw new PramException($"The application's manifest does not define an appExecutionAlias!");
                }

                return value;
            }
        }

        public string PackageFamilyName {
            get { return GetPackageFamilyName(IdentityName, Publisher); }
        }

        public string AUMID {
            get { return GetAUMID(PackageFamilyName, ApplicationId); }
        }

        public string PackageFullName {
            get { return GetPackageFullName(PackageFamilyName, Version, ProcessorArchitecture); }
        }

        private static string GetPackageFamilyName(string identityName, string publisher) {
            if(!OperatingSystem.IsWindows()) {
                throw new NotSupportedException("Getting the PackageFamilyName (and derived properties) relies on a kernel32.dll function and thus only works on Windows.");
            }
            var packageId = new PACKAGE_ID() {
                name = identityName,
                publisher = publisher
            };
            // Two-call sizing: the first call gets a zero length and no buffer, and it must fail
            // with ERROR_INSUFFICIENT_BUFFER while writing the required length into bufferSize.
            // Any other result returns null.
            uint bufferSize = 0;

            // 122 is ERROR_INSUFFICIENT_BUFFER
            if(PackageFamilyNameFromId(packageId, ref bufferSize, null) != 122u) {
                return null;
            }

            var sb = new StringBuilder((int)bufferSize);

            // A return of 0 means success and the buffer holds the name; any error gives null.
            return (PackageFamilyNameFromId(packageId, ref bufferSize, sb) == 0u) ? sb.ToString() : null;
        }

        private static string GetAUMID(string packageFamilyName, string applicationId) {
            // For example, family "Sample.App_abc123" with Id "App" gives "Sample.App_abc123!App".
            return $"{packageFamilyName}!{applicationId}";
        }

        private static string GetPackageFullName(string packageFamilyName, string version, string processorArchitecture) { 
            // A failed family-name lookup gives null, and so does this.
            if(packageFamilyName == null) {
                return null;
            }
            var packageFamilyNameParts = packageFamilyName.Split('_');
            return $"{packageFamilyNameParts[0]}_{version}_{processorArchitecture}__{packageFamilyNameParts[1]}";
        }
    }
}

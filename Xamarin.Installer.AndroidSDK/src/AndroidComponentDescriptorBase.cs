/*
 * Turns elements of an Android SDK manifest into descriptor objects, and descriptors into
 * installable components. A static map is built once from the AndroidComponentAttribute metadata
 * on every registered descriptor type. It links each element name, one for the Google format and
 * one for the Xamarin format, to a descriptor type, a component type and an ignore flag.
 * CreateDescriptor looks up an element there, instantiates the descriptor and has it read its
 * revision, description, license and archive list from either child elements or attributes.
 * CreateComponent later instantiates the component type with the installer and initializes it from
 * the descriptor, and GetArchive picks the archive matching an OS, architecture and bitness.
 */
using System;
using System.Collections.Generic;
using System.Xml;

using Kajabity.Tools.Java;

using Xamarin.Installer.Common;
using AndroidTools = Xamarin.AndroidTools;

namespace Xamarin.Installer.AndroidSDK
{
    abstract class AndroidComponentDescriptorBase
    {
        /// <summary>
        /// Map entry: which descriptor and component types an element name produces, whether the
        /// element is skipped, and which manifest format the name belongs to.
        /// </summary>
        sealed class ElementDescriptor
        {
            public Type? DescriptorType;
            public Type? ComponentType;
            public bool Ignore;
            public bool XamarinMode;
        }

        /// <summary>
        /// Every type listed here must carry at least one AndroidComponentAttribute, and each
        /// attribute contributes two element names to componentTypeMap, so adding a descriptor
        /// means adding it here and giving it both names.
        /// </summary>
        static readonly List<Type> descriptorRegistry = new List<Type> {
            typeof (AndroidPlatformToolDescriptor),
            typeof (AndroidPlatformDescriptor),
            typeof (AndroidToolDescriptor),
            typeof (AndroidDocDescriptor),
            typeof (AndroidSamplesDescriptor),
            typeof (AndroidSystemImageDescriptor),
            typeof (AndroidBuildToolDescriptor),
            typeof (AndroidLicenseDescriptor),
            typeof (AndroidSourceDescriptor),
            typeof (AndroidNDKDescriptor),
            typeof (AndroidAddonDescriptor)
        };

        /// <summary>
        /// Built during static initialization from descriptorRegistry, so any metadata error thrown
        /// by CreateComponentMap surfaces as a type initialization failure on first use of this
        /// class.
        /// </summary>
        static Dictionary<string, ElementDescriptor> componentTypeMap = CreateComponentMap (descriptorRegistry);

        /// <summary>
        /// Archives keyed by GetArchiveSelector and compared case-insensitively; stays null until
        /// the first archive is read, which GetArchive treats as no match.
        /// </summary>
        Dictionary<string, AndroidArchive>? archives;

        protected abstract string GetInternalName ();
        protected bool XamarinMode { get; private set; }
        protected Type? ComponentType { get; private set; }
        public Uri? BaseURL { get; private set; }
        public string? Revision { get; private set; }
        public string? PreviewRevision { get; private set; }
        public string? Description { get; private set; }
        public string? DescriptionUrl { get; private set; }
        public string? UsesLicense { get; private set; }
        public bool IsObsolete { get; private set; }
        public bool IsPreview { get; private set; }
        public List<AndroidAddonDependencyInfo>? AddonsInfo { get; protected set; }

        public string Name => GetInternalName ();
        protected virtual string DefaultDescription => "Android component";

        public virtual bool IsEssential => false;

        AndroidComponentDescriptorBase ()
        {
        }

        /// <summary>
        /// Shared validation: a null base URL is rejected before any property is set.
        /// </summary>
        AndroidComponentDescriptorBase (Uri? baseURL, bool xamarinMode)
        {
            if (baseURL == null)
                throw new ArgumentNullException (nameof (baseURL));
            BaseURL = baseURL;
            XamarinMode = xamarinMode;
        }

        /// <summary>
        /// This is the signature CreateDescriptor passes to Activator.CreateInstance (component
        /// type, base URL, format flag); the component type must derive from AndroidComponentBase
        /// so the cast in CreateComponent can succeed.
        /// </summary>
        protected AndroidComponentDescriptorBase (Type? componentType, Uri? baseURL, bool xamarinMode)
            : this (baseURL, xamarinMode)
        {
            if (componentType == null)
                throw new ArgumentNullException (nameof (componentType));

            if (!typeof (AndroidComponentBase).IsAssignableFrom (componentType))
                throw new ArgumentException ("type must derive from AndroidComponentBase", nameof (componentType));

            ComponentType = componentType;
        }

        /// <summary>
        /// Registers one element name. An empty name, a missing component type, or a name already
        /// registered by any descriptor in either format throws, since both formats share one map,
        /// so every attribute must supply both an ElementName and a XamarinElementName.
        /// </summary>
        static void AddElement (Dictionary<string, ElementDescriptor> componentMap, string? elementName, Type descriptorType, AndroidComponentAttribute attr, bool xamarinMode)
        {
            if (String.IsNullOrEmpty (elementName))
                throw new InvalidOperationException ($"Internal error: Android SDK manifest element descriptor without element name defined ({descriptorType.FullName})");

            if (attr.ComponentType == null)
                throw new InvalidOperationException ($"Internal error: Android SDK manifest element descriptor without component type defined ({descriptorType.FullName})");

            if (componentMap.ContainsKey (elementName))
                throw new InvalidOperationException ($"Internal error: duplicate Android SDK manifest element descriptor ('{elementName}', {descriptorType.FullName})");

            componentMap[elementName] = new ElementDescriptor {
                DescriptorType = descriptorType,
                ComponentType = attr.ComponentType,
                Ignore = attr.Ignore,
                XamarinMode = xamarinMode
            };
        }

        /// <summary>
        /// Null entries in the registry are skipped, but a type without AndroidComponentAttribute
        /// throws; the map uses ordinal comparison, so element names match case-sensitively.
        /// </summary>
        static Dictionary<string, ElementDescriptor> CreateComponentMap (List<Type> registry)
        {
            if (registry == null || registry.Count == 0)
                throw new InvalidOperationException ("Internal error: no Android SDK manifest element descriptors defined");

            var map = new Dictionary<string, ElementDescriptor> (StringComparer.Ordinal);
            foreach (Type type in registry) {
                if (type == null)
                    continue;
                object[] attributes = type.GetCustomAttributes (typeof (AndroidComponentAttribute), inherit: true);
                if (attributes == null || attributes.Length == 0)
                    throw new InvalidOperationException ($"Internal error: Android SDK manifest element descriptor without required metadata ({type.FullName})");

                bool haveValidAttr = false;
                foreach (object attribute in attributes) {
                    if (attribute is AndroidComponentAttribute attr) {
                        AddElement (map, attr.ElementName.SafeTrim (), type, attr, xamarinMode: false);
                        AddElement (map, attr.XamarinElementName.SafeTrim (), type, attr, xamarinMode: true);
                        haveValidAttr = true;
                    }
                }

                if (!haveValidAttr)
                    throw new InvalidOperationException ($"Internal error: Android SDK manifest element descriptor with no valid metadata ({type.FullName})");
            }

            if (map.Count == 0)
                throw new InvalidOperationException ("Internal error: no valid Android SDK manifest element descriptors defined");
            return map;
        }

        /// <summary>
        /// Returns null for a null element, for an unmapped name (matched against the element's
        /// qualified Name, prefix included) or for an ignored one. Otherwise the descriptor is
        /// created and filled; if construction or RetrieveInformation throws, the exception is
        /// logged and replaced by InvalidOperationException, so the caller sees the failure rather
        /// than a skipped entry.
        /// </summary>
        public static AndroidComponentDescriptorBase CreateDescriptor (XmlElement element, XmlNamespaceManager nsmgr, Uri baseURL, bool xamarinMode)
        {
            if (element == null) {
                Logger.Error ("Unable to create Android SDK component descriptor - no element passed");
                return null;
            }

            if (!componentTypeMap.TryGetValue (element.Name, out ElementDescriptor descriptor) || descriptor == null) {
                Logger.Warning ("Cannot map element '{0}' to descriptor type.", element.Name);
                return null;
            }

            if (descriptor.Ignore) {
                Logger.Debug ("Android SDK manifest element '{0}' is ignored", element.Name);
                return null;
            }

            AndroidComponentDescriptorBase retval;
            try {
                retval = (AndroidComponentDescriptorBase)Activator.CreateInstance (
                    descriptor.DescriptorType,
                    descriptor.ComponentType,
                    baseURL,
                    xamarinMode
                );
                retval.RetrieveInformation (element, nsmgr);
            } catch (Exception ex) {
                Logger.Exception ($"Attempt to create descriptor for element '{element.Name}' failed", ex);
                retval = null;
            }

            if (retval == null)
                throw new InvalidOperationException ("Invalid descriptor type");
            return retval;
        }

        /// <summary>
        /// Creates the component through its constructor taking the installer; NonPublic in the
        /// binding flags lets internal constructors, such as those of the doc and NDK components,
        /// be found. Creation failures are logged and become InvalidOperationException; Init
        /// failures are logged and rethrown unchanged.
        /// </summary>
        public virtual AndroidComponentBase? CreateComponent (string? baseDownloadUrl, AndroidSDKInstaller installer)
        {
            Type? type = ComponentType;
            if (type == null)
                throw new InvalidOperationException ("Component type not specified.");

            AndroidComponentBase result;
            try {
                result = Activator.CreateInstance (
                    type,
                    System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.CreateInstance,
                    null,
                    new object[] { installer },
                    null
                ) as AndroidComponentBase;
            } catch (Exception ex) {
                Logger.Exception ($"Attempt to create component from descriptor '{Name}' failed", ex);
                result = null;
            }

            if (result == null)
                throw new InvalidOperationException ("Invalid component type");

            try {
                result.Init (this, BaseURL);
            } catch (Exception ex) {
                Logger.Exception ($"Attempt to initialize component '{Name}' failed", ex);
                throw;
            }

            return result;
        }

        /// <summary>
        /// The platform is normalized the same way as when archives were stored, so a null or blank
        /// os or arch matches "any". quiet suppresses only the error log; null is returned either
        /// way.
        /// </summary>
        public AndroidArchive? GetArchive (string os, string arch, uint osbits, bool quiet = false)
        {
            string selector = GetArchiveSelector (os, arch, osbits);
            if (archives == null || !archives.TryGetValue (selector, out AndroidArchive result)) {
                if (!quiet)
                    Logger.Error ("Archive {0}:{1}:{2} (OS:ARCH:BITS) in component '{3}' not found", os, arch, osbits, Name);
                return null;
            }

            return result;
        }

        /// <summary>
        /// Concatenates the parts without separators and uses "any" for a blank OS or architecture:
        /// os "linux", arch null and bits 64 give "linuxany64".
        /// </summary>
        public static string GetArchiveSelector (string? os, string? arch, uint osbits)
        {
            os = os.SafeTrim ();
            if (String.IsNullOrEmpty (os))
                os = "any";

            arch = arch.SafeTrim ();
            if (String.IsNullOrEmpty (arch))
                arch = "any";

            return $"{os}{arch}{osbits}";
        }

        /// <summary>
        /// A later archive with the same selector replaces an earlier one.
        /// </summary>
        void AddArchive (AndroidArchive archive)
        {
            if (archive == null)
                throw new ArgumentNullException (nameof (archive));
            if (archives == null)
                archives = new Dictionary<string, AndroidArchive> (StringComparer.OrdinalIgnoreCase);
            string selector = GetArchiveSelector (archive.OS, archive.Arch, archive.OSBits);
            archives[selector] = archive;
        }

        /// <summary>
        /// Reads sdk:revision, which is required. With more than one child node the structured form
        /// is assumed: sdk:major 25 with sdk:minor and sdk:micro missing gives "25.0.0". Otherwise
        /// the element's trimmed text, such as "19", is used as is. PreviewRevision is reset to
        /// null when sdk:preview is absent or blank.
        /// </summary>
        void GetRevision (XmlElement element, XmlNamespaceManager nsmgr)
        {
            XmlElement revNode = element.GetChildElement (nsmgr, "sdk:revision", required: true);
            XmlNodeList nodes = revNode.ChildNodes;
            if (nodes.Count > 1) {
                if (!revNode.GetChildValue ("sdk:major", out string rev) || String.IsNullOrWhiteSpace (rev))
                    rev = "0";
                if (!revNode.GetChildValue ("sdk:minor", out string min) || String.IsNullOrWhiteSpace (min))
                    min = "0";
                if (!revNode.GetChildValue ("sdk:micro", out string mic) || String.IsNullOrWhiteSpace (mic))
                    mic = "0";
                Revision = rev.Trim () + "." + min.Trim () + "." + mic.Trim ();
            } else {
                Revision = revNode.InnerText.Trim ();
            }

            if (revNode.GetChildValue ("sdk:preview", out string pr) && !String.IsNullOrWhiteSpace (pr))
                PreviewRevision = pr.Trim ();
            else
                PreviewRevision = null;
        }

        /// <summary>
        /// Dispatches on the format chosen at construction: Xamarin entries carry their data in
        /// attributes and urls/url children, Google entries in sdk:-prefixed child elements.
        /// </summary>
        protected void RetrieveInformation (XmlElement element, XmlNamespaceManager nsmgr)
        {
            if (XamarinMode)
                RetrieveInformationXamarin (element, nsmgr);
            else
                RetrieveInformationGoogle (element, nsmgr);
        }

        protected virtual void RetrieveInformationXamarin (XmlElement element, XmlNamespaceManager nsmgr)
        {
            ReadUrls (element, nsmgr, "urls/url", xamarinMode: true);
            Revision = GetAttributeWithDefault (element, nsmgr, "revision", defaultValue: "0");
            IsObsolete = GetAttributeWithDefault (element, nsmgr, "obsolete", defaultValue: false);
            IsPreview = GetAttributeWithDefault (element, nsmgr, "preview", defaultValue: false);
            // The ?? covers an override of DefaultDescription that returns null.
            Description = GetAttributeWithDefault<string?> (element, nsmgr, "description", defaultValue: DefaultDescription ?? String.Empty);
            DescriptionUrl = GetAttributeWithDefault<string?> (element, nsmgr, "description-url");
            UsesLicense = GetAttributeWithDefault<string?> (element, nsmgr, "license");
        }

        protected virtual void RetrieveInformationGoogle (XmlElement element, XmlNamespaceManager nsmgr)
        {
            ReadUrls (element, nsmgr, "sdk:archives/sdk:archive", xamarinMode: false);
            GetRevision (element, nsmgr);
            Description = GetChildWithDefault (element, nsmgr, "sdk:description", defaultValue: DefaultDescription ?? String.Empty);
            DescriptionUrl = GetChildWithDefault (element, nsmgr, "sdk:desc-url");
            // Presence of the child element alone sets the flag; its content is not read.
            IsObsolete = element.GetChildElement (nsmgr, "sdk:obsolete") != null;
            IsPreview = element.GetChildElement (nsmgr, "sdk:preview") != null;

            // UsesLicense stays unchanged unless the element exists and has a ref attribute.
            XmlElement usesLicense = element.GetChildElement (nsmgr, "sdk:uses-license");
            if (usesLicense != null && usesLicense.GetAttributeValue ("ref", out string license))
                UsesLicense = license;
        }

        /// <summary>
        /// Each element matched by the path is parsed as an archive in the given format and stored
        /// under its selector.
        /// </summary>
        void ReadUrls (XmlElement element, XmlNamespaceManager nsmgr, string xpath, bool xamarinMode)
        {
            XmlNodeList nodes = element.SelectNodes (xpath, nsmgr);
            foreach (XmlNode node in nodes) {
                if (!(node is XmlElement archive))
                    continue;
                AddArchive (new AndroidArchive (archive, nsmgr, xamarinMode));
            }
        }

        protected virtual void RetrieveInformation (JavaProperties properties)
        {
        }

        /// <summary>
        /// A missing optional child yields defaultValue, while a present but empty child yields an
        /// empty string rather than the default.
        /// </summary>
        protected string GetChildWithDefault (XmlElement element, XmlNamespaceManager nsmgr, string childName, string defaultValue = "", bool required = false)
        {
            XmlElement child = element.GetChildElement (nsmgr, childName, required: required);
            if (child == null)
                return defaultValue;
            return child.InnerText.SafeTrim ();
        }

        /// <summary>
        /// A missing attribute and one whose parsed value equals default(T) (false, 0 or null) both
        /// return defaultValue, so for bool, obsolete="false" and no attribute behave alike.
        /// </summary>
        protected T GetAttributeWithDefault<T> (XmlElement element, XmlNamespaceManager nsmgr, string attributeName, T defaultValue = default(T), bool required = false)
        {
            if (element.GetAttributeValue (attributeName, out T ret)) {
                if (!Object.Equals (ret, default(T)))
                    return ret;
            }

            return defaultValue;
        }
    }
}

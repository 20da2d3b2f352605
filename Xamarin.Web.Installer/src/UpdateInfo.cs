/*
 * Turns one manifest XML element into typed properties describing a downloadable item. The
 * constructor reads two attributes, then walks the element's child elements in document order and
 * sends each one to a handler chosen by name from a case-insensitive table. Names with no handler
 * are kept as raw text and can be read through dynamic member access. Handlers write straight into
 * the properties, so a repeated element such as Name or Version replaces the earlier value, while
 * AVD entries, additional URLs and version rules accumulate. The file extension and whether the
 * item is external are worked out from File and Url on first read and then cached.
 */
using System;
using System.Collections.Generic;
using System.Dynamic;
using System.IO;
using System.Linq;
using System.Xml;

using Xamarin.Installer.Common;
using Xamarin.Installer.AndroidSDK;

namespace Xamarin.Web.Installer
{
	/// <summary>
	/// The dynamic base lets callers read manifest elements that have no handler as members, served
	/// by TryGetMember.
	/// </summary>
	public sealed class UpdateInfo : DynamicObject
	{
		/// <summary>
		/// Extensions the installer processes itself. Keys compare case-insensitively, so
		/// "SETUP.MSI" still matches ".msi". Any extension not listed here is treated as external.
		/// </summary>
		Dictionary <string, bool> internallyHandledExtensions;
		/// <summary>
		/// Created only when the first unhandled element appears. Until then it stays null, which
		/// HasExtraElements and TryGetMember both treat as empty.
		/// </summary>
		Dictionary<string, object> extraElements;
		/// <summary>
		/// Maps child element names to handlers. Lookup ignores case, so &lt;url&gt; and
		/// &lt;Url&gt; reach the same handler.
		/// </summary>
		Dictionary<string, Action<XmlElement>> elementHandlers;

		/// <summary>
		/// Cache for FileExtension. It stays null while File is empty or has no extension, so it is
		/// worked out again on the next read.
		/// </summary>
		string             extension;
		/// <summary>
		/// Cache for IsExternal, where null means not yet computed. Once set it is not recomputed,
		/// even if File is assigned later.
		/// </summary>
		bool?              external;
		/// <summary>
		/// True only while HandleAdditionalDownloadsElement is dispatching its Url children. While
		/// it is set, HandleUrlElement appends to AdditionalUrls instead of setting the main URL
		/// properties.
		/// </summary>
		bool               insideAdditionalDownloads;

		public uint ManifestIndex { get; private set; } = 0;

		public XmlElement UpdateElement { get; private set; }

		public string Name { get; private set; }
		public string Version { get; private set; }
		public string VersionTag { get; private set; }
		public string GenericName { get; private set; }

		/// <summary>
		/// The only property with a public setter. The constructor clears Url when this is set, and
		/// it is the first input for FileExtension and IsExternal.
		/// </summary>
		public string File { get; set; }

		public string Url { get; private set; }
		public string Url32Bit { get; private set; }
		public string Url64Bit { get; private set; }

		public List<AdditionalUrl> AdditionalUrls { get; private set; }

		public bool IsSelectable { get; private set; }
		public bool IsLongRunning { get; private set; }

		public IList<string> DependsOn { get; private set; }

		public bool NeedsAdminRights { get; private set; }

		public Guid MsiUpgradeCode { get; private set; }
		public string MsiProductName { get; private set; }

		/// <summary>
		/// True only when there is a URL and no local file. Because the constructor nulls Url
		/// whenever File was given, an entry with both elements never needs a download. Url32Bit
		/// and Url64Bit are not considered.
		/// </summary>
		public bool NeedsDownload => String.IsNullOrEmpty (File) && !String.IsNullOrEmpty (Url);

		public bool HasExtraElements => extraElements != null && extraElements.Count > 0;

		public VersionMatcher IncompatibleVersions { get; private set; }

		public List <AvdInfo> AVDs { get; private set; }
		public NdkInfo        NDK { get; private set; }

		public AndroidSystemImageOptions SystemImageOptions { get; private set; }

		public IList<UpdateSelectionOption> SelectionOptions { get; private set; }

		public IList<string> DisablesSoftwareItems { get; private set; }

		public XmlNode ManualInstructionsRoot { get; private set; }

		public bool IsAppleJava { get; private set; }
		public bool RequiresXcode { get; private set; }

		public string UpdateVersion { get; private set; }

		public string Note { get; private set; }

		/// <summary>
		/// Example: File "tools\setup.MSI" gives ".MSI". A File with no dot gives an empty string
		/// from Path.GetExtension, which is stored as null.
		/// </summary>
		public string FileExtension
		{
			get {
				if (extension == null && !String.IsNullOrEmpty (File)) {
					extension = Path.GetExtension (File);
					if (String.IsNullOrEmpty (extension))
						extension = null;
				}
				return extension;
			}
		}

		/// <summary>
		/// The extension comes from File first, else from the text after the last dot in Url.
		/// Example: File "pkg.zip" gives ".zip", which is in the table, so the result is false. No
		/// File and a Url ending "setup.exe" gives ".exe", which is not listed, so the result is
		/// true. No extension at all also gives true. If the last dot in a URL is in the host name,
		/// the substring contains slashes, never matches the table, and the item counts as
		/// external.
		/// </summary>
		public bool IsExternal {
			get {
				if (!external.HasValue) {
					string ext = FileExtension;
					if (String.IsNullOrEmpty (ext) && !String.IsNullOrEmpty (Url)) {
						int pos = Url.LastIndexOf ('.');
						if (pos >= 0)
							ext = Url.Substring (pos);
					}

					if (String.IsNullOrEmpty (ext))
						external = true;
					else if (internallyHandledExtensions.TryGetValue (ext, out bool handled))
						external = !handled;
					else
						external = true;
				}
				return external.Value;
			}
		}

		/// <summary>
		/// The tables are built before the dispatch loop because the handlers use them.
		/// ManifestIndex and UpdateElement are also set before any handler runs. Selectable and
		/// Long fall back to false when GetAttributeValue reports no value.
		/// </summary>
		public UpdateInfo (XmlElement element, uint index)
		{
			if (element == null)
				throw new ArgumentNullException (nameof (element));

			if (element.GetAttributeValue <bool> ("Selectable", out var selectable))
				IsSelectable = selectable;
			else
				IsSelectable = false;

			if (element.GetAttributeValue <bool> ("Long", out var longrun))
				IsLongRunning = longrun;
			else
				IsLongRunning = false;

			internallyHandledExtensions = new Dictionary <string, bool> (StringComparer.OrdinalIgnoreCase) {
				{ ".msi", true },
				{ ".zip", true }
			};

			elementHandlers = new Dictionary<string, Action<XmlElement>> (StringComparer.OrdinalIgnoreCase) {
				{ "Name",                     HandleNameElement                     },
				{ "Version",                  HandleVersionElement                  },
				{ "VersionTag",               HandleVersionTagElement               },
				{ "Url",                      HandleUrlElement                      },
				{ "AdditionalDownloads",      HandleAdditionalDownloadsElement      },
				{ "RequiresAdminRights",      HandleRequiresAdminRightsElement      },
				{ "MsiProductName",           HandleMsiProductNameElement           },
				{ "MsiUpgradeCode",           HandleMsiUpgradeCodeElement           },
				{ "GenericName",              HandleGenericNameElement              },
				{ "File",                     HandleFileElement                     },
				{ "AVD",                      HandleAvdElement                      },
				{ "IncompatibleVersions",     HandleIncompatibleVersionsElement     },
				{ "NDK",                      HandleNDKComponent                    },
				{ "SystemImageABIs",          HandleSystemImageOptions              },
				{ "SystemImageTags",          HandleSystemImageOptions              },
				{ "DependsOn",                HandleDependsOnElement                },
				{ "RequiresXcode",            HandleRequiresXcodeElement            },
				{ "Disables",                 HandleDisablesElement                 },
				{ "SelectionOptions",         HandleSelectionOptionsElement         },
				{ "ManualInstructions",       HandleManualInstructionsElement       },
				{ "IsAppleJava",              HandleIsAppleJavaElement              },
				{ "UpdateVersion",            HandleUpdateVersionElement            },
				{ "Note",                     HandleNoteElement                     },
			};

			ManifestIndex = index;
			UpdateElement = element;
			// Only element children are dispatched; text, comment and whitespace nodes are
			// skipped.
			foreach (object node in element.ChildNodes) {
				if (!(node is XmlElement el))
					continue;

				InvokeElementHandler (el);
			}
			// A local file takes priority over the main download URL. Url is cleared after all
			// handlers have run, so element order does not matter. Url32Bit, Url64Bit and
			// AdditionalUrls are kept.
			if (!String.IsNullOrEmpty (File)) {
				Url = null;
			}
		}

		/// <summary>
		/// Unknown names, or a null entry in the table, fall through to HandleUnknownElement, so
		/// every dispatched element reaches some handler. HandleAdditionalDownloadsElement also
		/// goes through here for its Url children.
		/// </summary>
		void InvokeElementHandler (XmlElement e)
		{
			if (!elementHandlers.TryGetValue (e.Name, out Action<XmlElement> handler) || handler == null)
				handler = HandleUnknownElement;
			handler (e);
		}

		/// <summary>
		/// Only the null check is done here; splitting the text and read-only handling are left to
		/// Utilities.ReadCommaSeparatedList.
		/// </summary>
		IList<string> ReadCommaSeparatedList (XmlElement element, bool readOnly = true)
		{
			if (element == null) {
				throw new ArgumentNullException (nameof (element));
			}

			return Utilities.ReadCommaSeparatedList (element.InnerText, readOnly);
		}

		void HandleNoteElement (XmlElement element)
		{
			Note = element.InnerText.Trim ();
		}

		void HandleUpdateVersionElement (XmlElement element)
		{
			UpdateVersion = element.InnerText.Trim ();
		}

		void HandleIsAppleJavaElement (XmlElement element)
		{
			IsAppleJava = ParseBooleanElement (element.InnerText);
		}

		void HandleManualInstructionsElement (XmlElement element)
		{
			// Takes a deep copy, so later changes to the manifest element do not reach the stored
			// instructions.
			ManualInstructionsRoot = element.CloneNode (true);
		}

		/// <summary>
		/// Only children named exactly "Option" (case-sensitive) count. Id and Name are required,
		/// and a missing one throws, which aborts the whole constructor. Selected defaults to true.
		/// An element with no options leaves SelectionOptions unchanged rather than setting an
		/// empty list.
		/// </summary>
		void HandleSelectionOptionsElement (XmlElement element)
		{
			var ret = new List <UpdateSelectionOption> ();
			foreach (object node in element.ChildNodes) {
				if (!(node is XmlElement el))
					continue;
				if (el == null || String.Compare ("Option", el.Name, StringComparison.Ordinal) != 0)
					continue;

				if (!el.GetAttributeValue <string> ("Id", out var id))
					throw new InvalidOperationException ("Missing attribute 'Id' from selection option");

				if (!el.GetAttributeValue <string> ("Name", out var name))
					throw new InvalidOperationException ("Missing attribute 'Name' from selection option");

				if (!el.GetAttributeValue <bool> ("Selected", out var selected))
					selected = true;

				ret.Add (new UpdateSelectionOption (id, name) { Selected = selected });
			}

			if (ret.Count == 0)
				return;

			SelectionOptions = ret;
		}

		void HandleDisablesElement (XmlElement element)
		{
			DisablesSoftwareItems = ReadCommaSeparatedList (element);
		}

		/// <summary>
		/// Keeps unhandled elements as raw inner text, keyed case-insensitively by name. Repeated
		/// names are joined with no separator: &lt;Foo&gt;a&lt;/Foo&gt; then
		/// &lt;foo&gt;b&lt;/foo&gt; gives "ab" under the first key spelling.
		/// </summary>
		void HandleUnknownElement (XmlElement element)
		{
			if (extraElements == null)
				extraElements = new Dictionary <string, object> (StringComparer.OrdinalIgnoreCase);

			string value = element.InnerText;
			string name = element.Name;
			if (extraElements.ContainsKey (name)) {
				extraElements [name] = extraElements [name] + value;
				return;
			}
			extraElements [name] = value;
		}

		void HandleDependsOnElement (XmlElement element)
		{
			DependsOn = ReadCommaSeparatedList (element);
		}


		/// <summary>
		/// When a matcher already exists, new rules are added to it, so several
		/// IncompatibleVersions elements combine. Each child names an operator (lt, le, eq, ge, gt
		/// or not, matched case-sensitively) and holds System.Version text. Example:
		/// &lt;ge&gt;2.0&lt;/ge&gt;&lt;lt&gt;3.0&lt;/lt&gt; records two operations.
		/// </summary>
		void HandleIncompatibleVersionsElement (XmlElement element)
		{
			var ver = IncompatibleVersions;
			if (ver == null)
				ver = new VersionMatcher ();

			foreach (object node in element.ChildNodes) {
				if (!(node is XmlElement el))
					continue;

				// The version is parsed before the operator is checked. A bad version is therefore
				// logged and skipped even when the operator name is also unknown.
				if (!System.Version.TryParse (el.InnerText.Trim (), out var v)) {
					Log.Error ("Failed to parse text '{0}' as version", el.InnerText);
					continue;
				}
				switch (el.Name) {
					case "lt":
						ver.LessThan (v);
						break;

					case "le":
						ver.LessOrEqual (v);
						break;

					case "eq":
						ver.Equal (v);
						break;

					case "ge":
						ver.GreaterOrEqual (v);
						break;

					case "gt":
						ver.Greater (v);
						break;

					case "not":
						ver.Not (v);
						break;

					default:
						Log.Error ("Invalid version comparison operator '{0}'", el.Name);
						break;
				}
			}

			// Only a new matcher that received at least one operation is stored. An existing
			// matcher has already been updated in place.
			if (ver.HasOperations && IncompatibleVersions == null)
				IncompatibleVersions = ver;
		}

		/// <summary>
		/// Replaces any earlier NDK value. Url children without an architecture attribute go to
		/// Url, and those marked 32 or 64 go to the matching field. VersionTag is never null: it
		/// becomes an empty string when the child is missing.
		/// </summary>
		void HandleNDKComponent (XmlElement element)
		{
			var ninfo = new NdkInfo ();

			ninfo.Version    = element.GetChildValue ("Version");
			ninfo.Url        = element.SelectSingleElementValue ("./Url[not(@architecture)]");
			ninfo.Url32Bit   = element.SelectSingleElementValue ("./Url[@architecture='32']");
			ninfo.Url64Bit   = element.SelectSingleElementValue ("./Url[@architecture='64']");
			ninfo.TargetDir  = element.GetChildValue ("TargetDir");
			if (element.GetChildValue ("VersionTag", out string tag))
				ninfo.VersionTag = tag ?? String.Empty;
			else
				ninfo.VersionTag = String.Empty;

			NDK = ninfo;
		}

		/// <summary>
		/// Empty or unrecognised text throws rather than returning a default, and the message names
		/// the element. Matching ignores case, and Enum.TryParse also accepts numeric text.
		/// </summary>
		T ParseAVDEnum <T>(string value, string elementName) where T: struct
		{
			value = value.SafeTrim ();
			if (!String.IsNullOrEmpty (value) && Enum.TryParse (value, ignoreCase: true, out T ret))
				return ret;

			throw new InvalidOperationException (String.Format ("Unknown AVD {0} '{1}' in the manifest", elementName, value));
		}

		/// <summary>
		/// SystemImageTags and SystemImageABIs both feed one shared options object, created on
		/// first use. Tags fall back to a single "default" when the list reader returns null. Each
		/// ABI name must parse as AndroidSystemImageAbi, or the constructor throws. The downloadAll
		/// attribute is applied only when present.
		/// </summary>
		void HandleSystemImageOptions (XmlElement element)
		{
			if (SystemImageOptions == null)
				SystemImageOptions = new AndroidSystemImageOptions ();

			if (String.Compare (element.LocalName, "SystemImageTags", StringComparison.OrdinalIgnoreCase) == 0) {
				if (element.GetAttributeValue <bool> ("downloadAll", out bool all))
					SystemImageOptions.DownloadAllTags = all;

				SystemImageOptions.Tags = Utilities.ReadCommaSeparatedList (element.InnerText.SafeTrim (), readOnly: true) ?? new List <string> () { "default" };
				return;
			}

			if (String.Compare (element.LocalName, "SystemImageABIs", StringComparison.OrdinalIgnoreCase) == 0) {
				if (element.GetAttributeValue <bool> ("downloadAll", out bool all))
					SystemImageOptions.DownloadAllABIs = all;

				IList <string> abis = Utilities.ReadCommaSeparatedList (element.InnerText.SafeTrim (), readOnly: false);
				if (abis != null)
					SystemImageOptions.ABIs = abis.Select (aname => ParseAVDEnum <AndroidSystemImageAbi> (aname.SafeTrim (), element.Name)).ToList ();

				return;
			}

			throw new InvalidOperationException (String.Format ("Unsupported system image option tag '{0}'", element.Name));
		}

		/// <summary>
		/// Each AVD element adds one AvdInfo to AVDs. Optional children are copied only when
		/// GetChildValue reports a value, so any field not set here keeps AvdInfo's default.
		/// </summary>
		void HandleAvdElement (XmlElement element)
		{
			var avd = new AvdInfo ();
			avd.Name         = element.GetChildValue ("Name");
			avd.SkinName     = element.GetChildValue ("SkinName");

			uint tmpU;
			if (element.GetChildValue ("SkinDynamic", out bool tmpB))
				avd.SkinDynamic = tmpB;

			if (element.GetChildValue ("BasePlatform", out string tmpS))
				avd.BasePlatform = tmpS;

			if (element.GetChildValue ("SdCardSize", out tmpU))
				avd.SdCardSize = tmpU;

			if (element.GetChildValue ("RamSize", out tmpU))
				avd.RamSize = tmpU;

			if (element.GetChildValue ("LcdDensity", out tmpU))
				avd.LcdDensity = tmpU;

			if (element.GetChildValue ("Accelerometer", out tmpB))
				avd.Accelerometer = tmpB;

			if (element.GetChildValue ("AudioOutput", out tmpB))
				avd.AudioOutput = tmpB;

			if (element.GetChildValue ("AudioInput", out tmpB))
				avd.AudioInput = tmpB;

			if (element.GetChildValue ("CameraBack", out tmpS))
				avd.CameraBack = ParseAVDEnum <AVDCameraType> (tmpS, "CameraBack");

			// Because of the short-circuit, CameraFront wins; Camera is read only when CameraFront
			// is absent.
			if (element.GetChildValue ("CameraFront", out tmpS) || element.GetChildValue ("Camera", out tmpS))
				avd.CameraFront = ParseAVDEnum <AVDCameraType> (tmpS, "CameraFront/Camera");

			if (element.GetChildValue ("Battery", out tmpB))
				avd.Battery = tmpB;

			if (element.GetChildValue ("TouchScreen", out tmpB))
				avd.TouchScreen = tmpB;

			if (element.GetChildValue ("Gps", out tmpB))
				avd.Gps = tmpB;

			if (element.GetChildValue ("GsmModem", out tmpB))
				avd.GsmModem = tmpB;

			if (element.GetChildValue ("HeapSize", out tmpU))
				avd.HeapSize = tmpU;

			if (element.GetChildValue ("KeyboardLid", out tmpB))
				avd.KeyboardLid = tmpB;

			if (element.GetChildValue ("Keyboard", out tmpB))
				avd.Keyboard = tmpB;

			if (element.GetChildValue ("MainKeys", out tmpB))
				avd.MainKeys = tmpB;

			if (element.GetChildValue ("GPU", out tmpB))
				avd.GPUEnabled = tmpB;

			if (element.GetChildValue ("OrientationSensor", out tmpB))
				avd.OrientationSensor = tmpB;

			if (element.GetChildValue ("ProximitySensor", out tmpB))
				avd.ProximitySensor = tmpB;

			if (element.GetChildValue ("TrackBall", out tmpB))
				avd.TrackBall = tmpB;

			if (element.GetChildValue ("DPad", out tmpB))
				avd.DPad = tmpB;

			// Duplicate kinds are removed. If no kinds are given, Tags falls back below to the
			// single "default" kind.
			if (element.GetChildValue ("SystemImageKinds", out tmpS)) {
				IList <string> tags = Utilities.ReadCommaSeparatedList (tmpS.SafeTrim (), readOnly: false);
				if (tags != null)
					avd.Tags = tags.Distinct ().ToList ();
			}

			if (avd.Tags == null || avd.Tags.Count == 0) {
				avd.Tags = new List <string> () { "default" };
			}

			if (element.GetChildValue ("DataPartitionSize", out tmpU))
				avd.DataPartitionSize = tmpU;

			// ABI names are deduplicated in order of first appearance. If the list reader returns
			// null, ABIs is set to null. If it returns an empty list, the ABI list holds only
			// Armeabi.
			if (element.GetChildValue ("ABIs", out tmpS)) {
				IList <string> abis = Utilities.ReadCommaSeparatedList (tmpS.SafeTrim (), readOnly: false);
				List <AndroidSystemImageAbi> abiList = null;

				if (abis != null) {
					abiList = new List <AndroidSystemImageAbi> ();
					foreach (string aname in abis) {
						AndroidSystemImageAbi abi = ParseAVDEnum <AndroidSystemImageAbi> (aname, "ABIs");
						if (!abiList.Contains (abi))
							abiList.Add (abi);
					}

					if (abiList.Count == 0) {
						abiList.Add (AndroidSystemImageAbi.Armeabi); // AVD Manager defaults to ARM ABI, so we'll do the same
					}
				}

				avd.ABIs = abiList;
			}

			if (element.GetChildValue ("CPUModel", out tmpS)) {
				if (!String.IsNullOrEmpty (tmpS)) {
					avd.CPUModel = tmpS;
				}
			}

			// A core count of zero is ignored, leaving AvdInfo's default in place.
			if (element.GetChildValue ("CPUCores", out tmpU)) {
				if (tmpU >= 1)
					avd.CPUCores = tmpU;
			}

			if (AVDs == null)
				AVDs = new List <AvdInfo> ();

			AVDs.Add (avd);
		}

		void HandleVersionTagElement (XmlElement element)
		{
			VersionTag = element.InnerText.Trim ();
		}

		void HandleMsiProductNameElement (XmlElement element)
		{
			MsiProductName = element.InnerText.Trim ();
		}

		/// <summary>
		/// Empty text gives Guid.Empty. Any other text must be a valid GUID, because Guid.Parse
		/// throws FormatException and aborts the constructor.
		/// </summary>
		void HandleMsiUpgradeCodeElement (XmlElement element)
		{
			string upcode = element.InnerText.Trim ();
			if (!String.IsNullOrEmpty (upcode)) {
				MsiUpgradeCode = Guid.Parse (upcode);
			} else {
				MsiUpgradeCode = Guid.Empty;
			}
		}

		void HandleVersionElement (XmlElement element)
		{
			Version = element.InnerText.Trim ();
		}

		void HandleGenericNameElement (XmlElement element)
		{
			GenericName = element.InnerText.Trim ();
		}

		/// <summary>
		/// Null, empty and unparseable text all give false. Only text that parses as a boolean,
		/// such as "true" or "TRUE", can give true.
		/// </summary>
		bool ParseBooleanElement (string v)
		{
			string s = (v ?? String.Empty).Trim ();
			bool ret = false;
			if (!String.IsNullOrEmpty (s) && !Boolean.TryParse (s.ToLowerInvariant (), out ret))
				return false;
			return ret;
		}

		void HandleRequiresAdminRightsElement (XmlElement element)
		{
			NeedsAdminRights = ParseBooleanElement (element.InnerText);
		}

		void HandleRequiresXcodeElement (XmlElement element)
		{
			RequiresXcode = ParseBooleanElement (element.InnerText);
		}

		/// <summary>
		/// Top-level Url elements go to Url, Url32Bit or Url64Bit according to their architecture
		/// attribute. A missing attribute or any number other than 32 or 64 sets Url. Inside
		/// AdditionalDownloads, each Url becomes an AdditionalUrl instead.
		/// </summary>
		void HandleUrlElement (XmlElement element)
		{
			string url = element.InnerText.Trim ();

			if (!insideAdditionalDownloads) {
				if (element.GetAttributeValue <int> ("architecture", out int architecture)) {
					switch (architecture) {
						case 32:
							Url32Bit = url;
							break;

						case 64:
							Url64Bit = url;
							break;

						default:
							Url = url;
							break;
					}
				} else
					Url = url;
				return;
			}

			if (!element.GetAttributeValue ("quiet", out bool quiet))
				quiet = false;

			if (AdditionalUrls == null)
				AdditionalUrls = new List <AdditionalUrl> ();

			// id and description are lifted into their own fields, and quiet is read separately.
			// Every other attribute goes into Data, where the first spelling of a name wins under
			// case-insensitive comparison. Data stays null when the element has no attributes, but
			// is an empty dictionary when only id, description or quiet appear.
			Dictionary <string, string> data = null;
			string id = null;
			string description = null;
			if (element.HasAttributes) {
				data = new Dictionary <string, string> (StringComparer.OrdinalIgnoreCase);
				foreach (XmlAttribute attr in element.Attributes) {
					if (attr == null || data.ContainsKey (attr.Name))
						continue;
					if (String.Compare ("quiet", attr.Name, StringComparison.OrdinalIgnoreCase) == 0)
						continue;
					if (String.Compare ("description", attr.Name, StringComparison.OrdinalIgnoreCase) == 0) {
						description = attr.Value;
						continue;
					}
					if (String.Compare ("id", attr.Name, StringComparison.OrdinalIgnoreCase) == 0) {
						id = attr.Value;
						continue;
					}

					data [attr.Name] = attr.Value;
				}
			}
			AdditionalUrls.Add (
				new AdditionalUrl {
					Id = id,
					Description = description,
					Url = url,
					Quiet = quiet,
					Data = data
				}
			);
		}

		/// <summary>
		/// Only direct Url children are processed. The finally resets the flag even after an early
		/// return or a handler exception, so later top-level Url elements set the main URL again.
		/// </summary>
		void HandleAdditionalDownloadsElement (XmlElement element)
		{
			insideAdditionalDownloads = true;
			try {
				XmlNodeList urlNodes = element.SelectNodes ("./Url");
				if (urlNodes == null || urlNodes.Count == 0)
					return;

				foreach (object node in urlNodes) {
					if (!(node is XmlElement el))
						continue;

					InvokeElementHandler (el);
				}
			} finally {
				insideAdditionalDownloads = false;
			}
		}

		void HandleFileElement (XmlElement element)
		{
			File = element.InnerText.Trim ();
		}

		/// <summary>
		/// A Name that is present but blank becomes "Unnamed". With no Name element at all, Name
		/// stays null.
		/// </summary>
		void HandleNameElement (XmlElement element)
		{
			Name = element.InnerText.Trim ();
			if (String.IsNullOrEmpty (Name))
				Name = "Unnamed";
		}

		/// <summary>
		/// Always returns true, so reading any unknown member through a dynamic reference yields
		/// null rather than a binder exception, whether or not extra elements were stored. The name
		/// lookup ignores case through the dictionary's comparer.
		/// </summary>
		public override bool TryGetMember (GetMemberBinder binder, out object result)
		{
			if (binder == null)
				throw new ArgumentNullException (nameof (binder));

			result = null;
			if (extraElements == null || extraElements.Count == 0)
				return true;

			if (!extraElements.TryGetValue (binder.Name, out result))
				result = null;

			return true;
		}
	}
}

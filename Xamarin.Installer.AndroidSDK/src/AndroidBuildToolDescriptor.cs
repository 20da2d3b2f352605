/*
 * Describes a build-tool package from a repository manifest and, through the attribute, ties it to
 * AndroidComponentBuildTool. After the base class parses either manifest layout, every entry that
 * is not a preview and has a revision is appended to a static list. That list is shared by all
 * instances and exposed read-only as AvailableRevisions. The component name is built from the
 * revision on first request and then cached.
 */
using System;
using System.Collections.Generic;
using System.Xml;

namespace Xamarin.Installer.AndroidSDK
{
	[AndroidComponent ("sdk:build-tool", InternalName, typeof (AndroidComponentBuildTool))]
	class AndroidBuildToolDescriptor : AndroidComponentDescriptorBase
	{
		//
		// This is the internal name we'll use for all build-tool packages
		//
		public const string InternalName = "build-tool";

		/// <summary>
		/// Shared by every descriptor; revisions stay in the order their entries were parsed.
		/// </summary>
		static readonly List<string> buildToolRevisions = new List<string> ();

		string internalName;

		/// <summary>
		/// AsReadOnly wraps the live list, so callers see later additions but cannot change the
		/// list.
		/// </summary>
		public static IList<string> AvailableRevisions => buildToolRevisions.AsReadOnly ();
		protected override string DefaultDescription => $"Android Build Tools r{Revision}";
		public override bool IsEssential => true;

		public AndroidBuildToolDescriptor (Type componentType, Uri baseURL, bool xamarinMode)
			: base (componentType, baseURL, xamarinMode)
		{
		}

		protected override void RetrieveInformationXamarin (XmlElement element, XmlNamespaceManager nsmgr)
		{
			base.RetrieveInformationXamarin (element, nsmgr);
			AddIfValidRevision ();
		}

		protected override void RetrieveInformationGoogle (XmlElement element, XmlNamespaceManager nsmgr)
		{
			base.RetrieveInformationGoogle (element, nsmgr);
			AddIfValidRevision ();
		}

		void AddIfValidRevision ()
		{
			// Preview builds and entries without a revision stay out of AvailableRevisions.
			if (IsPreview || String.IsNullOrEmpty (Revision))
				return;
			buildToolRevisions.Add (Revision);
		}

		protected override string GetInternalName ()
		{
			if (String.IsNullOrEmpty (internalName))
				internalName = GetToolName (Revision);

			return internalName;
		}

		/// <summary>
		/// Example: revision "26.0.2" gives "build-tool 26.0.2", and an empty revision gives plain
		/// "build-tool". In that empty case GetInternalName leaves its cache empty and calls this
		/// again each time.
		/// </summary>
		public static string GetToolName (string revision)
		{
			if (String.IsNullOrEmpty (revision))
				return InternalName;

			return $"build-tool {revision}";
		}
	}
}

/*
 * Builds an XHTML page of manual installation steps from each software item's instruction XML.
 * Render starts the page with a title, CSS and optional intro, then RenderItem wraps each item's
 * output in a titled div. RenderItemRecursively walks the instruction nodes: it copies text, sends
 * known tags through the tagHandlers table, and replaces any other element with the item's
 * variable of the same name. The List and Repeat handlers set instance fields that ListItem and
 * RepeatItem read while their content renders, so those child tags produce output only inside
 * them. Link targets become fileopen, run or web URIs, and each one is recorded so IsKnownUrl can
 * vouch for it later.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Xml;

using Xamarin.Installer.Common;

namespace Xamarin.Web.Installer
{
	public class InstallationDocsRenderer
	{
		/// <summary>
		/// Only these schemes are accepted for URLs that Link tags take from item variables with
		/// the default handler; comparison ignores case, so HTTP passes as well.
		/// </summary>
		static readonly HashSet<string> allowedUrlSchemes = new HashSet<string> (StringComparer.OrdinalIgnoreCase) {
			"http",
			"https",
			"ftp"
		};

		/// <summary>
		/// Every link URI built during rendering, kept in its ToString form; null until the first
		/// one is remembered, and not cleared between Render calls on the same instance.
		/// </summary>
		HashSet<string>                                                                    knownUrls;
		/// <summary>
		/// Maps instruction tag names, ignoring case, to the methods that turn them into HTML;
		/// elements not listed here are looked up as item variables instead.
		/// </summary>
		Dictionary <string, Action <Installer.ISoftwareItem, XmlDocument, XmlElement, XmlElement>> tagHandlers;
		/// <summary>
		/// True while a List tag's children are rendered, so HandleListItemTag can drop ListItem
		/// tags found anywhere else.
		/// </summary>
		bool                                                                               inList;
		/// <summary>
		/// Set while a Repeat tag renders its body; repeatItem holds the current value for
		/// RepeatItem tags to emit.
		/// </summary>
		bool                                                                               inRepeat;
		string                                                                             repeatItem;

		/// <summary>
		/// Style sheet used when the installation state supplies no CSS of its own; its class names
		/// match those set by the tag handlers and RenderItem.
		/// </summary>
		const string DefaultCSS = @"
body {
  font-size: 10pt;
  font-family: sans-serif;
  color: black;
}

.monospace {
  font-family: monospace;
}

.executableName, .fsLocation {
  font-family: monospace;
  font-weight: bold;
}

.shellCode {
  display: block;
  font-family: monospace;
  margin-left: 5em;
  margin-right: 5em;
  margin-top: 1em;
  margin-bottom: 1em;
  padding: 0.5em;
  border: darkgray 1px dotted;
}

.note {
  display: block;
  font-size: 11pt;
  background-color: lightgray;
  color: darkred;
  padding: 10px;
  border: gray 1px solid;
  margin-left: 5em;
  margin-right: 5em;
  margin-top: 1em;
  margin-bottom: 1em;
}

.item {
  margin-top: 1em;
  border-top: darkgray 1px solid
}

.itemTitle {
  background-color: #eeeeee;
  font-size: 12pt;
  font-weight: bold;
  margin-bottom: 0.5em;
}
";

		public InstallationDocsRenderer ()
		{
			// Each handler receives the item, the output document, the HTML element to append to
			// and the source element; List and Repeat also change instance state while they run.
			tagHandlers = new Dictionary <string, Action <Installer.ISoftwareItem, XmlDocument, XmlElement, XmlElement>> (StringComparer.OrdinalIgnoreCase) {
				{ "Shell", HandleShellTag },
				{ "Link", HandleLinkTag },
				{ "Pre", HandlePreTag },
				{ "Bold", HandleBoldTag },
				{ "Italic", HandleItalicTag },
				{ "Note", HandleNoteTag },
				{ "Optional", HandleOptionalTag },
				{ "List", HandleListTag },
				{ "ListItem", HandleListItemTag },
				{ "Repeat", HandleRepeatTag },
				{ "RepeatItem", HandleRepeatItemTag },
				{ "Monospace", HandleMonospaceTag },
				{ "Para", HandleParaTag },
				{ "LineBreak", HandleLineBreakTag },
			};
		}

		/// <summary>
		/// Lets callers check that a URL was produced by a rendering on this instance; null, empty,
		/// or any call before a link was rendered gives false, and matching ignores case.
		/// </summary>
		public bool IsKnownUrl (string url)
		{
			return !String.IsNullOrEmpty (url) && knownUrls != null && knownUrls.Contains (url);
		}

		/// <summary>
		/// Returns false and writes nothing when no item yields content; otherwise it saves the
		/// whole page to outputWriter as XML indented with tabs and ending lines with \n. Null
		/// items are skipped, and enc defaults to UTF-8 and is used for both the declaration and
		/// the writer.
		/// </summary>
		public bool Render (List <Installer.ISoftwareItem> items, TextWriter outputWriter, Encoding enc = null)
		{
			if (items == null) {
				throw new ArgumentNullException (nameof (items));
			}

			if (outputWriter == null) {
				throw new ArgumentNullException (nameof (outputWriter));
			}

			if (enc == null) {
				enc = Encoding.UTF8;
			}

			var doc = new XmlDocument ();
			XmlElement bodyTag = StartDocument (doc, enc);
			bool haveContents = false;
			foreach (Installer.ISoftwareItem item in items) {
				if (item == null) {
					continue;
				}
				// The |= keeps the flag true once any item has rendered, while every later item is
				// still rendered.
				haveContents |= RenderItem (doc, bodyTag, item, item.ManualInstructionsRoot);
			}

			if (!haveContents) {
				return false;
			}

			var xws = new XmlWriterSettings () {
				Encoding = enc,
				Indent = true,
				IndentChars = "\t",
				NamespaceHandling = NamespaceHandling.OmitDuplicates,
				NewLineChars = "\n",
				NewLineOnAttributes = false,
				OmitXmlDeclaration = false,
			};

			// Disposing the XmlWriter flushes it; with default settings outputWriter itself is
			// left open for the caller.
			using (XmlWriter xw = XmlWriter.Create (outputWriter, xws)) {
				doc.Save (xw);
			}

			return true;
		}


		/// <summary>
		/// Returns true only if the item's instructions produced at least one node; only then is
		/// the item name inserted as a title div ahead of the content and the container added to
		/// the body. An item whose nodes all render to nothing, such as only unset variables, adds
		/// nothing to the page.
		/// </summary>
		bool RenderItem (XmlDocument doc, XmlElement parent, Installer.ISoftwareItem item, XmlNode itemDocRoot)
		{
			if (itemDocRoot == null || !itemDocRoot.HasChildNodes) {
				return false;
			}

			XmlElement container = doc.CreateElement ("div");
			container.SetAttribute ("class", "item");

			RenderItemRecursively (item, doc, container, itemDocRoot);
			if (!container.HasChildNodes) {
				return false;
			}

			XmlElement title = doc.CreateElement ("div");
			title.SetAttribute ("class", "itemTitle");
			title.AppendChild (doc.CreateTextNode (item.Name));
			container.InsertBefore (title, container.FirstChild);

			parent.AppendChild (container);
			return true;
		}

		/// <summary>
		/// Walks the direct children of root. Text and whitespace are imported as they are, entity
		/// references are expanded by recursing into their children, and known elements go to their
		/// tag handler. Any other element is replaced by the item's variable of that name, and is
		/// omitted when that value is empty. Comments, CDATA and other node types are dropped.
		/// </summary>
		void RenderItemRecursively (Installer.ISoftwareItem item, XmlDocument doc, XmlElement parent, XmlNode root)
		{
			foreach (XmlNode node in root.ChildNodes) {
				switch (node.NodeType) {
				case XmlNodeType.Text:
				case XmlNodeType.Whitespace:
				case XmlNodeType.SignificantWhitespace:
					// ImportNode is needed because the source nodes belong to another XmlDocument
					// and cannot be appended directly.
					XmlNode importedNode = doc.ImportNode (node, true);
					parent.AppendChild (importedNode);
					continue;

				case XmlNodeType.EntityReference:
					RenderItemRecursively (item, doc, parent, node);
					continue;

				case XmlNodeType.Element:
					// go further
					break;

				default:
					continue;
				}

				Action <Installer.ISoftwareItem, XmlDocument, XmlElement, XmlElement> handler;
				if (tagHandlers.TryGetValue (node.Name, out handler) && handler != null) {
					handler (item, doc, parent, node as XmlElement);
					continue;
				}

				// Example: an element <InstallDir/> with no handler becomes the text of the
				// item's InstallDir variable, which the writer escapes.
				string value = item.GetDocVariableValue (node.Name);
				if (String.IsNullOrEmpty (value)) {
					continue;
				}
				parent.AppendChild (doc.CreateTextNode (value));
			}
		}

		/// <summary>
		/// Produces &lt;ol&gt; only when the trimmed type is exactly 'ol', compared
		/// case-sensitively; any other or missing type gives &lt;ul&gt;. The finally block restores
		/// the enclosing list's inList even when a child throws.
		/// </summary>
		void HandleListTag (Installer.ISoftwareItem item, XmlDocument doc, XmlElement parent, XmlElement self)
		{
			bool outerInList = inList;
			inList = true;
			try {
				string type = self.GetAttribute ("type").SafeTrim ();
				string listTag;

				if (String.Compare ("ul", type, StringComparison.Ordinal) == 0) {
					listTag = "ul";
				} else if (String.Compare ("ol", type, StringComparison.Ordinal) == 0) {
					listTag = "ol";
				} else {
					listTag = "ul";
				}

				XmlElement list = doc.CreateElement (listTag);
				RenderItemRecursively (item, doc, list, self);
				parent.AppendChild (list);
			} finally {
				inList = outerInList;
			}
		}

		/// <summary>
		/// Outside a List, this tag and all of its content are dropped.
		/// </summary>
		void HandleListItemTag (Installer.ISoftwareItem item, XmlDocument doc, XmlElement parent, XmlElement self)
		{
			if (!inList) {
				return;
			}

			RenderSimpleTag ("li", item, doc, parent, self);
		}

		/// <summary>
		/// Repeats the tag's children once for each value of the variable named by 'for'; 'csl',
		/// comma-separated values, is the only format. Example: for='Arch' with the value 'x86,
		/// ,x64' renders the body twice, with RepeatItem yielding 'x86' and then 'x64', and the
		/// blank piece is skipped. A missing attribute or another format throws, while an unset
		/// variable renders nothing.
		/// </summary>
		void HandleRepeatTag (Installer.ISoftwareItem item, XmlDocument doc, XmlElement parent, XmlElement self)
		{
			bool outerInRepeat = inRepeat;
			string outerRepeatItem = repeatItem;
			inRepeat = true;
			repeatItem = null;

			try {
				string format = self.GetAttribute ("format").SafeTrim ();
				if (String.IsNullOrEmpty (format)) {
					throw SyntaxError ("Repeat", "The 'format' attribute is required");
				}

				string sourceVar = self.GetAttribute ("for").SafeTrim ();
				if (String.IsNullOrEmpty (sourceVar)) {
					throw SyntaxError ("Repeat", "The 'for' attribute is required");
				}

				string source = item.GetDocVariableValue (sourceVar);
				if (String.IsNullOrEmpty (source)) {
					return;
				}

				var items = new List <string> ();
				if (String.Compare ("csl", format, StringComparison.OrdinalIgnoreCase) == 0) {
					foreach (string i in source.Split (',')) {
						string add = i.SafeTrim ();
						if (String.IsNullOrEmpty (add)) {
							continue;
						}

						// HandleRepeatItemTag emits the values as text, which the writer
						// escapes.
						items.Add (add);
					}
				} else {
					throw SyntaxError ("Repeat", "Unsupported format '{0}'", format);
				}

				if (items.Count == 0) {
					return;
				}

				foreach (string i in items) {
					repeatItem = i;
					// The body renders straight into parent, so each repetition appends its output
					// after the previous one without a wrapper element.
					RenderItemRecursively (item, doc, parent, self);
				}
			} finally {
				inRepeat = outerInRepeat;
				repeatItem = outerRepeatItem;
			}
		}


		/// <summary>
		/// Emits the current repeat value; outside a Repeat, or before a value is set, it adds
		/// nothing.
		/// </summary>
		void HandleRepeatItemTag (Installer.ISoftwareItem item, XmlDocument doc, XmlElement parent, XmlElement self)
		{
			if (!inRepeat || String.IsNullOrEmpty (repeatItem)) {
				return;
			}

			parent.AppendChild (doc.CreateTextNode (repeatItem));
		}

		/// <summary>
		/// Renders the children in place when 'if' is missing or the item reports that condition as
		/// set; otherwise the whole block is left out.
		/// </summary>
		void HandleOptionalTag (Installer.ISoftwareItem item, XmlDocument doc, XmlElement parent, XmlElement self)
		{
			string condition = self.GetAttribute ("if").SafeTrim ();

			bool renderIt;
			if (String.IsNullOrEmpty (condition)) {
				renderIt = true;
			} else {
				renderIt = item.IsDocConditionSet (condition);
			}

			if (!renderIt) {
				return;
			}

			RenderItemRecursively (item, doc, parent, self);
		}

		void HandleLineBreakTag (Installer.ISoftwareItem item, XmlDocument doc, XmlElement parent, XmlElement self)
		{
			parent.AppendChild (doc.CreateElement ("br"));
		}

		void HandleParaTag (Installer.ISoftwareItem item, XmlDocument doc, XmlElement parent, XmlElement self)
		{
			RenderSimpleTag ("p", item, doc, parent, self);
		}

		void HandleMonospaceTag (Installer.ISoftwareItem item, XmlDocument doc, XmlElement parent, XmlElement self)
		{
			RenderSimpleTag ("span", item, doc, parent, self).SetAttribute ("class", "monospace");
		}

		void HandleShellTag (Installer.ISoftwareItem item, XmlDocument doc, XmlElement parent, XmlElement self)
		{
			RenderSimpleTag ("span", item, doc, parent, self).SetAttribute ("class", "shellCode");
		}

		void HandlePreTag (Installer.ISoftwareItem item, XmlDocument doc, XmlElement parent, XmlElement self)
		{
			RenderSimpleTag ("pre", item, doc, parent, self);
		}

		void HandleBoldTag (Installer.ISoftwareItem item, XmlDocument doc, XmlElement parent, XmlElement self)
		{
			RenderSimpleTag ("strong", item, doc, parent, self);
		}

		void HandleItalicTag (Installer.ISoftwareItem item, XmlDocument doc, XmlElement parent, XmlElement self)
		{
			RenderSimpleTag ("em", item, doc, parent, self);
		}

		void HandleNoteTag (Installer.ISoftwareItem item, XmlDocument doc, XmlElement parent, XmlElement self)
		{
			RenderSimpleTag ("span", item, doc, parent, self).SetAttribute ("class", "note");
		}

		/// <summary>
		/// Shared by the simple handlers: it renders the source element's children into a new
		/// element, attaches that element to parent, and returns it so callers can add a class.
		/// </summary>
		XmlElement RenderSimpleTag (string tagName, Installer.ISoftwareItem item, XmlDocument doc, XmlElement parent, XmlElement self)
		{
			XmlElement tag = doc.CreateElement (tagName);
			RenderItemRecursively (item, doc, tag, self);
			parent.AppendChild (tag);
			return tag;
		}

		/// <summary>
		/// Builds the href according to 'handler', which defaults to 'variable'. For exec and file,
		/// a null URI means a plain-text fallback was already written, so no anchor is made. For
		/// variable, an unset value yields an anchor to '#', and an unknown handler also gets '#'.
		/// The link text is the tag's own rendered children.
		/// </summary>
		void HandleLinkTag (Installer.ISoftwareItem item, XmlDocument doc, XmlElement parent, XmlElement self)
		{
			string handler = self.GetAttribute ("handler").SafeTrim ();
			if (String.IsNullOrEmpty (handler)) {
				handler = "variable";
			}

			string targetId = self.GetAttribute ("target").SafeTrim ();
			Uri uri = null;
			if (String.Compare ("variable", handler, StringComparison.Ordinal) == 0) {
				uri = GetLinkUrlForVariable (targetId, item, doc, parent, self);
			} else if (String.Compare ("exec", handler, StringComparison.Ordinal) == 0) {
				uri = GetLinkUrlForExec (targetId, item, doc, parent, self);
				if (uri == null) {
					return;
				}
			} else if (String.Compare ("file", handler, StringComparison.Ordinal) == 0) {
				uri = GetLinkUrlForFile (targetId, item, doc, parent, self);
				if (uri == null) {
					return;
				}
			}

			if (uri == null) {
				uri = new Uri ("#", UriKind.Relative);
			}

			XmlElement tag = doc.CreateElement ("a");
			tag.SetAttribute ("href", uri.ToString ());
			RenderItemRecursively (item, doc, tag, self);
			parent.AppendChild (tag);
		}

		/// <summary>
		/// Builds a fileopen URI from the path held in the named variable, with the query dir=1 by
		/// default. The isDir and isFile attributes choose the kind, and if both or neither are
		/// true the link is treated as a directory. Example: isDir='false' with isFile='true' gives
		/// file=1.
		/// </summary>
		Uri GetLinkUrlForFile (string target, Installer.ISoftwareItem item, XmlDocument doc, XmlElement parent, XmlElement self)
		{
			if (String.IsNullOrEmpty (target)) {
				throw SyntaxError ("Link", "Filesystem location must be specified in the 'target' attribute");
			}

			string path = item.GetDocVariableValue (target).SafeTrim ();
			// When the variable is unset, the target name is shown as a text hint and null tells
			// HandleLinkTag to skip the anchor.
			if (String.IsNullOrEmpty (path)) {
				XmlElement span = doc.CreateElement ("span");
				span.SetAttribute ("class", "fsLocation");
				span.AppendChild (doc.CreateTextNode ("Navigate in file manager to: " + target));
				parent.AppendChild (span);
				return null;
			}

			var uri = new UriBuilder () {
				Scheme = "fileopen",
				Host = String.Empty,
				Path = path,
			};

			bool isDir;
			if (!self.GetAttributeValue <bool> ("isDir", out isDir)) {
				isDir = true;
			}
			bool isFile;
			if (!self.GetAttributeValue <bool> ("isFile", out isFile)) {
				isFile = false;
			}

			// Something must be true...
			if ((isDir && isFile) || (!isDir && !isFile)) {
				isDir = true;
				isFile = false;
			}

			if (isFile) {
				uri.Query = "file=1";
			}

			if (isDir) {
				uri.Query = "dir=1";
			}

			return RememberUrl (uri.Uri);
		}

		Uri GetLinkUrlForExec (string target, Installer.ISoftwareItem item, XmlDocument doc, XmlElement parent, XmlElement self)
		{
			if (String.IsNullOrEmpty (target)) {
				throw SyntaxError ("Link", "Executable ID must be specified in the 'target' attribute");
			}

			DocExecutable exec = item.GetDocExecutable (target);

			if (exec == null || String.IsNullOrEmpty (exec.Path)) {
				XmlElement span = doc.CreateElement ("span");
				span.SetAttribute ("class", "executableName");
				span.AppendChild (doc.CreateTextNode ("Run application: " + target));
				parent.AppendChild (span);
				return null;
			}

			var uri = new UriBuilder () {
				Scheme = "run",
				Host = "localhost",
				Path = exec.Path,
			};

			if (exec.Arguments != null && exec.Arguments.Count > 0) {
				var args = new List <string> ();

				foreach (string a in exec.Arguments) {
					string arg = a.SafeTrim ();
					if (String.IsNullOrEmpty (arg)) {
						continue;
					}
					arg = arg.UrlEncode ();
					args.Add (arg);
				}

				uri.Query = String.Join ("&", args);
			}

			return RememberUrl (uri.Uri);
		}

		/// <summary>
		/// Reads a URL from the named variable and accepts it only if it parses and uses http,
		/// https or ftp; fragment, query and password are cleared before it is remembered. A value
		/// without a scheme is taken as http by UriBuilder. An unset variable returns null, which
		/// HandleLinkTag turns into '#', while a malformed URL or any other scheme throws a syntax
		/// error.
		/// </summary>
		Uri GetLinkUrlForVariable (string target, Installer.ISoftwareItem item, XmlDocument doc, XmlElement parent, XmlElement self)
		{
			if (String.IsNullOrEmpty (target)) {
				throw SyntaxError ("Link", "Variable name must be specified in the 'target' attribute");
			}

			string uriStr = item.GetDocVariableValue (target).SafeTrim ();
			if (!String.IsNullOrEmpty (uriStr)) {
				UriBuilder uri;
				try {
					uri = new UriBuilder (uriStr);
				} catch (UriFormatException ex) {
					throw SyntaxError ("Link", "Invalid URL '{0}' in the 'target' attribute. {1}", uriStr, ex.Message);
				}

				if (!allowedUrlSchemes.Contains (uri.Scheme)) {
					throw SyntaxError ("Link", "URL scheme '{0}' is not allowed.", uri.Scheme);
				}

				uri.Fragment = String.Empty;
				uri.Query = String.Empty;
				uri.Password = String.Empty;

				return RememberUrl (uri.Uri);
			}

			return null;
		}

		/// <summary>
		/// Returns the exception rather than throwing it, so callers write 'throw
		/// SyntaxError(...)'. Format is applied only when args are given, so a message containing
		/// braces is appended literally when no args are passed.
		/// </summary>
		Exception SyntaxError (string tagName, string format, params object[] args)
		{
			if (String.IsNullOrEmpty (tagName)) {
				throw new ArgumentNullException (nameof (tagName));
			}

			var msg = new StringBuilder ();
			msg.AppendFormat ("Syntax error while parsing tag '{0}'", tagName);
			if (!String.IsNullOrEmpty (format)) {
				msg.Append (". ");
				if (args == null || args.Length == 0) {
					msg.Append (format);
				} else {
					msg.AppendFormat (format, args);
				}
			}
			return new InvalidOperationException (msg.ToString ());
		}

		/// <summary>
		/// Appends the XML declaration, the XHTML 1.0 Strict doctype, html, a head with title and
		/// style, and body, then returns body for item content. CSS comes from the installation
		/// state and falls back to DefaultCSS when blank. The children of the optional intro node
		/// are copied into a div of class 'intro' ahead of all items.
		/// </summary>
		XmlElement StartDocument (XmlDocument doc, Encoding enc)
		{
			// With no resolver, the doctype's DTD URL is never fetched.
			doc.XmlResolver = null;
			doc.AppendChild (doc.CreateXmlDeclaration ("1.0", enc.WebName, string.Empty));
			doc.AppendChild (doc.CreateDocumentType ("html", "-//W3C//DTD XHTML 1.0 Strict//EN", "http://www.w3.org/TR/xhtml1/DTD/xhtml1-strict.dtd", null));

			XmlElement html = doc.CreateElement ("html");
			html.SetAttribute ("lang", "en");
			doc.AppendChild (html);

			XmlElement head = doc.CreateElement ("head");
			html.AppendChild (head);

			// Document title
			XmlElement tag = doc.CreateElement ("title");
			tag.AppendChild (doc.CreateTextNode ("Xamarin Manual Installation Instructions"));
			head.AppendChild (tag);

			// CSS
			string css = InstallationState.Instance.ManualInstructionsCSS.SafeTrim ();
			if (String.IsNullOrEmpty (css)) {
				css = DefaultCSS;
			}
			tag = doc.CreateElement ("style");
			tag.SetAttribute ("type", "text/css");
			tag.AppendChild (doc.CreateTextNode (css));
			head.AppendChild (tag);

			XmlElement body = doc.CreateElement ("body");
			body.RemoveAllAttributes ();
			html.AppendChild (body);
			XmlNode intro = InstallationState.Instance.ManualInstructionsIntro;
			if (intro != null && intro.HasChildNodes) {
				tag = doc.CreateElement ("div");
				tag.SetAttribute ("class", "intro");
				foreach (XmlNode node in intro.ChildNodes) {
					tag.AppendChild (doc.ImportNode (node, true));
				}
				body.AppendChild (tag);
			}

			return body;
		}

		/// <summary>
		/// Records the URI's string form so IsKnownUrl can recognize it later, creating the set on
		/// first use, and returns the URI for the caller; null stays null.
		/// </summary>
		Uri RememberUrl (Uri url)
		{
			if (url == null) {
				return null;
			}

			if (knownUrls == null) {
				knownUrls = new HashSet<string> (StringComparer.OrdinalIgnoreCase);
			}

			string urlStr = url.ToString ();
			if (!knownUrls.Contains (urlStr)) {
				knownUrls.Add (urlStr);
			}

			return url;
		}
	}
}

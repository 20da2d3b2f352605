/*
 * Holds a list of version rules, each an operator paired with a bound, and tests a version against
 * them. Matches returns true as soon as any single rule holds, so the rules combine as
 * alternatives. Bounds and tested versions both go through CloneFillWithZeros before they are
 * compared. LessThan through Not are shorthands that all feed Add.
 */
using System;
using System.Collections.Generic;

using Xamarin.Installer.Common;

namespace Xamarin.Web.Installer
{
    public class VersionMatcher
    {
	    /// <summary>
	    /// Created lazily by the first Add with a non-null version, so it stays null until then.
	    /// </summary>
	    List<Tuple<Version, VersionMatcherOperation>> versions;
	    public bool HasOperations
	    {
		    get {
			    return versions != null && versions.Count > 0;
		    }
	    }

	    public void Add (VersionMatcherOperation operation, Version v)
	    {
		    // A null bound is dropped without error and adds no rule.
		    if (v == null)
			    return;

		    Version item = v.CloneFillWithZeros ();
		    if (versions == null)
			    versions = new List<Tuple <Version, VersionMatcherOperation>> ();
		    versions.Add (new Tuple<Version, VersionMatcherOperation> (item, operation));
	    }

	    public void LessThan (Version v)
	    {
		    Add (VersionMatcherOperation.LessThan, v);
	    }

	    public void LessOrEqual (Version v)
	    {
		    Add (VersionMatcherOperation.LessOrEqual, v);
	    }

	    public void Equal (Version v)
	    {
		    Add (VersionMatcherOperation.Equal, v);
	    }

	    public void GreaterOrEqual (Version v)
	    {
		    Add (VersionMatcherOperation.GreaterOrEqual, v);
	    }

	    public void Greater (Version v)
	    {
		    Add (VersionMatcherOperation.Greater, v);
	    }

	    public void Not (Version v)
	    {
		    Add (VersionMatcherOperation.Not, v);
	    }

	    public bool Matches (Version testVersion)
	    {
		    // With no rules the result is false, so an empty matcher matches nothing. Example:
		    // with rules LessThan 2.0 and Greater 5.0, version 1.5 matches the first rule, while
		    // 3.0 matches neither and gets false.
		    if (testVersion == null || versions == null || versions.Count == 0)
			    return false;

		    Version tempVersion = testVersion.CloneFillWithZeros ();
		    foreach (Tuple<Version, VersionMatcherOperation> v in versions) {
			    switch (v.Item2) {
				    case VersionMatcherOperation.LessThan:
					    if (tempVersion < v.Item1) return true;
					    break;

				    case VersionMatcherOperation.LessOrEqual:
					    if (tempVersion <= v.Item1) return true;
					    break;

				    case VersionMatcherOperation.Equal:
					    if (tempVersion == v.Item1) return true;
					    break;

				    case VersionMatcherOperation.GreaterOrEqual:
					    if (tempVersion >= v.Item1) return true;
					    break;

				    case VersionMatcherOperation.Greater:
					    if (tempVersion > v.Item1) return true;
					    break;

				    // Because rules are alternatives, Not adds a version rather than excluding
				    // one. Not 2.0 together with Equal 2.0 accepts every version.
				    case VersionMatcherOperation.Not:
					    if (tempVersion != v.Item1) return true;
					    break;

				    // Rules are checked in insertion order, so an earlier match returns before a
				    // later unknown operator is reached.
				    default:
					    throw new InvalidOperationException ("Unknown version comparison operation.");
			    }
		    }
		    return false;
	    }
    }
}

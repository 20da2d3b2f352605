/*
 * Dynamic property bag in which any member can be assigned at run time and is kept in a
 * case-sensitive dictionary created on first assignment. Reading a member that was never set
 * yields null instead of failing.
 */
using System;
using System.Dynamic;
using System.Collections.Generic;

namespace Xamarin.Web.Installer.Installer
{
	public class SoftwareItemState : DynamicObject
	{
		Dictionary<string, object> extraElements;
		
		public override bool TryGetMember (GetMemberBinder binder, out object result)
		{
			if (binder == null)
				throw new ArgumentNullException ("binder");
			
			// Returning true even on a miss makes unknown members read as null.
			if (extraElements == null || extraElements.Count == 0 || !extraElements.TryGetValue (binder.Name, out result))
				result = null;
			
			return true;
		}
		
		public override bool TrySetMember (SetMemberBinder binder, object value)
		{
			if (binder == null)
				throw new ArgumentNullException ("binder");
				
			if (extraElements == null)
				extraElements = new Dictionary <string, object> (StringComparer.Ordinal);
			
			// Assigning an existing name overwrites its earlier value.
			extraElements [binder.Name] = value;
			return true;
		}
	}
}

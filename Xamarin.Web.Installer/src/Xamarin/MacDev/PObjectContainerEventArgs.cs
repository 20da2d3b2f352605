/*
 * Carries one change to a property-list container: the kind of action, the key, and the item
 * before and after. Outside code can read it but not build or alter it.
 */
using System;

namespace Xamarin.MacDev
{
	public sealed class PObjectContainerEventArgs : EventArgs
	{
		internal PObjectContainerEventArgs (PObjectContainerAction action, string key, PObject oldItem, PObject newItem)
		{
			Action = action;
			Key = key;
			OldItem = oldItem;
			NewItem = newItem;
		}
		
		public PObjectContainerAction Action { get; private set; }
		public string Key { get; private set; }
		public PObject OldItem { get; private set; }
		public PObject NewItem { get; private set; }
	}
}

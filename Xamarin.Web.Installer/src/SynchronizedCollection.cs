/*
 * Wraps an IList<T> so reads and writes of the list happen under one lock object, which is the
 * list's own SyncRoot when it has one. Most public members route changes through the protected
 * virtual InsertItem, RemoveItem, SetItem and ClearItems, which take the lock and call the NoLock
 * variants; a derived class can override either layer. The non-generic IList members check and
 * cast object arguments through IsValidItem and ConvertItem.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.Diagnostics.CodeAnalysis;
using System.Runtime.InteropServices;

namespace Xamarin.Web.Installer
{
	[DebuggerDisplay ("Count={Count}")]
	[Serializable]
	[ComVisible (false)]
	public class SynchronizedCollection <T> : IList <T>, ICollection <T>, IEnumerable <T>, IEnumerable, IList, ICollection
	{			
		private IList <T> list;
		/// <summary>
		/// Shared with the wrapped list's SyncRoot when the list is an ICollection, so code that
		/// locks the list directly also excludes this wrapper.
		/// </summary>
		private object syncRoot;

		public SynchronizedCollection ()
		{
			this.list = new List<T>();
			syncRoot = ((ICollection)this.list).SyncRoot;
		}

		public SynchronizedCollection (IList <T> list)
		{
			if (list == null)
				throw new ArgumentNullException ("list");

			this.list = list;
			ICollection collection = list as ICollection;
			syncRoot = (collection != null) ? collection.SyncRoot : new object();
		}

		/// <summary>
		/// Reading the count and inserting share one lock hold, so the item lands at the end even
		/// with other writers; InsertItem locks again, which Monitor allows on the same thread.
		/// </summary>
		public void Add (T item)
		{
			lock (syncRoot) {
				int index = list.Count;
				InsertItem (index, item);
			}
		}

		public void Clear ()
		{
			ClearItems ();
		}

		protected virtual void ClearItems ()
		{
			lock (syncRoot) {
				list.Clear ();
			}
		}

		public bool Contains (T item)
		{
			lock (syncRoot) {
				return list.Contains (item);
			}
		}

		public void CopyTo (T[] array, int index)
		{
			lock (syncRoot) {
				list.CopyTo (array, index);
			}
		}

		public IEnumerator <T> GetEnumerator ()
		{
			lock (syncRoot) {
				return list.GetEnumerator ();
			}
		}

		public int IndexOf (T item)
		{
			lock (syncRoot) {
				return list.IndexOf (item);
			}
		}

		public void Insert (int index, T item)
		{
			InsertItem (index, item);
		}

		protected virtual void InsertItem (int index, T item)
		{
			lock (syncRoot) {
				InsertItemNoLock (index, item);
			}
		}

		/// <summary>
		/// Runs with the lock already held, called either by InsertItem or by IList.Add.
		/// </summary>
		protected virtual void InsertItemNoLock (int index, T item)
		{
			list.Insert (index, item);
		}

		protected IList <T> Items {
			get { return list; }
		}

		/// <summary>
		/// Returns false when the item is not found; otherwise removes its first occurrence. The
		/// lookup and the removal share one lock hold, so the index cannot go stale.
		/// </summary>
		public bool Remove (T item)
		{
			lock (syncRoot) {
				int index = IndexOf (item);
				if (index == -1)
					return false;

				RemoveItem (index);
				return true;
			}
		}

		public void RemoveAt (int index)
		{
			RemoveItem (index);
		}

		protected virtual void RemoveItem (int index)
		{
			lock (syncRoot) {
				RemoveItemNoLock (index);
			}
		}

		protected virtual void RemoveItemNoLock (int index)
		{
			list.RemoveAt (index);
		}

		public int Count {
			get { lock (syncRoot) { return list.Count; } }
		}

		public T this [int index] {
			get { lock ( syncRoot ) { return list[index]; } }
			set { SetItem ( index, value ); }
		}

		bool System.Collections.Generic.ICollection<T>.IsReadOnly {
			get { lock ( syncRoot ) { return list.IsReadOnly; } }
		}

		protected virtual void SetItem (int index, T item)
		{
			lock (syncRoot)
			{
				SetItemNoLock(index, item);
			}
		}

		protected virtual void SetItemNoLock (int index, T item)
		{
			list[index] = item;
		}
		
		/// <summary>
		/// Copies under a single lock hold, so the array is a consistent snapshot; an empty list
		/// gives a new empty array.
		/// </summary>
		public virtual T[] ToArray()
		{
			lock (syncRoot)
			{
				int count = list.Count;
				if (count == 0)
					return new T[0];

				T[] array = new T[count];
				list.CopyTo(array, 0);
				return array;
			}
		}

		/// <summary>
		/// Example: for T = string, null and "a" are valid; for T = int, null and "5" are not.
		/// </summary>
		internal static bool IsValidItem (object item)
		{
			return ((item is T) || ((item == null) && !typeof(T).IsValueType));
		}

		internal static T ConvertItem (object item)
		{
			if (!IsValidItem (item))
				throw new ArgumentException ("item");

			return (T) item;
		}

		/// <summary>
		/// Throws NotSupportedException for a read-only list; IList.Remove checks this before
		/// converting its argument.
		/// </summary>
		[SuppressMessage("Microsoft.Contracts", "CC1055")]  // Skip extra error checking to avoid *possible* race condition
		internal static void CheckWritable (IList <T> list)
		{
			if (list.IsReadOnly)
				throw new NotSupportedException ();
		}

		/// <summary>
		/// Reports the wrapped list's own flag, unlike ICollection.IsSynchronized below, which is
		/// always true for this wrapper.
		/// </summary>
		[SuppressMessage("Microsoft.Contracts", "CC1055")]  // Skip extra error checking to avoid *possible* race condition
		internal static bool IsSynchronized (IList <T> list)
		{
			ICollection collection = list as ICollection;
			if (collection == null)
				return false;

			return collection.IsSynchronized;
		}

		/// <summary>
		/// A list that is not a non-generic IList reports false.
		/// </summary>
		[SuppressMessage("Microsoft.Contracts", "CC1055")]  // Skip extra error checking to avoid *possible* race condition
		internal static bool IsFixedSize (IList <T> list)
		{
			IList collection = list as IList;
			if (collection == null)
				return false;

			return collection.IsFixedSize;
		}

		void ICollection.CopyTo (Array array, int index)
		{
			lock (syncRoot) {
				((ICollection)list).CopyTo (array, index);
			}
		}

		IEnumerator IEnumerable.GetEnumerator ()
		{
			lock (syncRoot) {
				return list.GetEnumerator ();
			}
		}

		/// <summary>
		/// Returns the index the item was appended at, computed and used under one lock hold.
		/// </summary>
		int IList.Add (object value)
		{
			lock (syncRoot) {
				int index = list.Count;
				InsertItemNoLock (index, ConvertItem (value));
				return index;
			}
		}

		/// <summary>
		/// IList.Contains and IndexOf treat an argument of the wrong type as not found, instead of
		/// throwing as Insert and the indexer setter do.
		/// </summary>
		bool IList.Contains (object value)
		{
			if (IsValidItem (value)) {
				lock (syncRoot) {
					return list.Contains ((T) value);
				}
			}

			return false;
		}

		int IList.IndexOf (object value)
		{
			if (IsValidItem (value)) {
				lock (syncRoot) {
					return list.IndexOf ((T) value);
				}
			}
			
			return -1;
		}

		void IList.Insert (int index, object value)
		{
			InsertItem (index, ConvertItem (value));
		}

		void IList.Remove (object value)
		{
			CheckWritable (list);
			lock (syncRoot) {
				int index = IndexOf (ConvertItem (value));
				if (index != -1)
					RemoveItem (index);
			}
		}

		bool ICollection.IsSynchronized {
			get { return true; }
		}

		object ICollection.SyncRoot {
			get { return this.syncRoot; }
		}

		bool IList.IsFixedSize {
			get { return IsFixedSize (list); }
		}

		bool IList.IsReadOnly {
			get { lock (syncRoot) { return list.IsReadOnly; } }
		}

		object IList.this [int index]
		{
			get { lock ( syncRoot ) { return list[index]; } }
			set { SetItem ( index, ConvertItem (value) ); }
		}
	}
}

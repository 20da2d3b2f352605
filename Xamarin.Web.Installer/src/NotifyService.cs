/*
 * Turns changes on individual notification items into one Updated event for the user interface. An
 * item raises Changed from Notify. The single NotificationService subscribes to that event when
 * the item is added and, under a static lock, decides whether to pass the change on: progress
 * changes are rate-limited by a stopwatch, and status changes pass only for the newest item.
 * Updated is raised outside the lock with a copy of the item's values.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;

namespace Xamarin.Web.Installer
{
	internal class NotificationItem
	{
		public double ProgressMinimum { get; set; }
		public double ProgressMaximum { get; set; }
		public double ProgressValue { get; set; }
		public string Message { get; set; }
		public NotificationKind Kind { get; set; }
		
		public event EventHandler <NotificationItemChangedEventArgs> Changed;
		
		public NotificationItem ()
		{
			ProgressMinimum = 0.0;
			ProgressMaximum = 100.0;
			ProgressValue = 0.0;
		}
		
		public void Notify ()
		{
			if (Changed == null)
				return;
			
			Changed (this, new NotificationItemChangedEventArgs (this));
		}
	}
	
	internal class NotificationItemChangedEventArgs : EventArgs
	{
		public NotificationItem Item { get; private set; }
		
		public NotificationItemChangedEventArgs (NotificationItem item)
		{
			if (item == null)
				throw new ArgumentNullException ("item");
			
			Item = item;
		}
	}
	
	public class NotificationService
	{
		readonly static object itemsLock = new object ();
		
		static NotificationService instance;
		
		List <NotificationItem> items;
		Stopwatch watch;
		
		public event EventHandler <NotificationUpdateEventArgs> Updated;
		
		public static NotificationService Instance 
		{ 
			get
			{
				if (instance == null)
					instance = new NotificationService ();
				
				return instance;
			}
		}
		
		NotificationService ()
		{
			items = new List <NotificationItem> ();
			watch = new Stopwatch ();
			watch.Start ();
		}
		
		/// <summary>
		/// Duplicates are ignored; a new item is subscribed and put at index 0, so the latest added
		/// item is the one whose status changes get through.
		/// </summary>
		internal void Add (NotificationItem item)
		{
			if (item == null)
				throw new ArgumentNullException ("item");
			
			lock (itemsLock) {
				if (items.Contains (item))
					return;
			
				item.Changed += new EventHandler <NotificationItemChangedEventArgs> (ItemChanged);
				items.Insert (0, item);
			}
		}
		
		internal void Remove (NotificationItem item)
		{
			if (item == null)
				throw new ArgumentNullException ("item");
			
			lock (itemsLock) {
				if (!items.Contains (item))
					return;
			
				item.Changed -= ItemChanged;
				items.Remove (item);
			}
		}
		
		/// <summary>
		/// Runs on the thread that called Notify; nothing is forwarded when Updated has no
		/// subscribers or no items are registered.
		/// </summary>
		void ItemChanged (object sender, NotificationItemChangedEventArgs args)
		{
			if (Updated == null)
				return;

			NotificationItem item;
			lock (itemsLock) {
				if (items.Count == 0)
					return;

				item = args.Item;
				switch (item.Kind) {
				case NotificationKind.Progress:
					// A progress change passes only when at least 1000 ms have passed since the
					// stopwatch last restarted; a forwarded change restarts it, while a dropped
					// one does not.
					if (watch.ElapsedMilliseconds < 1000)
						return;

					watch.Restart ();

					break;
					
				case NotificationKind.Status:
					// items[0] is the last item added, so status changes from older items are
					// dropped.
					if (item != items [0])
						return;

					break;

				default:
					throw new InvalidOperationException ("Unsupported notification kind.");
				}
			}

			Updated (
				this,
				new NotificationUpdateEventArgs () {
					ProgressMinimum = item.ProgressMinimum,
					ProgressMaximum = item.ProgressMaximum,
					ProgressValue = item.ProgressValue,
					Message = item.Message,
					Kind = item.Kind
				});
		}
	}
	
	public class NotificationUpdateEventArgs : EventArgs
	{
		public double ProgressMinimum { get; internal set; }
		public double ProgressMaximum { get; internal set; }
		public double ProgressValue { get; internal set; }
		public string Message { get; internal set; }
		public NotificationKind Kind { get; internal set; }
	}
}

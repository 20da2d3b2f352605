/*
 * Hands background work a disposable scope: the Implementation factory's result when one is set,
 * otherwise a shared instance whose Dispose does nothing.
 */
using System;

namespace Xamarin.Web.Installer
{
	public sealed class ThreadWrapper : IDisposable
	{
		static readonly ThreadWrapper defaultImplementation = new ThreadWrapper ();

		public static Func<IDisposable> Implementation { get; set; }

		void IDisposable.Dispose ()
		{
		}

		public static IDisposable Get ()
		{
			if (Implementation != null)
				return Implementation ();

			return defaultImplementation;
		}
	}
}

/*
 * Progress event data with a percentage on a default range of 0 to 100, plus Start and End flags
 * whose setters keep the two from both being true.
 */
using System;

namespace Xamarin.Web.Installer.Installer
{
	public sealed class SoftwareItemProgressUpdateEventArgs : EventArgs
	{
		bool start, end;
		
		public double ProgressPercentage { get; internal set; }
		
		public bool Start {
			get {
				return start;
			}
			
			// Setting true clears End, while setting false leaves End alone.
			internal set {
				start = value;
				if (start)
					end = false;
			}
		}

		public bool End {
			get {
				return end;
			}
			
			internal set {
				end = value;
				if (end)
					start = false;
			}
		}
		
		public double Min { get; internal set; } 
		public double Max { get; internal set; }
		
		public SoftwareItemProgressUpdateEventArgs ()
		{
			ProgressPercentage = 0;
			Min = 0;
			Max = 100;
		}
	}
}

/*
 * Program path and the list of arguments to start it with.
 */
using System.Collections.Generic;

namespace Xamarin.Web.Installer
{
	public sealed class DocExecutable
	{
		public string                Path      { get; set; }
		public List <string>         Arguments { get; set; }
	}
}

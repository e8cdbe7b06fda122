namespace Lppx2HelperExample
{
	using System;
	using Lppx2Helper;

	/// <summary>
	/// Attaches to LABELVIEW through Lppx2Helper and prints its product and brand names.
	/// Usage: Lppx2HelperExample.exe [path to lppa.exe]
	/// </summary>
	public static class Program
	{
		public static int Main(string[] args)
		{
			// Either argument form gives null when no LABELVIEW answers, as the check below relies
			// on.
			var application = args.Length > 0 ? Lppx2Helper.GetApplication(args[0]) : Lppx2Helper.GetApplication(true);
			if (application == null)
			{
				Console.WriteLine("No LABELVIEW answered.");
				// A nonzero exit code lets calling scripts tell that no LABELVIEW was found.
				return 1;
			}

			Console.WriteLine(string.Format("Host application: {0}", Lppx2Helper.HostAppName(application)));
			Console.WriteLine(string.Format("Brand: {0}", Lppx2Helper.BrandName(application)));
			return 0;
		}
	}
}

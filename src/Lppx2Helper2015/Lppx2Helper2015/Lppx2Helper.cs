/*
 * Obtains a LabelManager2 Application object through COM and reads branding settings from the
 * application's ini files. There are two ways to get the object. One launches an executable with
 * -Embedding and looks up its "Secure.Application.<pid>" entry in the running object table. The
 * other creates the Secure.Application ProgID directly. Both end in
 * GetApplicationFromSecureObject, which reads the secure object's Key and passes it, with a masked
 * copy, to its GetApplication member. The ini reads go through Lppa.ini, found next to the
 * application executable, which names the folder holding cs.ini.
 */
namespace Lppx2Helper
{
    using LabelManager2;
    using System;
    using System.IO;
    using System.Reflection;
    using System.Runtime.InteropServices;
    using System.Runtime.InteropServices.ComTypes;
    using System.Text;

	public static class Lppx2Helper
    {
        #region Interop

        [System.Runtime.InteropServices.DllImport("ole32.dll", CallingConvention = System.Runtime.InteropServices.CallingConvention.StdCall)]
        [return: System.Runtime.InteropServices.MarshalAsAttribute(System.Runtime.InteropServices.UnmanagedType.I4)]
        private static extern int GetRunningObjectTable([System.Runtime.InteropServices.InAttribute()] uint reserved, out System.Runtime.InteropServices.ComTypes.IRunningObjectTable pprot);

        [System.Runtime.InteropServices.DllImport("ole32.dll", CallingConvention = System.Runtime.InteropServices.CallingConvention.StdCall)]
        [return: System.Runtime.InteropServices.MarshalAsAttribute(System.Runtime.InteropServices.UnmanagedType.I4)]
        private static extern int CreateBindCtx([System.Runtime.InteropServices.InAttribute()] uint reserved, out System.Runtime.InteropServices.ComTypes.IBindCtx pctx);

		[System.Runtime.InteropServices.DllImportAttribute("kernel32.dll", CharSet = System.Runtime.InteropServices.CharSet.Unicode )]
		private static extern uint GetPrivateProfileString(
			  [System.Runtime.InteropServices.InAttribute()] [System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.LPWStr)] string lpAppName,
			  [System.Runtime.InteropServices.InAttribute()] [System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.LPWStr)] string lpKeyName,
			  [System.Runtime.InteropServices.InAttribute()] [System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.LPWStr)] string lpDefault,
			  [System.Runtime.InteropServices.OutAttribute()] [System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.LPWStr)] System.Text.StringBuilder lpReturnedString, 
			  uint nSize, 
			  [System.Runtime.InteropServices.InAttribute()] [System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.LPWStr)] string lpFileName);

		#endregion

		/// <summary>
		/// Falls back to the application's own Name when cs.ini has no value for it.
		/// </summary>
		public static string HostAppName(Application csApplication)
		{
			return ReadCsIniFile(csApplication, "general", "Name", csApplication.Name);
		}

		public static string BrandName(Application csApplication)
		{
			return ReadCsIniFile(csApplication, "general", "BrandName", "LABELVIEW");
		}

		/// <summary>
		/// Lppa.ini's CONFIG_FILES section gives the cs.ini location. Example: a value
		/// %COMMON_APPDATA%\X resolves to the CommonApplicationData folder plus X, then cs.ini is
		/// appended. If the key is missing the path is empty, and "cs.ini" is then checked relative
		/// to the current directory.
		/// </summary>
		private static string ReadCsIniFile(Application csApplication, string section, string item, string defValue)
		{
			var returnedString = defValue;
			var lppaIniFile = Path.Combine(Path.GetDirectoryName(csApplication.FullName), "Lppa.ini");
			if (File.Exists(lppaIniFile))
			{
				var csIniPath = GetPrivateProfileString("CONFIG_FILES", "cs.ini", String.Empty, lppaIniFile).Replace(
					"%COMMON_APPDATA%", Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData));
				var csIniFile = Path.Combine(csIniPath, "cs.ini");
				if (File.Exists(csIniFile))
				{
					returnedString = GetPrivateProfileString(section, item, returnedString, csIniFile);
				}
			}
			// An empty read, or a missing Lppa.ini or cs.ini, all end with defValue.
			return string.IsNullOrEmpty(returnedString) ? defValue : returnedString;		
		}
        
		/// <summary>
		/// Calls the string overload with null, so the path lookup fails at once and only the
		/// registration lookup runs.
		/// </summary>
		public static Application GetApplication()
        {
            return GetApplication(null);
        }

		/// <summary>
		/// With true, searches for lppa.exe from this executable's folder upward and tries it; with
		/// false, behaves like the parameterless form.
		/// </summary>
		public static Application GetApplication(bool findAutomaticaly)
		{
			if (!findAutomaticaly) 
				return GetApplication();

			var lppaPath = FindExeFile("lppa.exe");
			return GetApplication(lppaPath);
		}

		/// <summary>
		/// Tries launching the given executable first and falls back to the registered ProgID when
		/// that yields nothing.
		/// </summary>
		public static Application GetApplication(string lppaPath)
		{
			return GetApplicationByPath(lppaPath) ?? GetApplicationByRegistration();
		}

		/// <summary>
		/// Returns null if the ProgID is not registered or any step throws.
		/// </summary>
		private static Application GetApplicationByRegistration()
        {
            object secureObject = null;
			try
			{
				Type secType = Type.GetTypeFromProgID("Secure.Application");
				if (secType == null)
					return null;

			    secureObject = Activator.CreateInstance(secType);

				return GetApplicationFromSecureObject(secureObject);
			}
			catch (Exception)
			{
				return null;
			}
			finally
			{
                // Only the secure object is released here; the Application it produced is returned
                // to the caller.
                if (secureObject != null)
                {
                    Marshal.ReleaseComObject(secureObject);
                }
			}
        }

		/// <summary>
		/// Returns null for an empty or missing path, a start or idle-wait failure, no matching
		/// running-object entry, or any exception. The finally block releases every COM object it
		/// acquired and kills the started process unless an Application was obtained.
		/// </summary>
		private static Application GetApplicationByPath(string lppaPath)
		{
		    IRunningObjectTable pprot = null;
		    IEnumMoniker enumMoniker = null;
		    IBindCtx bindCtx = null;
		    object secureObject = null;
		    System.Diagnostics.Process process = null;
		    Application csApplication = null;
		    try
		    {
		        if (string.IsNullOrEmpty(lppaPath) || !File.Exists(lppaPath))
        			return null;

        		process = System.Diagnostics.Process.Start(lppaPath, "-Embedding");
        		if (process == null || !process.WaitForInputIdle())
        			return null;

        		// WaitForInputIdle alone may return before the process registers in the running
        		// object table; the extra second gives it time to do so.
        		System.Threading.Thread.Sleep(1000);
        		// The entry is keyed by the started process's id, so the lookup finds that
        		// instance and not another running one.
        		var sObject = string.Format("Secure.Application.{0}", process.Id);

        		var hr = GetRunningObjectTable(0, out pprot);
        		if (hr != 0 || pprot == null)
        			return null;

        		pprot.EnumRunning(out enumMoniker);
        		enumMoniker.Reset();
        		var monikers = new IMoniker[1];
        		// A zero pointer for the fetched count is accepted when asking for one moniker at
        		// a time.
        		var celtFetched = System.IntPtr.Zero;
        		var isFound = false;
        		CreateBindCtx(0, out bindCtx);
        		// On a match, the loop breaks while monikers[0] still holds the matching moniker,
        		// which GetObject uses below.
        		while (enumMoniker.Next(1, monikers, celtFetched) == 0)
        		{
        			string displayName;
        			monikers[0].GetDisplayName(bindCtx, null, out displayName);
        			// The display name is compared ignoring case.
        			if (string.Compare(sObject, displayName, true) == 0)
        			{
        				isFound = true;
        				break;
        			}
        		}

        		if (!isFound)
        			return null;

        		pprot.GetObject(monikers[0], out secureObject);
        		csApplication = GetApplicationFromSecureObject(secureObject);
        		if (csApplication != null)
        			return csApplication;
		    }
		    catch (Exception)
		    {
		    }
		    finally
		    {
		        if (secureObject != null)
		        {
		            Marshal.ReleaseComObject(secureObject);
		        }

		        if (bindCtx != null)
		        {
		            Marshal.ReleaseComObject(bindCtx);
		        }

		        if (enumMoniker != null)
		        {
		            Marshal.ReleaseComObject(enumMoniker);
		        }

		        if (pprot != null)
		        {
		            Marshal.ReleaseComObject(pprot);
		        }

		        // A launched process that yielded no Application is killed so it does not linger.
		        if (csApplication == null && process != null)
		        {
		            process.Kill();
		        }
		    }

			return null;
		}

		/// <summary>
		/// Calls the secure object's members late-bound through the ProgID's type; null comes back
		/// if the object is null, the ProgID is missing, or the result is not an Application.
		/// </summary>
		private static Application GetApplicationFromSecureObject(object secureObject)
		{
			if (secureObject == null)
				return null;

			var secType = Type.GetTypeFromProgID("Secure.Application");
			if (secType == null)     
				return null;

			var keyValue = (int)secType.InvokeMember("Key", BindingFlags.GetProperty, null, secureObject, null);
			// The key is ANDed with 0x5AAA, keeping only the bits set in that mask, and both the
			// key and this result are passed as arguments.
			var applicationCookieId = keyValue & 0x5AAA;
			return secType.InvokeMember("GetApplication", BindingFlags.InvokeMethod, null, secureObject, new object[] { keyValue, applicationCookieId }) as Application;
		}

		/// <summary>
		/// Looks in this executable's folder and then in each parent folder up to the root,
		/// returning the first match's full path or null. An exception such as a denied folder ends
		/// the search, and any files found before it are still used.
		/// </summary>
		private static string FindExeFile(string fileName)
		{
			FileInfo[] files = null;
			try
			{
				var dirInfo = Directory.GetParent(System.Diagnostics.Process.GetCurrentProcess().MainModule.FileName);
				files = dirInfo.GetFiles(fileName);
				while (files.Length == 0)
				{
					dirInfo = dirInfo.Parent;
					if (dirInfo == null)
						break;
					files = dirInfo.GetFiles(fileName);
				}
			}
			catch (Exception)
			{
			}

			return (files != null && files.Length > 0) ? files[0].FullName : null;
		}

		/// <summary>
		/// Reads into a 1024-character buffer, so longer values come back cut short. A missing key
		/// yields pDefVal.
		/// </summary>
		private static string GetPrivateProfileString(string pAppName, string pKeyName, string pDefVal, string pIniFilePath)
		{
			const int capacity = 1024;
			var sb = new StringBuilder(capacity);
			GetPrivateProfileString(pAppName, pKeyName, pDefVal, sb, (uint)sb.Capacity, pIniFilePath);
			return sb.ToString();
		}
    }
}

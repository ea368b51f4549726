using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using DriveInfo = System.IO.DriveInfo;
using DriveType = System.IO.DriveType;

namespace Valdavik
{

	/// <summary>
	/// Provides the mechanisms required to load the OpenDental integration classes, including dependent .Net assemblies that
	/// cannot normally be distributed with the client. The installer will provide the .Net assemblies in the appropriate
	/// path expected by this class.
	/// </summary>
	[IntegrationDllLoader(DisplayName = "Open Dental")]
	public class OpenDentalLoader
	{
		public static int Main(string[] args)
		{
			// Fails before the resolver is registered when no install folder is found.
			if (InstallPath == null)
				throw new Exception("Could not find path to OpenDental installation");

			// Resolve all assemblies on demand in the OpenDental installation directory:
			var loaded = new Dictionary<string, Assembly>();
			AppDomain.CurrentDomain.AssemblyResolve += (sender, resolve) =>
			{
				var name = resolve.Name.Split(',')[0];
				// Resolves by simple name, as in DentrixLoader, rooted at the Open Dental install
				// folder, and loads each dll once.
				var path = Path.Combine(InstallPath, name + ".dll");
				if (File.Exists(path))
				{
					if (!loaded.ContainsKey(path))
					{
						loaded[path] = Assembly.Load(File.ReadAllBytes(path));
					}
					return loaded[path];
				}
				return null;
			};

			return OpenDentalClient.Main(args);
		}

		public static string Source { get { return OpenDentalClient.GetOptions().source.name; } }

		/// <summary>
		/// Tries three folders on every fixed drive in GetDrives order, then the installer's
		/// INSTALLDIR. The first existing folder holding OpenDentBusiness.dll wins, otherwise null.
		/// </summary>
		public static string InstallPath
		{
			get
			{
				var driveLetters = DriveInfo.GetDrives().Where(x => x.DriveType == DriveType.Fixed).Select(k => k.Name).ToList();
				var partialPathList = new List<string>()
				{
					@"Program Files (x86)\Open Dental\",
					@"Program Files\Open Dental\",
					@"Open Dental\"
				};
				var potentialInstallPaths = driveLetters.SelectMany(drive => partialPathList.Select(path => Path.Combine(drive, path))).ToList();
				var dllValues = RegistryKeyUtil.GetRegistryValue(@"SOFTWARE\MakeMSI\PersistingProperties\OpenDental", "INSTALLDIR");
				if(!string.IsNullOrWhiteSpace(dllValues)){
					potentialInstallPaths.Add(dllValues);
				}
				var openDentalInstallPath = potentialInstallPaths.FindAll(Directory.Exists).Find(path => File.Exists(Path.Combine(path, "OpenDentBusiness.dll")));
				return openDentalInstallPath;
			}
		}
	}
}

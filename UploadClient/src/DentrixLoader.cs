using System;
using System.IO;
using System.Reflection;
using System.Linq;
using Valdavik;
using System.Collections.Generic;
using System.Diagnostics;

namespace Valdavik {

	/// <summary>
	/// Provides the mechanisms required to load the Dentrix integration classes, including dependent .Net assemblies that
	/// cannot normally be distributed with the client. The installer will provide the .Net assemblies in the appropriate
	/// path expected by this class.
	/// </summary>
	[IntegrationDllLoader(DisplayName = "Dentrix")]
	public class DentrixLoader {
		public const string REGISTRY_KEY = @"SOFTWARE\Dentrix Dental Systems, Inc.\Dentrix\General";

		private static string version;

		public static int Main(string[] args) {
			// Runs before any Dentrix type is loaded, so the copied Updater.dll already sits
			// beside this assembly when it is needed.
			EnsureDentrixUpdaterReference(); // In v16.2+ this assembly seems to run a LoadLibrary call from within ArchUtility.dll.

			// Resolve all assemblies on demand in the installation directory:
			var loaded = new Dictionary<string, Assembly>();
			AppDomain.CurrentDomain.AssemblyResolve += (sender, resolve) => {
				// Only the simple name is matched, so any requested version resolves to the
				// installed dll. Loading from bytes leaves the file unlocked, and each dll is
				// loaded once, so every request gets the same assembly.
				var name = resolve.Name.Split(',')[0];
				var path = InstallPath + @"\" + name + @".dll";
				if(File.Exists(path)) {
					if(!loaded.ContainsKey(path)) {
						loaded[path] = Assembly.Load(File.ReadAllBytes(path));
					}
					return loaded[path];
				}
				return null;
			};

			return DentrixClient.Main(args);
		}

		public static string Source { get { return DentrixClient.GetOptions().source.name; } }

		static void EnsureDentrixUpdaterReference() {
			if(!VersionNeedsDentrixUpdater()) {
				return;
			}
			//   - If version is 16.2 or greater, copy Updater.dll assembly from install path to run path root
			string updaterSrcFileName = Path.Combine(InstallPath, "Updater.dll");
			if(!File.Exists(updaterSrcFileName)) {
				Logger.Warning(string.Format("Could not find Dentrix Updater.dll at path: {0}", updaterSrcFileName));
				return;
			}
			var updaterDestFileName = GetUpdaterDestFileName();
			if(File.Exists(updaterDestFileName)) {
				return;
			}
			File.Copy(updaterSrcFileName, updaterDestFileName);
		}

		/// <summary>
		/// True for 16.2 and any later version. False when Version is "(Not Detected)".
		/// </summary>
		static bool VersionNeedsDentrixUpdater() {
			System.Version currVersion;
			if(!System.Version.TryParse(Version, out currVersion)) {
				return false;
			}
			return (currVersion.Major==16 && currVersion.Minor >= 2) || currVersion.Major > 16;
		}

		static string GetUpdaterDestFileName() {
			var currentRunningDir = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);
			return Path.Combine(currentRunningDir, "Updater.dll");
		}

		/// <summary>
		/// The registry ExePath, when set, is tried before both Program Files folders. The first
		/// existing directory wins, otherwise null.
		/// </summary>
		public static string InstallPath {
			get {
				var candidatePaths = new List<string>{
					@"C:\Program Files (x86)\Dentrix",
					@"C:\Program Files\Dentrix",
				};
				var regPath = RegistryKeyUtil.GetRegistryValue(REGISTRY_KEY, "ExePath");
				if(!string.IsNullOrWhiteSpace(regPath)){
					candidatePaths.Insert(0, regPath);
				}
				return candidatePaths.Find(path => Directory.Exists(path));
			}
		}

		public static string Version {
			get {
				// Cached after the first read, including the "(Not Detected)" result.
				if(version == null) {
					var dllName = InstallPath + @"\Dentrix.API.dll";
					if(File.Exists(dllName)) {
						version = FileVersionInfo.GetVersionInfo(dllName).FileVersion;
					} else {
						version = "(Not Detected)";
					}
				}

				return version;
			}
		}
	}
}

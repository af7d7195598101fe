/*
 * Returns the backup directory for a module and hash under the BepInEx cache folder, creating it
 * after passing each .original or .before-disable file found in the legacy directory to
 * CopyIfAbsent.
 */
using System;
using System.IO;

namespace ValuablesPatchpack
{
	internal static class BackupPaths
	{
		internal static string DirectoryFor(string module, string hash)
		{
			// The legacy path depends on the module: SillyValuables uses SillyValuablesFix/hash
			// with no module folder, disabled-SillyValuables uses ValuablesPatchpack, and all
			// others use Modlist-patchpack.
			string root = Path.Combine(BepInEx.Paths.BepInExRootPath, "cache"), backup = Path.Combine(root, "PatchAndTweakPack", module, hash), legacy = module == "SillyValuables" ? Path.Combine(root, "SillyValuablesFix", hash) : module == "disabled-SillyValuables" ? Path.Combine(root, "ValuablesPatchpack", module, hash) : Path.Combine(root, "Modlist-patchpack", module, hash);
			if(Directory.Exists(legacy))
				foreach(string file in Directory.EnumerateFiles(legacy))
					if(file.EndsWith(".original", StringComparison.Ordinal) || file.EndsWith(".before-disable", StringComparison.Ordinal))
						ConfigurationMigration.CopyIfAbsent(file, Path.Combine(backup, Path.GetFileName(file)));
			Directory.CreateDirectory(backup);
			return backup;
		}
	}
}

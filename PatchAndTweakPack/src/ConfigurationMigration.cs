using System;
using System.IO;
using System.Linq;

namespace ValuablesPatchpack
{
    // Copy the old configuration file only when the new one is absent.
    internal static class ConfigurationMigration
    {
        /// <summary>
        /// Returns the new path whether or not a copy happened.
        /// </summary>
        internal static string Resolve(string directory)
        {
            string destination = Path.Combine(directory, "PatchAndTweakPack.cfg");
            CopyIfAbsent(Path.Combine(directory, "ValuablesPatchpack.cfg"), destination);
            return destination;
        }

        internal static void CopyIfAbsent(string source, string destination)
        {
            // Never overwrite an existing configuration or replace a disappearing legacy
            // file. That makes the startup migration safe on every launch.
            if (File.Exists(destination) || !File.Exists(source)) return;
            Directory.CreateDirectory(Path.GetDirectoryName(destination));
            string staging = StagingPath(destination);
            // The staging file is deleted only if this call created it. If CreateNew throws
            // because the name exists, that file is left alone.
            bool staged = false;
            try
            {
                // Create the staging file with CreateNew so a competing process cannot
                // redirect the write, then verify it before taking the final filename.
                byte[] bytes = File.ReadAllBytes(source);
                using (FileStream stream = new FileStream(staging, FileMode.CreateNew, FileAccess.Write, FileShare.None)) { staged = true; stream.Write(bytes, 0, bytes.Length); }
                if (!File.ReadAllBytes(staging).SequenceEqual(bytes)) throw new IOException("Migration copy verification failed");
                // If another process created the destination first, its copy is kept and this one
                // is discarded.
                try { File.Move(staging, destination); }
                catch (IOException) when (File.Exists(destination)) { }
            }
            finally { if (staged && File.Exists(staging)) File.Delete(staging); }
        }

        /// <summary>
        /// Staging stays in the destination's directory, so the Move never crosses volumes.
        /// </summary>
        internal static string StagingPath(string destination)
            => Path.Combine(Path.GetDirectoryName(destination), ".ptp-" + Guid.NewGuid().ToString("N").Substring(0, 12));
    }
}

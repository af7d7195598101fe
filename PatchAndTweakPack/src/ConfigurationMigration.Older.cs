/*
 * Derives the new configuration path from a directory and, when only the old file exists there,
 * copies it into a uniquely named staging file beside the destination, checks the bytes, then
 * moves it into place.
 */
using System;
using System.IO;
using System.Linq;

namespace ValuablesPatchpack
{
    internal static class ConfigurationMigration
    {
        // Creates a missing PatchAndTweakPack.cfg from the retired ValuablesPatchpack.cfg.
        // An existing destination is never overwritten.  A complete temporary copy is
        // verified before publication, and losing a creation race to another copy is benign.
        internal static string Resolve(string directory)
        {
            string destination = Path.Combine(directory, "PatchAndTweakPack.cfg");
            CopyIfAbsent(Path.Combine(directory, "ValuablesPatchpack.cfg"), destination);
            return destination;
        }
        internal static void CopyIfAbsent(string source, string destination)
        {
            // Nothing is touched when the destination already exists or there is nothing to
            // migrate.
            if (File.Exists(destination) || !File.Exists(source)) return;
            Directory.CreateDirectory(Path.GetDirectoryName(destination));
            string staging = StagingPath(destination);
            bool created = false;
            try
            {
                byte[] expected = File.ReadAllBytes(source);
                // CreateNew fails rather than reuse an existing staging name, and created is set
                // only after opening succeeds, so the finally block never deletes a file this call
                // did not make.
                using (var stream = new FileStream(staging, FileMode.CreateNew, FileAccess.Write, FileShare.None))
                {
                    created = true; stream.Write(expected, 0, expected.Length);
                }
                if (!File.ReadAllBytes(staging).SequenceEqual(expected)) throw new IOException("Migration copy verification failed");
                // An IOException is swallowed only when the destination now exists, meaning
                // another copy got there first; any other move failure propagates after the
                // staging file is removed.
                try { File.Move(staging, destination); }
                catch (IOException) when (File.Exists(destination)) { }
            }
            finally
            { if (created && File.Exists(staging)) File.Delete(staging); }
        }
        /// <summary>
        /// The staging name uses the first 12 hex characters of a new GUID and sits in the
        /// destination's own directory.
        /// </summary>
        internal static string StagingPath(string destination) =>
            Path.Combine(Path.GetDirectoryName(destination), ".ptp-" + Guid.NewGuid().ToString("N").Substring(0, 12));
    }
}

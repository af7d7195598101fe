/*
 * Moves settings from the file named ValuablesPatchpack.cfg to PatchAndTweakPack.cfg in the same
 * directory without overwriting an existing target. Resolve always returns the new path, and
 * CopyIfAbsent copies the old file there only when the new one is absent, going through a uniquely
 * named staging file that is checked and then moved.
 */
using System;
using System.IO;
using System.Linq;

namespace ValuablesPatchpack;

internal static class ConfigurationMigration
{
    internal static string Resolve(string directory)
    {
        string chosen = Path.Combine(directory, "PatchAndTweakPack.cfg");
        // Leaves any existing new-name file untouched, so the legacy file is read at most until a
        // migrated copy exists.
        CopyIfAbsent(Path.Combine(directory, "ValuablesPatchpack.cfg"), chosen);
        return chosen;
    }

    internal static void CopyIfAbsent(string source, string destination)
    {
        // Nothing happens when the target already exists or there is no legacy file.
        if (File.Exists(destination) || !File.Exists(source)) return;
        Directory.CreateDirectory(Path.GetDirectoryName(destination)!);
        string staging = StagingPath(destination);
        bool stagingCreated = false;
        try
        {
            byte[] bytes = File.ReadAllBytes(source);
            // Stage in the same directory, then move only a verified copy into
            // the canonical location. CreateNew avoids overwriting unrelated
            // staging state.
            using (var output = new FileStream(staging, FileMode.CreateNew, FileAccess.Write, FileShare.None))
            {
                // This is set only after CreateNew succeeds, so the finally block never deletes a
                // same-named file it did not create.
                stagingCreated = true;
                output.Write(bytes, 0, bytes.Length);
            }
            if (!File.ReadAllBytes(staging).SequenceEqual(bytes)) throw new IOException("Migration copy verification failed");
            // A move that fails because another process already created the target counts as
            // success; other move failures propagate.
            try { File.Move(staging, destination); }
            catch (IOException) when (File.Exists(destination)) { /* a competing first launch won */ }
        }
        finally { if (stagingCreated && File.Exists(staging)) File.Delete(staging); }
    }

    /// <summary>
    /// The name is ".ptp-" plus the first 12 hex digits of a new GUID, for example
    /// ".ptp-3f2a9c0b1d4e", in the destination's directory.
    /// </summary>
    internal static string StagingPath(string destination) =>
        Path.Combine(Path.GetDirectoryName(destination)!, ".ptp-" + Guid.NewGuid().ToString("N")[..12]);
}

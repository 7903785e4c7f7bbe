using System;
using System.IO;

namespace Sylevik.Core
{
    /// <summary>Signs that an update was installed only in part: the program's pieces come from
    /// different builds, or a crash is the kind a missing or older file causes.</summary>
    public static class InstallIntegrity
    {
        /// <summary>Two known versions that differ in major, minor or build. An unknown version proves nothing.</summary>
        public static bool Mismatched(Version app, Version core)
        {
            if (app == null || core == null) return false;
            return app.Major != core.Major || app.Minor != core.Minor || app.Build != core.Build;
        }

        /// <summary>The crash (or one it wraps) is a missing or mismatched program file, which
        /// installing over the top repairs.</summary>
        public static bool ShouldOfferReinstall(Exception ex)
        {
            for (Exception e = ex; e != null; e = e.InnerException)
            {
                if (e is MissingMemberException || e is TypeLoadException || e is BadImageFormatException
                    || e is FileLoadException || e is EntryPointNotFoundException || e is DllNotFoundException)
                    return true;
                FileNotFoundException missing = e as FileNotFoundException;
                if (missing != null && (missing.FileName ?? string.Empty).IndexOf("Sylevik", StringComparison.OrdinalIgnoreCase) >= 0)
                    return true;
            }
            return false;
        }
    }
}

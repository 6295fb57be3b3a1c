/*
 * Plain field holders for release metadata, launch choices and file layouts, plus an IOException
 * subtype for bad release contents.
 */
using System;
using System.IO;

namespace ElviDex.Release
{
    internal sealed class Release
    {
        public string hash;
        public string version;
        public long size;
        public int revision;
    }

    internal sealed class LaunchCandidate
    {
        public string Hash;
        public int Revision;
    }

    internal sealed class ReleaseFileLayout
    {
        public string[] baseFiles;
        public string[] gameHostFiles;
        public string gameHostSince;
        public System.Collections.Generic.Dictionary<string, string> legacyExecutableVersions;
    }

    /// <summary>
    /// Deriving from IOException means any handler that catches IOException also catches this; the
    /// inner exception defaults to null.
    /// </summary>
    internal sealed class InvalidReleaseContents : IOException
    {
        public InvalidReleaseContents(string message, Exception inner = null) : base(message, inner) { }
    }
}

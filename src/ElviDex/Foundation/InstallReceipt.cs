/*
 * Plain data records for an install receipt: package, version and executable, plus each file's
 * path, hash and size.
 */
using System.Collections.Generic;

namespace ElviDex.Foundation
{
    internal sealed class InstalledFile
    {
        public string path;
        public string hash;
        public long size;
    }

    internal sealed class InstallReceipt
    {
        public string package;
        public string version;
        public string executable;
        public List<InstalledFile> files;
    }
}

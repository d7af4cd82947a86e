/*
 * Holds plain value-type records: one DateTime each for the archive and hybrid settings, and
 * CESConfig with two flags and two strings.
 */
using System;

namespace Dalvonia
{
    public struct ArchiveConfig
    {
        public DateTime lastArchiveUploadDate;
    }

    public struct HybridConfig
    {
        public DateTime lastPurgeDate;
    }

    public struct CESConfig
    {
        public Boolean CESConfigured;
        public Boolean CESEnabled;
        public String CESDrive;
        public String CESPass;
    }
}

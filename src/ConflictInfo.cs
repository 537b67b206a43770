using System;

namespace Obdara
{
    /// <summary>What is known about a destination file that already exists, and whether the answer applies to the rest of the job.</summary>
    sealed class ConflictInfo
    {
        public string Source;
        public string Destination;
        public long SourceSize;
        /// <summary>
        /// DestSize and DestDate are 0 and DateTime.MinValue when the destination was gone by the
        /// time it was read.
        /// </summary>
        public long DestSize;
        public DateTime SourceDate;
        public DateTime DestDate;
        public bool ApplyToAll;
    }
}

/*
 * Holds the description and live progress of one copy, move or checksum job. The queue's worker
 * thread writes the counters, state and errors while the UI reads them to show progress. AddError
 * locks the error list because errors arrive from the worker. The text properties turn the state
 * into the labels shown in the job list.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;

namespace Obdara
{
    /// <summary>A queued copy or move.</summary>
    sealed class TransferJob
    {
        /// <summary>
        /// Interlocked.Increment on the shared static counter gives every job a distinct Id,
        /// starting at 1, even when jobs are created on different threads.
        /// </summary>
        public readonly int Id = Interlocked.Increment(ref _ids);
        public JobKind Kind;
        public string[] Sources;
        public string DestDir;
        /// <summary>
        /// Volatile because the worker thread and Cancel, called from another thread, both set it
        /// while the UI reads it.
        /// </summary>
        public volatile JobState State;
        public long TotalBytes;
        public long DoneBytes;
        public int TotalFiles;
        public int DoneFiles;
        public string Current = "";
        public DateTime Started, Finished;
        /// <summary>
        /// Can change in the middle of a job, when the user answers a conflict with "apply to all".
        /// </summary>
        public ConflictChoice Conflicts;

        /// <summary>
        /// Polled by the worker between sources and operations, and by the copy progress callback,
        /// which turns it into an abort of the file being copied.
        /// </summary>
        internal volatile bool CancelRequested;
        public readonly List<string> Errors = new List<string>();

        /// <summary>True when a file could not be written/deleted because access was denied
        /// - that is, elevation may fix it.</summary>
        public volatile bool NeedsAdmin;
        public double Speed;

        internal long LastBytes;
        internal DateTime LastTick;

        public void AddError(string message)
        {
            lock (Errors) Errors.Add(message);
        }

        /// <summary>Remembers that this job failed for lack of rights.</summary>
        internal void CheckAccess(int win32Error) { if (win32Error == 5) NeedsAdmin = true; }
        /// <summary>
        /// A Win32Exception goes through the error-code overload, so an access-denied error (code
        /// 5) sets NeedsAdmin just like UnauthorizedAccessException does.
        /// </summary>
        internal void CheckAccess(Exception ex)
        {
            if (ex is UnauthorizedAccessException) NeedsAdmin = true;
            else if (ex is System.ComponentModel.Win32Exception w) CheckAccess(w.NativeErrorCode);
        }

        /// <summary>
        /// Any kind other than Copy or Move is labelled "Checksum".
        /// </summary>
        public string KindText =>
            Kind == JobKind.Copy ? Lang.T("Copie", "Copy") :
            Kind == JobKind.Move ? Lang.T("Déplacement", "Move") : "Checksum";

        /// <summary>
        /// A single source shows its full path. Several sources show their count and the parent
        /// folder of the first one, for example "3 items from C:\Data".
        /// </summary>
        public string SourceText => Sources.Length == 1
            ? Sources[0]
            : Sources.Length + Lang.T(" éléments de ", " items from ") + Path.GetDirectoryName(Sources[0]);

        public string StateText
        {
            get
            {
                switch (State)
                {
                    case JobState.Waiting: return Lang.T("En attente", "Waiting");
                    case JobState.Scanning: return Lang.T("Analyse…", "Scanning…");
                    case JobState.Running:
                        // Pausing only holds the copy/move worker, so a running checksum job still
                        // reads "Running" while the queue is paused.
                        return TransferQueue.Paused && Kind != JobKind.Checksum
                            ? Lang.T("En pause", "Paused") : Lang.T("En cours", "Running");
                    case JobState.Done: return Lang.T("Terminé", "Done");
                    case JobState.DoneWithErrors:
                        return Lang.T("Terminé (", "Done (") + Errors.Count + Lang.T(" erreur", " error") + (Errors.Count > 1 ? "s" : "") + ")";
                    case JobState.Canceled: return Lang.T("Annulé", "Canceled");
                    default: return Lang.T("Échec", "Failed");
                }
            }
        }

        /// <summary>
        /// These are the only states Remove, ClearFinished and Retry accept.
        /// </summary>
        public bool IsFinished => State == JobState.Done || State == JobState.DoneWithErrors
            || State == JobState.Canceled || State == JobState.Failed;

        private static int _ids;
    }
}

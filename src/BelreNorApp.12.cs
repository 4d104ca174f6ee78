/*
 * Handles the host side of file commands from the client: directory listings, downloads, upload
 * start, end and abort. A download runs on its own task behind an atomic flag; FILE_ACK and
 * FILE_ABORT update shared fields and signal hostFileAckEvent for it. An upload opens a temporary
 * file with BeginHostReceive and is finished by CommitHostReceive, which swaps it in for the
 * target. Any error runs AbortAndCleanupHostReceiveStream. All upload state changes under
 * hostFileReceiveLock. RunHostFileOpForPath wraps each path operation so that, in agent mode, a
 * drive-letter path can be retried through its UNC path.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace BelreNor
{
    public partial class BelreNorApp : Form
    {
        /// <summary>
        /// Comandi dei file (tabella "Messaggi" del README): elenco di una cartella, download con
        /// SendFileFromHost e i suoi FILE_ACK, upload in un file temporaneo sostituito al
        /// bersaglio solo alla fine, annullamento.
        /// </summary>
        private void HandleHostFileCommand(string command, string argument, BinaryWriter tcpWriter, object tcpLock, SessionCipher cipher)
        {
            switch (command)
            {
                case "LIST_DIR":
                    try
                    {
                        // Starts as the requested path; GetDirectoryListing can replace it through
                        // out, and the reply carries that resolved path.
                        string currentPath = argument;
                        string listing = null;
                        // The lambda captures its results, so a retry through a UNC path fills the
                        // same variables.
                        RunHostFileOpForPath(argument, p => listing = GetDirectoryListing(p, out currentPath));
                        SendToClient("DIR_LIST|" + currentPath + "|" + listing, tcpWriter, tcpLock, cipher);
                    }
                    catch (Exception ex)
                    {
                        // The exception text goes straight to the client as the error.
                        SendToClient("DIR_ERR|" + ex.Message, tcpWriter, tcpLock, cipher);
                    }
                    break;
                case "FILE_GET":
                    // Atomically moves the flag from 0 to 1; a FILE_GET while it is 1 is refused.
                    if (Interlocked.CompareExchange(ref hostSendingFileFlag, 1, 0) != 0)
                    {
                        SendToClient("FILE_ERR|Un altro download è già in corso", tcpWriter, tcpLock, cipher);
                        break;
                    }
                    // Runs on the thread pool so the packet loop keeps reading FILE_ACKs during
                    // the send.
                    Forget(Task.Run(() => SendFileFromHost(argument, tcpWriter, tcpLock, cipher)));
                    break;
                case "FILE_ACK":
                    int token;
                    // A non-numeric argument is ignored.
                    if (!int.TryParse(argument, out token)) break;
                    hostLastAckToken = token;
                    // Every token is stored as the last ack, but only non-negative ones go to the
                    // contiguous-ack maximum.
                    if (token >= 0) AdvanceHostMaxInt(ref hostMaxContiguousDownloadAck, token);
                    // Wakes a sender waiting for an ack.
                    hostFileAckEvent.Set();
                    break;
                case "FILE_ABORT":
                    // The flag is set before the event, so a woken sender sees the abort; any
                    // upload in progress is discarded too.
                    hostFileAbortRequested = true;
                    hostFileAckEvent.Set();
                    AbortAndCleanupHostReceiveStream();
                    break;
                case "FILE_PUT":
                    try
                    {
                        BeginHostReceive(argument);
                        SendToClient("FILE_ACK|" + HostAckTokenStartOrGeneric, tcpWriter, tcpLock, cipher);
                    }
                    catch (Exception ex)
                    {
                        // Removes any partly created temporary file before reporting the error.
                        AbortAndCleanupHostReceiveStream();
                        SendToClient("FILE_ERR|" + ex.Message, tcpWriter, tcpLock, cipher);
                    }
                    break;
                case "FILE_PUT_END":
                    try
                    {
                        // Throws if no upload is open or chunks are still out of order; the catch
                        // then discards the upload.
                        CommitHostReceive();
                        SendToClient("FILE_ACK|" + HostAckTokenFileOk, tcpWriter, tcpLock, cipher);
                    }
                    catch (Exception ex)
                    {
                        AbortAndCleanupHostReceiveStream();
                        SendToClient("FILE_ERR|" + ex.Message, tcpWriter, tcpLock, cipher);
                    }
                    break;
            }
        }

        /// <summary>Apre il file temporaneo accanto al bersaglio; un upload precedente non finito viene scartato.</summary>
        private void BeginHostReceive(string targetPath)
        {
            // Only one upload exists at a time; starting one throws away any unfinished one.
            AbortAndCleanupHostReceiveStream();
            RunHostFileOpForPath(targetPath, p =>
            {
                // The temporary file sits beside the target with a random suffix. CreateNew throws
                // if the name exists rather than overwriting it.
                string temp = p + ".belrenor-" + SecurityHelper.GenerateRandomHex(4) + ".part";
                // Checks the resolved target before anything is created, and throws if it is a
                // reparse point.
                HostConfig.ThrowIfReparsePoint(p);
                var stream = new FileStream(temp, FileMode.CreateNew, FileAccess.Write, FileShare.None);
                // All fields are set together under the lock, so chunk handling never sees a mix
                // of old and new upload state.
                lock (hostFileReceiveLock)
                {
                    hostReceiveStream = stream;
                    hostReceiveTempPath = temp;
                    hostReceiveFinalPath = p;
                    hostReceiveLogicalTarget = targetPath;
                    hostExpectedChunkSeq = 0;
                    hostOutOfOrderChunks.Clear();
                }
            });
        }

        /// <summary>Chiude il file temporaneo e lo mette al posto del bersaglio.</summary>
        private void CommitHostReceive()
        {
            lock (hostFileReceiveLock)
            {
                if (hostReceiveStream == null) throw new InvalidOperationException("Nessun upload in corso");
                // Leftover out-of-order chunks mean a gap in the data, so the file is not
                // committed.
                if (hostOutOfOrderChunks.Count > 0) throw new IOException("Upload incompleto: blocchi mancanti");
                // The stream is closed before the move, because an open file cannot be moved.
                hostReceiveStream.Dispose();
                hostReceiveStream = null;
                // Deletes first, since File.Move throws when the destination exists.
                if (File.Exists(hostReceiveFinalPath)) File.Delete(hostReceiveFinalPath);
                File.Move(hostReceiveTempPath, hostReceiveFinalPath);
                // Keeps the path as the client gave it, not a UNC rewrite.
                hostLastCommittedPath = hostReceiveLogicalTarget;
                hostReceiveTempPath = null;
            }
        }

        /// <summary>Chiude e cancella l'upload in corso, se c'è; non lascia file.</summary>
        private void AbortAndCleanupHostReceiveStream()
        {
            lock (hostFileReceiveLock)
            {
                // Each step has its own try, so the delete still runs if dispose fails; errors
                // here are swallowed.
                try { if (hostReceiveStream != null) hostReceiveStream.Dispose(); } catch { }
                try { if (hostReceiveTempPath != null) File.Delete(hostReceiveTempPath); } catch { }
                hostReceiveStream = null;
                hostReceiveTempPath = null;
                hostOutOfOrderChunks.Clear();
            }
        }

        /// <summary>
        /// Esegue op sul percorso; nell'agente, che non vede le unità di rete mappate dall'utente,
        /// riprova su un'unità di rete attraverso il suo percorso UNC.
        /// </summary>
        private void RunHostFileOpForPath(string path, Action<string> op)
        {
            try
            {
                op(path);
            }
            catch (Exception ex) when (isAgentMode && (ex is IOException || ex is UnauthorizedAccessException) && path != null && path.Length >= 2 && path[1] == ':')
            {
                // Only in agent mode, only for IO or access errors, and only for paths whose
                // second character is a colon. The drive letter is matched case-insensitively
                // against drives that have a UNC path.
                foreach (AccessibleDriveEntry drive in DesktopHelper.EnumerateAccessibleDrives(true))
                {
                    if (!string.IsNullOrEmpty(drive.UncPath) && string.Equals(drive.RootPath.Substring(0, 2), path.Substring(0, 2), StringComparison.OrdinalIgnoreCase))
                    {
                        op(drive.UncPath.TrimEnd('\\') + path.Substring(2));
                        return;
                    }
                }
                // With no matching mapped drive, the original exception is rethrown.
                throw;
            }
        }
    }
}

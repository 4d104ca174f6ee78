using System;
using System.Threading.Tasks;

namespace BelreNor
{
    /// <summary>Trasferimento a blocchi dei file degli appunti virtuali.</summary>
    internal static class ClipboardFileSync
    {
        public static Task StreamSingleEntryPipelinedAsync(ClipManifestEntry entry, long startOffset, OutgoingVirtualStreamState state,
            Action<Action> postToUi, Func<string, Task<bool>> sendCommand, Func<int, int, byte[], int, bool, Task> sendChunk, Action<long> progress)
        {
            throw new NotImplementedException();
        }

        public static byte[] PackChunkWirePayload(string token, int transferId, int seq, byte[] data, int offset, int count, bool isCompressed)
        {
            throw new NotImplementedException();
        }
    }
}

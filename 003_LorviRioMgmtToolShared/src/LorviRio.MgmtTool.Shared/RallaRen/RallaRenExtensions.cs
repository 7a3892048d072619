/*
 * Reads one complete RallaRen message through a caller-supplied reader in three steps: two bytes,
 * then the rest of the header, whose size ParsePreHeader derives from those two bytes, then the
 * parameter bytes, whose count comes from parsing that header without its parameter. The reader
 * fills the segment it is given and returns a byte count, or a negative value on failure. One
 * RallaRenReceiveContext travels with every read, and its message type, end-of-message flag and
 * name end up in the returned RawResult and the trace.
 */
using Microsoft.Extensions.Logging;
using System;
using System.Threading;
using System.Threading.Tasks;
using LorviRio.MgmtTool.Shared.Helpers;

namespace LorviRio.MgmtTool.Shared.RallaRen
{
    public static class RallaRenExtensions
    {

        public static async Task<RawResult> ReceiveCommandResponse<T>(
          Func<ArraySegment<byte>, CancellationToken, T, RallaRenReceiveContext, Task<int>> socketReader,
          IRallaRenCommandFactory commandFactory, ILogger logger, CancellationToken cancellationToken, bool isRallarenLoggingEnabled, T socket)
        {
            bool totalResult = true;
            // Read the first 2 bytes that are required to determine the required length to store the full RallaRen command in the buffer
            int headerSize = 2;
            byte[] recvBuffer = new byte[headerSize];
            var socketReaderBuffer = new ArraySegment<byte>(recvBuffer);
            RallaRenReceiveContext context = new RallaRenReceiveContext();
            int readResult = await socketReader(socketReaderBuffer, cancellationToken, socket, context);
            if (readResult < 0) return new RawResult(false);

            // Parse header to determine actual command length required to read full command
            int totalHeader = commandFactory.ParsePreHeader(recvBuffer);

            // Resize buffer to read full header
            Array.Resize(ref recvBuffer, totalHeader);
            // The second read fills only the header bytes after the two already present.
            socketReaderBuffer = new ArraySegment<byte>(recvBuffer, headerSize, totalHeader - headerSize);
            readResult = await socketReader(socketReaderBuffer, cancellationToken, socket, context);
            if (readResult < 0) return new RawResult(false);

            // Determine full length of the command
            RallaRenCommand receivedCmd = commandFactory.TryParse(recvBuffer, false);

            // TryParse logs and returns null when the header cannot be parsed, for example when
            // header, command and length are all zero.
            if (receivedCmd is null)
            {
                return new RawResult(false);
            }

            uint totalLength = receivedCmd.GetCommandLength();

            // Read remaining bytes if the command is longer
            if (totalLength > totalHeader)
            {
                // Example: first byte 0x04 (two-byte length field) gives a four-byte header; a
                // length field of 300 makes the total 304, so 300 bytes remain and are read from
                // offset 4 onward.
                long bytesLeft = totalLength - recvBuffer.Length;

                // Resize buffer to read the rest of the command
                Array.Resize(ref recvBuffer, (int)totalLength);

                // Marks that the payload reads have begun; it stays false when the message ends
                // with its header.
                context.IsLastRead = true;
                
                // Read the remaining bytes
                int readStartPos = (int)totalHeader;
                int numBytes = 0;
                // Short reads are allowed: each one advances the offset and lowers bytesLeft until
                // it reaches zero or the reader returns a negative count.
                while (bytesLeft > 0 && numBytes >= 0)
                {
                    socketReaderBuffer = new ArraySegment<byte>(recvBuffer, readStartPos, (int)totalLength - readStartPos);
                    numBytes = await socketReader(socketReaderBuffer, cancellationToken, socket, context);
                    bytesLeft -= numBytes;
                    readStartPos += numBytes;
                }

                // After a failed payload read the partly filled buffer is still returned, but with
                // Success false.
                if (numBytes < 0)
                {
                    logger.LogWarning($"{LogContext.LogPrefix} Received incomplete response. No more bytes will be processed after received {readStartPos}/{totalLength} bytes.");
                    totalResult = false;
                }
            }

            // Tracing runs only when the caller enables it, and both messages use the name held in
            // the context.
            if (isRallarenLoggingEnabled)
            {
                //max 20 bytes of payload
                string seqTrace = $"{context.Name}: {recvBuffer.ByteArrayToString(20)} ({totalLength})";
                logger.LogTrace(LogContext.LogPrefix + " SeqTrace: " + seqTrace);
                if (totalLength > 10000)
                    logger.LogInformation($"{LogContext.LogPrefix}{context.Name}: Long RallaRen: <{totalLength}> bytes");
            }
            return new RawResult(totalResult, recvBuffer) { MessageType = context.MessageType, EndOfMessage = context.EndOfMessage };
        }
    }

    /// <summary>
    /// Per-call state passed to every reader call. ReceiveCommandResponse only sets IsLastRead and
    /// only reads the other properties, so MessageType, EndOfMessage and Name hold whatever the
    /// reader puts there.
    /// </summary>
    public class RallaRenReceiveContext
    {
        public System.Net.WebSockets.WebSocketMessageType MessageType { get; set; }

        public bool EndOfMessage { get; set; }

        public bool IsLastRead { get; set; }

        public string Name { get; set; }
    }
}

/*
 * Outcome of a raw receive: a success flag, the received bytes and WebSocket framing details. The
 * failure constructor supplies an empty array, so Data is not null when built that way.
 */
using System.Net.WebSockets;
using LorviRio.MgmtTool.Shared.Enums;

namespace LorviRio.MgmtTool.Shared.RallaRen
{
    public class RawResult
    {
        public bool Success { get; set; } = false;
        public byte[] Data { get; set; }
        public WebSocketMessageType MessageType { get; set; }
        public bool EndOfMessage { get; set; }
        /// <summary>
        /// ReceiveCommandResponse leaves IsFirstChunk and Destination at their defaults.
        /// </summary>
        public bool IsFirstChunk { get; set; }
        public WebSocketDestination Destination { get; set; }

        public RawResult(bool success) : this(success, new byte[0])
        {
        }

        public RawResult(bool success, byte[] data)
        {
            Success = success;
            Data = data;
        }
    }
}

using Microsoft.Extensions.Logging;
using System;
using System.Text;
using LorviRio.MgmtTool.Shared.Helpers;

namespace LorviRio.MgmtTool.Shared.RallaRen
{
    /// <summary>
    /// Factory providing methods to create and handle RallaRen commands
    /// </summary>
    public class RallaRenCommandFactory : IRallaRenCommandFactory
    {
        readonly ILogger<RallaRenCommand> _rallaRenCmdLogger;

        public RallaRenCommandFactory(ILogger<RallaRenCommand> logger)
        {
            _rallaRenCmdLogger = logger;
        }

        /// <summary>
        /// Creates a base RallaRenCommand instance
        /// </summary>
        /// <returns>RallaRenCommand instance</returns>
        public RallaRenCommand Create()
        {
            return new RallaRenCommand(_rallaRenCmdLogger);
        }

        /// <summary>
        /// Creates a basic RallaRen command
        /// </summary>
        /// <param name="header">Header information (length specified by 2 byte flag in the header)</param>
        /// <param name="command">Command (length specified by 2 byte flag in the header)</param>
        public RallaRenCommand Create(ushort header, ushort command, byte[] tag = null)
        {
            return new RallaRenCommand(_rallaRenCmdLogger, header, command, tag);
        }

        /// <summary>
        /// Creates a full RallaRen message including DWORD parameters
        /// </summary>
        /// <param name="header">Header information</param>
        /// <param name="command">Command</param>
        /// <param name="paramLength">Length of the parameter (should contain the actual length of the parameter (valid lengths are 1, 2 or 4 bytes)</param>
        /// <param name="param">Parameter value</param>
        public RallaRenCommand Create(ushort header, ushort command, uint paramLength, uint param, byte[] tag = null)
        {
            return new RallaRenCommand(_rallaRenCmdLogger, header, command, paramLength, param, tag);
        }

        /// <summary>
        /// Creates a full RallaRen message including byte array parameters
        /// </summary>
        /// <param name="header">Header information</param>
        /// <param name="command">Command</param>
        public RallaRenCommand Create(ushort header, ushort command, byte[] param, byte[] tag = null)
        {
            return new RallaRenCommand(_rallaRenCmdLogger, header, command, param, tag);
        }

        /// <summary>
        /// Creates a full RallaRen message with a parameter of any type: numbers and enums big-endian
        /// in their own size, strings ASCII, byte arrays as they are
        /// </summary>
        public RallaRenCommand Create<P>(ushort header, ushort command, P param, byte[] tag = null)
        {
            // A null param yields a message without a parameter.
            return Create(header, command, ToBytes(param), tag);
        }

        private static byte[] ToBytes(object value)
        {
            // Enums recurse on their underlying type, and short and ushort give two big-endian
            // bytes (0xABCD gives AB CD). uint goes through Int64 to an unchecked int, so
            // 0xFFFFFFFF becomes -1 with the same bits. Long, ulong, float and the rest throw
            // NotSupportedException.
            return value switch
            {
                null => null,
                byte[] bytes => bytes,
                string text => Encoding.ASCII.GetBytes(text),
                Enum e => ToBytes(Convert.ChangeType(e, Enum.GetUnderlyingType(e.GetType()))),
                bool b => [(byte)(b ? 1 : 0)],
                byte b => [b],
                sbyte b => [(byte)b],
                short or ushort => [(byte)(Convert.ToInt32(value) >> 8), (byte)Convert.ToInt32(value)],
                int or uint => BinaryHelper.Int2Be(unchecked((int)Convert.ToInt64(value))),
                _ => throw new NotSupportedException($"Parameter type '{value.GetType()}' is not supported")
            };
        }

        /// <summary>
        /// Parses the RallaRen header to determine the actual length of the receiving message
        /// </summary>
        /// <param name="first2Bytes">First 2 bytes of the message</param>
        public int ParsePreHeader(byte[] first2Bytes)
        {
            // The temporary command only collects flags, and only the length is returned.
            RallaRenCommand result = new(_rallaRenCmdLogger);
            return ParsePreHeader(first2Bytes, result);
        }

        /// <summary>
        /// Parses the RallaRen header to determine the actual length of the receiving message
        /// </summary>
        /// <param name="first2Bytes">First 2 bytes of the message</param>
        public int ParsePreHeader(byte[] first2Bytes, RallaRenCommand result)
        {
            // Counts everything before the parameter from the first two bytes alone. Example:
            // first byte 0x06 gives 3 + 1 + 1 = 5.
            int len = 3; //default length

            if (first2Bytes.Length < 2)
            {
                throw new ArgumentException($"At least 2 bytes must be read to determine length of whole header", nameof(first2Bytes));
            }

            // Flags come from the first byte. The second byte matters only for EXT_LENGTH_4BYTES,
            // and only when the first byte carries HEADER_2BYTES.
            if ((first2Bytes[0] & RallaRenCommand.ERROR) != 0x00) //error message
                result.IsErrorReply = true;

            if ((first2Bytes[0] & RallaRenCommand.SET) != 0x00)//set command
                result.IsSetCommand = true;

            // Unlike the header constructor, this follows the HEADER_2BYTES bit rather than a
            // nonzero high byte.
            if ((first2Bytes[0] & RallaRenCommand.HEADER_2BYTES) != 0x00)//additional byte in header -> 2-byte header
            {
                result.Is2ByteHeader = true;
                len += 1;

                if ((first2Bytes[1] & RallaRenCommand.EXT_LENGTH_4BYTES) != 0x00)
                {
                    result.Is4ByteParamLength = true;
                    len += 3; //4 byte length
                }
            }

            if ((first2Bytes[0] & RallaRenCommand.LENGTH_2BYTES) != 0x00)
            {
                result.Is2ByteParamLength = true;
                len += 1; //2-byte Length field
            }

            if ((first2Bytes[0] & RallaRenCommand.CMD_2BYTES) != 0x00)
            {
                result.Is2ByteCommand = true;
                len += 1; //2-byte Command
            }

            if ((first2Bytes[0] & RallaRenCommand.HEADER_TAGGED) != 0x00)
            {
                len += 4; //4-Byte UUID
                result.HasTaggedHeader = true;
            }
            return len;
        }

        /// <summary>
        /// Parses a bytearray to a RallaRenCommand object
        /// </summary>
        /// <param name="cmdBytes">RallaRen response</param>
        /// <param name="parseFullCommand">true to also read the parameter part, false to read the header fields only</param>
        /// <returns>A RallaRenCommand instance containing the full message</returns>
        private RallaRenCommand Parse(byte[] cmdBytes, bool parseFullCommand)
        {
            // Reads fields in the order ToByteArray writes them: header, tag, command, then the
            // error byte or the length.
            RallaRenCommand result = new(_rallaRenCmdLogger); //initialize cmd
            uint pos = (uint)ParsePreHeader(cmdBytes, result); //get present bytes & init fields above
            uint len = 0;

            // pos covers the whole header, so every header read below stays in range once this
            // check passes.
            if (cmdBytes.Length < pos)
            {
                throw new ArgumentException($"Provided byte array has to be a least {pos} bytes long", nameof(cmdBytes));
            }

            //read header
            if (result.Is2ByteHeader) //2 byte header
            {
                result.Header = (ushort)((Convert.ToUInt16(cmdBytes[len]) << 8) + cmdBytes[len + 1]);
                len += 2;
            }
            else
            {
                // In the 2-byte case the flag byte becomes the high byte of Header, the layout the
                // header constructor expects.
                result.Header = (byte)cmdBytes[len];
                len++;
            }

            if (result.HasTaggedHeader)  //4-Byte UUID
            {
                result.Tag = new byte[4];
                Buffer.BlockCopy(cmdBytes, (int)len, result.Tag, 0, 4);
                len += 4;

            }

            //read command
            if (result.Is2ByteCommand) //2 byte command
            {
                result.Command = (ushort)((Convert.ToUInt16(cmdBytes[len]) << 8) + cmdBytes[len + 1]);
                len += 2;
            }
            else
            {
                result.Command = (byte)cmdBytes[len];
                len++;
            }

            if (result.IsErrorReply)
            {
                result.ErrorCode = (RallaRenErrors)cmdBytes[len];
            }
            else
            {
                if (result.Is4ByteParamLength)//4 byte length
                {
                    result.ParamLength = (Convert.ToUInt32(cmdBytes[len]) << 24) +
                                         (Convert.ToUInt32(cmdBytes[len + 1]) << 16) +
                                         (Convert.ToUInt32(cmdBytes[len + 2]) << 8) +
                                         cmdBytes[len + 3];
                    len += 4;
                }
                else if (result.Is2ByteParamLength)//2 byte length
                {
                    result.ParamLength = (ushort)((Convert.ToUInt16(cmdBytes[len]) << 8) +
                                                  cmdBytes[len + 1]);
                    len += 2;
                }
                else
                {
                    result.ParamLength = (byte)cmdBytes[len];
                    len++;
                }

                //header not written or wrong command
                if (result.Header == 0 && result.Command == 0 && result.ParamLength == 0)
                {
                    throw new ArgumentException($"Invalid RallaRen command because header, command and parameter length are all set to 0", nameof(cmdBytes));
                }

                // With false only ParamLength is set, so a caller can size the buffer with
                // GetCommandLength before the parameter arrives.
                if (parseFullCommand)
                {
                    //length check
                    pos += result.ParamLength;
                    // Example: a 5-byte header with ParamLength 300 needs 305 bytes.
                    if (cmdBytes.Length < pos)
                    {
                        throw new ArgumentException($"Provided byte array has to be {pos} bytes long (Protocol overhead + parameter) but it's {cmdBytes.Length} bytes long", nameof(cmdBytes));
                    }

                    //read parameters
                    if (result.ParamLength > 0)
                    {
                        result.Param = new byte[result.ParamLength];
                        Buffer.BlockCopy(cmdBytes, (int)len, result.Param, 0, (int)result.ParamLength);
                    }
                    else
                    {
                        result.Param = null;
                    }
                }
            }

            return result;
        }

        /// <summary>
        /// Any exception during parsing, including null or short input, is logged and returned as
        /// null, so callers must check for null.
        /// </summary>
        public RallaRenCommand TryParse(byte[] cmdBytes, bool parseFullCommand = true)
        {
            var signature = nameof(TryParse);
            try
            {
                return Parse(cmdBytes, parseFullCommand);
            }
            catch (Exception e)
            {
                _rallaRenCmdLogger.LogError(e, signature + $": Exception occurred while parsing byte array");
            }
            return null;
        }
    }
}

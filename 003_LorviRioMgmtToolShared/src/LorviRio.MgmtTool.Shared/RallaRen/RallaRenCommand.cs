/*
 * Models one RallaRen message and converts it to and from bytes. On the wire a message is a header
 * of one or two bytes, an optional four-byte tag, a command of one or two bytes, then either one
 * error byte or a big-endian length field of one, two or four bytes followed by that many
 * parameter bytes. The constructors decode header flags into the Is... properties, and
 * GetCommandLength, ToByteArray and ToString lay out fields from those flags rather than from
 * Header. Parameter accessors convert between Param and numbers, strings, enums or JSON objects.
 */
using Microsoft.Extensions.Logging;
using System;
using System.Text;
using System.Text.Json;

namespace LorviRio.MgmtTool.Shared.RallaRen
{
    public class RallaRenCommand
    {
        #region Header bits

        /// <summary>
        /// Indicates Get-Command
        /// </summary>
        public const byte GET = 0;

        /// <summary>
        /// Indicates Set-Command
        /// </summary>
        public const byte SET = 1;

        /// <summary>
        /// Indicates that 2-byte header follows
        /// </summary>
        public const byte HEADER_2BYTES = 2;

        /// <summary>
        /// Indicates that 2-byte parameter length is used
        /// </summary>
        public const byte LENGTH_2BYTES = 4;

        /// <summary>
        /// Indicates that 2-byte command word is used
        /// </summary>
        public const byte CMD_2BYTES = 8;

        /// <summary>
        /// Indicates 4-byte header for response messages. The header field must be included in the response header. Do not modify the 4-byte header.
        /// </summary>
        public const byte HEADER_TAGGED = 16;

        /// <summary>
        /// Indicates that the message contains an error reply
        /// </summary>
        public const byte ERROR = 128;

        #endregion

        #region Extended header bits

        /// <summary>
        /// Indicates that 4-byte parameter length is used (required for parameters which are longer than 65535 Bytes)
        /// </summary>
        public const byte EXT_LENGTH_4BYTES = 1;

        #endregion

        /// <summary>
        /// Header part
        /// </summary>
        public ushort Header { get; set; }

        /// <summary>
        /// Tag part
        /// </summary>
        public byte[] Tag { get; set; }

        /// <summary>
        /// Command part
        /// </summary>
        public ushort Command { get; set; }

        /// <summary>
        /// Parameter length
        /// </summary>
        public uint ParamLength { get; set; }

        /// <summary>
        /// Parameter (variable length)
        /// </summary>
        public byte[] Param { get; set; }

        /// <summary>
        /// Layout flags, decoded from Header by the header constructors or set one by one by the
        /// factory's ParsePreHeader; assigning Header afterwards does not refresh them.
        /// </summary>
        public bool IsSetCommand { get; set; }
        public bool Is2ByteHeader { get; set; }
        public bool Is2ByteCommand { get; set; }
        public bool Is2ByteParamLength { get; set; }
        public bool Is4ByteParamLength { get; set; }
        public bool HasTaggedHeader { get; set; }
        public bool IsErrorReply { get; set; }
        /// <summary>
        /// Only meaningful when IsErrorReply is set; this single byte takes the place of the length
        /// field and parameters on the wire.
        /// </summary>
        public RallaRenErrors ErrorCode { get; set; }

        /// <summary>
        /// Leaves header, command and every flag at zero or false; the factory's parser starts from
        /// this and fills the fields itself.
        /// </summary>
        public RallaRenCommand(ILogger<RallaRenCommand> logger)
        {
            _logger = logger;
        }

        /// <summary>
        /// The choice of a two-byte header rests on the high byte being non-zero: that byte, sent
        /// first, holds the normal flags and the low byte holds the extended flags. For example
        /// 0x0301 gives a two-byte set command with a four-byte length field, while 0x05 gives a
        /// one-byte header with SET and a two-byte length field. ParamLength starts at 0 and the
        /// tag reference is stored as given.
        /// </summary>
        public RallaRenCommand(ILogger<RallaRenCommand> logger, ushort header, ushort command, byte[] tag = null) : this(logger)
        {
            ushort MSB, LSB;

            Header = header;

            MSB = (byte)(Header >> 8);
            LSB = unchecked((byte)Header);

            if (MSB > 0)
            {
                Is2ByteHeader = true;

                if ((MSB & ERROR) != 0x00)
                    IsErrorReply = true;

                if ((MSB & SET) != 0x00)
                    IsSetCommand = true;

                if ((LSB & EXT_LENGTH_4BYTES) != 0x00) //EXT Length = 4 Bytes
                    Is4ByteParamLength = true;

                if ((MSB & LENGTH_2BYTES) != 0x00)
                    Is2ByteParamLength = true;

                if ((MSB & CMD_2BYTES) != 0x00)
                    Is2ByteCommand = true;

                if ((MSB & HEADER_TAGGED) != 0x00)
                    HasTaggedHeader = true;
            }
            else
            {
                // A one-byte header has no extended byte, so a four-byte length field cannot be
                // requested.
                Is2ByteHeader = false;
                Is4ByteParamLength = false;

                if ((Header & ERROR) != 0x00)
                    IsErrorReply = true;

                if ((Header & SET) != 0x00)
                    IsSetCommand = true;

                if ((Header & LENGTH_2BYTES) != 0x00)
                    Is2ByteParamLength = true;

                if ((Header & CMD_2BYTES) != 0x00)
                    Is2ByteCommand = true;

                if ((Header & HEADER_TAGGED) != 0x00)
                    HasTaggedHeader = true;
            }

            Command = command;
            ParamLength = 0;
            Tag = tag;
        }

        /// <summary>
        /// Packs a numeric parameter big-endian into exactly paramLength bytes, e.g. length 2 and
        /// 0x1234 give {0x12, 0x34}; for length 1 only the low byte is kept. For an error header
        /// the low byte of param becomes ErrorCode instead and ParamLength is 0. A length other
        /// than 0, 1, 2 or 4 is logged, and Param stays null while ParamLength keeps that value.
        /// </summary>
        public RallaRenCommand(ILogger<RallaRenCommand> logger, ushort header, ushort command, uint paramLength, uint param, byte[] tag = null)
           : this(logger, header, command, tag)
        {
            if (IsErrorReply)
            {
                ParamLength = 0;
                ErrorCode = (RallaRenErrors)(byte)param;
            }
            else
            {
                ParamLength = paramLength;
                if (ParamLength > 0)
                {
                    switch (ParamLength)
                    {
                        case 1:
                            Param = new byte[1];
                            Param[0] = (byte)param;
                            break;
                        case 2:
                            Param = new byte[2];
                            Param[0] = (byte)((param & 0xff00) >> 8);
                            Param[1] = (byte)(param & 0x00ff);
                            break;
                        case 4:
                            Param = new byte[4];
                            Param[0] = (byte)((param & 0xff000000) >> 24);
                            Param[1] = (byte)((param & 0x00ff0000) >> 16);
                            Param[2] = (byte)((param & 0x0000ff00) >> 8);
                            Param[3] = (byte)(param & 0x000000ff);
                            break;

                        default:
                            _logger.LogError($"Invalid parameter length detected (Required: 1, 2 or 4, Received: {paramLength})");
                            break;
                    }
                }
            }
        }


        /// <summary>
        /// A non-empty array is cloned, so later changes to the caller's array do not alter this
        /// message, and ParamLength follows its length; null or empty means no parameter. For an
        /// error header only the first byte is used, as ErrorCode, and an empty array leaves
        /// ErrorCode at its default.
        /// </summary>
        public RallaRenCommand(ILogger<RallaRenCommand> logger, ushort header, ushort command, byte[] param, byte[] tag = null)
       : this(logger, header, command, tag)
        {
            if (IsErrorReply)
            {
                ParamLength = 0;
                if (param is { Length: > 0 })
                    ErrorCode = (RallaRenErrors)param[0];
            }
            else
            {
                if (param is { Length: > 0 })
                {
                    Param = (byte[])param.Clone();
                    ParamLength = (uint)Param.Length;
                }
                else
                {
                    ParamLength = 0;
                }
            }
        }

        /// <summary>
        /// Gets command header length without parameter
        /// </summary>
        /// <returns>RallaRen command header length</returns>
        public uint GetMetadataLength()
        {
            return GetCommandLength() - ParamLength;
        }

        /// <summary>
        /// The base of 3 covers a one-byte header, a one-byte command and a one-byte length field
        /// or error byte. For header 0x0C (two-byte command and length, untagged) with 10 parameter
        /// bytes this gives 3 + 1 + 1 + 10 = 15, so GetMetadataLength gives 5. The factory's
        /// ParsePreHeader counts the same metadata bytes, and the receive loop reads exactly this
        /// total.
        /// </summary>
        public uint GetCommandLength()
        {
            uint commandLen = 3; //default length

            if (Is2ByteHeader) commandLen += 1; //including 2-byte header = 4

            if (Is2ByteCommand) commandLen += 1; //including 2-byte cmd = 5

            if (Is2ByteParamLength) commandLen += 1; //including 2-byte len field = 6

            if (Is4ByteParamLength) commandLen += 3; //including 4-byte len field(overwrite 2-byte length)

            if (ParamLength > 0) commandLen += ParamLength; //including params

            if (HasTaggedHeader) commandLen += 4; //including the tag header, then 4+

            return commandLen;
        }

        /// <summary>
        /// Converts the command to a bytearray to send it 
        /// </summary>
        /// <returns>byte array</returns>
        public byte[] ToByteArray()
        {
            // Fields are written in wire order, with multi-byte values big-endian. For header
            // 0x01, command 0x20 and Param {0xAA, 0xBB} the result is 01 20 02 AA BB.
            byte[] cmdStr = new byte[GetCommandLength()]; //full length
            uint pos = 0;

            if (Is2ByteHeader)
            {
                cmdStr[pos] = (byte)((Header & 0xff00) >> 8);
                cmdStr[pos + 1] = unchecked((byte)(Header & 0xff));
                pos += 2;
            }
            else
            {
                cmdStr[pos] = (byte)Header;
                pos++;
            }

            if (HasTaggedHeader)
            {
                // A null Tag is written as four zero bytes; of a longer Tag only the first four
                // bytes are sent.
                Buffer.BlockCopy(Tag ?? new byte[4], 0, cmdStr, (int)pos, 4);
                pos += 4;
            }

            if (Is2ByteCommand)
            {
                cmdStr[pos] = (byte)((Command & 0xff00) >> 8);
                cmdStr[pos + 1] = unchecked((byte)(Command & 0xff));
                pos += 2;
            }
            else
            {
                cmdStr[pos] = (byte)Command;
                pos++;
            }

            //error reply (no parameter will be included in the reply)
            if (IsErrorReply == true)
            {
                // The buffer is cut to end right after the error byte, dropping any room
                // GetCommandLength reserved for length bytes.
                byte[] tmp = cmdStr;
                cmdStr = new byte[pos + 1]; //allocate for error field
                Array.Copy(tmp, cmdStr, Math.Min(cmdStr.Length, tmp.Length));
                cmdStr[pos] = (byte)ErrorCode;
            }
            else
            {
                // The four-byte check comes first, so when both length flags are set the four-byte
                // form is written.
                if (Is4ByteParamLength)
                {
                    cmdStr[pos] = (byte)((ParamLength & 0xff000000) >> 24);
                    cmdStr[pos + 1] = (byte)((ParamLength & 0x00ff0000) >> 16);
                    cmdStr[pos + 2] = (byte)((ParamLength & 0x0000ff00) >> 8);
                    cmdStr[pos + 3] = (byte)(ParamLength & 0x000000ff);
                    pos += 4;
                }
                else if (Is2ByteParamLength)
                {
                    cmdStr[pos] = (byte)((ParamLength & 0xff00) >> 8);
                    cmdStr[pos + 1] = (byte)(ParamLength & 0xff);
                    pos += 2;
                }
                else
                {
                    cmdStr[pos] = (byte)ParamLength;
                    pos++;
                }

                //allocate+handle parameters
                if (ParamLength > 0)
                {
                    // The buffer is rebuilt at exactly pos + ParamLength, so its final size
                    // follows the bytes actually written rather than GetCommandLength.
                    byte[] tmp = cmdStr;
                    //allocate
                    cmdStr = new byte[pos + ParamLength];
                    Array.Copy(tmp, cmdStr, Math.Min(cmdStr.Length, tmp.Length));
                    //append params
                    Buffer.BlockCopy(Param, 0, cmdStr, (int)pos, (int)ParamLength);
                }
            }

            return cmdStr;
        }

        /// <summary>
        /// Hex dump in wire order for logs, e.g. "0x01 0x20 0x02 0xAA 0xBB"; each field's width
        /// follows the layout flags.
        /// </summary>
        public override string ToString()
        {
            StringBuilder sb = new();

            if (Is2ByteHeader)
            {
                sb.Append($"0x{Header.ToString("X4")}");
            }
            else
            {
                sb.Append($"0x{Header.ToString("X2")}");
            }
            if (HasTaggedHeader)
            {
                var tag = Tag ?? new byte[4];
                for (int i = 0; i < tag.Length; i++)
                {
                    sb.Append($" 0x{tag[i].ToString("X2")}");
                }
            }
            if (Is2ByteCommand)
            {
                sb.Append($" 0x{Command.ToString("X4")}");
            }
            else
            {
                sb.Append($" 0x{Command.ToString("X2")}");
            }

            if (IsErrorReply)
            {
                sb.Append($" 0x{((byte)ErrorCode).ToString("X2")}");
            }
            else
            {
                if (Is4ByteParamLength)
                {
                    sb.Append($" 0x{ParamLength.ToString("X8")}");
                }
                else if (Is2ByteParamLength)
                {
                    sb.Append($" 0x{ParamLength.ToString("X4")}");
                }
                else
                {
                    sb.Append($" 0x{ParamLength.ToString("X2")}");
                }

                for (int i = 0; i < ParamLength; i++)
                {
                    if (i > 9)
                    {
                        sb.Append(" ..."); //cut off parameters after first 10
                        break;
                    }
                    sb.Append($" 0x{Param[i].ToString("X2")}");
                }
            }

            return sb.ToString();
        }

        /// <summary>
        /// Sets the ERROR bit in the first wire byte of the header and keeps the command code;
        /// errorCode reaches the numeric constructor, which stores it as ErrorCode, and the same
        /// logger is passed on. The tag is passed as null, so a tagged header is serialized with
        /// four zero bytes.
        /// </summary>
        public RallaRenCommand CreateErrorReply(byte errorCode)
        {
            return new RallaRenCommand(_logger, (ushort)(Is2ByteHeader ? Header | (ERROR << 8) : Header | ERROR), Command, 0, errorCode, null);
        }

        /// <summary>
        /// Supports only uint (through GetParamAsUInt, which needs ParamLength 1, 2 or 4), byte[]
        /// (Param) and string (ASCII); any other R is logged and yields default. ConvertTo covers
        /// more types.
        /// </summary>
        public R GetParam<R>()
        {
            var signature = $"{nameof(GetParam)}({typeof(R)})";
            if (typeof(R) == typeof(uint))
            {
                return (R)Convert.ChangeType(GetParamAsUInt(), typeof(R));
            }
            else if (typeof(R) == typeof(byte[]))
            {
                return (R)Convert.ChangeType(Param, typeof(R));
            }
            else if (typeof(R) == typeof(string))
            {
                return (R)Convert.ChangeType(GetParamAsString(), typeof(R));
            }
            _logger.LogError($"{signature}: Unsupported parameter type '{typeof(R)}'");
            return default;
        }

        /// <summary>
        /// Converts the parameter to the type the caller expects: numbers and enums big-endian,
        /// strings ASCII, byte arrays as they are, other types from JSON
        /// </summary>
        public R ConvertTo<R>()
        {
            return (R)ConvertParam(typeof(R), Param);
        }

        /// <summary>
        /// Converts the first parameter byte to <typeparamref name="R"/> and the remaining bytes to <typeparamref name="V"/>
        /// </summary>
        public (R, V) ConvertTo<R, V>()
        {
            // A null Param counts as empty. R gets at most the first byte and V the rest, so
            // {0x01, 0x00, 0x2A} read as (bool, ushort) gives (true, 42); with an empty parameter
            // both halves are empty arrays.
            var param = Param ?? [];
            return ((R)ConvertParam(typeof(R), param[..Math.Min(1, param.Length)]), (V)ConvertParam(typeof(V), param[Math.Min(1, param.Length)..]));
        }

        /// <summary>
        /// Nullable targets convert as their underlying type. Numbers, bools and enums are built
        /// big-endian from all bytes, so {0x01, 0x02} gives 258; beyond eight bytes the leading
        /// ones are shifted out of the ulong. A bool is true for any non-zero value, an enum goes
        /// through its underlying type, and UInt64 takes the default branch. Any other type is read
        /// as JSON with the shared options, and a null parameter then gives null.
        /// </summary>
        private static object ConvertParam(Type type, byte[] param)
        {
            type = Nullable.GetUnderlyingType(type) ?? type;
            if (type == typeof(byte[]))
                return param;
            if (type == typeof(string))
                return param == null ? string.Empty : Encoding.ASCII.GetString(param);
            if (type.IsEnum || type.IsPrimitive)
            {
                ulong number = 0;
                foreach (var b in param ?? [])
                    number = (number << 8) | b;

                object value = Type.GetTypeCode(type.IsEnum ? Enum.GetUnderlyingType(type) : type) switch
                {
                    TypeCode.Boolean => number != 0,
                    TypeCode.Byte => (byte)number,
                    TypeCode.SByte => (sbyte)number,
                    TypeCode.Int16 => (short)number,
                    TypeCode.UInt16 => (ushort)number,
                    TypeCode.Int32 => (int)number,
                    TypeCode.UInt32 => (uint)number,
                    TypeCode.Int64 => (long)number,
                    _ => number
                };
                return type.IsEnum ? Enum.ToObject(type, value) : value;
            }
            return param == null ? null : JsonSerializer.Deserialize(param, type, _jsonOptions);
        }

        /// <summary>
        /// Shared by every JSON conversion; case-insensitive matching lets a key such as "version"
        /// fill a property named Version.
        /// </summary>
        private static readonly JsonSerializerOptions _jsonOptions = new() { PropertyNameCaseInsensitive = true };

        /// <summary>
        /// Reads Param big-endian according to ParamLength, e.g. length 2 with {0x01, 0x2C} gives
        /// 300. A null Param, an array shorter than ParamLength or a length other than 1, 2 or 4 is
        /// logged and gives 0, which cannot be told apart from a real zero.
        /// </summary>
        private uint GetParamAsUInt()
        {
            var signature = nameof(GetParamAsUInt);
            if (Param != null)
            {
                switch (ParamLength)
                {
                    case 1:
                        if (Param.Length >= 1)
                            return Param[0];
                        else
                            _logger.LogError($"{signature}: Parameter size is smaller than specified length ({Param.Length} < {ParamLength})");
                        break;

                    case 2:
                        if (Param.Length >= 2)
                            return ((uint)Convert.ToUInt16(Param[0]) << 8) + Convert.ToUInt16(Param[1]);
                        else
                            _logger.LogError($"{signature}: Parameter size is smaller than specified length ({Param.Length} < {ParamLength})");
                        break;

                    case 4:
                        if (Param.Length >= 4)
                            return (Convert.ToUInt32(Param[0]) << 24) +
                                   (Convert.ToUInt32(Param[1]) << 16) +
                                   (Convert.ToUInt32(Param[2]) << 8) +
                                    Convert.ToUInt32(Param[3]);
                        else
                            _logger.LogError($"{signature}: Parameter size is smaller than specified length ({Param.Length} < {ParamLength})");
                        break;

                    default:
                        _logger.LogError($"{signature}: Invalid parameter length ({ParamLength})");
                        break;
                }
            }
            else
                _logger.LogError(signature + ": No parameter found");

            return 0;
        }

        /// <summary>
        /// A null Param is logged under the GetParam name, which is how this is reached, and gives
        /// an empty string.
        /// </summary>
        private string GetParamAsString()
        {
            var signature = nameof(GetParam);
            if (Param != null)
            {
                return new ASCIIEncoding().GetString(Param);
            }
            else
                _logger.LogError(signature + ": No parameter found");

            return string.Empty;
        }


        /// <summary>
        /// Set parameter to a new value
        /// </summary>
        /// <param name="newParam">New value for parameter</param>
        /// <param name="newParamLength">New parameter length. Usually 1, 2 or 4 bytes.</param>
        public bool SetParam(uint newParam, uint newParamLength)
        {
            // Encodes newParam big-endian in newParamLength bytes, as the numeric constructor
            // does; length 4 with 0x01020304 gives {1, 2, 3, 4}. Param and ParamLength are
            // replaced before the length is checked, so on false they hold a zero-filled array of
            // the rejected size.
            var signature = nameof(SetParam) + $"({newParam})";
            Param = new byte[newParamLength];
            ParamLength = newParamLength;
            switch (ParamLength)
            {
                case 1:
                    Param[0] = (byte)newParam;
                    break;
                case 2:
                    Param[0] = (byte)((newParam & 0xff00) >> 8);
                    Param[1] = (byte)(newParam & 0x00ff);
                    break;
                case 4:
                    Param[0] = (byte)((newParam & 0xff000000) >> 24);
                    Param[1] = (byte)((newParam & 0x00ff0000) >> 16);
                    Param[2] = (byte)((newParam & 0x0000ff00) >> 8);
                    Param[3] = (byte)(newParam & 0x000000ff);
                    break;
                default:
                    _logger.LogError($"{signature}: Invalid parameter length ({newParamLength})");
                    return false;
            }
            return true;
        }

        /// <summary>
        /// Null or empty text clears the parameter. Otherwise each character becomes one ASCII
        /// byte, and the ASCII encoder replaces characters outside that range with '?'.
        /// </summary>
        public void SetParam(string newParam)
        {
            if (string.IsNullOrEmpty(newParam))
            {
                Param = null;
                ParamLength = 0;
                return;
            }

            byte[] raw = new ASCIIEncoding().GetBytes(newParam);
            Param = new byte[raw.Length];
            ParamLength = (uint)Param.Length;
            Array.Copy(raw, Param, raw.Length);
        }

        /// <summary>
        /// The array is copied, so later changes to the caller's array do not reach this message.
        /// Null clears the parameter, while an empty array leaves an empty Param with ParamLength
        /// 0.
        /// </summary>
        public void SetParam(byte[] newParam)
        {

            if (newParam == null)
            {
                Param = null;
                ParamLength = 0;
                return;
            }

            Param = new byte[newParam.Length];
            ParamLength = (uint)Param.Length;
            Array.Copy(newParam, Param, newParam.Length);
        }

        /// <summary>
        /// BitConverter reads the first four tag bytes in the machine's byte order, so on a
        /// little-endian machine {1, 0, 0, 0} gives 1. No tag gives null.
        /// </summary>
        public int? GetTag()
        {
            if (Tag == null)
                return null;

            return BitConverter.ToInt32(Tag, 0);
        }

        /// <summary>
        /// Returns the stored Tag array itself; without a tag a new empty array comes back, so
        /// callers never get null.
        /// </summary>
        public byte[] GetTagArray()
        {
            if (Tag != null)
                return Tag;

            return new byte[0];
        }

        /// <summary>
        /// Set by the logger-only constructor, which every other constructor chains to, and handed
        /// on to error replies built by CreateErrorReply.
        /// </summary>
        private readonly ILogger<RallaRenCommand> _logger;
    }
}

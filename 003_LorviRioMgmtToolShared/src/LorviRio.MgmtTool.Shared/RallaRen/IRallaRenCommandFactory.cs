/*
 * Builds RallaRenCommand objects from a 16-bit header and command code plus an optional parameter
 * and byte tag, or reads them from raw bytes, where parsing can yield null.
 */
namespace LorviRio.MgmtTool.Shared.RallaRen;

public interface IRallaRenCommandFactory
{
    RallaRenCommand Create();

    RallaRenCommand Create(ushort header, ushort command, byte[]? tag = null);

    RallaRenCommand Create(ushort header, ushort command, uint paramLength, uint param, byte[]? tag = null);

    RallaRenCommand Create(ushort header, ushort command, byte[] param, byte[]? tag = null);

    RallaRenCommand Create<P>(ushort header, ushort command, P param, byte[]? tag = null);

    RallaRenCommand? TryParse(byte[] cmdBytes, bool parseFullCommand = true);

    int ParsePreHeader(byte[] first2Bytes);
}

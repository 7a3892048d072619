/*
 * A read-only string Key; implementers need provide only a getter.
 */
namespace LorviRio.MgmtTool.Dal.Interfaces;

public interface ILogicKey
{
    string Key { get; }
}

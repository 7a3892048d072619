/*
 * Pairs a CommResults code with a typed value, and in the two-argument form with a second value;
 * all are set once in the constructor and have private setters, so holders cannot change them
 * afterwards.
 */
namespace LorviRio.MgmtTool.Shared.RallaRen
{
    public class CommandResult<T> : ICommandResult
    {
        public T Value { get; private set; }
        public CommResults CommResult { get; private set; }

        public CommandResult(CommResults commResults, T value)
        {
            CommResult = commResults;
            Value = value;
        }
    }

    public class CommandResult<T, V> : CommandResult<T>
    {
        public V Value2 { get; private set; }

        public CommandResult(CommResults commResults, T value, V value2) : base(commResults, value)
        {
            Value2 = value2;
        }
    }
}

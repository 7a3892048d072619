using System.Buffers.Binary;
using System.Threading;
using LorviRio.MgmtTool.Api.Interfaces;

namespace LorviRio.MgmtTool.Api.Services
{
    /// <summary>
    /// Creates the 4-byte tags of tagged commands: a running number in the lower 3 bytes, the <see cref="TagContext"/> in the upper byte.
    /// A device replies with the tag of the request, so the context tells whose request it was.
    /// </summary>
    public class CommandTagService : ICommandTagService
    {
        private int _counter;

        public uint CreateTagAsNumber(TagContext context = TagContext.Default)
        {
            uint number;
            do
            {
                number = (uint)Interlocked.Increment(ref _counter) & 0x00FFFFFF;
            }
            while (number == 0); // 0 stands for "no tag"

            return number | ((uint)context << 24);
        }

        public byte[] CreateTag(TagContext context = TagContext.Default)
        {
            var tag = new byte[4];
            BinaryPrimitives.WriteUInt32LittleEndian(tag, CreateTagAsNumber(context));
            return tag;
        }

        public TagContext GetTagContext(byte[] tag)
        {
            return tag != null && tag.Length == 4 ? (TagContext)tag[3] : TagContext.Default;
        }
    }
}

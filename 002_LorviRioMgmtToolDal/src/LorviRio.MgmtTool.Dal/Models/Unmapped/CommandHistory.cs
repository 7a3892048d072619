using System;
using System.Collections.Concurrent;

namespace LorviRio.MgmtTool.Dal.Models.Unmapped
{
    public class CommandHistory
    {
        /// <summary>
        /// Between each newly received Device-object for a given device, we need to remember the last progresses, which were communicated directly by a considered device or a simulator. The Device-object will be replaced on each device-state-event, but we don't want to lose this information.
        /// </summary>
        private readonly ConcurrentDictionary<Type, object> dictionary = new ConcurrentDictionary<Type, object>();

        /// <summary>
        /// One entry per type; a newer result stored under the same type replaces the older one.
        /// </summary>
        public void Push(Type t, object commandResult)
        {
            dictionary.AddOrUpdate(t, commandResult, (key, oldResult) => commandResult);
        }

        /// <summary>
        /// Looks up by the exact type T and returns default when nothing was pushed under it. The
        /// cast throws if the value stored under typeof(T) is not a T.
        /// </summary>
        public T Get<T>()
        {
            Type t = typeof(T);

            bool success = dictionary.TryGetValue(t, out object result);

            return success ? (T)result : default;
        }
    }
}

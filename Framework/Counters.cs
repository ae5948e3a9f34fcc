using System.Collections.Concurrent;
using System.Linq;
using System.Collections.Generic;

namespace Framework
{
    /// <summary>
    /// Process-wide counters shared by every caller. They are never reset, so each one counts from
    /// startup.
    /// </summary>
    class Counters
    {
        static ConcurrentDictionary<string, int> map = new ConcurrentDictionary<string, int>();


        internal static int Increment( string counterName )
        {
            // The first increment of a name stores 1; later increments are applied atomically per
            // key.
            return map.AddOrUpdate( counterName, 1, (_, n) => n + 1 );
        }


        // I'm being lazy and not using any kind of synchronization w.r.t. the increment operations on the value.
        internal static List<(string Name, int Count)> GetCounters() =>
                map
                .Select( kvp => (kvp.Key, kvp.Value) )
                .ToList();
    }
}

/*
 * Lets any ILogger bump a shared named counter, silently ignoring null or empty names.
 */
using Serilog;

namespace Framework
{
    public static class Extensions
    {
        public static void IncrementCounter(this ILogger logger, string counterName)
        {
            if( string.IsNullOrEmpty(counterName) ) return;
            Counters.Increment( counterName );
        }
    }
}

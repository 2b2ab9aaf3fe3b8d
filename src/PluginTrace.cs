/*
 * Holds the one trace object that every plugin class writes to, bound to CdfPluginTrace.
 */
using Obrotro.Xaxd.Cdf.Net;

namespace Obrotro.Cds.MachineCreationServicesPlugin
{
    internal class PluginTrace
    {
        internal static readonly Trace TraceObj = new Trace(typeof(CdfPluginTrace));

        private PluginTrace()
        {
        }
    }
}

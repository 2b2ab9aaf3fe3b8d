/*
 * Declares the tracing module type that PluginTrace binds its shared trace object to.
 */
namespace Obrotro.Cds.MachineCreationServicesPlugin
{
    using Obrotro.Xaxd.Cdf.Net;

    [TracingModule("MachineCreationServicesPlugin", "8927B5BE-EAD9-4D11-B776-138D9966E686")]
    public class CdfPluginTrace : TraceModule
    {
    };
}

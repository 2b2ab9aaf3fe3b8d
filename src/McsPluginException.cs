/*
 * Exception type thrown by the Azure Arc response parsing; each of its three constructors passes
 * its arguments straight to Exception.
 */
using System;

namespace Obrotro.Cds.MachineCreationServicesPlugin
{
    public class McsPluginException : Exception
    {
        public McsPluginException(string message, Exception innerException) : base(message, innerException)
        {
        }

        public McsPluginException(string message) : base(message)
        {
        }

        public McsPluginException()
        {
        }
    }
}

// Stand-in for the broker agent's tracing library: each call writes one line to standard error.
using System;

namespace Obrotro.Xaxd.Cdf.Net
{
    [AttributeUsage(AttributeTargets.Class)]
    public class TracingModuleAttribute : Attribute
    {
        public TracingModuleAttribute(string name, string guid)
        {
            Name = name;
        }

        public string Name { get; }
    }

    public class TraceModule
    {
    }

    public class Trace
    {
        private readonly string moduleName;

        public Trace(Type module)
        {
            var attribute = (TracingModuleAttribute)Attribute.GetCustomAttribute(module, typeof(TracingModuleAttribute));
            moduleName = attribute?.Name ?? module.Name;
        }

        public void TraceEntryExit(string message)
        {
            Write("ENTRYEXIT", message);
        }

        public void TraceMsg(string message)
        {
            Write("MSG", message);
        }

        public void TraceErr(string message)
        {
            Write("ERR", message);
        }

        private void Write(string level, string message)
        {
            Console.Error.WriteLine($"[{moduleName}] {level}: {message}");
        }
    }
}

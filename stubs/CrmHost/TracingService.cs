// Stand-in for the CRM server's tracing service: keeps every traced line, and can echo it.
namespace CrmHost
{
    using System;
    using System.Collections.Generic;
    using Microsoft.Xrm.Sdk;

    public class TracingService : ITracingService
    {
        public List<string> Lines { get; } = new List<string>();

        /// <summary>Writes each line to the console too.</summary>
        public bool Echo { get; set; }

        public void Trace(string format, params object[] args)
        {
            string line = args == null || args.Length == 0 ? format : string.Format(format, args);
            lock (Lines)
                Lines.Add(line);
            if (Echo)
                Console.WriteLine(line);
        }
    }
}

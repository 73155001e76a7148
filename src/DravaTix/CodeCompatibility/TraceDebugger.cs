namespace DravaTix.CodeCompatibility
{
    using System;

    using Microsoft.Xrm.Sdk;

    using ALVORIA.CrmDataProvider.PerfectCoding;

    /// <summary>
    /// Debugger that sends debug lines to the static tracing service that CodeActivityBase assigns
    /// during initialization.
    /// </summary>
    internal class TraceDebugger : UserDebug
    {
        #region Ctors

        private TraceDebugger parent;

        /// <param name="Parent">the parent debugger</param>
        internal TraceDebugger(TraceDebugger Parent)
        {
            this.parent = Parent;
        }
        #endregion

        #region Properties

        /// <summary>
        /// Gets / Sets the tracingService
        /// </summary>
        /// <remarks>Usefull for Plugins</remarks>
        public static ITracingService TracingService { get; set; }

        #endregion

        #region Overrides
        /// <summary>
        /// sends the arguments to the message
        /// </summary>
        /// <param name="inDebugLine"></param>
        protected override void DebugMsg(DebugLine inDebugLine)
        {
            // Every exception is swallowed so that tracing can never fail the workflow step. With
            // no tracing service set, lines are dropped.
            string tmp;

            // Do not let Debugging cause trouble!
            try
            {
                tmp = inDebugLine.ToString();

                if (TracingService != null)
                {
                    TracingService.Trace(tmp);
                }
            }
            catch (Exception e)
            {
                e.ToString();
            }
        }

        /// <summary>
        /// Start internal member debugging
        /// </summary>
        /// <param name="inMemberName"></param>
        /// <param name="inMessage"></param>
        /// <returns></returns>
        public override IDebugger StartMemberDebuggingInternal(string inMemberName, string inMessage)
        {
            TraceDebugger debug;

            // The child keeps a reference to this instance as its parent.
            debug = new TraceDebugger(this);
            debug.StartMemberDebuggingLine(inMemberName, inMessage);

            return debug;
        }
        #endregion
    }

}

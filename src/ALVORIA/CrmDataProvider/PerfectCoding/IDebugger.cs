using ALVORIA.CrmDataProvider.PerfectCoding;
using System;

namespace ALVORIA.CrmDataProvider.PerfectCoding
{
    /// <summary>
    /// Logging contract with nested member scopes. Each StartMemberDebugging pairs with a
    /// StopMemberDebugging that ends that scope.
    /// </summary>
    public interface IDebugger
    {
        /// <summary>
        /// These events hand written lines to subscribers, and their delegate types are declared on
        /// Debugger.
        /// </summary>
        event Debugger.WriteLogLine OnWriteLogLine;

        event Debugger.WriteLogLineExtension OnWriteLogLineExtension;

        event Debugger.WriteLogLineSource OnWriteLogLineSource;

        void Information(string msg);
        void Error(Exception ex);

        /// <summary>
        /// String in Exception umwandeln 
        /// </summary>
        /// <param name="errorMessage">Error message</param>
        void Error(string errorMessage);

        /// <summary>
        /// String in Exception umwandeln 
        /// </summary>
        /// <param name="Information">Information message</param>
        /// <param name="ex">Exception</param>
        void Error(string Information, Exception ex);

        /// <summary>
        /// Beliebige Objekte benutzen
        /// </summary>
        /// <param name="msg">message object</param>
        void Write(DebugLine msg);

        /// <summary>
        /// Rekursiv innere Exceptions ausgeben
        /// </summary>
        /// <param name="ex">Exception</param>
        void InnerError(Exception ex);

        /// <summary>
        /// Zum Beenden des "Memberstack"
        /// </summary>
        void StopMemberDebugging();

        /// <summary>
        /// Zum Beenden des "Memberstack"
        /// </summary>
        /// <param name="dbgFinallyMsg">Letzte Debugausgabe</param>
        void StopMemberDebugging(string dbgFinallyMsg);

        /// <summary> 
        /// Helper for recursive nested debugging
        /// </summary>
        bool Active { get; }

        // nested debugging

        /// <summary>
        /// Zum starten des "Memberstacks", named by the calling method
        /// </summary>
        /// <returns></returns>
        IDebugger StartMemberDebugging();

        /// <summary>
        /// Zum starten des "Memberstacks"
        /// </summary>
        /// <param name="inMemberName">MemberName</param>
        /// <returns></returns>
        IDebugger StartMemberDebugging(string inMemberName);

        /// <summary>
        /// Zum starten des "Memberstacks"
        /// </summary>
        /// <param name="inMemberName">MemberName</param>
        /// <param name="inMessage">Message or object</param>
        /// <returns></returns>
        IDebugger StartMemberDebugging(string inMemberName, string inMessage);

        /// <summary>
        /// This has a setter, so any holder of the interface can overwrite or clear the stored
        /// exception.
        /// </summary>
        Exception LastException { get; set; }
    }
}

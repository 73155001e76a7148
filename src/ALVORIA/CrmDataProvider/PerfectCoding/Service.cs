using System;
using System.Collections.Generic;
using System.Text;

namespace ALVORIA.CrmDataProvider.PerfectCoding
{
    public class DebugLine
    {
        public enum eColumn
        {
            TimeStamp = 0,
            MessageType = 1,
            MethodName = 2,
            Message = 3,
            ThreadNameAndID = 4,
            LegacyColumnInvokes = 5,
            MethodInstanceID = 6,
            CallingAssembly = 7,
            EOLIdentifier = 99
        }

        Dictionary<eColumn, object> lineData = new Dictionary<eColumn, object>();
        string indent;

        // User/Application defined information
        public object Tag { get; set; }

        /// <summary>
        /// The order in which the keys are added is the default column order for replaying a line,
        /// and EOLIdentifier has to stay last.
        /// </summary>
        private DebugLine()
        {
            // Indexer berücksichtigt die enum-Nr als default-Reihenfolge der Spalten für ein Replay
            // LAST ELEMENT (< Count) = endOfLine-AttibuteName!
            lineData.Add(eColumn.TimeStamp, null);
            lineData.Add(eColumn.MessageType, null);
            lineData.Add(eColumn.MethodName, null);
            lineData.Add(eColumn.Message, null);
            lineData.Add(eColumn.ThreadNameAndID, null);
            lineData.Add(eColumn.LegacyColumnInvokes, null);
            lineData.Add(eColumn.MethodInstanceID, null);
            lineData.Add(eColumn.CallingAssembly, null);
            lineData.Add(eColumn.EOLIdentifier, null);
        }

        internal static DebugLine New(Debugger.eMsgType inType, string inIndent, string instanceID, string methodName, string callingAssembly, object inTag = null)
        {
            DebugLine line = new DebugLine();

            line.Attribute[eColumn.TimeStamp] = DateTime.Now;
            // Padding the type to 12 characters with underscores keeps the columns aligned in the
            // text output.
            line.Attribute[eColumn.MessageType] = inType.ToString().PadRight(12, '_');
            line.Attribute[eColumn.MethodName] = methodName;
            line.Attribute[eColumn.Message] = "";
            line.Attribute[eColumn.ThreadNameAndID] = System.Threading.Thread.CurrentThread.Name + ";" + System.Threading.Thread.CurrentThread.ManagedThreadId.ToString();
            // The legacy column is filled with a fixed marker so that ToString can call ToString
            // on it without getting a null.
            line.Attribute[eColumn.LegacyColumnInvokes] = "unusedOnnewDebug";
            line.Attribute[eColumn.MethodInstanceID] = instanceID + "_" + methodName;
            line.Attribute[eColumn.CallingAssembly] = callingAssembly;
            line.Attribute[eColumn.EOLIdentifier] = "~EOL~";

            line.indent = "";
            line.Tag = inTag;

            return line;
        }

        public Dictionary<eColumn, object> Attribute
        {
            get
            {
                return lineData;
            }
        }

        public DateTime TimeStamp
        {
            get
            {
                return (DateTime)Attribute[eColumn.TimeStamp];
            }
        }

        public string MessageType
        {
            get
            {
                // These getters call ToString on the stored value, so a column set to null throws
                // here; New fills every column to avoid that.
                return Attribute[eColumn.MessageType].ToString();
            }
        }

        public string MethodName
        {
            get
            {
                return Attribute[eColumn.MethodName].ToString();
            }
        }

        public string CallingAssembly
        {
            get
            {
                return Attribute[eColumn.CallingAssembly].ToString();
            }
        }

        public string Message
        {
            get
            {
                return Attribute[eColumn.Message].ToString().Trim();
            }
            set
            {
                if (value != null)
                    Attribute[eColumn.Message] = value.Trim();
                else Attribute[eColumn.Message] = string.Empty;
            }
        }
        public string ThreadNameAndID
        {
            get
            {
                return Attribute[eColumn.ThreadNameAndID].ToString();
            }
        }
        public string LegacyColumnInvokes
        {
            get
            {
                return Attribute[eColumn.LegacyColumnInvokes].ToString();
            }
            set
            {
                Attribute[eColumn.LegacyColumnInvokes] = value;
            }
        }
        public string MethodInstanceID
        {
            get
            {
                return Attribute[eColumn.MethodInstanceID].ToString();
            }
        }

        /// <summary>
        /// Writes the columns in enum order separated by pipes and ending with "~EOL~", so one
        /// entry stays on one line.
        /// </summary>
        public override string ToString()
        {
            StringBuilder sb = new StringBuilder();
            sb.Append(((DateTime)Attribute[eColumn.TimeStamp]).ToString("yyyy-MM-dd HH:mm:ss:fff"));
            sb.Append("|");
            sb.Append(Attribute[eColumn.MessageType].ToString());
            sb.Append("|");
            sb.Append(Attribute[eColumn.MethodName].ToString());
            sb.Append("|");
            string fileName = null;

            string strMsg = Attribute[eColumn.Message] as string;

            if (strMsg != null)
            {
                // When TraceLargeStrings returns a file name, only "DUMPED_TO:" and that name are
                // written instead of the message text.
                fileName = Debugger.TraceLargeStrings(ref strMsg);
            }

            if (fileName != null)
            {
                sb.Append("DUMPED_TO:" + fileName);
            }
            else
            {
                // A MaxDebugLineSize of zero or less means the message is not cut. Otherwise only
                // the first MaxDebugLineSize characters are kept, for example 1000 keeps 1000 of
                // 5000.
                if (Debugger.MaxDebugLineSize > 0)
                {
                    if (Attribute[eColumn.Message].ToString().Length > Debugger.MaxDebugLineSize)
                    {
                        sb.Append(Attribute[eColumn.Message].ToString().Substring(0, Debugger.MaxDebugLineSize));
                    }
                    else
                    {
                        sb.Append(Attribute[eColumn.Message].ToString());
                    }
                }
                else
                {
                    sb.Append(Attribute[eColumn.Message].ToString());
                }
            }
            sb.Append("|");
            sb.Append(Attribute[eColumn.ThreadNameAndID].ToString());
            sb.Append("|");
            sb.Append(Attribute[eColumn.LegacyColumnInvokes].ToString());
            sb.Append("|");
            sb.Append(Attribute[eColumn.MethodInstanceID].ToString());
            sb.Append("|");
            sb.Append(Attribute[eColumn.CallingAssembly].ToString());
            sb.Append("|");
            sb.Append(Attribute[eColumn.EOLIdentifier].ToString());
            // Windows line breaks are turned into "#" so the entry stays on one line; a bare "\n"
            // is left as it is.
            sb.Replace("\r\n", "#");

            return sb.ToString();
        }
    }
    // -- collect all debug-related to utilities to use the debugger wherever needed.
    public class Debugger
    {
        public enum eMsgType
        {
            Information,
            Error,
            InnerError,
            StartBlock,
            EndBlock,
            StackTrace,
            Exception,
            LegacyDebug,
            Static
        }

        // -- delegates, that can be used in the future, to support logging to eventsources and innerMechanisms of the Application SDK to avoid the sandboxed environment
        public delegate void WriteLogLine(ref string msg);
        public delegate void WriteLogLineExtension(ref string msg, IDebugDataExtensionBase dbgExtensionData);
        public delegate void WriteLogLineSource(ref string msg, object source);
        public delegate void WriteLogObject(DebugLine msg);
        public delegate void WriteLogObjectExtension(DebugLine msg, IDebugDataExtensionBase dbgExtensionData);

        // -- Event statics, to determine receipent within the application hosts
        public static event WriteLogLineExtension OnStaticWriteLogLineExtension;
        public static event WriteLogLine OnStaticWriteLogLine;
        public static event WriteLogLineSource OnStaticWriteLogLineSource;

        public static event WriteLogObjectExtension OnStaticWriteLogObjectExtension;
        public static event WriteLogObject OnStaticWriteLogObject;

        public static event WriteLogObject OnLogObjectCollectorEvent;
        public static event WriteLogObjectExtension OnLogObjectExtensionCollectorEvent;

        private static UserDebug userDebugger;

        /// <summary>
        /// Debugger operation is simple, active or not active, [dbgIsActive]
        /// If no subscribing event is active, the debugger tries to fork the WriteLogLine to the plugin-executioncontext
        /// if this event is not supported then the (ideally separate event dispatched class) variant UserDebugger will be notified.
        /// </summary>
        public static bool DebuggingIsActive { get; set; }
        /// <summary>
        /// STRUCTURE: Different debug objects in application to output different stream format to specialized recievers.
        /// each destination represents either a format or a method of debug-formatting. Used in respective application-host
        /// </summary>
        public static UserDebug UserDebugger
        {
            get
            {
                // The default debugger is created lazily on first access and kept for all later
                // calls.
                if (userDebugger == null)
                {
                    userDebugger = new DravaTix.CodeCompatibility.TraceDebugger(null);
                }
                return userDebugger;
            }
        }

        /// <summary>
        /// Kind of activator for plugin-assembly context. This static method will be initiated for application refererences like
        /// the debugging base type variable, that must be initialized to avoid exceptions let alone the capabilities to catch error/debug
        /// information. This method will prepare and route all requests for sandboxed debugging to a dedicated instance, that can be modified 
        /// according to the host-system capabilities in this case the sandboxed environment is not allowed to write into text or extended file format.
        /// </summary>
        internal static IDebugger PluginDebuggerNoSandbox(IDebugDataExtensionBase pData)
        {
            return new DravaTix.CodeCompatibility.TraceDebugger(null);
        }

        /// <summary>
        /// Used at the end of a exception block to re-throw the exception caught
        /// </summary>
        public static bool ThrowOnException { get; set; }

        /// <summary>
        /// will activate "streched" stacktraces, even shows lib-references(dlls)
        /// </summary>
        public static bool FullStackTrace { get; set; }

        /// <summary>
        /// int, number of next trace entries
        /// </summary>
        public static int StackTraceLogDepth { get; set; }
        
        public static int MaxDebugLineSize { get; set; }
        
        /// <summary>
        /// Used to encrypt memo, or to save content for debugging of large content debuglines
        /// </summary>
        public static string DebugFolderLocation { get; set; }

        /// <summary>
        /// kind of cached debuginfo for a debug instance (case: deferred execution of objects)
        /// </summary>
        internal static string TraceLargeStrings(ref string expMsg)
        {

           // Returning null means no message is ever dumped, so ToString always writes the message
           // text inline.
           return null;

        }
    }
    [AttributeUsage(AttributeTargets.Class | 
                AttributeTargets.Enum | 
                AttributeTargets.Constructor | 
                AttributeTargets.Method |
                AttributeTargets.Property)]
    public class MethodName : System.Attribute
    {
        private string name;

        public MethodName(string name)
        {
            this.name = name;
        }

        public string Name
        {
            get
            {
                return this.name;
            }
        }
        public override string ToString()
        {
            return Name;
        }
    }

    /// <summary>
    /// An extensionClass that can be utilized by other facilities like host-based recipients(using the Debugger instance directly)
    /// </summary>
    public class DebugDataExtensionBase : IDebugDataExtensionBase
    {
        /// <summary>
        /// Each extension instance gets its own request ID when it is created, so log lines can be
        /// grouped by request.
        /// </summary>
        public System.Guid localRequestID = System.Guid.NewGuid();
        public int logfilecounter;
        public StringBuilder debugmessage = new StringBuilder();
        #region DebugDataExtension_Impl
        public int LogFileCounter
        {
            get
            {
                return logfilecounter;
            }
            set
            {
                logfilecounter = value;
            }
        }
        public StringBuilder DebugMessage
        {
            get
            {
                return debugmessage;
            }
        }
        public Guid LocalRequestID
        {
            get
            {
                return localRequestID;
            }
        }
        #endregion
    }
}

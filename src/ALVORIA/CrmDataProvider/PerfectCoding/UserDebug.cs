using ALVORIA.CrmDataProvider.PerfectCoding;
using System;
using System.Diagnostics;
using System.Reflection;

namespace ALVORIA.CrmDataProvider.PerfectCoding
{
    /// <summary>Implements methods to collect information about c# programs.
    /// This collected program information is classified according to a wide range of message types.
    /// Message types, for example, are warnings, extended information (a detailed Information message),
    /// errors, exceptions and stack traces.
    /// </summary>
    public class UserDebug : IDebugger
    {
        #region Members

        /// <summary>
        /// Every line logged by this instance carries this indent. The setter below ignores its
        /// argument and always stores "", so the value stays empty.
        /// </summary>
        private string _indentLevel = "";
        /// <summary>
        /// Set the current indent level - no Touch
        /// </summary>
        public string IndentLevel
        {
            get { return _indentLevel; }
            private set { _indentLevel = ""; }
        }

        /// <summary>
        /// A new GUID is made per instance and stamped on every line, so output from several
        /// UserDebug objects running at once can be told apart.
        /// </summary>
        private string instanceID = Guid.NewGuid().ToString();
        private DateTime debugStartTS = DateTime.Now;
        private DateTime methodStartTS = DateTime.Now;
        /// <summary>
        /// Field initialisers run inside the constructor, so this records the assembly that created
        /// the instance, not whichever assembly later calls its methods.
        /// </summary>
        internal string callingAssemblyName = Assembly.GetCallingAssembly().FullName;

        #endregion Members

        public UserDebug(){
        }

        #region DebugMethodStart

        /// <summary>
        /// Start Method Debugging
        /// </summary>
        public void StartMemberDebuggingLine(string inOptionalMethodName, string inMessage)
        {
            // The start line is written before the timer is reset, so the runtime reported at
            // finish does not include the stack walk or the start logging.
            DebugMethodStart(inOptionalMethodName, inMessage);
            methodStartTS = System.DateTime.Now;
        }

        /// <summary>
        /// Start debugging method and issue the debug Start message
        /// </summary>
        internal void DebugMethodStart(string inOptionalMethodName, string inMessage)
        {
            // This index counts the wrapper calls between here and the frame that gets named:
            // StartMemberDebuggingLine, StartMemberDebuggingInternal and StartMemberDebugging.
            // Adding or removing a wrapper in that chain, or JIT inlining, changes which method's
            // name is used.
            int currFrame = 4;
            System.Reflection.MethodBase method = null;
            System.Diagnostics.StackTrace st = null;
            string methodHeader = "";

            //set the name of the method (member) currently executing.
            DebugLine debugMsg;

            // The full-stack-trace condition also guarantees that st is set before the stack
            // listing below reads it.
            if (String.IsNullOrEmpty(inOptionalMethodName) || Debugger.FullStackTrace)
            {
                //get the name of the method from the stack
                st = new StackTrace();
                currFrame = 4;
                method = st.GetFrame(currFrame).GetMethod();
                string methodName = method.Name;
                string aspectMethodName = "";
                //test whether a MethodName performance attribute exists
                Object[] attributes = method.GetCustomAttributes(typeof(MethodName), false);
                // A MethodName attribute on the frame's method replaces the reflected name. If it
                // cannot be read, or its name is empty, the reflected name is kept.
                if (attributes.Length > 0)
                {
                    try
                    {
                        aspectMethodName += ((MethodName)attributes[0]).Name;
                    }
                    catch
                    {
                    }
                }
                if (!String.IsNullOrEmpty(aspectMethodName)) methodName = aspectMethodName;

                MethodName = methodName;
                // The " - " separator goes before the caller chain that may be appended below.
                methodHeader = methodName + " - ";
                MethodHeader = methodHeader;

            }
            else
            {
                MethodName = inOptionalMethodName;
                methodHeader = inOptionalMethodName;
                MethodHeader = methodHeader;
            }

            if (Debugger.FullStackTrace == true)
            {
                // The listing starts one frame past the named frame. Example: with a depth of 5,
                // frames 5 to 9 are listed, fewer if the stack is shorter.
                currFrame = currFrame + 1;
                int maxDepth;
                maxDepth = currFrame + Debugger.StackTraceLogDepth;
                if (maxDepth > st.FrameCount)
                    maxDepth = st.FrameCount;
                string methodStackTrace = "";
                for (int i = currFrame; i < maxDepth; i++)
                {
                    method = st.GetFrame(i).GetMethod();
                    // Each entry looks like "<=Name (System.String,System.Int32)". A method with
                    // no parameters gives "<=Name ()".
                    methodStackTrace += "<=" + method.Name;
                    // add parameter types too, since they may be crucial for understanding overload results
                    System.Reflection.ParameterInfo[] parameter = method.GetParameters();
                    methodStackTrace += " (";
                    foreach (System.Reflection.ParameterInfo item in parameter)
                    {
                        methodStackTrace = methodStackTrace + item.ParameterType.ToString() + ",";
                    }
                    methodStackTrace = methodStackTrace.TrimEnd(',') + ")";
                }
                methodHeader = methodHeader + methodStackTrace;
                MethodHeader = methodHeader;
            }

            debugMsg = DebugLine.New(Debugger.eMsgType.StartBlock, IndentLevel, instanceID, MethodName + " " + inMessage, callingAssemblyName, ParentTag);
            debugMsg.Message = methodHeader;
            DebugMsg(debugMsg);

        }

        #endregion

        #region Error

        /// <summary> print an error message; </summary>
        /// <param name="inInformation">additional information</param>
        /// <param name="inException">the exception args object being debugged and logged</param>
        /// <param name="additionalIndent">an additional indent for the stack trace line</param>
        private void Error(string inInformation, Exception inException, string additionalIndent)
        {


            string msg = "";
            if (inException == null)
                inException = new ArgumentException("Method Error did not receive an Error object");
            msg += "StartOfException " + inException.GetType().ToString();
            DebugLine debugMsg = DebugLine.New(Debugger.eMsgType.Error, IndentLevel, instanceID, MethodName, callingAssemblyName, ParentTag);
            debugMsg.Message = msg;
            DebugMsg(debugMsg);

            // inInformation must not be null. The public overloads pass "" when there is no extra
            // text.
            if (inInformation.Length > 0)
            {
                msg = "Information:" + inInformation;
                debugMsg = DebugLine.New(Debugger.eMsgType.Error, IndentLevel, instanceID, MethodName, callingAssemblyName, ParentTag);
                debugMsg.Message = msg;
                DebugMsg(debugMsg);
            }

            msg = "";
            // Try to cast the error to the known types that provide information on errors and output it.

            msg += "Message: " + inException.Message;
            debugMsg = DebugLine.New(Debugger.eMsgType.Exception, IndentLevel, instanceID, MethodName, callingAssemblyName, ParentTag);
            debugMsg.Message = msg;
            DebugMsg(debugMsg);

            PropertyInfo pInfoTraceText, pInfoMessage, pInfo, pInfoGenericArg;
            MethodInfo mInfoGenericArg;
            System.Type eType = null;

            eType = inException.GetType();
            Boolean bDebugInnerExceptionsDone = false;

            // Try CRM Service Fault
            try
            {
                Type[] eGenericArgs = null;
                object oGenericArgs = null;
                // GenericTypeArguments is looked up by reflection, with GetGenericTypeArguments as
                // a fallback. If neither is found, eGenericArgs stays null and the CRM branch is
                // skipped.
                pInfoGenericArg = typeof(System.Type).GetProperty("GenericTypeArguments", System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Instance);
                if (pInfoGenericArg != null)
                {
                    oGenericArgs = pInfoGenericArg.GetValue(eType, null);
                    if (oGenericArgs != null)
                    {
                        eGenericArgs = (Type[])oGenericArgs;
                    }
                }
                else
                {
                    mInfoGenericArg = typeof(System.Type).GetMethod("GetGenericTypeArguments", System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Instance);
                    if (mInfoGenericArg != null)
                    {
                        oGenericArgs = mInfoGenericArg.Invoke(eType, null);
                        if (oGenericArgs != null)
                        {
                            eGenericArgs = (Type[])oGenericArgs;
                        }
                    }
                }
                // Only FaultException<OrganizationServiceFault> matches, checked by full type
                // names: its base must be the non-generic FaultException and it must have exactly
                // one generic argument.
                if ((eType.BaseType.FullName == "System.ServiceModel.FaultException")
                    && (eGenericArgs!=null)
                    && (eGenericArgs.Length==1)
                    && eGenericArgs[0].FullName== "Microsoft.Xrm.Sdk.OrganizationServiceFault")
                {
                    // walk the chain of inner faults of the CRM service fault
                    pInfo = eType.GetProperty("Detail",
                        System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Instance);
                    if (pInfo != null)
                    {
                        object fault = pInfo.GetValue(inException, null);
                        object faultMessage = null;
                        object faultTraceText = null;
                        if (fault != null)
                        {
                            pInfoMessage = fault.GetType().GetProperty("Message",
                                System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Instance);
                            pInfoTraceText = fault.GetType().GetProperty("TraceText",
                                System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Instance);
                            pInfo = fault.GetType().GetProperty("InnerFault",
                                System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Instance);
                            // The walk needs both Message and InnerFault. It writes one block per
                            // fault in the chain and ends when InnerFault returns null.
                            if (pInfoMessage != null && pInfo != null)
                            {
                                while (fault != null)
                                {
                                    debugMsg = DebugLine.New(Debugger.eMsgType.Exception, IndentLevel, instanceID, MethodName, callingAssemblyName, ParentTag);
                                    debugMsg.Message = "InnerFault: " + fault.GetType().ToString();
                                    DebugMsg(debugMsg);
                                    faultMessage = pInfoMessage.GetValue(fault, null);
                                    faultTraceText = pInfoTraceText.GetValue(fault, null);
                                    if (faultMessage != null)
                                    {
                                        msg = "Message: " + faultMessage.ToString();
                                        debugMsg = DebugLine.New(Debugger.eMsgType.Exception, IndentLevel, instanceID, MethodName, callingAssemblyName, ParentTag);
                                        debugMsg.Message = msg;
                                        DebugMsg(debugMsg);
                                    }
                                    if (faultTraceText != null)
                                    {
                                        msg = "TraceText: " + faultTraceText.ToString();
                                        debugMsg = DebugLine.New(Debugger.eMsgType.Exception, IndentLevel, instanceID, MethodName, callingAssemblyName, ParentTag);
                                        debugMsg.Message = msg;
                                        DebugMsg(debugMsg);
                                    }
                                    fault = pInfo.GetValue(fault, null);
                                }
                            }
                        }
                    }
                    //the inner detail is already done
                    bDebugInnerExceptionsDone = true;
                }
            }
            catch (Exception)
            {
            }
            if (!bDebugInnerExceptionsDone)
            {
                //special handling for certain common Service exceptions
                if (eType.FullName == "System.Web.Services.Protocols.SoapException")
                {
                    //test whether detail contains detail information
                    object detail = null;
                    pInfo = eType.GetProperty("Detail",
                        System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Instance);
                    if (pInfo != null)
                    {
                        detail = pInfo.GetValue(inException, null);
                    }
                    msg = "";
                    if (detail != null)
                    {
                        pInfo = detail.GetType().GetProperty("OuterXml",
                            System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Instance);
                        // The SOAP detail is written as its raw OuterXml.
                        msg += "Details: " + pInfo.GetValue(detail, null).ToString();
                    }
                    else
                    {
                        msg += "Details: No information";
                    }
                    debugMsg = DebugLine.New(Debugger.eMsgType.Exception, IndentLevel, instanceID, MethodName, callingAssemblyName, ParentTag);
                    debugMsg.Message = msg;
                    DebugMsg(debugMsg);

                }
                else
                        if (eType.FullName == "Microsoft.Xrm.Sdk.OrganizationServiceFault")
                {
                    msg = "";
                    pInfo = eType.GetProperty("Reason",
                        System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Instance);
                    if (pInfo != null)
                    {
                        object reason = pInfo.GetValue(inException, null);
                        if (reason != null)
                            msg += "Reason: " + reason.ToString();
                        // This line is written even when Reason is null, and then holds an empty
                        // message.
                        debugMsg = DebugLine.New(Debugger.eMsgType.Exception, IndentLevel, instanceID, MethodName, callingAssemblyName, ParentTag);
                        debugMsg.Message = msg;
                        DebugMsg(debugMsg);
                    }
                }
            }
            msg = "";
            //Do this for all
            msg += "StackTrace: " + Environment.NewLine + inException.StackTrace;
            // additionalIndent applies only to the stack-trace line. InnerError uses it to set a
            // nested exception's trace apart.
            debugMsg = DebugLine.New(Debugger.eMsgType.StackTrace, IndentLevel + additionalIndent, instanceID, MethodName, callingAssemblyName, ParentTag);
            // Line breaks are flattened to '#' so the whole trace stays on one log line.
            debugMsg.Message = msg.Replace("\r\n", "#");
            DebugMsg(debugMsg);
            msg = "EndOfException " + inException.GetType().ToString();
            debugMsg = DebugLine.New(Debugger.eMsgType.Error, IndentLevel, instanceID, MethodName, callingAssemblyName, ParentTag);
            debugMsg.Message = msg;

            DebugMsg(debugMsg);
        }

        public void Error(string errorMessage)
        {
            // The wrapped exception was never thrown, so its StackTrace is null and the
            // stack-trace line only has its header.
            Error(new Exception(errorMessage));
        }

        /// <summary> </summary>
        /// <param name="inException">the exception being logged</param>
        public void Error(Exception inException)
        {
            Error("", inException, "");
        }

        /// <summary> error - with additional information </summary>
        /// <param name="inInformation">an information string added for this error</param>
        /// <param name="inException">the exception being logged</param>
        public void Error(string inInformation, Exception inException)
        {
            Error(inInformation, inException, "");
        }

        /// <summary> inner error - logged with an additional indent of the stack trace</summary>
        /// <param name="inException">exception</param>
        public void InnerError(Exception inException)
        {
            // Two spaces of extra indent, applied to the stack-trace line only.
            Error("", inException, "  ");
        }

        #endregion

        /// <summary>
        /// Write a structured debug line
        /// </summary>
        /// <param name="inMsg">DebugLine = structured content to trace</param>
        public void Write(DebugLine inMsg)
        {
            DebugMsg(inMsg);
        }

        #region Information

        public void Information(string inMsg)
        {
            DebugLine debugMsg = DebugLine.New(Debugger.eMsgType.Information, IndentLevel, instanceID, MethodName, callingAssemblyName, ParentTag);
            // inMsg must not be null. "\r\n" becomes '#' so a multi-line message stays one log
            // line.
            debugMsg.Message = inMsg.Replace("\r\n", "#");
            DebugMsg(debugMsg);
        }

        #endregion

        #region DebugMethodFinish

        /// <summary>
        /// </summary>
        public void StopMemberDebugging()
        {
            //send a SuccessMessage if the method was completed successfully

            string msg = "FINISH " + MethodName;
            // Measured from the last StartMemberDebuggingLine, or from construction if none was
            // made. Example: a stop 1.5 s after the start logs "1.5".
            msg += "; MemberRuntime in Seconds : " + (System.DateTime.Now - methodStartTS).TotalSeconds;
            DebugLine debugMsg = DebugLine.New(Debugger.eMsgType.EndBlock, IndentLevel, instanceID, MethodName, callingAssemblyName, ParentTag);
            debugMsg.Message = msg;
            DebugMsg(debugMsg);
        }

        /// <summary>DebugMethodFinish</summary>
        public void StopMemberDebugging(string dbgFinallyMessage)
        {
            //send a SuccessMessage if the method was completed successfully

            string msg = "FINISH " + MethodName + "(" + dbgFinallyMessage + ")";
            msg += "; MemberRuntime in Seconds : " + (System.DateTime.Now - methodStartTS).TotalSeconds;
            DebugLine debugMsg = DebugLine.New(Debugger.eMsgType.EndBlock, IndentLevel, instanceID, MethodName, callingAssemblyName, ParentTag);
            debugMsg.Message = msg;
            DebugMsg(debugMsg);
        }

        #endregion

        #region Debug "Engine Status"

        /// <summary>
        /// Is debugging active?
        /// Return value:  true = activated;  false = not activated
        /// </summary>
        public bool Active
        {
            // This reads a static flag, so it is the same for every instance.
            get { return Debugger.DebuggingIsActive; }
        }

        /// <summary>
        /// This base version builds the text and discards it, so output only happens in an
        /// override. Errors from formatting are swallowed so they never reach the traced code.
        /// </summary>
        protected virtual void DebugMsg(DebugLine inDebugLine)
        {
            try
            {
                inDebugLine.ToString();
            }
            catch (Exception)
            {
            }

        }

        #endregion

        #region Public Static Methods and Properties

        public string ParentTag
        {
            // Always empty, so every line from this class carries an empty parent tag.
            get { return ""; }
        }

        public string DebugFileName { get; internal set; }

        private static Object LockObj = new Object();

        #endregion

        #region Method (with name) Debugging

        /// <summary>
        /// Include this next method in every method to be tracked, named by the caller's [MethodName]
        /// </summary>
        public IDebugger StartMemberDebugging()
        {
            return StartMemberDebuggingInternal(null, null);
        }

        /// <summary>
        /// Include this next method in every method to be tracked
        /// </summary>
        public IDebugger StartMemberDebugging(string inMemberName)
        {
            return StartMemberDebuggingInternal(inMemberName, null);
        }

        /// <summary>
        /// Include with message
        /// </summary>
        public IDebugger StartMemberDebugging(string inMemberName, string inMessage)
        {
            return StartMemberDebuggingInternal(inMemberName, inMessage);
        }

        /// <summary>
        /// Include this next method in every method
        /// </summary>
        public virtual IDebugger StartMemberDebuggingInternal(string inMemberName, string inMessage)
        {
            StartMemberDebuggingLine(inMemberName, inMessage);
            // Returns this instance so the caller can keep the debugger from the start call.
            return this;
        }

        public event Debugger.WriteLogLine OnWriteLogLine;

        public event Debugger.WriteLogLineExtension OnWriteLogLineExtension;

        public event Debugger.WriteLogObject OnWriteLogObject;

        public event Debugger.WriteLogObjectExtension OnWriteLogObjectExtension;

        public event Debugger.WriteLogLineSource OnWriteLogLineSource;
        #endregion Method (with name) Debugging

        public string MethodHeader { get; private set; }

        public string MethodName { get; set; }

        public Exception LastException { get; set; }
    }
}

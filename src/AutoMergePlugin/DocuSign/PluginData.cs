/*
 * Wraps an organization service for plugin code and adds diagnostics. When the shared Debugger
 * reports that debugging is active, each of the three public methods opens a member-debugging
 * scope, logs its progress and any exception with its inner chain, and closes the scope in a
 * finally block. GetServerAddress reports the endpoint address when the service is a client-side
 * service proxy. GetCallerId reads the proxy's CallerId and SetCallerId writes it; for other
 * service types these only log. The instance also serves as the debugger's data object, exposing a
 * request id, a log buffer and a counter.
 */
using System;
using System.Text;

using Microsoft.Xrm.Sdk;
using Microsoft.Xrm.Sdk.Client;

using System.ServiceModel.Description;
using ALVORIA.CrmDataProvider.PerfectCoding;

namespace AutoMergePlugin.DocuSign
{
    public class PluginData : IDebugDataExtensionBase
    {
        private int logFileCounter;
        /// <summary>
        /// A new Guid is drawn for each instance and stays the same for that instance's lifetime.
        /// </summary>
        private Guid localRequestID = Guid.NewGuid();
        public int LogFileCounter { get => logFileCounter; set => logFileCounter = value; }
        /// <summary>
        /// DebugMessage returns this same builder, not a copy, so text appended through it adds to
        /// this instance's log.
        /// </summary>
        private StringBuilder logs = new StringBuilder();

        public StringBuilder DebugMessage => logs;


        public Guid LocalRequestID => localRequestID;


        /// <summary>
        /// These public fields are separate from the proxy CallerId that GetCallerId and
        /// SetCallerId read and write. Setting them does not change the service.
        /// </summary>
        public Guid impersonateUser = Guid.Empty;
        /// <summary>
        /// Gets the organization service.
        /// </summary>
        /// <value>The service.</value>
        public IOrganizationService Service { get; private set; }

        public Guid UserId;

        /// <summary>
        /// Initializes a new instance of the <see cref="PluginData" /> class.
        /// </summary>
        /// <param name="inService">The in service.</param>
        public PluginData(IOrganizationService inService)
        {
            // The service may be null. GetServerAddress logs that case and returns an empty
            // string, and the caller id methods treat it like any service that is not a proxy.
            this.Service = inService;
        }


        /// <summary>
        /// Resolves the address in four cases. No service gives an empty string, and so does a
        /// service that is not a ServiceProxy&lt;IOrganizationService&gt;. A proxy whose
        /// ServiceConfiguration is null gives a hard-coded literal. Otherwise the result is the
        /// text of the current endpoint's address. Exceptions are logged and then rethrown.
        /// </summary>
        [MethodName("GetServerAddress")]
        public string GetServerAddress()
        {
            // memberDebugger stays null while debugging is off. Each logging call below checks
            // both the flag and null, so diagnostics run only against a started scope.
            IDebugger memberDebugger = null;
            if (ALVORIA.CrmDataProvider.PerfectCoding.Debugger.DebuggingIsActive == true)
            {
                memberDebugger = ALVORIA.CrmDataProvider.PerfectCoding.Debugger.PluginDebuggerNoSandbox(this).StartMemberDebugging("pData.GetServerAddress");
            }

            string debuggerMessage = "";
            string result = "";
            try
            {

                ServiceProxy<IOrganizationService> service = null;
                if (this.Service == null)
                {
                    if ((ALVORIA.CrmDataProvider.PerfectCoding.Debugger.DebuggingIsActive == true) && (memberDebugger != null))
                    {
                        memberDebugger.Error("Now looking for the ServiceEndpoint...pData.Service == null !!");
                    }
                }
                else
                {
                    if ((ALVORIA.CrmDataProvider.PerfectCoding.Debugger.DebuggingIsActive == true) && (memberDebugger != null))
                    {
                        memberDebugger.Information(
                        "service type:" + this.Service.GetType().FullName);
                    }

                    service = this.Service as ServiceProxy<IOrganizationService>;
                    if (service != null)
                    {
                        if (service.ServiceConfiguration == null)
                        {
                            if ((ALVORIA.CrmDataProvider.PerfectCoding.Debugger.DebuggingIsActive == true) && (memberDebugger != null))
                            {
                                memberDebugger.Error(
                                "Now looking for the ServiceEndpoint...ServiceConfiguration == null !! Using Dummy-Value");
                            }
                            result = @"http://crm/Docusign/XRMServices";
                        }
                        else
                        {
                        

                            // CurrentServiceEndpoint comes from the proxy's configuration, and
                            // Address.ToString gives the endpoint URI as text.
                            ServiceEndpoint realServiceEndpoint = service.ServiceConfiguration.CurrentServiceEndpoint;
                            if ((ALVORIA.CrmDataProvider.PerfectCoding.Debugger.DebuggingIsActive == true) && (memberDebugger != null))
                            {
                                memberDebugger.Information(
                                "Now looking for the ServiceEndpoint...ServEp is here");
                            }

                            result = realServiceEndpoint.Address.ToString();
                        }
                    }
                }

                // debuggerMessage is filled only while debugging. The finally block passes it to
                // StopMemberDebugging, so the scope closes with the outcome.
                if ((ALVORIA.CrmDataProvider.PerfectCoding.Debugger.DebuggingIsActive == true) && (memberDebugger != null))
                {
                    if (result != null)
                    {
                        debuggerMessage =
                            "finished with " + result.ToString();
                    }
                    else
                    {
                        debuggerMessage = "finished with returnValue of NULL";
                    }
                }

                
                return result;
            }
            catch (Exception exp)
            {
                // Logs the exception, then follows InnerException to the end and logs each level,
                // and stores the exception as LastException. It then rethrows the same exception
                // object, so callers still see the failure.
                if ((ALVORIA.CrmDataProvider.PerfectCoding.Debugger.DebuggingIsActive == true) && (memberDebugger != null))
                {
                    memberDebugger.Error(exp);

                    for (Exception innerExceptionTrace = exp.InnerException; innerExceptionTrace != null; innerExceptionTrace = innerExceptionTrace.InnerException)
                    {
                        memberDebugger.InnerError(innerExceptionTrace);
                    }

                    memberDebugger.LastException = exp;
                }

                throw exp;
            }
            finally
            {
                // Runs on both return and throw, so every scope this method started is stopped.
                if ((ALVORIA.CrmDataProvider.PerfectCoding.Debugger.DebuggingIsActive == true) && (memberDebugger != null))
                {
                    memberDebugger.StopMemberDebugging(debuggerMessage);
                }
            }
        }




        /// <summary>
        /// Gets the caller id (as Guid).
        /// </summary>
        /// <returns>The caller id, or null.</returns>
		[MethodName("GetCallerId")]
        public Guid? GetCallerId()
        {
            // Only an OrganizationServiceProxy supplies a CallerId here. For any other service,
            // including null, the result stays null. A proxy always yields a value, whatever its
            // current setting.
            IDebugger memberDebugger = null;
            if (ALVORIA.CrmDataProvider.PerfectCoding.Debugger.DebuggingIsActive == true)
            {
                memberDebugger = ALVORIA.CrmDataProvider.PerfectCoding.Debugger.PluginDebuggerNoSandbox(this).StartMemberDebugging("pData.GetCallerId");
            }

            string debuggerMessage = "";
            Guid? result = null;
            try
            {
                OrganizationServiceProxy service = this.Service as OrganizationServiceProxy;
                if (service != null)
                {
                    if ((ALVORIA.CrmDataProvider.PerfectCoding.Debugger.DebuggingIsActive == true) && (memberDebugger != null))
                    {
                        memberDebugger.Information(
                        "Service is OrganizationServiceProxy, callerID " + service.CallerId.ToString());
                    }

                    result = service.CallerId;
                }
                else
                {

                    if ((ALVORIA.CrmDataProvider.PerfectCoding.Debugger.DebuggingIsActive == true) && (memberDebugger != null))
                    {
                        memberDebugger.Information(
                        "Service is null");
                    }
                }

                if ((ALVORIA.CrmDataProvider.PerfectCoding.Debugger.DebuggingIsActive == true) && (memberDebugger != null))
                {
                    if (result != null)
                    {
                        debuggerMessage =
                            "finished with " + result.ToString();
                    }
                    else
                    {
                        debuggerMessage = "finished with returnValue of NULL";
                    }
                }

                return result;
            }
            catch (Exception exp)
            {
                // Unlike GetServerAddress, this method logs failures and swallows them, returning
                // null instead of rethrowing.
                if ((ALVORIA.CrmDataProvider.PerfectCoding.Debugger.DebuggingIsActive == true) && (memberDebugger != null))
                {
                    memberDebugger.Error(exp);

                    for (Exception innerExceptionTrace = exp.InnerException; innerExceptionTrace != null; innerExceptionTrace = innerExceptionTrace.InnerException)
                    {
                        memberDebugger.InnerError(innerExceptionTrace);
                    }

                    memberDebugger.LastException = exp;
                }

                return null;
            }
            finally
            {
                if ((ALVORIA.CrmDataProvider.PerfectCoding.Debugger.DebuggingIsActive == true) && (memberDebugger != null))
                {
                    memberDebugger.StopMemberDebugging(debuggerMessage);
                }
            }
        }

        #region setCallerId

        /// <summary>
        /// Sets the caller id (Guid) to the server.
        /// </summary>
        /// <param name="callerId">The caller identifier.</param>
        /// <param name="reset">if set to <c>true</c> [reset].</param>
        [MethodName("SetCallerId")]
        public void SetCallerId(Guid? callerId, bool reset = false)
        {
            // A null callerId returns at once and leaves the proxy unchanged.
            IDebugger memberDebugger = null;
            if (ALVORIA.CrmDataProvider.PerfectCoding.Debugger.DebuggingIsActive == true)
            {
                memberDebugger = ALVORIA.CrmDataProvider.PerfectCoding.Debugger.PluginDebuggerNoSandbox(this).StartMemberDebugging("pData.SetCallerId");
            }

            try
            {
                OrganizationServiceProxy service = null;
                if (callerId.HasValue)
                {
                    service = this.Service as OrganizationServiceProxy;
                    if (service != null)
                    {
                        if ((ALVORIA.CrmDataProvider.PerfectCoding.Debugger.DebuggingIsActive == true) && (memberDebugger != null))
                        {
                            // The logged callerID is the value before the assignment below.
                            memberDebugger.Information(
                            "Service is OrganizationServiceProxy, callerID " + service.CallerId.ToString());
                        }

                        // CallerId lives on the proxy, so later requests through this same Service
                        // instance run as the given user, including requests made by other code
                        // that shares it.
                        service.CallerId = (Guid)callerId;
                    }
                    else
                    {
                        if ((ALVORIA.CrmDataProvider.PerfectCoding.Debugger.DebuggingIsActive == true) && (memberDebugger != null))
                        {
                            memberDebugger.Information(
                            "Service is null");
                        }
                    }
                }
                else
                {
                    // The early return still runs the finally block, so the debugging scope is
                    // stopped.
                    return;
                }
                if ((ALVORIA.CrmDataProvider.PerfectCoding.Debugger.DebuggingIsActive == true) && (memberDebugger != null))
                {
                    memberDebugger.Information(
                    "finished");
                }

                return;
            }
            catch (Exception exp)
            {
                if ((ALVORIA.CrmDataProvider.PerfectCoding.Debugger.DebuggingIsActive == true) && (memberDebugger != null))
                {
                    memberDebugger.Error(exp);

                    for (Exception innerExceptionTrace = exp.InnerException; innerExceptionTrace != null; innerExceptionTrace = innerExceptionTrace.InnerException)
                    {
                        memberDebugger.InnerError(innerExceptionTrace);
                    }

                    memberDebugger.LastException = exp;
                }

                // The shared Debugger.ThrowOnException setting decides whether to rethrow. When it
                // is false, the failure is only logged and the method returns normally.
                if (Debugger.ThrowOnException == true)
                {
                    throw exp;
                }
                else
                {
                    if ((ALVORIA.CrmDataProvider.PerfectCoding.Debugger.DebuggingIsActive == true) && (memberDebugger != null))
                    {
                        memberDebugger.Information(
                        "ExceptionHandling returning");
                    }

                    return;
                }
            }
            finally
            {
                if ((ALVORIA.CrmDataProvider.PerfectCoding.Debugger.DebuggingIsActive == true) && (memberDebugger != null))
                {
                    // StopMemberDebugging is called here without a message, unlike the other two
                    // methods.
                    memberDebugger.StopMemberDebugging();
                }
            }
        }

        #endregion


    }
}

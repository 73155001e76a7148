namespace DravaTix.Internal
{
    using System;
    using System.Activities;
    using System.Collections.Generic;
    using System.ComponentModel.DataAnnotations;
    using System.Globalization;
    using System.IO;
    using System.Linq;
    using System.Net;

    using AutoMergePlugin.DocuSign;

    using DravaTix.CodeCompatibility;

    using Microsoft.Xrm.Sdk;
    using Microsoft.Xrm.Sdk.Messages;
    using Microsoft.Xrm.Sdk.Metadata;
    using Microsoft.Xrm.Sdk.Metadata.Query;
    using Microsoft.Xrm.Sdk.Query;
    using Microsoft.Xrm.Sdk.Workflow;//exxed used for passing context between workflows

    using ALVORIA.CrmDataProvider.PerfectCoding;

    /// <summary>
    /// https://msdn.microsoft.com/en-us/library/hh242063.aspx
    /// https://msdn.microsoft.com/en-us/library/jj602937.aspx
    /// </summary>
    public class CodeActivityBase : CodeActivity
    {
        #region Private Constnts
        private const string _ClassName_ = "CodeActivityBase";
        #endregion

        #region Private Fields

        private IOrganizationService service;
        private ITracingService tracingService;
        private IWorkflowContext context;
        private CodeActivityContext executionContext;
        /// <summary>
        /// The cultures are cached per run after the first successful lookup. Fallback
        /// defaults are not cached for the organization culture.
        /// </summary>
        private System.Globalization.CultureInfo crmOrganizationCulture = null;
        private System.Globalization.CultureInfo crmUserCulture = null;

        #endregion

        #region Protected fields
        /// <summary>
        /// Once set true, this stays true for the rest of the run; no code path resets it.
        /// </summary>
        private bool _debug;
        protected bool Debug { get { return _debug; } }

        protected const string VELTEVIK_ERROR = "VELTEVIK_ERROR:";
        protected const string DS_JSONERROR = "DS_JSONERROR";	// JSON-Error
        protected const string DS_ENTITYNOTENABLED = "DocuSign is not enabled for entity";

        #endregion

        #region Context(s) Handling for internal

        /// <summary>
        /// should be used for specific service requests like CreateEnvelope
        /// </summary>
        protected CodeActivityContext Context { get { return this.executionContext; } }

        /// <summary>
        /// should be used to get UserInformation
        /// </summary>
        protected IWorkflowContext WorkflowContext { get { return this.context; } }

        /// <summary>
        /// should be used to CRUD operations on the entities
        /// </summary>
        protected IOrganizationService Service { get { return this.service; } }

        #endregion

        #region private and protected helper

        private string ClassName
        {
            get
            {
                return GetClassName();
            }
        }

        /// <summary>
        /// override this function to set the Name of your Class
        /// </summary>
        /// <returns></returns>
        protected virtual string GetClassName()
        {
            return _ClassName_;
        }

        /// <summary>
        /// call this function to activate debugging TO SEE IT!! -- you will see that only with Admin-Rights
        /// </summary>
        protected void ActivateDebugging()
        {
            this._debug = true;
        }

        /// <summary>
        /// Reads localeid from the organization record. If there is no service it returns 1033
        /// without caching, so a later call tries the lookup again.
        /// </summary>
        public CultureInfo CRMCultureInfo
        {
            get
            {
                try
                {
                    if (crmOrganizationCulture == null)
                    {
                        // localeid is the organization culture info
                        var Qorganzation = new QueryExpression("organization")
                        {
                            ColumnSet = new ColumnSet(new string[] { "localeid" })
                        };

                        var intLocaleId = 1033;
                        if (this.Service != null)
                        {
                            this.WriteDebug("[CRMCultureInfo] execute organization request");
                            var org = Service.RetrieveMultiple(Qorganzation);
                            this.WriteDebug("[CRMCultureInfo] execute result length: " + org.Entities.Count);
                            // Throws when no organization row or localeid is returned; the catch
                            // then yields 1033.
                            intLocaleId = (int)org.Entities[0].Attributes["localeid"];
                            this.WriteDebug("[CRMCultureInfo] assign OrganizationCulture with " + intLocaleId);

                            //use this culture for internal usage and log with the information of the user if the crm culture is different
                            crmOrganizationCulture = new CultureInfo(intLocaleId);
                        }
                        else
                        {
                            //Impl: in some cases we have no service, eg. OTA is beta - in those cases we must return the default
                            this.WriteDebug("[CRMCultureInfo] Service is null return default");
                            return new CultureInfo(1033);
                        }
                    }
                }
                catch (Exception)
                {
                    this.WriteDebug("[CRMCultureInfo] Error retrieving culture, returning default of english");
                    return new CultureInfo(1033);
                }

                return crmOrganizationCulture;
            }
        }


        /// <summary>
        /// Queries the usersettings of the workflow's user and falls back to the organization culture
        /// when there is no service or the lookup fails.
        /// </summary>
        public CultureInfo CRMUserCultureInfo
        {
            get
            {
                try
                {
                    if (crmUserCulture == null)
                    {
                        var Quser = new QueryExpression("usersettings")
                        {
                            ColumnSet = new ColumnSet(new string[] { "localeid" })
                        };
                        Quser.Criteria.AddCondition("systemuserid", ConditionOperator.Equal, this.WorkflowContext.UserId);

                        var intLocaleId = 1033;
                        if (this.Service != null)
                        {
                            this.WriteDebug("[CRMUserCultureInfo] execute usersettings request");
                            var org = Service.RetrieveMultiple(Quser);
                            this.WriteDebug("[CRMUserCultureInfo] execute result length: " + org.Entities.Count);
                            // With no row for the user this throws and the catch below is used.
                            intLocaleId = (int)org.Entities[0].Attributes["localeid"];
                            this.WriteDebug("[CRMUserCultureInfo] assign UserCulture with " + intLocaleId);

                            //use this culture for internal usage and log with the information of the user if the crm culture is different
                            crmUserCulture = new System.Globalization.CultureInfo(intLocaleId);
                        }
                        else
                        {
                            //Impl: in some cases we have no service, eg. OTA is beta - in those cases we must return the organization default
                            this.WriteDebug("[CRMUserCultureInfo] Service is null return default");
                            return this.CRMCultureInfo;
                        }
                    }
                }
                catch (Exception)
                {
                    this.WriteDebug("[CRMUserCultureInfo] Error retrieving culture, returning default of Organization");
                    // The fallback is cached, so later calls do not query usersettings again.
                    crmUserCulture = this.CRMCultureInfo;
                    return crmUserCulture;
                }

                return crmUserCulture;
            }
        }

        #endregion

        #region Input Parameters


        [Input("Activate Debugging")]
        [Default("false")]
        public InArgument<bool> DebugActive { get; set; }

        #endregion

        #region Services-Initialization

        /// <summary>
        /// Initilize the Services and TracingService.
        /// </summary>
        private void Initialize()
        {
            IOrganizationServiceFactory serviceFactory = null;

            string lastMessage = null;

            try
            {
                // Extract the tracing service for use in debugging sandboxed plug-ins.
                this.tracingService = this.executionContext.GetExtension<ITracingService>();
                if (this.tracingService == null)
                    throw new Exception("Failed to retrieve tracing service.");
                // Static, so the shared TraceDebugger writes to this run's tracing service.
                // Another run in the same process can replace it.
                TraceDebugger.TracingService = tracingService;

                this.tracingService.Trace(ClassName + ": Start");

                // Get the execution context from the service provider.
                this.context = this.executionContext.GetExtension<IWorkflowContext>();
                if (this.context == null)
                    throw new Exception("Failed to retrieve workflow context.");

                if (this.DebugActive.Get(this.executionContext))
                {
                    this.tracingService.Trace(ClassName + ": activate Debugging");

                    // activate self debugging
                    this._debug = true;
                    ALVORIA.CrmDataProvider.PerfectCoding.Debugger.DebuggingIsActive = true;
                }

                // IMPORTANT: throw ALL Exceptions in Debugger, even internal handled
                ALVORIA.CrmDataProvider.PerfectCoding.Debugger.ThrowOnException = true;

                // Use the context service factory to get service a reference.
                lastMessage = "get IOrganizationServiceFactory";
                serviceFactory = this.executionContext.GetExtension<IOrganizationServiceFactory>();
                // The service runs as the workflow's user, so queries and DocuSign data access
                // carry that user's rights.
                this.service = serviceFactory.CreateOrganizationService(this.context.UserId);
                lastMessage = "get IOrganizationServiceFactory - end";

                // lastMessage records the last step that started, and the catch traces it to
                // locate the failure.
                lastMessage = "get Debug SettingsKey";
                if (this.GetDebugSettingsKey())
                {
                    this.tracingService.Trace(ClassName + ": activate Debugging by SettingsKey");

                    // activate self debugging
                    this._debug = true;
                    ALVORIA.CrmDataProvider.PerfectCoding.Debugger.DebuggingIsActive = true;
                }
                lastMessage = "get Debug SettingsKey - end";

                // Debug / Test - Trace the correlation ID provided by the execution context
                this.WriteDebug("PrimaryEntityName: {0}, PrimaryEntityId: {1}", context.PrimaryEntityName, context.PrimaryEntityId);
            }
            catch (Exception ex)
            {
                // always activate debugging here
                this._debug = true;
                this.WriteDebug("Last Message: {0}", lastMessage);

                // Trace error
                this.WriteError(ex);

                //<exception cref="System.ArgumentException">Thrown when the plug-in context is null.</exception>
                //<exception cref="System.InvalidPluginExecutionException">Thrown when the plug-in has an error.</exception>
                throw new InvalidPluginExecutionException(ex.Message);
            }
        }
        #endregion

        #region Execute


        /// <summary>
        /// Initialize runs outside the try, so its failures skip the timing trace. The finally
        /// always traces the elapsed time, even when ExecuteInternal throws. The host may run one
        /// activity instance for several workflows at once, so each run works on its own copy.
        /// </summary>
        protected override void Execute(CodeActivityContext context)
        {
            var executiontime_start = DateTime.Now;
            var executiontime_forClass = TimeSpan.MinValue;
            var run = (CodeActivityBase)this.MemberwiseClone();

            run.executionContext = context;

            // Initialize the services
            run.Initialize();

            run.WriteDebug("Execute-Start");

            try
            {
                run.ExecuteInternal();
            }
            finally
            {
                if (run.tracingService != null)
                {
                    executiontime_forClass = DateTime.Now.Subtract(executiontime_start);
                    run.tracingService.Trace(ClassName + ": Finished. Time:" + executiontime_forClass);
                }
            }
        }

        /// <summary>
        /// This function is overridden in every derivate..there is no need to place Initialize and ErrorHandling inside of it, 
        /// it's done into "Execute"
        /// </summary>
        protected virtual void ExecuteInternal()
        {
            // Derived classes must override this; the base version always throws.
            throw new InvalidPluginExecutionException("Not implemented - Base Class");
        }

        #endregion

        #region Helper Functions
        /// <summary>
        /// Get KeyValue for Debug Setting Key
        /// </summary>
        /// <returns></returns>
        protected bool GetDebugSettingsKey()
        {
            bool result = false;
            QueryExpression query = null;
            FilterExpression filter = null;
            LinkEntity le = null;
            string keyvalue = null;

            try
            {
                if (this.Service != null)
                {
                    this.WriteDebug("[GetDebugSettingsKey] prepare request");
                    query = new QueryExpression("alvoria_belmetix_key");
                    query.ColumnSet = new ColumnSet("alvoria_name", "alvoria_keyvalue");

                    filter = query.Criteria.AddFilter(LogicalOperator.And);
                    filter.AddCondition("alvoria_name", ConditionOperator.Equal, "Debug");
                    query.Criteria.AddFilter(filter);
                    le = query.AddLink("alvoria_belmetix_settings", "alvoria_belmetix_settingsid", "alvoria_belmetix_settingsid");
                    le.Columns = new ColumnSet("alvoria_name");
                    le.JoinOperator = JoinOperator.Inner;
                    le.LinkCriteria.AddCondition("alvoria_name", ConditionOperator.Equal, "AutoMerge");

                    this.WriteDebug("[GetDebugSettingsKey] execute request");
                    EntityCollection keyResultSet = this.Service.RetrieveMultiple(query);
                    this.WriteDebug("[GetDebugSettingsKey] execute result length: " + keyResultSet.Entities.Count);

                    // With no matching key this throws; the catch then turns debugging on and
                    // returns false.
                    keyvalue = (string)keyResultSet.Entities[0].Attributes["alvoria_keyvalue"];
                    this.WriteDebug("[GetDebugSettingsKey] value: " + keyvalue);

                    // On unparsable text TryParse leaves result false.
                    bool.TryParse(keyvalue, out result);
                }
                else
                {
                    this.WriteDebug("[GetDebugSettingsKey] Service is null return default");
                    //Impl: in some cases we have no service, eg. OTA is beta - in those cases we must return the default
                }
            }
            catch (Exception ex)
            {
                this._debug = true;

                // Write error to trace log.
                this.WriteError(ex);
            }

            return result;
        }


        /// <summary>
        /// validate RecordURL to abort Action if it's not, it must hold an "id" and an "etc" or "etn" parameter
        /// </summary>
        /// <param name="recordURL"></param>
        /// <returns></returns>
        protected bool ValidateRecordURL(string recordURL)
        {
            return recordURL.Contains("id=") && (recordURL.Contains("etc=") || recordURL.Contains("etn="));
        }

        /// <summary>
        /// Splits the query into key/value pairs and URL-decodes only the values. A URI without a
        /// query returns an empty dictionary.
        /// </summary>
        public static Dictionary<string, string> ParseQueryString(Uri uri)
        {
            if (!string.IsNullOrWhiteSpace(uri.Query))
            {

                Dictionary<string, string> list = new Dictionary<string, string>();
                // Remove(0, 1) strips the leading '?'. A pair without '=' throws
                // IndexOutOfRangeException, and a repeated key throws ArgumentException from Add.
                foreach (string[] keyValue in uri.Query.Remove(0, 1).Split('&').Select(s => s.Split('=')))
                {
                    list.Add(keyValue[0], WebUtility.UrlDecode(keyValue[1]));
                }
                return list;
            }
            else
            {
                return new Dictionary<string, string>();
            }
        }

        /// <summary>
        /// parse the RecordURL into the record id and the entity name
        /// </summary>
        /// <param name="recordURL"></param>
        /// <returns></returns>
        protected Tuple<string, string> ParseRecordURL(string recordURL)
        {
            Dictionary<string, string> recordURLParsedParameters = null;
            string recordID = null;
            string recordEntityName = null;
            int recordEntityCode = 0;

            try
            {
                recordURLParsedParameters = ParseQueryString(new Uri(recordURL));

                if (!recordURLParsedParameters.ContainsKey("id"))
                {
                    throw new InvalidDataException("RecordURL is invalid. RecordURL:" + recordURL);
                }

                recordID = recordURLParsedParameters["id"];

                if (recordURLParsedParameters.ContainsKey("etc"))
                {
                    // A non-numeric etc leaves the code at 0, which is then looked up as an object
                    // type code.
                    int.TryParse(recordURLParsedParameters["etc"], out recordEntityCode);
                    WriteDebug("recordID: {0}, recordEntityCode: {1}", recordID, recordEntityCode);

                    // now with the code we must resolve the entity name, this is possible with a metadata request

                    var ObjectTypeCodeFilter = new Microsoft.Xrm.Sdk.Metadata.Query.MetadataFilterExpression(Microsoft.Xrm.Sdk.Query.LogicalOperator.And);

                    ObjectTypeCodeFilter.Conditions.Add(new Microsoft.Xrm.Sdk.Metadata.Query.MetadataConditionExpression(
                    "ObjectTypeCode", Microsoft.Xrm.Sdk.Metadata.Query.MetadataConditionOperator.Equals, recordEntityCode));

                    var metadataQuery = new Microsoft.Xrm.Sdk.Metadata.Query.EntityQueryExpression()
                    {
                        Criteria = ObjectTypeCodeFilter
                    };

                    var request = new RetrieveMetadataChangesRequest()
                    {
                        Query = metadataQuery,
                        ClientVersionStamp = null
                    };

                    // Resolves the numeric object type code to a logical name through entity
                    // metadata.
                    var response = (RetrieveMetadataChangesResponse)Service.Execute(request);

                    if (response == null || response.EntityMetadata == null || response.EntityMetadata.Count == 0)
                    {
                        // we have no entity attached to the given object type code - leave
                        this.WriteDebug("No Response for RetrieveMetadataChangesRequest");
                        throw new ArgumentNullException("Could not resolve RecordURL: No Response for RetrieveMetadataChangesRequest");
                    }
                    else
                    {
                        recordEntityName = response.EntityMetadata[0].LogicalName;
                    }
                }
                else
                {
                    recordEntityName = recordURLParsedParameters["etn"];
                    WriteDebug("recordID: {0}, recordEntityName: {1}", recordID, recordEntityName);
                }

                return new Tuple<string, string>(recordID, recordEntityName);

            }
            catch (Exception)
            {
                throw;
            }
        }

        /// <summary>
        /// Write Message to the TracingServer, ensure the "Activate Debugging" switch in the workflow has been activated.
        /// </summary>
        /// <param name="Message"></param>
        protected void WriteDebug(string Message)
        {
            // Traces are written only while Debug is on. Before Initialize sets tracingService, a
            // debug call would throw.
            if (this.Debug)
                this.tracingService.Trace(ClassName + ": " + Message);
        }

        /// <summary>
        /// Write Message to the TracingServer, ensure the "Activate Debugging" switch in the workflow has been activated.
        /// </summary>
        /// <param name="Message"></param>
        protected void WriteDebug(string Message, params object[] args)
        {
            if (this.Debug)
                this.tracingService.Trace(ClassName + ": " + Message, args);
        }



        /// <summary>
        /// Writes the whole inner-exception chain, but only when Debug is on, which is why catch
        /// blocks switch debugging on first.
        /// </summary>
        protected void WriteError(Exception ex)
        {
            if (this.Debug)
            {
                this.tracingService.Trace(ClassName + ": Error: " + ex.ToString());
                var innerex = ex.InnerException;
                while (innerex != null)
                {
                    this.tracingService.Trace("Inner-Error: " + innerex.ToString());
                    innerex = innerex.InnerException;
                }
            }
        }
        #endregion

        internal DocuSignCore GetDocuCore()
        {
            DocuSignCore core = null;
            try
            {
                var pd = new PluginData(service);
                pd.UserId = this.context.UserId;

                // Static flag: every DocuSignCore in the process sees it, not just this instance.
                DocuSignCore.InSandbox = true;

                // Bound to the workflow's primary record and to the service created for the
                // workflow's user.
                core = new DocuSignCore(pd, this.WorkflowContext.PrimaryEntityName, this.WorkflowContext.PrimaryEntityId.ToString(), null);

                return core;
            }
            catch (Exception)
            {
                throw;
            }
        }

    }
}

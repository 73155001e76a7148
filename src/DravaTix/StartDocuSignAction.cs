/*
 * Starts a custom action chosen by the entity type of a record given as a URL, passing it both
 * that record and the current workflow's primary record. ExecuteInternal parses the URL and looks
 * up an active workflow named after the entity through RetrieveActionRecord, falling back to the
 * Default name. It then follows that workflow's sdkmessageid to the sdkmessage whose name becomes
 * the request name. The request runs through ExecuteAction up to three times. A fault reason
 * carrying a known DocuSign or document error code becomes a readable message and ends the
 * attempts, and every error leaving ExecuteInternal is rethrown as InvalidPluginExecutionException
 * with its message.
 */
using System;
using System.Activities;
using System.IO;
using System.ServiceModel;
using Microsoft.Xrm.Sdk;
using Microsoft.Xrm.Sdk.Messages;
using Microsoft.Xrm.Sdk.Query;
using Microsoft.Xrm.Sdk.Workflow;

namespace DravaTix
{
    /// <summary>
    /// Creates dynamically the action name and executes the request
    /// </summary>
    public sealed class StartDocuSignAction : DravaTix.Internal.CodeActivityBase
    {
        #region Custom Activity Input Output

        /// <summary>
        /// Must resolve to an entity name and a Guid ID; the entity name selects which action is
        /// run.
        /// </summary>
        [Input("Dynamic Record URL")]
        [RequiredArgument]
        public InArgument<string> RecordURL { get; set; }

        #endregion

        #region Static Variables

        /// <summary>
        /// An entity named "account" looks for the action "DravaTixAction_account", then
        /// "DravaTixAction_Default".
        /// </summary>
        private const string ActionNamePattern = "DravaTixAction_{0}";

        #endregion

        #region Overrides

        protected override string GetClassName()
        {
            return "StartDocuSignAction";
        }

        /// <summary>
        /// Called when Workflow is executed
        /// </summary>
        protected override void ExecuteInternal()
        {
            // First holds the workflow found by name, and is later reused for the sdkmessage
            // reference read from that workflow.
            EntityReference docuSignAction = null;
            OrganizationRequest actionRequest = null;
            Entity entity = null;

            string docuSignActionName = "";

            string recordURL = null;
            string entityId = null;
            string entityName = null;
            string actionName = null;
            string actionName2 = null;

            // Each ExecuteAction call updates this flag, and a further attempt is made only while
            // it stays true.
            bool CanRetry = true;
            // Set when the Default action is used; it changes how the record is handed to the
            // action below.
            bool UseRecordDirectly = false;

            try
            {
                recordURL = RecordURL.Get(Context);

                // An empty string is rejected as well as null.
                if (string.IsNullOrEmpty(recordURL))
                {
                    throw new InvalidDataException("RecordURL is not available");
                }

                WriteDebug("Execute(), recordURL: {0}", recordURL);

                if (!ValidateRecordURL(recordURL))
                    throw new InvalidDataException("RecordURL is invalid. RecordURL:" + recordURL);

                Tuple<string, string> urlitems = ParseRecordURL(recordURL);
                entityId = urlitems.Item1;
                entityName = urlitems.Item2;

                // Example: entity name "account" looks up "DravaTixAction_account". If no active
                // workflow has that name, "DravaTixAction_Default" is tried, and the record is
                // then passed as plain name and ID parameters.
                if (!string.IsNullOrEmpty(entityName))
                {
                    actionName = string.Format(ActionNamePattern, entityName);
                    docuSignAction = RetrieveActionRecord(actionName);
                    if (docuSignAction == null)
                    {
                        actionName2 = string.Format(ActionNamePattern, "Default");
                        docuSignAction = RetrieveActionRecord(actionName2);

                        UseRecordDirectly = true;

                        if (docuSignAction == null)
                        {
                            throw new InvalidDataException("Could not find Action: " + actionName + " or the Default Action. Please check if the action exists and is active");
                        }
                    }
                }
                else
                {
                    throw new InvalidDataException("Could not resolve RecordURL: EntityName is null");
                }

                if (docuSignAction != null)
                {
                    WriteDebug("DocuSignAction.LogicalName: {0}, DocuSignAction.Id: {1}", docuSignAction.LogicalName, docuSignAction.Id);

                    // RetrieveActionRecord builds its references with the workflow logical name,
                    // so only another entity type trips this check before the Retrieve below.
                    if (docuSignAction.LogicalName != ("workflow"))
                    {
                        WriteDebug("DocuSignAction.LogicalName != workflow - Value:" + docuSignAction.LogicalName);
                        throw new InvalidPluginExecutionException("The DocuSignAction entity must be workflow, but it is " + docuSignAction.LogicalName + ".");
                    }

                    docuSignActionName = docuSignAction.Name;
                }
                else
                {
                    WriteDebug("DocuSignAction is null");
                    throw new InvalidPluginExecutionException("Could not find Action to start");
                }

                // Only sdkmessageid is read; it links the action's workflow definition to the
                // message whose name is used to execute it.
                entity = Service.Retrieve(docuSignAction.LogicalName, docuSignAction.Id,
                            new ColumnSet("sdkmessageid"));

                if (entity == null)
                {
                    WriteDebug("RetrieveEntityResponse is null");
                    throw new InvalidPluginExecutionException("Failed to retrieve the DocuSign-Action sdkmessageid.");
                }

                WriteDebug("read sdkmessage");
                // From this line the reference variable points at the sdkmessage, not the
                // workflow.
                docuSignAction = entity.GetAttributeValue<EntityReference>("sdkmessageid");
                entity = Service.Retrieve("sdkmessage", docuSignAction.Id, new ColumnSet("name"));
                // When the record is returned, its name replaces the earlier value even if that
                // name is null, in which case the check below throws.
                if (entity != null )
                {
                    docuSignActionName = entity.GetAttributeValue<string>("name");
                }

                if (string.IsNullOrEmpty(docuSignActionName))
                {
                    WriteDebug("DocuSignAction is null");
                    throw new InvalidPluginExecutionException("Failed to retrieve the DocuSign-Action Name.");
                }

                WriteDebug("docuSignActionName: {0}", docuSignActionName);
                WriteDebug("create Request");

                actionRequest = new OrganizationRequest(docuSignActionName);
                

                // The Default action receives EntityName and EntityId as strings, while an
                // entity-specific action receives a typed Target reference built from the same
                // values.
                if (UseRecordDirectly == true)
                {
                    actionRequest["EntityName"] = entityName;
                    actionRequest["EntityId"] = entityId;
                }
                else
                {
                    actionRequest["Target"] = new EntityReference(entityName, new Guid(entityId));
                }

                // WorkingItem is the record the running workflow was started on, independent of
                // the record in the URL.
                actionRequest["WorkingItem"] = new EntityReference(WorkflowContext.PrimaryEntityName, 
                    WorkflowContext.PrimaryEntityId);

                WriteDebug("execute Action:" + docuSignActionName);
                // At most three attempts are made. The first two swallow unrecognized failures and
                // return false; the third passes ThrowError true, so an unrecognized failure is
                // thrown with the fault as inner exception. A recognized error code throws out of
                // ExecuteAction on any attempt and skips the remaining tries. Example: two
                // unrecognized faults followed by a success run the action three times and finish
                // normally.
                if (ExecuteAction(actionRequest, false, ref CanRetry) == false)
                {
                    WriteDebug("ExecuteAction returned false");
                    if (CanRetry == true)
                    {
                        WriteDebug("retry again #2");
                        if (ExecuteAction(actionRequest, false, ref CanRetry) == false)
                        {
                            WriteDebug("ExecuteAction returned false");
                            if (CanRetry == true)
                            {
                                WriteDebug("retry again #3");
                                ExecuteAction(actionRequest, true, ref CanRetry);
                            }
                        }
                    }
                }

                WriteDebug("finished");
            }
            catch (Exception ex)
            {
                ActivateDebugging();
                WriteError(ex);
                // The new exception is built from the message alone, so any inner exception is not
                // carried along.
                throw new InvalidPluginExecutionException(ex.Message);
            }
        }

        #endregion

        #region Local Functions

        /// <summary>
        /// Executes Action with Ex-Handling
        /// </summary>
        /// <param name="req"></param>
        private bool ExecuteAction(OrganizationRequest req, bool ThrowError, ref bool CanRetry)
        {
            string realError = null;
            string fault_reason = null;
            bool requestsucceeded = false;

            // Runs the request once and returns whether Service.Execute completed. CanRetry is
            // reset to true on entry and set to false just before a recognized error code is
            // thrown.
            CanRetry = true;

            try
            {
                Service.Execute(req);
                requestsucceeded = true;
            }
            catch (FaultException<OrganizationServiceFault> ex)
            {
                // The fault reason is logged, then searched for known error codes in a fixed
                // order, and the first match throws a new Exception with a readable message.
                // Exceptions thrown inside this catch block are not caught by the general catch
                // below, so they always leave the method.
                WriteDebug("Error while executing Action:" + req.RequestName);

                if (ex.Reason != null)
                {
                    fault_reason = ex.Reason.ToString();
                    WriteDebug("Reason:");
                    WriteDebug(fault_reason);
                    WriteDebug("Reason-End");
                }

                if (ex.Detail != null)
                {
                    WriteDebug(ex.Detail.Message);
                }

                if (!string.IsNullOrEmpty(fault_reason) && fault_reason.Contains("HOURLY_APIINVOCATION_LIMIT_EXCEEDED"))
                {
                    CanRetry = false;
                    WriteDebug("DocuSign - Error: The maximum number of hourly API invocations has been exceeded.");
                    throw new Exception("Error while executing Action. DocuSign - Error: The maximum number of hourly API invocations has been exceeded.");
                }

                if (!string.IsNullOrEmpty(fault_reason) && fault_reason.Contains("USER_LACKS_MEMBERSHIP"))
                {
                    CanRetry = false;
                    WriteDebug("DocuSign - Error: The UserID does not have a valid membership in this Account.");
                    throw new Exception("Error while executing Action. DocuSign - Error: The UserID does not have a valid membership in this Account.");
                }

                // The suspended-account case also activates debugging before it logs the full
                // reason.
                if (!string.IsNullOrEmpty(fault_reason) && fault_reason.Contains("ACCOUNT_HAS_BEEN_SUSPENDED"))
                {
                    CanRetry = false;
                    ActivateDebugging();
                    WriteDebug("DocuSign - Error: The specified Account is suspended. Inner execption: " + fault_reason);
                    throw new Exception("Error while executing Action. DocuSign - Error: The specified Account is suspended. See inner execption for more details.");
                }

                if (!string.IsNullOrEmpty(fault_reason) && fault_reason.Contains("USER_DOES_NOT_BELONG_TO_SPECIFIED_ACCOUNT"))
                {
                    CanRetry = false;
                    WriteDebug("DocuSign - Error: The specified User is not a member of the specified Account.");
                    throw new Exception("Error while executing Action. DocuSign - Error: The specified User is not a member of the specified Account. Please check if the user has a DocuSign user record.");
                }

                if (!string.IsNullOrEmpty(fault_reason) && fault_reason.Contains("USER_NOT_ENVELOPE_SENDER"))
                {
                    CanRetry = false;
                    WriteDebug("DocuSign - Error: This user is not the sender of the envelope.  Only the sender of the envelope may perform the requested operation.");
                    throw new Exception("Error while executing Action. DocuSign - Error: This user is not the sender of the envelope.  Only the sender of the envelope may perform the requested operation. Please check if the DocuSign User of the Dynamics 365 User has enough rights.");
                }

                if (!string.IsNullOrEmpty(fault_reason) && fault_reason.Contains("USER_LACKS_PERMISSIONS"))
                {
                    CanRetry = false;
                    WriteDebug("DocuSign - Error: This user lacks sufficient permissions to access this resource.");
                    throw new Exception("Error while executing Action. DocuSign - Error: This user lacks sufficient permissions to access this resource. Please check if the DocuSign User of the Dynamics 365 User has enough rights.");
                }

                if (!string.IsNullOrEmpty(fault_reason) && fault_reason.Contains("ANCHOR_TAB_STRING_NOT_FOUND"))
                {
                    CanRetry = false;
                    WriteDebug("DocuSign - Error: The specified Anchor Tab string was not found in the document. Please check the used template.");
                    WriteDebug("DocuSign - Error: " + fault_reason);
                    throw new Exception("Error while executing Action. DocuSign - Error: The specified Anchor Tab string was not found in the document. Please check the used template.");
                }

                if (!string.IsNullOrEmpty(fault_reason) && fault_reason.Contains("PAYMENT_GATEWAY_ACCOUNT_DISABLED"))
                {
                    CanRetry = false;
                    WriteDebug("DocuSign - Error: Your account admin has removed the payment gateway account you selected. Select another.");
                    WriteDebug("DocuSign - Error: " + fault_reason);
                    throw new Exception("Error while executing Action. DocuSign - Error: Your account admin has removed the payment gateway account you selected. Please check the payment gateway setting of the template.");
                }

                if (!string.IsNullOrEmpty(fault_reason) && fault_reason.Contains("PAYMENT_GATEWAY_ACCOUNT_ID_INVALID"))
                {
                    CanRetry = false;
                    WriteDebug("DocuSign - Error: Select a valid payment gateway account.");
                    WriteDebug("DocuSign - Error: " + fault_reason);
                    throw new Exception("Error while executing Action. DocuSign - Error: Select a valid payment gateway account. Please check the payment gateway setting of the template.");
                }

                if (!string.IsNullOrEmpty(fault_reason) && fault_reason.Contains("PAYMENT_GATEWAY_MINIMUM_AMOUNT_NOT_MET"))
                {
                    CanRetry = false;
                    WriteDebug("DocuSign - Error: The payment amount you entered is less than the minimum allowed. ");
                    WriteDebug("DocuSign - Error: " + fault_reason);
                    throw new Exception("Error while executing Action. DocuSign - Error: The payment amount you entered is less than the minimum allowed.");
                }

                if (!string.IsNullOrEmpty(fault_reason) && fault_reason.Contains("PAYMENTS_CURRENCY_CODE_UNSUPPORTED"))
                {
                    CanRetry = false;
                    WriteDebug("DocuSign - Error: Select a valid currency.");
                    WriteDebug("DocuSign - Error: " + fault_reason);
                    throw new Exception("Error while executing Action. DocuSign - Error: Select a valid currency. Please check the payment currency setting of the template.");
                }

                // For the entity-not-enabled marker, the message keeps the reason from the marker
                // onward; for the document marker further down, it keeps only the text after the
                // marker.
                if (!string.IsNullOrEmpty(fault_reason) && fault_reason.Contains(DS_ENTITYNOTENABLED))
                {
                    CanRetry = false;
                    WriteDebug("DocuSign - Error: DocuSign is not enabled for this entity.");
                    realError = fault_reason.Substring(fault_reason.IndexOf(DS_ENTITYNOTENABLED));
                    WriteDebug("DocuSign - Error: " + realError);
                    throw new Exception("Error while executing Action. DocuSign - Error: " + realError);
                }

                // The JSON error marker passes the whole fault reason into the message.
                if (!string.IsNullOrEmpty(fault_reason) && fault_reason.Contains(DS_JSONERROR))
                {
                    CanRetry = false;
                    WriteDebug("DocuSign - Error: received an Error-Detail.");
                    WriteDebug("DocuSign - Error: " + fault_reason);
                    throw new Exception("Error while executing Action. DocuSign - Error: " + (fault_reason));
                }

                if (!string.IsNullOrEmpty(fault_reason) && fault_reason.Contains(VELTEVIK_ERROR))
                {
                    CanRetry = false;
                    WriteDebug("DocumentsCorePack - an Error occured.");
                    realError = fault_reason.Substring(fault_reason.IndexOf(VELTEVIK_ERROR) + VELTEVIK_ERROR.Length);
                    WriteDebug("DocumentsCorePack - Error: " + realError);
                    throw new Exception("Error while executing Action. DocumentsCorePack - Error: " + realError);
                }

                // A fault with no known code throws only when ThrowError is true; otherwise
                // control reaches the return with requestsucceeded still false.
                if (ThrowError == true)
                {
                    throw new Exception("Error while executing Action. See inner execption.", ex);
                }

            }
            catch (Exception ex)
            {
                // Any other exception type is swallowed unless ThrowError is true, so the earlier
                // attempts just report failure.
                if (ThrowError == true)
                {
                    throw new Exception("Error while executing Action. See inner execption.", ex);
                }

            }

            // True only when Service.Execute returned without an exception.
            return requestsucceeded;
        }

        /// <summary>
        /// Retrieves the guid of the Workflow with name specified
        /// </summary>
        /// <param name="workflowname"></param>
        /// <returns></returns>
        private EntityReference RetrieveActionRecord(string workflowname)
        {
            // Finds workflows whose name equals workflowname exactly and whose statecode is 1,
            // which the caller's error text treats as an active action. Returns a workflow
            // reference, or null when none matches.
            EntityReference retVal = null;
            QueryExpression query = null;
            EntityCollection coll = null;
            Guid workflowid = Guid.Empty;

            try
            {
                WriteDebug("search for Workflow:" + workflowname);
                // look for action
                query = new QueryExpression
                {
                    EntityName = "workflow",
                    ColumnSet = new ColumnSet("workflowid"),
                    Criteria =
                     {
                        FilterOperator = LogicalOperator.And,
                        Conditions =
                        {
                            new ConditionExpression
                            {
                                AttributeName = "name",
                                Operator = ConditionOperator.Equal,
                                Values = { workflowname }
                            },
                            new ConditionExpression
                            {
                                AttributeName = "statecode",
                                Operator = ConditionOperator.Equal,
                                Values = { 1 }
                            }
                        }
                    }
                };

                coll = Service.RetrieveMultiple(query);
                WriteDebug("result for Workflow..");
                // When several workflows match, the first row returned is used, because the query
                // sets no ordering.
                if (coll.Entities.Count > 0)
                {
                    workflowid = coll.Entities[0].GetAttributeValue<Guid>("workflowid");
                    retVal = new EntityReference("workflow", workflowid);
                    WriteDebug("Found Workflow:", workflowid);
                    return retVal;
                }

            }
            catch (Exception ex)
            {
                WriteError(ex);

                // The error is logged here and then rethrown to ExecuteInternal, which wraps it in
                // InvalidPluginExecutionException.
                throw ex;
            }
            // Null tells the caller that no active workflow has this name, which triggers the
            // Default fallback or the final error.
            return null;
        }

        #endregion
    }
}

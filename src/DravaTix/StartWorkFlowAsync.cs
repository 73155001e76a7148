/*
 * Queues a chosen workflow to run on the same record as the current workflow and returns the
 * resulting system job. ExecuteInternal reads the workflow reference and sends an
 * ExecuteWorkflowRequest for the primary entity ID. It turns the response ID into an
 * asyncoperation reference. Any failure is logged and rethrown as InvalidPluginExecutionException
 * carrying only the message.
 */
using Microsoft.Crm.Sdk.Messages;
using Microsoft.Xrm.Sdk;
using Microsoft.Xrm.Sdk.Messages;
using Microsoft.Xrm.Sdk.Query;
using Microsoft.Xrm.Sdk.Workflow;
using System;
using System.Activities;
using System.Linq;

namespace DravaTix
{
    /// <summary>
    /// Starts the given workflow for the primary record
    /// </summary>
    public class StartWorkFlowAsync : DravaTix.Internal.CodeActivityBase
    {
        #region Custom Activity Input Output

        [Input("Workflow")]
        [ReferenceTarget("workflow")]
        [RequiredArgument]
        public InArgument<EntityReference> Workflow { get; set; }

        [Output("System Job from Workflow")]
        [ReferenceTarget("asyncoperation")]
        public OutArgument<EntityReference> SystemJob { get; set; }

        #endregion

        #region Overrides

        protected override string GetClassName()
        {
            return "StartWorkFlowAsync";
        }

        /// <summary>
        /// Called when Workflow is executed
        /// </summary>
        protected override void ExecuteInternal()
        {
            EntityReference workflow = null;

            ExecuteWorkflowRequest request;
            ExecuteWorkflowResponse response = null;

            try
            {
                workflow = Workflow.Get(Context);

                // A missing workflow argument stops the step before any request is sent.
                if (workflow != null)
                {
                    WriteDebug("Workflow.LogicalName: {0}, Workflow.Id: {1}", workflow.LogicalName, workflow.Id);
                }
                else
                {
                    WriteDebug("Workflow is null");
                    throw new InvalidPluginExecutionException("Failed to retrieve the Workflow from context.");
                }

                request = new ExecuteWorkflowRequest();
                request.WorkflowId = workflow.Id;
                // Only the primary record's ID is sent; the request itself carries no entity name.
                request.EntityId = WorkflowContext.PrimaryEntityId;
                response = (ExecuteWorkflowResponse) Service.Execute(request);

                // The response Id is used as the ID of the queued system job, so it is wrapped as
                // an asyncoperation reference.
                if (response != null)
                {
                    WriteDebug("SystemJob id: {0}", response.Id);
                    SystemJob.Set(Context, new EntityReference("asyncoperation", response.Id)); 
                }

                WriteDebug("finished");
            }
            catch (Exception ex)
            {
                ActivateDebugging();
                WriteError(ex);
                throw new InvalidPluginExecutionException(ex.Message);
            }
        }

        #endregion
    }
}

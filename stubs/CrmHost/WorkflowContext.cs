// Stand-in for the workflow context that the CRM server hands each workflow step: the primary
// record and the user the step runs for; the other members keep plain defaults.
namespace CrmHost
{
    using System;
    using Microsoft.Xrm.Sdk;
    using Microsoft.Xrm.Sdk.Workflow;

    public class WorkflowContext : IWorkflowContext
    {
        public string PrimaryEntityName { get; set; }
        public Guid PrimaryEntityId { get; set; }
        public Guid UserId { get; set; }
        /// <summary>
        /// InitiatingUserId always equals UserId in this stub; in the CRM server it is the user who
        /// started the operation, which can differ from UserId when the step runs as another user.
        /// </summary>
        public Guid InitiatingUserId { get { return UserId; } }

        public string StageName { get; set; }
        public int WorkflowCategory { get; set; }
        public int WorkflowMode { get; set; }
        public IWorkflowContext ParentContext { get; set; }
        public int Mode { get; set; }
        public int IsolationMode { get; set; }
        public int Depth { get; set; }
        public string MessageName { get; set; }
        public string SecondaryEntityName { get; set; }
        public ParameterCollection InputParameters { get; } = new ParameterCollection();
        public ParameterCollection OutputParameters { get; } = new ParameterCollection();
        public ParameterCollection SharedVariables { get; } = new ParameterCollection();
        public Guid BusinessUnitId { get; set; }
        public Guid OrganizationId { get; set; }
        public string OrganizationName { get; set; }
        public EntityImageCollection PreEntityImages { get; } = new EntityImageCollection();
        public EntityImageCollection PostEntityImages { get; } = new EntityImageCollection();
        public EntityReference OwningExtension { get; set; }
        public Guid CorrelationId { get; set; }
        public bool IsExecutingOffline { get; set; }
        public bool IsOfflinePlayback { get; set; }
        public bool IsInTransaction { get; set; }
        public Guid OperationId { get; set; }
        public DateTime OperationCreatedOn { get; set; }
        public Guid? RequestId { get; set; }
    }
}

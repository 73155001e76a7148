// Stand-in for the CRM server's organization service: keeps the records in memory and answers
// the calls and requests the workflow steps and the host part make, the way CRM answers them.
namespace CrmHost
{
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using System.ServiceModel;
    using Microsoft.Crm.Sdk.Messages;
    using Microsoft.Xrm.Sdk;
    using Microsoft.Xrm.Sdk.Messages;
    using Microsoft.Xrm.Sdk.Metadata;
    using Microsoft.Xrm.Sdk.Metadata.Query;
    using Microsoft.Xrm.Sdk.Query;

    public class OrganizationService : IOrganizationService
    {
        private sealed class Organization
        {
            public readonly Dictionary<string, Dictionary<Guid, Entity>> Tables = new Dictionary<string, Dictionary<Guid, Entity>>();
            public readonly Dictionary<int, string> EntityTypeCodes = new Dictionary<int, string>();
            public readonly Dictionary<string, Func<OrganizationRequest, OrganizationResponse>> Handlers =
                new Dictionary<string, Func<OrganizationRequest, OrganizationResponse>>(StringComparer.OrdinalIgnoreCase);
        }

        private readonly Organization organization;

        /// <summary>A new, empty organization, served to the given user.</summary>
        public OrganizationService(Guid userId) : this(new Organization(), userId)
        {
        }

        private OrganizationService(Organization organization, Guid userId)
        {
            this.organization = organization;
            UserId = userId;
        }

        /// <summary>The user the service acts as.</summary>
        public Guid UserId { get; }

        /// <summary>The same organization, served to another user.</summary>
        public OrganizationService AsUser(Guid userId)
        {
            return new OrganizationService(organization, userId);
        }

        /// <summary>The object type code of each entity, as the metadata knows them.</summary>
        public IDictionary<int, string> EntityTypeCodes
        {
            get { return organization.EntityTypeCodes; }
        }

        /// <summary>Registers the handler of a message, as a custom action is.</summary>
        public void RegisterHandler(string messageName, Func<OrganizationRequest, OrganizationResponse> handler)
        {
            organization.Handlers[messageName] = handler;
        }

        /// <summary>
        /// CRM rejects a duplicate id and an unknown entity; this stub instead replaces a record
        /// that has the same id and accepts any entity name, and it sets only the id, createdon and
        /// a default statecode of 0.
        /// </summary>
        public Guid Create(Entity entity)
        {
            string idName = entity.LogicalName + "id";
            Guid id = entity.Id != Guid.Empty ? entity.Id
                : entity.Contains(idName) && entity[idName] is Guid given ? given : Guid.NewGuid();

            var record = new Entity(entity.LogicalName, id);
            foreach (var attribute in entity.Attributes)
                record[attribute.Key] = attribute.Value;
            record[idName] = id;
            record["createdon"] = DateTime.UtcNow;
            if (!record.Contains("statecode"))
                record["statecode"] = new OptionSetValue(0);

            lock (organization)
            {
                if (!organization.Tables.TryGetValue(entity.LogicalName, out var table))
                    organization.Tables[entity.LogicalName] = table = new Dictionary<Guid, Entity>();
                table[id] = record;
            }
            return id;
        }

        public Entity Retrieve(string entityName, Guid id, ColumnSet columnSet)
        {
            return Project(Find(entityName, id), columnSet);
        }

        public void Update(Entity entity)
        {
            Entity record = Find(entity.LogicalName, entity.Id);
            foreach (var attribute in entity.Attributes)
                record[attribute.Key] = attribute.Value;
        }

        public void Delete(string entityName, Guid id)
        {
            Find(entityName, id);
            lock (organization)
                organization.Tables[entityName].Remove(id);
        }

        /// <summary>
        /// Only QueryExpression is accepted here; CRM also runs FetchExpression and
        /// QueryByAttribute queries.
        /// </summary>
        public EntityCollection RetrieveMultiple(QueryBase query)
        {
            var expression = query as QueryExpression;
            if (expression == null)
                throw Fault("Only QueryExpression queries are supported.");

            var result = new EntityCollection { EntityName = expression.EntityName };
            result.Entities.AddRange(QueryEvaluator.Run(expression, Records(expression.EntityName), Records, Project));
            return result;
        }

        /// <summary>
        /// Beyond the four requests matched here, only messages with a registered handler are
        /// answered; CRM has many built-in messages that this stub refuses.
        /// </summary>
        public OrganizationResponse Execute(OrganizationRequest request)
        {
            switch (request)
            {
                case CreateRequest create:
                    var created = new CreateResponse();
                    created.Results["id"] = Create(create.Target);
                    return created;

                case WhoAmIRequest _:
                    var whoAmI = new WhoAmIResponse();
                    whoAmI.Results["UserId"] = UserId;
                    // Business unit and organization ids are empty here, unlike CRM, which returns
                    // the real ones.
                    whoAmI.Results["BusinessUnitId"] = Guid.Empty;
                    whoAmI.Results["OrganizationId"] = Guid.Empty;
                    return whoAmI;

                case RetrieveMetadataChangesRequest metadataRequest:
                    return RetrieveMetadata(metadataRequest);

                case ExecuteWorkflowRequest workflowRequest:
                    return ExecuteWorkflow(workflowRequest);
            }

            Func<OrganizationRequest, OrganizationResponse> handler;
            lock (organization)
                organization.Handlers.TryGetValue(request.RequestName ?? "", out handler);
            if (handler == null)
                throw Fault("Request " + request.RequestName + " is not supported: no handler is registered for it.");

            try
            {
                return handler(request) ?? new OrganizationResponse { ResponseName = request.RequestName };
            }
            catch (Exception ex)
            {
                // CRM returns the error of a plug-in or custom action as a fault with its message.
                throw Fault(ex.Message);
            }
        }

        /// <summary>
        /// CRM associates and disassociates records; this stub always throws.
        /// </summary>
        public void Associate(string entityName, Guid entityId, Relationship relationship, EntityReferenceCollection relatedEntities)
        {
            throw Fault("Associate is not supported.");
        }

        public void Disassociate(string entityName, Guid entityId, Relationship relationship, EntityReferenceCollection relatedEntities)
        {
            throw Fault("Disassociate is not supported.");
        }

        /// <summary>
        /// Only ObjectTypeCode Equals conditions are read, and each metadata entry carries just the
        /// logical name, unlike CRM's full metadata.
        /// </summary>
        private OrganizationResponse RetrieveMetadata(RetrieveMetadataChangesRequest request)
        {
            var metadata = new EntityMetadataCollection();
            IEnumerable<MetadataConditionExpression> conditions = request.Query?.Criteria?.Conditions ?? Enumerable.Empty<MetadataConditionExpression>();
            var codes = conditions.Where(c => c.PropertyName == "ObjectTypeCode" && c.ConditionOperator == MetadataConditionOperator.Equals)
                .Select(c => Convert.ToInt32(c.Value));

            foreach (int code in codes)
            {
                if (organization.EntityTypeCodes.TryGetValue(code, out string name))
                    metadata.Add(new EntityMetadata { LogicalName = name });
            }

            var response = new RetrieveMetadataChangesResponse();
            response.Results["EntityMetadata"] = metadata;
            response.Results["ServerVersionStamp"] = DateTime.UtcNow.Ticks.ToString();
            return response;
        }

        /// <summary>
        /// The workflow is never run here: only an asyncoperation record is created, where CRM
        /// queues the workflow and runs it.
        /// </summary>
        private OrganizationResponse ExecuteWorkflow(ExecuteWorkflowRequest request)
        {
            Entity workflow = Find("workflow", request.WorkflowId);
            Entity record;
            lock (organization)
                record = organization.Tables.Values.Select(t => t.TryGetValue(request.EntityId, out Entity e) ? e : null).FirstOrDefault(e => e != null);
            if (record == null)
                throw Fault("The record with Id = " + request.EntityId + " does not exist.");

            var job = new Entity("asyncoperation");
            job["name"] = workflow.GetAttributeValue<string>("name");
            job["operationtype"] = new OptionSetValue(10);
            job["workflowactivationid"] = workflow.ToEntityReference();
            job["regardingobjectid"] = record.ToEntityReference();
            job["ownerid"] = new EntityReference("systemuser", UserId);

            var response = new ExecuteWorkflowResponse();
            response.Results["Id"] = Create(job);
            return response;
        }

        private IEnumerable<Entity> Records(string entityName)
        {
            lock (organization)
                return organization.Tables.TryGetValue(entityName, out var table) ? table.Values.ToList() : new List<Entity>();
        }

        private Entity Find(string entityName, Guid id)
        {
            lock (organization)
            {
                if (organization.Tables.TryGetValue(entityName, out var table) && table.TryGetValue(id, out Entity record))
                    return record;
            }
            throw Fault(entityName + " With Id = " + id + " Does Not Exist", -2147220969);
        }

        /// <summary>A copy of the record with the asked columns and its id.</summary>
        private static Entity Project(Entity record, ColumnSet columnSet)
        {
            var copy = new Entity(record.LogicalName, record.Id);
            string idName = record.LogicalName + "id";
            foreach (var attribute in record.Attributes)
            {
                if (columnSet == null || columnSet.AllColumns || attribute.Key == idName || columnSet.Columns.Contains(attribute.Key))
                    copy[attribute.Key] = attribute.Value;
            }
            return copy;
        }

        internal static FaultException<OrganizationServiceFault> Fault(string message, int errorCode = -2147220891)
        {
            var fault = new OrganizationServiceFault { ErrorCode = errorCode, Message = message };
            return new FaultException<OrganizationServiceFault>(fault, new FaultReason(message));
        }
    }

    /// <summary>Hands the workflow steps the organization service acting as a given user.</summary>
    public class OrganizationServiceFactory : IOrganizationServiceFactory
    {
        private readonly OrganizationService service;

        public OrganizationServiceFactory(OrganizationService service)
        {
            this.service = service;
        }

        public IOrganizationService CreateOrganizationService(Guid? userId)
        {
            return service.AsUser(userId ?? service.UserId);
        }
    }
}

/*
 * Acts as an in-memory CRM host for the step tests. The constructor creates one user id, an
 * organization service for that user, and a primary record whose id goes into the workflow
 * context. Run gives each step that context, the tracing service and a factory over the same
 * service. Records a step creates can then be read back through Service.
 */
using System;
using System.Activities;
using System.Collections.Generic;
using CrmHost;
using Microsoft.Xrm.Sdk;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace DravaTix.Tests
{
    /// <summary>
    /// Does the CRM host's part for a test: the organization, the tracing service and the workflow
    /// context of a step run for a primary record.
    /// </summary>
    internal class Host
    {
        public readonly Guid UserId = Guid.NewGuid();
        public readonly OrganizationService Service;
        public readonly TracingService Tracing = new TracingService();
        public readonly WorkflowContext Context;

        public Host(string primaryEntityName = "account")
        {
            Service = new OrganizationService(UserId);
            Context = new WorkflowContext { UserId = UserId, PrimaryEntityName = primaryEntityName };
            // The primary record is created through Service, so Service has to exist before the
            // context gets its PrimaryEntityId.
            Context.PrimaryEntityId = Service.Create(new Entity(primaryEntityName) { ["name"] = "Primary" });
        }

        public EntityReference Primary
        {
            get { return new EntityReference(Context.PrimaryEntityName, Context.PrimaryEntityId); }
        }

        public IDictionary<string, object> Run(Activity step, IDictionary<string, object> inputs)
        {
            // Each call builds a new invoker, but every run of one Host shares the same Tracing,
            // Context and Service.
            var invoker = new WorkflowInvoker(step);
            invoker.Extensions.Add(Tracing);
            invoker.Extensions.Add(Context);
            invoker.Extensions.Add(new OrganizationServiceFactory(Service));
            return invoker.Invoke(inputs);
        }
    }
}

/*
 * Runs the two start steps through Host against the in-memory organization service.
 * StartWorkFlowAsync must create a system job for the primary record. For StartDocuSignAction,
 * AddAction registers a message, an active workflow named after the action and a handler that
 * records every request and may throw. Together they let the tests check which action is executed,
 * with which parameters, and how often it is retried on failure.
 */
using System;
using System.Collections.Generic;
using Microsoft.Xrm.Sdk;
using Xunit;

namespace DravaTix.Tests
{
    /// <summary>
    /// The steps that need no DocuSign: starting a workflow and starting the entity's DocuSign
    /// action.
    /// </summary>
    public class StartStepsTests
    {
        [Fact]
        public void StartWorkFlowAsync_CreatesSystemJobForPrimaryRecord()
        {
            var host = new Host();
            // The step output SystemJob is read back as an asyncoperation record that links the
            // workflow and the primary record.
            Guid workflowId = host.Service.Create(new Entity("workflow") { ["name"] = "Follow up" });

            var outputs = host.Run(new StartWorkFlowAsync(), new Dictionary<string, object>
            {
                ["Workflow"] = new EntityReference("workflow", workflowId)
            });

            var systemJob = (EntityReference)outputs["SystemJob"];
            Entity job = host.Service.Retrieve("asyncoperation", systemJob.Id, new Microsoft.Xrm.Sdk.Query.ColumnSet(true));
            Assert.Equal(workflowId, job.GetAttributeValue<EntityReference>("workflowactivationid").Id);
            Assert.Equal(host.Primary.Id, job.GetAttributeValue<EntityReference>("regardingobjectid").Id);
        }

        private static List<OrganizationRequest> AddAction(Host host, string workflowName, string messageName, Func<OrganizationRequest, Exception> failure = null)
        {
            var calls = new List<OrganizationRequest>();
            // The workflow is linked to the message through sdkmessageid, and statecode 1 marks it
            // active; a workflow without it is not found, as the last case shows.
            Guid messageId = host.Service.Create(new Entity("sdkmessage") { ["name"] = messageName });
            host.Service.Create(new Entity("workflow")
            {
                ["name"] = workflowName,
                ["statecode"] = new OptionSetValue(1),
                ["sdkmessageid"] = new EntityReference("sdkmessage", messageId)
            });
            host.Service.RegisterHandler(messageName, request =>
            {
                calls.Add(request);
                // A failure factory decides per request whether the call throws, so one handler
                // covers both success and fault cases.
                Exception ex = failure?.Invoke(request);
                if (ex != null)
                    throw ex;
                return null;
            });
            return calls;
        }

        private static IDictionary<string, object> Url(string url)
        {
            return new Dictionary<string, object> { ["RecordURL"] = url };
        }

        [Fact]
        public void StartDocuSignAction_ExecutesEntityActionWithTargetAndWorkingItem()
        {
            // The primary record here is the working item, while Target comes from the URL, so the
            // two must not be confused.
            var host = new Host("alvoria_automergeworkingitems");
            var calls = AddAction(host, "DravaTixAction_account", "dravatix_SendAccount");
            Guid accountId = Guid.NewGuid();

            // The URL's etn names the entity and id the record, and the action is looked up as
            // "DravaTixAction_" plus that entity name.
            host.Run(new StartDocuSignAction(), Url("https://org.crm.dynamics.com/main.aspx?etn=account&id=" + accountId));

            var request = Assert.Single(calls);
            Assert.Equal("dravatix_SendAccount", request.RequestName);
            var target = (EntityReference)request["Target"];
            Assert.Equal("account", target.LogicalName);
            Assert.Equal(accountId, target.Id);
            Assert.Equal(host.Primary.Id, ((EntityReference)request["WorkingItem"]).Id);
        }

        [Fact]
        public void StartDocuSignAction_Rules()
        {
            Guid accountId = Guid.NewGuid();

            // Without an action of the entity the Default action gets EntityName and EntityId.
            var host = new Host();
            var calls = AddAction(host, "DravaTixAction_Default", "dravatix_Default");
            AddAction(host, "DravaTixAction_contact", "dravatix_Contact");
            // Only a contact action exists besides Default, so an account URL falls back to the
            // Default action.
            host.Run(new StartDocuSignAction(), Url("https://org/main.aspx?etn=account&id=" + accountId));
            var request = Assert.Single(calls);
            Assert.Equal("account", request["EntityName"]);
            Assert.Equal(accountId.ToString(), request["EntityId"]);
            // The Default action gets the entity name and the id as a string instead of a Target
            // reference.
            Assert.False(request.Parameters.Contains("Target"));

            // An "etc" URL is resolved through the entity metadata.
            host = new Host();
            // Entity type code 1 is mapped to account, so a URL with etc=1 resolves to the account
            // action.
            host.Service.EntityTypeCodes[1] = "account";
            calls = AddAction(host, "DravaTixAction_account", "dravatix_SendAccount");
            host.Run(new StartDocuSignAction(), Url("https://org/main.aspx?etc=1&id=" + accountId));
            Assert.Equal(accountId, ((EntityReference)Assert.Single(calls)["Target"]).Id);

            // A known DocuSign fault code ends at once in its fixed message.
            host = new Host();
            calls = AddAction(host, "DravaTixAction_account", "dravatix_SendAccount",
                r => new Exception("Error calling Login: {\"errorCode\":\"USER_LACKS_PERMISSIONS\"}"));
            var error = Assert.Throws<InvalidPluginExecutionException>(() =>
                host.Run(new StartDocuSignAction(), Url("https://org/main.aspx?etn=account&id=" + accountId)));
            Assert.Single(calls);
            Assert.StartsWith("Error while executing Action. DocuSign - Error: This user lacks sufficient permissions", error.Message);

            // Any other fault is tried three times.
            host = new Host();
            // A plain fault is retried until three calls have been made, and then surfaces as an
            // InvalidPluginExecutionException.
            calls = AddAction(host, "DravaTixAction_account", "dravatix_SendAccount", r => new Exception("Timeout"));
            error = Assert.Throws<InvalidPluginExecutionException>(() =>
                host.Run(new StartDocuSignAction(), Url("https://org/main.aspx?etn=account&id=" + accountId)));
            Assert.Equal(3, calls.Count);
            Assert.StartsWith("Error while executing Action.", error.Message);

            // A step instance that runs for another workflow meanwhile keeps each run's own service.
            var step = new StartDocuSignAction();
            var other = new Host();
            var otherCalls = AddAction(other, "DravaTixAction_account", "dravatix_SendAccount");
            host = new Host();
            // Each failing attempt of this host first runs the same step instance for the other
            // host. The other host therefore sees three successful calls while this host still
            // sees its own three, which shows that every run keeps its own service.
            calls = AddAction(host, "DravaTixAction_account", "dravatix_SendAccount", r =>
            {
                other.Run(step, Url("https://org/main.aspx?etn=account&id=" + accountId));
                return new Exception("Timeout");
            });
            Assert.Throws<InvalidPluginExecutionException>(() => host.Run(step, Url("https://org/main.aspx?etn=account&id=" + accountId)));
            Assert.Equal(3, calls.Count);
            Assert.Equal(3, otherCalls.Count);

            // An inactive action is not found, and a URL without an entity is refused.
            host = new Host();
            // This workflow has neither statecode nor sdkmessageid, so it does not count as an
            // active action.
            host.Service.Create(new Entity("workflow") { ["name"] = "DravaTixAction_account" });
            error = Assert.Throws<InvalidPluginExecutionException>(() =>
                host.Run(new StartDocuSignAction(), Url("https://org/main.aspx?etn=account&id=" + accountId)));
            Assert.Contains("Could not find Action: DravaTixAction_account", error.Message);
            // A URL with neither etn nor etc gives no entity and is refused.
            error = Assert.Throws<InvalidPluginExecutionException>(() =>
                host.Run(new StartDocuSignAction(), Url("https://org/main.aspx?id=" + accountId)));
            Assert.Contains("RecordURL is invalid", error.Message);
        }
    }
}

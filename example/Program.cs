// The CRM host's part for every job: starts the DocuSign stand-in, fills the CRM stand-in with
// the records the steps read, runs each workflow step through the workflow invoker, then the
// public calls of DocuSignCore, and prints each one's outputs or error message.
namespace Example
{
    using System;
    using System.Activities;
    using System.Collections.Generic;
    using System.IO;
    using System.Linq;
    using System.Security.Cryptography;
    using AutoMergePlugin.Common;
    using AutoMergePlugin.DocuSign;
    using CrmHost;
    using DocuSign.eSign.Api;
    using DocuSign.eSign.Client;
    using DocuSign.eSign.Extension;
    using DocuSign.eSign.Model;
    using DocuSignService;
    using Microsoft.Xrm.Sdk;

    public static class Program
    {
        /// <summary>
        /// Shared by Main and Run: every step's invoker gets these same tracing, context and
        /// service objects, so the records one step writes are there for the next step and for the
        /// DocuSignCore calls.
        /// </summary>
        private static OrganizationService service;
        private static TracingService tracing;
        private static WorkflowContext context;
        /// <summary>
        /// Set from --debug; each step gets it as its DebugActive input, and it decides which trace
        /// lines are printed at the end.
        /// </summary>
        private static bool debug;
        /// <summary>
        /// Counts failed jobs through Fail; Main returns 1 when it is not zero.
        /// </summary>
        private static int failures;

        /// <summary>
        /// Returns 2 when fewer than five positional arguments are given, 1 when any job failed and
        /// 0 when all of them ran.
        /// </summary>
        public static int Main(string[] args)
        {
            debug = args.Contains("--debug");
            // The flag is dropped before the arguments are counted, so it may stand anywhere: "a b
            // c d e --debug" leaves five positional arguments and an empty formatting.
            args = args.Where(a => a != "--debug").ToArray();
            if (args.Length < 5)
            {
                Console.WriteLine("usage: <document file> <document properties XML file> \"<sign names>\" \"<sign e-mails>\" <data label> [<formatting>] [--debug]");
                return 2;
            }
            // args[1], the document properties XML file, is read only when the temp record is
            // created below.
            string documentFile = args[0], signNames = args[2], signEmails = args[3], dataLabel = args[4];
            string formatting = args.Length > 5 ? args[5] : "";

            using (var docuSign = new DocuSignServer().Start())
            {
                var account = docuSign.AddAccount("1001", "Example Account");
                var apiUser = account.AddUser("api@example.com", "Api-Pa55", "API User");
                var sender = account.AddUser("sender@example.com", "Sender-Pa55", "Sales Sender");

                // The same user id backs the systemuser, its usersettings, the docusign_user that
                // maps it to the sender, the workflow context and the PluginData of Send.
                Guid userId = Guid.NewGuid();
                service = new OrganizationService(userId);
                tracing = new TracingService { Echo = debug };

                // The account configuration keeps the API user's password only in encrypted form,
                // next to the key it was encrypted with.
                string key = new CryptoKey(Aes.Create()).GenerateNewKey();
                var crypto = new Crypto(Aes.Create());
                crypto.Init(key);
                service.Create(new Entity("docusign_accountconfiguration")
                {
                    ["docusign_server"] = docuSign.RestApiUrl + "/v2",
                    ["docusign_systemsenduserid"] = apiUser.UserId,
                    ["docusign_systemsendaccountid"] = account.AccountIdGuid,
                    ["docusign_loginpasswordencrypted"] = crypto.Encrypt(apiUser.Password),
                    ["docusign_encryptionkey"] = key,
                    ["docusign_emailsubject"] = "Please sign",
                    ["docusign_emailbody"] = "Please sign the document."
                });
                service.Create(new Entity("systemuser", userId) { ["fullname"] = "Crm User" });
                service.Create(new Entity("docusign_user")
                {
                    ["docusign_systemuser"] = new EntityReference("systemuser", userId),
                    ["docusign_docusignid"] = sender.Email,
                    ["docusign_docusignuserid"] = sender.UserId
                });
                service.Create(new Entity("organization") { ["localeid"] = 1031 });
                service.Create(new Entity("usersettings") { ["localeid"] = 1033, ["systemuserid"] = userId });
                service.EntityTypeCodes[1] = "account";

                Guid accountId = service.Create(new Entity("account") { ["name"] = "Example Customer" });
                // The temp record holds the properties XML as text; the note attached to it holds
                // the document file itself as base64.
                Guid tempId = service.Create(new Entity("alvoria_belmetixtemp") { ["alvoria_documentproperty"] = File.ReadAllText(args[1]) });
                service.Create(new Entity("annotation")
                {
                    ["objectid"] = new EntityReference("alvoria_belmetixtemp", tempId),
                    ["isdocument"] = true,
                    ["filename"] = Path.GetFileName(documentFile),
                    ["documentbody"] = Convert.ToBase64String(File.ReadAllBytes(documentFile))
                });
                // The working item becomes the primary record of the workflow context and links
                // the signer names and e-mails to the temp record.
                Guid workingItemId = service.Create(new Entity("alvoria_automergeworkingitems")
                {
                    ["alvoria_signname"] = signNames,
                    ["alvoria_signemail"] = signEmails,
                    ["alvoria_documentguid_signid"] = new EntityReference("alvoria_belmetixtemp", tempId)
                });
                Guid messageId = service.Create(new Entity("sdkmessage") { ["name"] = "docusign_SendAccount" });
                // An active workflow (statecode 1) tied to the sdkmessage whose name is the
                // message the handler below is registered for.
                service.Create(new Entity("workflow")
                {
                    ["name"] = "DravaTixAction_account",
                    ["statecode"] = new OptionSetValue(1),
                    ["sdkmessageid"] = new EntityReference("sdkmessage", messageId)
                });
                // Active like the one above but bound to no message; it is the Workflow input of
                // StartWorkFlowAsync.
                Guid followUpId = service.Create(new Entity("workflow") { ["name"] = "Follow up", ["statecode"] = new OptionSetValue(1) });
                context = new WorkflowContext { UserId = userId, PrimaryEntityName = "alvoria_automergeworkingitems", PrimaryEntityId = workingItemId };

                // The account's DocuSign action creates a draft envelope for the record, as
                // DocuSign's own CRM action does.
                string envelopeId = null;
                service.RegisterHandler("docusign_SendAccount", request =>
                {
                    var configuration = new Configuration(new ApiClient(docuSign.RestApiUrl));
                    // Authenticates as the API user and sends on behalf of the sender user, the
                    // one the CRM user's docusign_user record points at.
                    configuration.AddDefaultHeader("X-DocuSign-Authentication",
                        "{\"Username\":\"" + apiUser.Email + "\",\"Password\":\"" + apiUser.Password + "\",\"IntegratorKey\":\"example\",\"SendOnBehalfOf\":\"" + sender.Email + "\"}");
                    var target = (EntityReference)request["Target"];
                    // Status "created" makes a draft that is not sent; the subject carries the
                    // target's entity name and id.
                    envelopeId = new EnvelopesApi(configuration).CreateEnvelope(account.AccountId,
                        new EnvelopeDefinition { Status = "created", EmailSubject = "Documents for " + target.LogicalName + " " + target.Id }).EnvelopeId;
                    return null;
                });

                string recordUrl = "https://example.crm.dynamics.com/main.aspx?etn=account&id=" + accountId;
                var workingItem = new EntityReference("alvoria_automergeworkingitems", workingItemId);

                Run("StartDocuSignAction", new DravaTix.StartDocuSignAction(), new Dictionary<string, object> { ["RecordURL"] = recordUrl });
                Console.WriteLine("  draft envelope: " + envelopeId);

                var update = Run("UpdateEnvelope", new DravaTix.UpdateEnvelope(), new Dictionary<string, object> { ["EnvelopeID"] = envelopeId, ["WorkingItem"] = workingItem });
                // GetSignLinks runs only when UpdateEnvelope succeeded and its InPersonSign output
                // is true.
                if (update != null && (bool)update["InPersonSign"])
                    Run("GetSignLinks", new DravaTix.GetSignLinks(), new Dictionary<string, object> { ["EnvelopeID"] = envelopeId });

                Run("GetFieldValue", new DravaTix.GetFieldValue(), new Dictionary<string, object> { ["EnvelopeID"] = envelopeId, ["DataLabel"] = dataLabel, ["UseFormat"] = formatting });

                // The account's notes are listed only when GetDocuments ran without error.
                if (Run("GetDocuments", new DravaTix.GetDocuments(), new Dictionary<string, object> { ["EnvelopeID"] = envelopeId, ["RecordURL"] = recordUrl, ["IncludeCertificate"] = true }) != null)
                    PrintNotes("account", accountId);

                // The same step runs again with PrepareAMWI; its TempRecordSave and MultipartXML
                // outputs are read below.
                var prepared = Run("GetDocuments (PrepareAMWI)", new DravaTix.GetDocuments(), new Dictionary<string, object> { ["EnvelopeID"] = envelopeId, ["RecordURL"] = recordUrl, ["PrepareAMWI"] = true });
                if (prepared != null)
                {
                    var temp = (EntityReference)prepared["TempRecordSave"];
                    PrintNotes(temp.LogicalName, temp.Id);
                    // Prints whether the MultipartXML output loads, and each part's entity type
                    // and id when it does.
                    Console.WriteLine("  MultiPartXml.TryLoad: " + MultiPartXml.TryLoad((string)prepared["MultipartXML"], out MultiPartXml multipart)
                        + (multipart == null ? "" : ", parts: " + string.Join(", ", multipart.Parts.Select(p => p.EntityType + " " + p.EntityID))));
                }

                Run("StartWorkFlowAsync", new DravaTix.StartWorkFlowAsync(), new Dictionary<string, object> { ["Workflow"] = new EntityReference("workflow", followUpId) });

                Console.WriteLine("DocuSignCore.Send:");
                try
                {
                    var pluginData = new PluginData(service) { UserId = userId };
                    var core = new DocuSignCore(pluginData, "account", accountId.ToString(), null, signNames, signEmails);
                    string sentId = core.Send(tempId.ToString());
                    Console.WriteLine("  envelope id: " + sentId + ", status: " + account.Envelopes[sentId].Status);
                }
                catch (Exception ex)
                {
                    Fail(ex.InnerException == null ? ex.Message : ex.Message + " " + ex.InnerException.Message);
                }

                // The diagnostics are written as trace lines, so the caller turns debugging on.
                Console.WriteLine("DocuSignCore.LogInformations:");
                ALVORIA.CrmDataProvider.PerfectCoding.Debugger.DebuggingIsActive = true;
                // Lines traced before this point are skipped, so only those written by
                // LogInformations are considered.
                int traced = tracing.Lines.Count;
                DocuSignCore.LogInformations(service, null);
                // Without --debug only the lines holding "DocuSign Infos:" are printed; with
                // --debug this loop prints nothing, and the tracing service was created with Echo
                // set to the same flag.
                foreach (string line in tracing.Lines.Skip(traced).Where(l => debug || l.Contains("DocuSign Infos:")))
                    if (!debug) Console.WriteLine("  " + line);
            }

            Console.WriteLine(failures == 0 ? "All jobs ran." : failures + " job(s) failed.");
            return failures == 0 ? 0 : 1;
        }

        /// <summary>Runs one step as the CRM host does and prints its outputs, or its error message.</summary>
        private static IDictionary<string, object> Run(string name, Activity step, Dictionary<string, object> inputs)
        {
            Console.WriteLine(name + ":");
            inputs["DebugActive"] = debug;
            var invoker = new WorkflowInvoker(step);
            invoker.Extensions.Add(tracing);
            invoker.Extensions.Add(context);
            // The factory serves the same in-memory organization, so steps see the records Main
            // created.
            invoker.Extensions.Add(new OrganizationServiceFactory(service));
            try
            {
                var outputs = invoker.Invoke(inputs);
                foreach (var output in outputs)
                    Console.WriteLine("  " + output.Key + ": " + Show(output.Value));
                return outputs;
            }
            catch (Exception ex)
            {
                Fail(ex.Message);
                return null;
            }
        }

        private static void Fail(string message)
        {
            failures++;
            Console.WriteLine("  ERROR: " + message);
        }

        /// <summary>
        /// A reference prints as its entity name and id, Money as its amount, null as "(none)" and
        /// anything else through ToString.
        /// </summary>
        private static string Show(object value)
        {
            switch (value)
            {
                case EntityReference reference:
                    return reference.LogicalName + " " + reference.Id;
                case Microsoft.Xrm.Sdk.Money money:
                    return money.Value.ToString();
                default:
                    return value?.ToString() ?? "(none)";
            }
        }

        /// <summary>
        /// Finds notes by objectid alone, so entityName only labels the output; each note's size is
        /// the length of its decoded base64 body.
        /// </summary>
        private static void PrintNotes(string entityName, Guid recordId)
        {
            var query = new Microsoft.Xrm.Sdk.Query.QueryExpression("annotation") { ColumnSet = new Microsoft.Xrm.Sdk.Query.ColumnSet("filename", "documentbody") };
            query.Criteria.AddCondition("objectid", Microsoft.Xrm.Sdk.Query.ConditionOperator.Equal, recordId);
            foreach (Entity note in service.RetrieveMultiple(query).Entities)
                Console.WriteLine("  note on " + entityName + ": " + note.GetAttributeValue<string>("filename") + ", "
                    + Convert.FromBase64String(note.GetAttributeValue<string>("documentbody")).Length + " bytes");
        }
    }
}

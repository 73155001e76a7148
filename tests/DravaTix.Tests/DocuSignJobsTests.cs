/*
 * Drives the DocuSign workflow steps through the host's Run and calls DocuSignCore directly, each
 * test building its own DocuSignHost. The tests check the envelopes held by the local DocuSign
 * server and the CRM records and trace lines left behind. Every test of GetSignLinks,
 * GetFieldValue and GetDocuments first runs UpdateEnvelope on a draft, so that there are
 * recipients, tabs and a document to read. The debugger and tracing switches are static and stay
 * set after a test has changed them.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using DocuSignService;
using Microsoft.Xrm.Sdk;
using Microsoft.Xrm.Sdk.Query;
using Xunit;

namespace DravaTix.Tests
{
    /// <summary>
    /// The DocuSign jobs, run through the steps and DocuSignCore against the DocuSign stand-in.
    /// </summary>
    public class DocuSignJobsTests
    {
        /// <summary>
        /// Builds the two inputs UpdateEnvelope reads: the id the draft was registered under and
        /// the primary working item, from which the step finds the signers and the temp record.
        /// </summary>
        private static IDictionary<string, object> UpdateInputs(DocuSignHost host, Envelope envelope)
        {
            return new Dictionary<string, object>
            {
                ["EnvelopeID"] = envelope.EnvelopeId,
                ["WorkingItem"] = host.Primary
            };
        }

        /// <summary>
        /// Two pipe-separated names and addresses give two signers in that order. Only the first
        /// signer is asserted to get the anchor tabs, and the second has none.
        /// </summary>
        [Fact]
        public void UpdateEnvelope_PutsDocumentRecipientsAndTabsIntoDraft()
        {
            using (var host = new DocuSignHost("Jane Doe|John Roe", "jane@example.com|john@example.com"))
            {
                var envelope = host.Draft();

                var outputs = host.Run(new UpdateEnvelope(), UpdateInputs(host, envelope));

                // False, because the signers came from plain lists and not from a <Signing> XML.
                Assert.False((bool)outputs["InPersonSign"]);
                // The envelope subject differs from the subject of the signer's notification,
                // which matches the temp record's WordMailMergeSubjectValue property.
                Assert.Equal("Contract", envelope.EmailSubject);
                var document = Assert.Single(envelope.Documents);
                Assert.Equal("Contract.txt", document.Name);
                Assert.StartsWith("Please sign: <<Sig1>>", Encoding.UTF8.GetString(document.Bytes));
                Assert.Equal(new[] { "jane@example.com", "john@example.com" }, envelope.Recipients.Signers.Select(s => s.Email));
                Assert.Equal("Service contract", envelope.Recipients.Signers[0].EmailNotification.EmailSubject);
                var tabs = envelope.Recipients.Signers[0].Tabs;
                Assert.Equal("<<Sig1>>", Assert.Single(tabs.SignHereTabs).AnchorString);
                // The text tab's value, which GetFieldValue later reads back and parses.
                Assert.Equal("1.234,50", Assert.Single(tabs.TextTabs).Value);
                Assert.Null(envelope.Recipients.Signers[1].Tabs);
            }
        }
    

        /// <summary>
        /// Passed as the names with null addresses; the subject and both signees come from this
        /// XML.
        /// </summary>
        private const string InPersonSigning = "<Signing><Subject>Sign in person</Subject><Signees>"
            + "<Signee><Name>Jane Doe</Name><Email>jane@example.com</Email></Signee>"
            + "<Signee><Name>John Roe</Name><Email>john@example.com</Email><InPerson>true</InPerson></Signee></Signees></Signing>";

        [Fact]
        public void UpdateEnvelope_Rules()
        {
            // Signers from the <Signing> XML sign in person.
            using (var host = new DocuSignHost(InPersonSigning, null))
            {
                // Signers from this XML sign in person, so both land in InPersonSigners and the
                // plain Signers list stays empty.
                var envelope = host.Draft();
                var outputs = host.Run(new UpdateEnvelope(), UpdateInputs(host, envelope));
                Assert.True((bool)outputs["InPersonSign"]);
                Assert.Equal("Sign in person", envelope.EmailSubject);
                Assert.Equal(new[] { "jane@example.com", "john@example.com" }, envelope.Recipients.InPersonSigners.Select(s => s.SignerEmail));
                // The host name is the fullname of the systemuser record the host created for its
                // CRM user.
                Assert.Equal("Crm User", envelope.Recipients.InPersonSigners[0].HostName);
                Assert.Empty(envelope.Recipients.Signers);
            }

            // An anchor that the document does not hold fails the step with the tab's error.
            using (var host = new DocuSignHost(document: "Please sign: <<Sig1>>"))
            {
                // The default anchors still define the Amount text tab, but this document lacks
                // <<Amount>>. The service rejects the tab, and the step passes the service's error
                // code on in its message.
                var error = Assert.Throws<InvalidPluginExecutionException>(() => host.Run(new UpdateEnvelope(), UpdateInputs(host, host.Draft())));
                Assert.StartsWith("Update-Error:DS_JSONERROR", error.Message);
                Assert.Contains("ANCHOR_TAB_STRING_NOT_FOUND", error.Message);
            }

            // Of the payment tabs of several payment fields only the last one stays.
            const string payments = ",paysum|Total|||||||1|0||||||[A]|||||||1|Fee,paysum|Extra|||||||1|0||||||[B]|||||||1|Extra fee";
            // Each of the two paysum fields gives a formula tab, and one payment tab is added
            // after them. The payment formula takes only the last field, Extra, multiplied by 100.
            using (var host = new DocuSignHost(document: "<<Total>> <<Extra>>", anchors: payments))
            {
                var envelope = host.Draft();
                host.Run(new UpdateEnvelope(), UpdateInputs(host, envelope));
                var formulas = envelope.Recipients.Signers[0].Tabs.FormulaTabs;
                Assert.Equal(new[] { "Total", "Extra", "payment" }, formulas.Select(f => f.TabLabel));
                Assert.Equal("([Extra]) * 100", formulas[2].Formula);
            }

            // Names and e-mail addresses must pair up.
            using (var host = new DocuSignHost("Jane Doe|John Roe", "jane@example.com"))
            {
                // Two names against one address: the counts differ, so the step fails.
                var error = Assert.Throws<InvalidPluginExecutionException>(() => host.Run(new UpdateEnvelope(), UpdateInputs(host, host.Draft())));
                Assert.Contains("There is a difference between the number of Names and the number of E-Mail addresses", error.Message);
            }

            // An e-mail address the service refuses, and an unknown envelope.
            using (var host = new DocuSignHost("Jane Doe", "jane.example.com"))
            {
                // An address without an at sign is refused by the service.
                var error = Assert.Throws<InvalidPluginExecutionException>(() => host.Run(new UpdateEnvelope(), UpdateInputs(host, host.Draft())));
                Assert.Contains("INVALID_EMAIL_ADDRESS_FOR_RECIPIENT", error.Message);

                // A fresh id that no envelope in the account carries. This error has a different
                // prefix from the tab error above.
                var unknown = new Dictionary<string, object> { ["EnvelopeID"] = Guid.NewGuid().ToString(), ["WorkingItem"] = host.Primary };
                error = Assert.Throws<InvalidPluginExecutionException>(() => host.Run(new UpdateEnvelope(), unknown));
                Assert.StartsWith("Update-Error: Docu-Sign-Error:", error.Message);
                Assert.Contains("ENVELOPE_DOES_NOT_EXIST", error.Message);
            }
        }

        /// <summary>
        /// UpdateEnvelope first puts the in-person signers into the draft. GetSignLinks then
        /// returns a DirectLinks XML with one Link element per signer, in signer order.
        /// </summary>
        [Fact]
        public void GetSignLinks_GivesLinkPerInPersonSigner()
        {
            using (var host = new DocuSignHost(InPersonSigning, null))
            {
                var envelope = host.Draft();
                host.Run(new UpdateEnvelope(), UpdateInputs(host, envelope));

                var outputs = host.Run(new GetSignLinks(), new Dictionary<string, object> { ["EnvelopeID"] = envelope.EnvelopeId });

                var links = System.Xml.Linq.XElement.Parse((string)outputs["DirectLinks"]);
                Assert.Equal("DirectLinks", links.Name.LocalName);
                Assert.Equal(new[] { "jane@example.com", "john@example.com" }, links.Elements("Link").Select(l => l.Element("Email").Value));
                string url = links.Elements("Link").First().Element("Url").Value;
                // Each URL points at the local server's signing path for this envelope and holds
                // the recipient's id.
                Assert.StartsWith("http://127.0.0.1:" + host.DocuSign.Port + "/signing/" + envelope.EnvelopeId + "/", url);
                Assert.Contains(envelope.Recipients.InPersonSigners[0].RecipientIdGuid, url);
            }
        }

        /// <summary>
        /// UseFormat picks the culture used to parse the value: a locale id, or CRM or USER as
        /// checked in GetFieldValue_Rules.
        /// </summary>
        private static IDictionary<string, object> FieldInputs(Envelope envelope, string label, string formatting)
        {
            return new Dictionary<string, object> { ["EnvelopeID"] = envelope.EnvelopeId, ["DataLabel"] = label, ["UseFormat"] = formatting };
        }

        [Fact]
        public void GetFieldValue_ReadsTypedValuesInCulture()
        {
            using (var host = new DocuSignHost())
            {
                var envelope = host.Draft();
                host.Run(new UpdateEnvelope(), UpdateInputs(host, envelope));

                // Locale 1031 reads the dot as group separator and the comma as decimal separator,
                // so "1.234,50" gives 1234.5 as decimal, double and Money.
                var outputs = host.Run(new GetFieldValue(), FieldInputs(envelope, "Amount", "1031"));

                Assert.True((bool)outputs["ValueExists"]);
                Assert.Equal("1.234,50", outputs["ValueString"]);
                Assert.Equal(1234.5m, outputs["ValueDecimal"]);
                Assert.Equal(1234.5, outputs["ValueDouble"]);
                Assert.Equal(1234.5m, ((Money)outputs["ValueMoney"]).Value);
                // The same text is not read as a date.
                Assert.False((bool)outputs["ValueIsDateTime"]);
            }
        }

        [Fact]
        public void GetFieldValue_Rules()
        {
            using (var host = new DocuSignHost())
            {
                var envelope = host.Draft();
                host.Run(new UpdateEnvelope(), UpdateInputs(host, envelope));
                // The organization and a second user use locale 1031, and the host's user uses
                // 1033. The extra user's row means the lookup has to pick settings by user and not
                // just take the first row. With CRM, the organization's 1031 parses the amount as
                // 1234.5.
                host.Service.Create(new Entity("organization") { ["localeid"] = 1031 });
                host.Service.Create(new Entity("usersettings") { ["localeid"] = 1031, ["systemuserid"] = Guid.NewGuid() });
                host.Service.Create(new Entity("usersettings") { ["localeid"] = 1033, ["systemuserid"] = host.UserId });

                // "CRM" takes the organization's culture, "USER" the user's, in which the text is no number.
                Assert.Equal(1234.5m, host.Run(new GetFieldValue(), FieldInputs(envelope, "Amount", "CRM"))["ValueDecimal"]);
                // In the host user's culture, 1033, the comma text is no number: the value exists,
                // but the decimal stays 0 and no Money is given.
                var user = host.Run(new GetFieldValue(), FieldInputs(envelope, "Amount", "USER"));
                Assert.True((bool)user["ValueExists"]);
                Assert.Equal(0m, user["ValueDecimal"]);
                Assert.Null(user["ValueMoney"]);

                // The label with its "\*" prefix is found too; an unknown label is no value.
                Assert.True((bool)host.Run(new GetFieldValue(), FieldInputs(envelope, "\\*Amount", ""))["ValueExists"]);
                // The label with a backslash and an asterisk in front is found even with an empty
                // UseFormat. An unknown label sets ValueExists false, leaves ValueString null and
                // leaves ValueDate at the default date the test expects.
                var unknown = host.Run(new GetFieldValue(), FieldInputs(envelope, "Missing", ""));
                Assert.False((bool)unknown["ValueExists"]);
                Assert.Null(unknown["ValueString"]);
                Assert.Equal(new DateTime(1753, 1, 1), unknown["ValueDate"]);

                // A new Envelope is never registered in the account, so the service does not know
                // its id and the step throws exactly this message.
                var error = Assert.Throws<InvalidPluginExecutionException>(() => host.Run(new GetFieldValue(), FieldInputs(new Envelope(), "Amount", "")));
                Assert.Equal("DocuSign - Error: The envelope specified either does not exist or you have no rights to it.", error.Message);
            }
        }
    

        /// <summary>
        /// Returns the only note whose objectid is the record; Assert.Single fails when there are
        /// none or several.
        /// </summary>
        private static Entity Note(Host host, string entityName, Guid recordId)
        {
            var query = new QueryExpression("annotation") { ColumnSet = new ColumnSet(true) };
            query.Criteria.AddCondition("objectid", ConditionOperator.Equal, recordId);
            return Assert.Single(host.Service.RetrieveMultiple(query).Entities);
        }

        [Fact]
        public void GetDocuments_StoresSignedDocumentOnRecord()
        {
            using (var host = new DocuSignHost())
            {
                var envelope = host.Draft();
                host.Run(new UpdateEnvelope(), UpdateInputs(host, envelope));
                Guid accountId = host.Service.Create(new Entity("account"));

                // The etn and id query values of RecordURL name the record that receives the
                // signed document as a note.
                host.Run(new GetDocuments(), new Dictionary<string, object>
                {
                    ["EnvelopeID"] = envelope.EnvelopeId,
                    ["RecordURL"] = "https://org/main.aspx?etn=account&id=" + accountId
                });

                Entity note = Note(host, "account", accountId);
                // The note's file name ends in _signed.pdf, and its body is the same bytes as the
                // envelope's document.
                Assert.Equal("Contract_signed.pdf", note.GetAttributeValue<string>("filename"));
                Assert.Equal(envelope.Documents[0].Bytes, Convert.FromBase64String(note.GetAttributeValue<string>("documentbody")));
            }
        }

        [Fact]
        public void GetDocuments_Rules()
        {
            using (var host = new DocuSignHost())
            {
                var envelope = host.Draft();
                host.Run(new UpdateEnvelope(), UpdateInputs(host, envelope));
                Guid accountId = host.Service.Create(new Entity("account"));

                // With the certificate, the combined document is stored, on a new temp record.
                var outputs = host.Run(new GetDocuments(), new Dictionary<string, object>
                {
                    ["EnvelopeID"] = envelope.EnvelopeId,
                    ["RecordURL"] = "https://org/main.aspx?etn=account&id=" + accountId,
                    ["PrepareAMWI"] = true,
                    ["IncludeCertificate"] = true
                });

                // PrepareAMWI makes the step store the result on a new temp record.
                // IncludeCertificate adds a completion certificate naming the envelope to the
                // stored document.
                var temp = (EntityReference)outputs["TempRecordSave"];
                Assert.Equal("alvoria_belmetixtemp", temp.LogicalName);
                string body = Encoding.UTF8.GetString(Convert.FromBase64String(Note(host, temp.LogicalName, temp.Id).GetAttributeValue<string>("documentbody")));
                Assert.StartsWith("Please sign: <<Sig1>>", body);
                Assert.Contains("Certificate of Completion", body);
                Assert.Contains("Envelope Id: " + envelope.EnvelopeId, body);

                // MultipartXML describes one part: the new temp record as template, the account
                // from RecordURL as entity, and OnlySPSUpload set.
                Assert.True(AutoMergePlugin.Common.MultiPartXml.TryLoad((string)outputs["MultipartXML"], out var multipart));
                var part = Assert.Single(multipart.Parts);
                Assert.Equal(temp.Id.ToString(), part.Template);
                Assert.Equal("account", part.EntityType);
                Assert.Equal(accountId.ToString(), part.EntityID);
                Assert.True(part.OnlySPSUpload);

                // A RecordURL without etn names no entity type, so the step fails.
                var error = Assert.Throws<InvalidPluginExecutionException>(() => host.Run(new GetDocuments(), new Dictionary<string, object>
                {
                    ["EnvelopeID"] = envelope.EnvelopeId,
                    ["RecordURL"] = "https://org/main.aspx?id=" + accountId
                }));
                Assert.Contains("RecordURL is invalid", error.Message);
            }
        }

        [Fact]
        public void Send_SendsEnvelopeAndRecordsIt()
        {
            using (var host = new DocuSignHost())
            {
                Guid accountId = host.Service.Create(new Entity("account"));
                // DocuSignCore is called directly with the account, the host's user and
                // pipe-separated signers; Send gets the id of the temp record that holds the
                // document and its anchors.
                var pluginData = new AutoMergePlugin.DocuSign.PluginData(host.Service) { UserId = host.UserId };
                var core = new AutoMergePlugin.DocuSign.DocuSignCore(pluginData, "account", accountId.ToString(), null, "Jane Doe|John Roe", "jane@example.com|john@example.com");

                string envelopeId = core.Send(host.TempId.ToString());

                var envelope = host.Account.Envelopes[envelopeId];
                // The envelope is sent at once. The routing orders 1 and 2 make the two signers
                // sign one after the other.
                Assert.Equal("sent", envelope.Status);
                Assert.Equal("Contract.txt", Assert.Single(envelope.Documents).Name);
                Assert.Equal(new[] { "Jane Doe", "John Roe" }, envelope.Recipients.Signers.Select(s => s.Name));
                Assert.Equal(new[] { "1", "2" }, envelope.Recipients.Signers.Select(s => s.RoutingOrder));
                Assert.Single(envelope.Recipients.Signers[0].Tabs.SignHereTabs);
                // The sender is the send-on-behalf-of user mapped to the CRM user, not the API
                // user of the configuration.
                Assert.Same(host.SendOnBehalfOf, envelope.Sender);

                // Sending leaves one post regarding the account and one docusign_status row that
                // holds the envelope id and the account.
                var post = Assert.Single(host.Service.RetrieveMultiple(new QueryExpression("post") { ColumnSet = new ColumnSet(true) }).Entities);
                Assert.Equal(accountId, post.GetAttributeValue<EntityReference>("regardingobjectid").Id);
                var status = Assert.Single(host.Service.RetrieveMultiple(new QueryExpression("docusign_status") { ColumnSet = new ColumnSet(true) }).Entities);
                Assert.Equal(envelopeId, status.GetAttributeValue<string>("docusign_envelopeid"));
                Assert.Equal(accountId, status.GetAttributeValue<EntityReference>("docusign_parent_accountid").Id);
            }
        }
    

        [Fact]
        public void Send_Rules()
        {
            using (var host = new DocuSignHost())
            {
                Guid accountId = host.Service.Create(new Entity("account"));
                // A static switch that stays set for the tests after this one; here it is turned
                // off before the calls below.
                ALVORIA.CrmDataProvider.PerfectCoding.Debugger.ThrowOnException = false;

                // A CRM user without a DocuSign user sends nothing, not even as the system account.
                var stranger = new AutoMergePlugin.DocuSign.PluginData(host.Service) { UserId = Guid.NewGuid() };
                // A random user id has no docusign_user row. Assert.Throws requires the thrown
                // type to be exactly Exception, and no envelope, not even a draft, is left in the
                // account.
                var core = new AutoMergePlugin.DocuSign.DocuSignCore(stranger, "account", accountId.ToString(), null, "Jane Doe", "jane@example.com");
                Assert.Throws<Exception>(() => core.Send(host.TempId.ToString()));
                Assert.Empty(host.Account.Envelopes);

                // A sign link that fails after sending still leaves the post and the status row.
                string twoInPerson = InPersonSigning.Replace("john@example.com", "jane@example.com");
                var pluginData = new AutoMergePlugin.DocuSign.PluginData(host.Service) { UserId = host.UserId };
                // Both in-person signees now share one address, so getting a sign link fails after
                // the envelope is sent. Send still returns the id, and the post and the status row
                // are still written.
                core = new AutoMergePlugin.DocuSign.DocuSignCore(pluginData, "account", accountId.ToString(), null, twoInPerson, null);
                string envelopeId = core.Send(host.TempId.ToString());

                Assert.Equal("sent", host.Account.Envelopes[envelopeId].Status);
                Assert.Single(host.Service.RetrieveMultiple(new QueryExpression("post")).Entities);
                Assert.Single(host.Service.RetrieveMultiple(new QueryExpression("docusign_status")).Entities);
            }
        }

        /// <summary>
        /// Returns the first trace line that holds the text, or null, so the assertions can check
        /// that such a line exists.
        /// </summary>
        private static string Traced(Host host, string text)
        {
            return host.Tracing.Lines.FirstOrDefault(l => l.Contains(text));
        }

        [Fact]
        public void LogInformations_TracesServiceAccountAndUser()
        {
            using (var host = new DocuSignHost())
            {
                // Routes the static debug tracing to this host's tracing service and turns
                // debugging on, with exceptions thrown.
                DravaTix.CodeCompatibility.TraceDebugger.TracingService = host.Tracing;
                ALVORIA.CrmDataProvider.PerfectCoding.Debugger.DebuggingIsActive = true;
                ALVORIA.CrmDataProvider.PerfectCoding.Debugger.ThrowOnException = true;

                // With a null second argument, LogInformations reads the account and user settings
                // of the configuration's system sender and traces them in one DocuSign Infos line.
                AutoMergePlugin.DocuSign.DocuSignCore.LogInformations(host.Service, null);

                Assert.NotNull(Traced(host, "|StartBlock__|LogInformations"));
                Assert.NotNull(Traced(host, "|StartBlock__|ReadDocuSignInfos"));
                string infos = Traced(host, "DocuSign Infos:");
                Assert.Contains("BuildVersion: stand-in", infos);
                Assert.Contains("class AccountSettingsInformation", infos);
                Assert.Contains("User Settings for: " + host.Sender.UserId, infos);
                Assert.Contains("CanSendEnvelope: true", infos);
            }
        }

        [Fact]
        public void ActivateDebugging_TracesStepMembersByMethodName()
        {
            using (var host = new DocuSignHost())
            {
                // The DebugActive input turns debugging on for this step without setting the
                // static switches. Each trace line carries the name of the method that wrote it.
                var inputs = UpdateInputs(host, host.Draft());
                inputs["DebugActive"] = true;
                host.Run(new UpdateEnvelope(), inputs);

                Assert.NotNull(Traced(host, "UpdateEnvelope: activate Debugging"));
                Assert.NotNull(Traced(host, "|StartBlock__|ReadFromWorkingItem"));
                Assert.NotNull(Traced(host, "|StartBlock__|CreateConnection"));
                Assert.NotNull(Traced(host, "|EndBlock____|CreateConnection|FINISH CreateConnection"));
                Assert.NotNull(Traced(host, "|Information_|LoadAnchorText|AnchortText:"));
                // StartMemberDebugging itself writes no start block.
                Assert.Null(Traced(host, "|StartBlock__|StartMemberDebugging"));
                Assert.NotNull(Traced(host, "|StartBlock__|LoadSigners |LoadSigners|"));
            }
        }

        [Fact]
        public void Tracing_Rules()
        {
            // A send-on-behalf-of user that may not send: the retry without it and its permission profile.
            using (var host = new DocuSignHost(senderMayNotSend: true))
            {
                DravaTix.CodeCompatibility.TraceDebugger.TracingService = host.Tracing;
                ALVORIA.CrmDataProvider.PerfectCoding.Debugger.DebuggingIsActive = true;
                ALVORIA.CrmDataProvider.PerfectCoding.Debugger.ThrowOnException = true;

                // The send-on-behalf-of user may not send, so reading the infos tries again
                // without that user and traces the issue and a count of 2 permission profiles.
                AutoMergePlugin.DocuSign.DocuSignCore.LogInformations(host.Service, null);

                Assert.NotNull(Traced(host, "|ReadDocuSignInfos|try again without sobo user"));
                Assert.NotNull(Traced(host, "Issue found: AllowEnvelopeSending = false"));
                Assert.Contains("permission Infos: 2", Traced(host, "DocuSign Infos:"));
            }

            // The Debug settings key switches debugging on too, and errors are traced.
            using (var host = new DocuSignHost())
            {
                // A settings record named AutoMerge with a Debug key set to true turns debugging
                // on without the DebugActive input.
                Guid settings = host.Service.Create(new Entity("alvoria_belmetix_settings") { ["alvoria_name"] = "AutoMerge" });
                host.Service.Create(new Entity("alvoria_belmetix_key")
                {
                    ["alvoria_name"] = "Debug",
                    ["alvoria_keyvalue"] = "true",
                    ["alvoria_belmetix_settingsid"] = new EntityReference("alvoria_belmetix_settings", settings)
                });
                // An EnvelopeID that matches no envelope makes AddDocument fail with an
                // ApiException, which is traced as an error before the step throws.
                var inputs = new Dictionary<string, object> { ["EnvelopeID"] = "unknown", ["WorkingItem"] = host.Primary };
                Assert.Throws<InvalidPluginExecutionException>(() => host.Run(new UpdateEnvelope(), inputs));

                Assert.NotNull(Traced(host, "UpdateEnvelope: activate Debugging by SettingsKey"));
                Assert.NotNull(Traced(host, "|Error_______|AddDocument|StartOfException DocuSign.eSign.Client.ApiException"));
            }
        }
    }
}

/*
 * Builds a CRM host for the DocuSign steps: a local DocuSign server with one account and two
 * users, plus the CRM records the steps read, linked so that a step can go from the primary
 * working item to the temp record, its note and the account configuration. The server starts when
 * its field is initialized, so its URL is ready when the constructor body needs it, and Dispose
 * stops it. The parameters let a test change the signers, the document text, the anchor
 * definitions and whether the send-on-behalf-of user may send.
 */
using System;
using System.Security.Cryptography;
using System.Text;
using DocuSign.eSign.Extension;
using DocuSignService;
using Microsoft.Xrm.Sdk;

namespace DravaTix.Tests
{
    /// <summary>
    /// A CRM host whose DocuSign configuration points at the DocuSign stand-in, with the records
    /// the steps read: the configuration, the user, the temp record with the document and its
    /// properties, and the working item that is the primary record.
    /// </summary>
    internal sealed class DocuSignHost : Host, IDisposable
    {
        public readonly DocuSignServer DocuSign = new DocuSignServer().Start();
        public readonly Account Account;
        public readonly DocuSignService.User Sender;
        public readonly DocuSignService.User SendOnBehalfOf;
        public readonly Guid TempId;

        /// <summary>
        /// The DocuSign1 property of the temp record, a comma-separated list of tab definitions.
        /// The tests read one sign-here tab anchored on &lt;&lt;Sig1&gt;&gt; and one text tab
        /// labelled Amount from it, so the default document holds both placeholders.
        /// </summary>
        public const string Anchors = ",signature|Sig1|||||||1|0,text|Amount|Arial|Size10||||   |1|0||||||1.234¶50";

        public DocuSignHost(string signNames = "Jane Doe", string signEmails = "jane@example.com", bool senderMayNotSend = false,
            string document = "Please sign: <<Sig1>> Amount: <<Amount>>", string anchors = Anchors)
            : base("alvoria_automergeworkingitems")
        {
            Account = DocuSign.AddAccount("1001", "Test Account");
            // The password holds a quote and a backslash, characters that have to be escaped
            // wherever it is put into JSON or XML.
            Sender = Account.AddUser("api@example.com", "p@ss\"w\\rd", "API User");
            SendOnBehalfOf = Account.AddUser("sender@example.com", "other", "Sales Sender", !senderMayNotSend);

            // The key is stored beside the encrypted password so that whatever reads the
            // configuration can decrypt it; Init has to run before Encrypt.
            string key = new CryptoKey(Aes.Create()).GenerateNewKey();
            var crypto = new Crypto(Aes.Create());
            crypto.Init(key);
            Service.Create(new Entity("docusign_accountconfiguration")
            {
                ["docusign_server"] = DocuSign.RestApiUrl + "/v2",
                ["docusign_systemsenduserid"] = Sender.UserId,
                ["docusign_systemsendaccountid"] = Account.AccountIdGuid,
                ["docusign_loginpasswordencrypted"] = crypto.Encrypt(Sender.Password),
                ["docusign_encryptionkey"] = key,
                ["docusign_emailsubject"] = "Please sign",
                ["docusign_emailbody"] = "Body"
            });
            Service.Create(new Entity("systemuser", UserId) { ["fullname"] = "Crm User" });
            // Maps the host's CRM user to the send-on-behalf-of DocuSign user; Send_Rules shows
            // that a CRM user without such a row sends nothing.
            Service.Create(new Entity("docusign_user")
            {
                ["docusign_systemuser"] = new EntityReference("systemuser", UserId),
                ["docusign_docusignid"] = SendOnBehalfOf.Email,
                ["docusign_docusignuserid"] = SendOnBehalfOf.UserId
            });

            TempId = Service.Create(new Entity("alvoria_belmetixtemp")
            {
                ["alvoria_documentproperty"] = "<Properties><WordMailMergeSubjectValue>Service contract</WordMailMergeSubjectValue><DocuSign1>"
                    + anchors + "</DocuSign1></Properties>"
            });
            Service.Create(new Entity("annotation")
            {
                ["objectid"] = new EntityReference("alvoria_belmetixtemp", TempId),
                ["isdocument"] = true,
                ["filename"] = "Contract.txt",
                ["mimetype"] = "text/plain",
                ["documentbody"] = Convert.ToBase64String(Encoding.UTF8.GetBytes(document))
            });
            // Points the primary working item at the signers and the temp record. Names and
            // addresses are pipe-separated lists, or the names hold a <Signing> XML and the
            // addresses are null.
            Service.Update(new Entity("alvoria_automergeworkingitems", Context.PrimaryEntityId)
            {
                ["alvoria_signname"] = signNames,
                ["alvoria_signemail"] = signEmails,
                ["alvoria_documentguid_signid"] = new EntityReference("alvoria_belmetixtemp", TempId)
            });
        }

        /// <summary>A draft envelope, as DocuSign's own action creates it for a record.</summary>
        public Envelope Draft()
        {
            // Registered in the account under its own id, so the steps can find it through the
            // EnvelopeID input.
            var envelope = new Envelope { Status = "created", Sender = SendOnBehalfOf };
            Account.Envelopes[envelope.EnvelopeId] = envelope;
            return envelope;
        }

        public void Dispose()
        {
            DocuSign.Dispose();
        }
    }
}

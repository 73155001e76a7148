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
        private static IDictionary<string, object> UpdateInputs(DocuSignHost host, Envelope envelope)
        {
            return new Dictionary<string, object>
            {
                ["EnvelopeID"] = envelope.EnvelopeId,
                ["WorkingItem"] = host.Primary
            };
        }

        [Fact]
        public void UpdateEnvelope_PutsDocumentRecipientsAndTabsIntoDraft()
        {
            using (var host = new DocuSignHost("Jane Doe|John Roe", "jane@example.com|john@example.com"))
            {
                var envelope = host.Draft();

                var outputs = host.Run(new UpdateEnvelope(), UpdateInputs(host, envelope));

                Assert.False((bool)outputs["InPersonSign"]);
                Assert.Equal("Contract", envelope.EmailSubject);
                var document = Assert.Single(envelope.Documents);
                Assert.Equal("Contract.txt", document.Name);
                Assert.StartsWith("Please sign: <<Sig1>>", Encoding.UTF8.GetString(document.Bytes));
                Assert.Equal(new[] { "jane@example.com", "john@example.com" }, envelope.Recipients.Signers.Select(s => s.Email));
                var tabs = envelope.Recipients.Signers[0].Tabs;
                Assert.Equal("<<Sig1>>", Assert.Single(tabs.SignHereTabs).AnchorString);
                Assert.Equal("1.234,50", Assert.Single(tabs.TextTabs).Value);
                Assert.Null(envelope.Recipients.Signers[1].Tabs);
            }
        }
    }
}

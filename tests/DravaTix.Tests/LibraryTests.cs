/*
 * Tests library code that runs without a host. The tests cover a MultiPartXml round trip through
 * XML, the Crypto round trip under one key, and the RestSharp authenticators. The other tests turn
 * pipe-separated anchor strings into DocuSign tabs through DocuSignFieldREST. AddAnchors feeds
 * every anchor into one shared Tabs object, so each test asserts on which tab list an anchor ends
 * up in and what it sets there.
 */
using System;
using System.Linq;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using AutoMergePlugin.Common;
using DocuSign.eSign.Extension;
using DocuSign.eSign.Model;
using DocxCreator.MergeFields;
using RestSharp;
using Xunit;

namespace DravaTix.Tests
{
    /// <summary>
    /// The library jobs that need no host: multipart XML, the password encryption, the
    /// DocuSign anchors turned into tabs and the RestSharp authenticators.
    /// </summary>
    public class LibraryTests
    {
        [Fact]
        public void MultiPartXml_RoundTripsPartsAndFlags()
        {
            var template = Guid.NewGuid();
            var note = Guid.NewGuid();
            var record = Guid.NewGuid().ToString();
            var mpx = new MultiPartXml { ConvertToPDF = true, SaveToSharePoint = false };
            // The first part is a template for an account record and the second a note; only the
            // first part gets OnlySPSUpload set, so the test can check that the flag belongs to
            // each part.
            mpx.AppendTemplate(template, "account", record);
            mpx.AppendNote("2", note);
            mpx.Parts[0].OnlySPSUpload = true;

            // The ToXml output is wrapped in a <doc> root, and this wrapped form is what TryLoad
            // and XmlToObject are given below.
            string xml = "<doc>" + mpx.ToXml() + "</doc>";

            Assert.True(MultiPartXml.TryLoad(xml, out MultiPartXml loaded));
            Assert.True(loaded.ConvertToPDF);
            Assert.False(loaded.SaveToSharePoint);
            Assert.Equal(2, loaded.Parts.Count);
            Assert.Equal(template.ToString(), loaded.Parts[0].Template);
            Assert.Equal("account", loaded.Parts[0].EntityType);
            Assert.Equal(record, loaded.Parts[0].EntityID);
            Assert.True(loaded.Parts[0].OnlySPSUpload);
            Assert.Equal(note.ToString(), loaded.Parts[1].Note);
            Assert.False(loaded.Parts[1].OnlySPSUpload);
            Assert.Equal(template.ToString(), MultiPartXml.XmlToObject(xml).Parts[0].Template);

            // Both a pipe-separated string and an XML document without the multipart content must
            // fail to load through the single-argument TryLoad.
            Assert.False(MultiPartXml.TryLoad("|account|" + record));
            Assert.False(MultiPartXml.TryLoad("<doc><nomultipart/></doc>"));
        }

        [Fact]
        public void Crypto_DecryptsWithTheSameKeyOnly()
        {
            // One generated key initialises two separate Crypto instances, so the round trip shows
            // that the key alone, not instance state, decides the result.
            string key = new CryptoKey(Aes.Create()).GenerateNewKey();
            var crypto = new Crypto(Aes.Create());
            crypto.Init(key);
            string encrypted = crypto.Encrypt("s3cret-Password");

            Assert.NotEqual("s3cret-Password", encrypted);
            var again = new Crypto(Aes.Create());
            again.Init(key);
            Assert.Equal("s3cret-Password", again.Decrypt(encrypted));

            // Non-ASCII characters must survive encryption and decryption unchanged.
            Assert.Equal("Pässwört-Ñ", again.Decrypt(crypto.Encrypt("Pässwört-Ñ")));

            var other = new Crypto(Aes.Create());
            other.Init(new CryptoKey(Aes.Create()).GenerateNewKey());
            // With a different key, Decrypt is expected to return a string other than the
            // plaintext rather than throw, since a throw would fail the test.
            Assert.NotEqual("s3cret-Password", other.Decrypt(encrypted));
        }

        /// <summary>type|name|font|size|color|x|y|style|required|signer|order|limit|hide|fixed|collab|value|relX|relY|width|height|group|validation|nopaylines|paytext</summary>
        private static Tabs AddAnchors(params string[] anchors)
        {
            // Every anchor gets a DS-prefixed dummy merge field on document 1, page 1, and is
            // added with gateway "gateway-1" and currency "EUR"; the payment test checks these two
            // values.
            var tabs = new Tabs();
            foreach (string anchor in anchors)
            {
                var field = new DocuSignFieldREST(DummyMergeField.CreateWithDSPraefix(anchor)) { DocumentId = 1, PageNumber = 1 };
                field.AddToTabs(tabs, "gateway-1", "EUR");
            }
            return tabs;
        }

        [Fact]
        public void Anchors_FieldTypeChoosesTabListAndLabel()
        {
            // The fields follow the order in the summary above. For Street, x=1, y=2, style "B  "
            // gives Bold "true", required 0 gives "false", limit 20 and value "Main Road". Amount
            // has "numbers" in field 22 (validation), which puts it in NumberTabs. The "\\r\\n" in
            // the note is a literal backslash pair, and the unknown type adds no tab at all.
            Tabs tabs = AddAnchors(
                "signature|Sig1|Arial|Size12|Red|10|-5|B  |1|0",
                "text|Street|Arial|Size10|Black|1|2|B  |0|0||20||||Main Road",
                "text|Amount|||||||1|0||||||||||||numbers",
                "note|Remark|||||||1|0||||||Hello\\r\\nWorld",
                "date|Signed",
                "fullname|Name",
                "cb|Agree",
                "unknown|Ignored");

            var sign = Assert.Single(tabs.SignHereTabs);
            Assert.Equal("<<Sig1>>", sign.AnchorString);

            var text = Assert.Single(tabs.TextTabs);
            // Text and note labels get a literal backslash-asterisk prefix, and the anchor string
            // is the name inside double angle brackets.
            Assert.Equal("\\*Street", text.TabLabel);
            Assert.Equal("<<Street>>", text.AnchorString);
            Assert.Equal("1", text.AnchorXOffset);
            Assert.Equal("2", text.AnchorYOffset);
            Assert.Equal("Arial", text.Font);
            Assert.Equal("Size10", text.FontSize);
            Assert.Equal("true", text.Bold);
            Assert.Equal("20", text.MaxLength);
            Assert.Equal("Main Road", text.Value);
            Assert.Equal("false", text.Required);

            var number = Assert.Single(tabs.NumberTabs);
            Assert.Equal("<<Amount>>", number.AnchorString);

            var note = Assert.Single(tabs.NoteTabs);
            Assert.Equal("\\*Remark", note.TabLabel);
            Assert.Equal("Hello" + Environment.NewLine + "World", note.Value);

            Assert.Single(tabs.DateSignedTabs);
            Assert.Single(tabs.FullNameTabs);
            Assert.Single(tabs.CheckboxTabs);

            // A doubled dot stands for the decimal mark in positions and sizes.
            var placed = Assert.Single(AddAnchors("text|Box|||||||1|0||||||v|10..6|20|100..5|30").TextTabs);
            Assert.Equal("11", placed.XPosition);
            Assert.Equal("100", placed.Width);
        }

        [Fact]
        public void Anchors_PaymentAddsFormulaTabs()
        {
            // Field 16 holds the formula "[Price]*2". Field 23 is "1" and field 24 is "Order", and
            // these two give the payment its single line item named Order.
            Tabs withLines = AddAnchors("paysum|Total|||||||1|0||||||[Price]*2|||||||1|Order");

            Assert.Equal(2, withLines.FormulaTabs.Count);
            Assert.Equal("Total", withLines.FormulaTabs[0].TabLabel);
            Assert.Equal("[Price]*2", withLines.FormulaTabs[0].Formula);
            Assert.Equal("<<Total>>", withLines.FormulaTabs[0].AnchorString);
            var payment = withLines.FormulaTabs[1];
            Assert.Equal("payment", payment.TabLabel);
            // The payment tab is a second formula tab whose formula multiplies the sum field's
            // label, in brackets, by 100.
            Assert.Equal("([Total]) * 100", payment.Formula);
            Assert.Equal("gateway-1", payment.PaymentDetails.GatewayAccountId);
            Assert.Equal("EUR", payment.PaymentDetails.CurrencyCode);
            Assert.Equal("Total", payment.PaymentDetails.LineItems.Single().AmountReference);
            Assert.Equal("Order", payment.PaymentDetails.LineItems.Single().Name);

            Tabs withoutLines = AddAnchors("paysum|Total|||||||1|0||||||[Price]*2");
            // Without fields 23 and 24 the payment formula tab is still added next to nothing
            // else: only one formula tab comes out.
            Assert.Equal("payment", Assert.Single(withoutLines.FormulaTabs).TabLabel);

            // With no formula at all, no formula tab is added and the list stays null.
            Assert.Null(AddAnchors("paysum|Total").FormulaTabs);
        }

        [Fact]
        public void Anchors_RadioButtonsMergeByGroupName()
        {
            // Field 21 is the group name. The first two radios share "Answer", and the third has
            // no group.
            Tabs tabs = AddAnchors(
                "rb|Yes|||||||1|0||||||yes|||||Answer",
                "rb|No|||||||1|0||||||no|||||Answer",
                "rb|Other|||||||1|0||||||x");

            Assert.Equal(2, tabs.RadioGroupTabs.Count);
            var answer = tabs.RadioGroupTabs[0];
            Assert.Equal("Answer", answer.GroupName);
            // Groups keep their first-seen order, and the radios inside a group keep the order of
            // their anchors.
            Assert.Equal(new[] { "yes", "no" }, answer.Radios.Select(r => r.Value));
            Assert.Equal("<<No>>", answer.Radios[1].AnchorString);
            // A radio without a group gets a generated group name of its own.
            Assert.Equal("RBGroup000", tabs.RadioGroupTabs[1].GroupName);
        }

        [Fact]
        public void Authenticators_AddBasicHeaderUnlessPresentAndSetNtlmCredentials()
        {
            var client = new RestClient();
            var request = new RestRequest();
            new HttpBasicAuthenticator("alice", "s3cret").Authenticate(client, request);
            var header = Assert.Single(request.Parameters);
            Assert.Equal("Authorization", header.Name);
            Assert.Equal(ParameterType.HttpHeader, header.Type);
            // The header value is "Basic " plus the Base64 of the UTF-8 bytes of "user:password".
            Assert.Equal("Basic " + Convert.ToBase64String(Encoding.UTF8.GetBytes("alice:s3cret")), header.Value);

            var own = new RestRequest();
            own.AddHeader("authorization", "Bearer token");
            // The existing header uses lowercase "authorization", so the check for a present
            // header ignores case: no second header is added and the Bearer value stays.
            new HttpBasicAuthenticator("alice", "s3cret").Authenticate(client, own);
            Assert.Equal("Bearer token", Assert.Single(own.Parameters).Value);

            var ntlm = new RestRequest();
            new NtlmAuthenticator("carol", "pw").Authenticate(client, ntlm);
            // The NTLM authenticator sets the request's credentials, which must return the user
            // and password for the NTLM scheme.
            NetworkCredential credential = ntlm.Credentials.GetCredential(new Uri("http://localhost/"), "NTLM");
            Assert.Equal("carol", credential.UserName);
            Assert.Equal("pw", credential.Password);
        }
    }
}

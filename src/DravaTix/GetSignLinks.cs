/*
 * Fetches the signing links of a DocuSign envelope as a workflow step and returns them as XML.
 * ExecuteInternal takes the first comma-separated envelope ID and asks the DocuSignCore instance
 * from GetDocuCore for its sign links. It then copies that instance's DirectLinksXML into the
 * output. Failures are logged with the envelope list and connection details and rethrown as
 * InvalidPluginExecutionException, with DocuSign API error codes mapped to fixed messages.
 */
using Microsoft.Crm.Sdk.Messages;
using Microsoft.Xrm.Sdk;
using Microsoft.Xrm.Sdk.Messages;
using Microsoft.Xrm.Sdk.Query;
using Microsoft.Xrm.Sdk.Workflow;
using System;
using System.Activities;
using System.IO;
using System.Linq;

namespace DravaTix
{
    public class GetSignLinks : DravaTix.Internal.CodeActivityBase
    {
        #region Custom Activity Input Output

        /// <summary>
        /// Null is rejected; a comma-separated list is accepted, but only its first ID is used.
        /// </summary>
        [Input("Envelope ID")]
        [Default("")]
        [RequiredArgument]
        public InArgument<string> EnvelopeID { get; set; }

        /// <summary>
        /// Read and written to the debug log together with the envelope list.
        /// </summary>
        [Input("InPerson Signing")]
        [Default("false")]
        public InArgument<bool> InPersonSign { get; set; }

        /// <summary>
        /// Filled from DirectLinksXML after GetSignLinks has run on the same DocuSignCore instance.
        /// </summary>
        [Output("Direct Links XML")]
        public OutArgument<string> DirectLinks { get; set; }

        #endregion

        #region Overrides

        protected override string GetClassName()
        {
            return "GetSignLinks";
        }

        protected override void ExecuteInternal()
        {
            AutoMergePlugin.DocuSign.DocuSignCore docucore = null;
            string[] envelopeIds = null;
            string envelopesValue = null;
            bool inPersonSign = false;

            try
            {
                if (EnvelopeID.Get(Context) == null) { throw new InvalidDataException("EnvelopeID is not available"); }
                envelopesValue = EnvelopeID.Get(Context);
                inPersonSign = InPersonSign.Get(Context);

                WriteDebug("envelopesValue: {0}, inPersonSign: {1}", envelopesValue, inPersonSign);

                // Example: "e1,e2" yields two entries, and only "e1" is requested; an empty input
                // yields one empty ID.
                envelopeIds = envelopesValue.Split(',');
                docucore = GetDocuCore();

                WriteDebug("get sign links.. ");
                // The second argument is passed as null.
                docucore.GetSignLinks(envelopeIds[0], null);

                WriteDebug("set sign links output.. ");
                // DirectLinksXML is read from the same DocuSignCore instance right after
                // GetSignLinks returns.
                DirectLinks.Set(Context, docucore.DirectLinksXML);
            }
            catch (Exception ex)
            {
                // The prefix here is a fixed string rather than the result of GetClassName().
                string errMsg = "GetSignLinks-Error:";
                string srvMssg = null;

                ActivateDebugging();

                if (!string.IsNullOrEmpty(envelopesValue))
                {
                    WriteDebug("envelopesValue: {0}", envelopesValue);
                }

                if (docucore != null)
                {
                    WriteDebug(docucore.GetConnectionDetails());
                }

                WriteError(ex);

                if (ex != null && !string.IsNullOrEmpty(ex.Message))
                {
                    // A case-insensitive "nice message{" prefix marks text meant for the user. The
                    // 13-character prefix and the last character are cut, so "Nice message{Try
                    // later}" becomes "Try later".
                    if (ex.Message.ToLower().StartsWith("nice message{"))
                    {
                        srvMssg = ex.Message;
                        srvMssg = srvMssg.Substring(13, srvMssg.Length - 14);
                        throw new InvalidPluginExecutionException(srvMssg);
                    }
                }

                // Only DocuSign ApiException messages are checked against the known codes, and the
                // first code contained picks the fixed message. Other exceptions fall through to
                // the generic rethrow with the "GetSignLinks-Error:" prefix.
                if (ex is DocuSign.eSign.Client.ApiException)
                {
                    srvMssg = ex.Message;

                    if (!string.IsNullOrEmpty(srvMssg) && srvMssg.Contains("HOURLY_APIINVOCATION_LIMIT_EXCEEDED"))
                    {
                        WriteDebug("DocuSign - Error: The maximum number of hourly API invocations has been exceeded.");
                        throw new InvalidPluginExecutionException("Error while executing Action. DocuSign - Error: The maximum number of hourly API invocations has been exceeded.");
                    }

                    if (!string.IsNullOrEmpty(srvMssg) && srvMssg.Contains("USER_LACKS_MEMBERSHIP"))
                    {
                        WriteDebug("DocuSign - Error: The UserID does not have a valid membership in this Account.");
                        throw new InvalidPluginExecutionException("Error while executing Action. DocuSign - Error: The UserID does not have a valid membership in this Account.");
                    }

                    if (!string.IsNullOrEmpty(srvMssg) && srvMssg.Contains("ACCOUNT_HAS_BEEN_SUSPENDED"))
                    {
                        WriteDebug("DocuSign - Error: The specified Account is suspended. Inner execption: " + srvMssg);
                        throw new InvalidPluginExecutionException("Error while executing Action. DocuSign - Error: The specified Account is suspended. See inner execption for more details.");
                    }

                    if (!string.IsNullOrEmpty(srvMssg) && srvMssg.Contains("ENVELOPE_DOES_NOT_EXIST"))
                    {
                        WriteDebug("DocuSign - Error: The envelope specified either does not exist or you have no rights to it.");
                        throw new InvalidPluginExecutionException("DocuSign - Error: The envelope specified either does not exist or you have no rights to it.");
                    }
                }

                throw new InvalidPluginExecutionException(errMsg + ex.Message);
            }
        }

        #endregion
    }
}

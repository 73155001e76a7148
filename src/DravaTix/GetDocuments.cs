/*
 * Downloads the documents of a DocuSign envelope onto a Dynamics record as a workflow step.
 * ExecuteInternal reads the envelope ID and the record URL, and resolves the URL to an entity
 * reference through GetRecordFromUrl. When PrepareAMWI is set, it swaps that target for a new
 * alvoria_belmetixtemp record and emits a multipart XML that ties the temp record back to the
 * original. The DocuSignCore instance from GetDocuCore then fetches the first listed envelope onto
 * whichever record is the target. Failures are logged with the envelope and record details and
 * rethrown as InvalidPluginExecutionException, and a few DocuSign API error codes are mapped to
 * fixed messages.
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
    public class GetDocuments : DravaTix.Internal.CodeActivityBase
    {
        #region Custom Activity Input Output

        /// <summary>
        /// May hold several IDs separated by commas, but only the first is fetched. A null value
        /// stops the step before any work. An empty string passes that check and splits into a
        /// single empty ID.
        /// </summary>
        [Input("Envelope ID")]
        [Default("")]
        [RequiredArgument]
        public InArgument<string> EnvelopeID { get; set; }

        [Input("Dynamic Record URL")]
        [RequiredArgument]
        public InArgument<string> RecordURL { get; set; }

        /// <summary>
        /// When true, documents are stored on a newly created temp record instead of the record
        /// from the URL, and both outputs below are filled.
        /// </summary>
        [Input("Prepare AutoMergeWorkingItem")]
        [Default("false")]
        public InArgument<bool> PrepareAMWI { get; set; }

        [Input("Include certificate")]
        [Default("false")]
        public InArgument<bool> IncludeCertificate { get; set; }

        /// <summary>
        /// Set only on the PrepareAMWI path, where it references the temp record that receives the
        /// documents.
        /// </summary>
        [Output("Temp Record with document")]
        [ReferenceTarget("alvoria_belmetixtemp")]
        public OutArgument<EntityReference> TempRecordSave { get; set; }

        /// <summary>
        /// Set only on the PrepareAMWI path: the multipart XML of one template part, wrapped in a
        /// doc element.
        /// </summary>
        [Output("Multipart Xml")]
        public OutArgument<string> MultipartXML { get; set; }

        #endregion

        #region Overrides

        protected override string GetClassName()
        {
            return "GetDocuments";
        }

        /// <summary>
        /// Gets the entity reference from an URL
        /// </summary>
        /// <param name="recordURL"></param>
        /// <returns></returns>
        private EntityReference GetRecordFromUrl(string recordURL)
        {
            string idString = null;

            if (!ValidateRecordURL(recordURL))
                throw new InvalidDataException("RecordURL is invalid. RecordURL:" + recordURL);

            // ParseRecordURL yields the record ID as Item1 and the entity logical name as Item2.
            // The ID must parse as a Guid, or the Guid constructor below throws a FormatException.
            Tuple<string, string> urlitems = ParseRecordURL(recordURL);
            idString = urlitems.Item1;

            return new EntityReference(urlitems.Item2, new Guid(idString));
        }

        protected override void ExecuteInternal()
        {
            AutoMergePlugin.DocuSign.DocuSignCore docucore = null;
            CreateResponse cr = null;
            EntityReference envelopeTarget = null;
            EntityReference savedDocTarget = null;
            string[] envelopeIds = null;
            string envelopesValue = null;
            string recordURL = null;
            bool prepareAMWI = false;
            bool includeCertificate = false;

            try
            {
                // Only null is rejected for either input here; the shape of RecordURL is checked
                // separately further down.
                if (EnvelopeID.Get(Context) == null) { throw new InvalidDataException("EnvelopeID is not available"); }
                if (RecordURL.Get(Context) == null) { throw new InvalidDataException("RecordURL is not available"); }
                prepareAMWI = PrepareAMWI.Get(Context);
                includeCertificate = IncludeCertificate.Get(Context);

                envelopesValue = EnvelopeID.Get(Context);
                recordURL = RecordURL.Get(Context);

                if (!ValidateRecordURL(recordURL))
                    throw new InvalidDataException("RecordURL is invalid. RecordURL:" + recordURL);

                // get dynamic entity
                envelopeTarget = GetRecordFromUrl(recordURL);

                WriteDebug("envelopesValue: {0}, name {1}, id:{2}", envelopesValue, envelopeTarget.LogicalName, envelopeTarget.Id);

                // The temp record is created first because its new ID (cr.id) is needed both for
                // the multipart template and as the new document target.
                if (prepareAMWI == true)
                {
                    Entity newTempRecord = new Entity();
                    newTempRecord.LogicalName = "alvoria_belmetixtemp";
                    newTempRecord.Attributes.Add("alvoria_name", "Save DocuSign Doc");
                    newTempRecord.Attributes.Add("alvoria_value", "");
                    CreateRequest createReq = new CreateRequest();
                    createReq.Target = newTempRecord;

                    WriteDebug("before create");
                    cr = (CreateResponse)Service.Execute(createReq);
                    WriteDebug("after create");

                    savedDocTarget = envelopeTarget;

                    if (savedDocTarget != null)
                    {
                        AutoMergePlugin.Common.MultiPartXml mpx = new AutoMergePlugin.Common.MultiPartXml();
                        mpx.SaveToSharePoint = false;
                        // The template pairs the temp record ID with the original record's entity
                        // name and ID, so the XML carries both ends of the save.
                        mpx.AppendTemplate(cr.id, savedDocTarget.LogicalName, savedDocTarget.Id.ToString());
                        // Only one template was appended, so Parts[0] is that part; its
                        // OnlySPSUpload flag is set while SaveToSharePoint is off for the whole
                        // document.
                        mpx.Parts[0].OnlySPSUpload = true;

                        WriteDebug("update AMWI");
                        TempRecordSave.Set(Context, new EntityReference(newTempRecord.LogicalName, cr.id));
                        MultipartXML.Set(Context, "<doc>" + mpx.ToXml() + "</doc>");
                    }

                    WriteDebug("change the reference to the temp record");
                    // From here on the documents go to the temp record, not to the record named in
                    // the URL.
                    envelopeTarget = new EntityReference(newTempRecord.LogicalName, cr.id);
                }

                // Example: "abc,def" splits into two IDs, but only "abc" is passed to GetDocuments
                // below.
                envelopeIds = envelopesValue.Split(',');
                docucore = GetDocuCore();

                WriteDebug("get documents.. ");
                // The target's entity name and ID are passed as strings, and the certificate flag
                // is passed through unchanged.
                docucore.GetDocuments(envelopeIds[0], envelopeTarget.LogicalName, envelopeTarget.Id.ToString(), includeCertificate);
                WriteDebug("end.. ");
            }
            catch (Exception ex)
            {
                string errMsg = GetClassName() + "-Error:";
                string srvMssg = null;
                string connectionDetails = null;

                // Debugging is activated before the context details and the error are written, so
                // the writes below follow it.
                ActivateDebugging();

                // connectionDetails collects only the values that were set before the failure. If
                // the record was never resolved, it holds just the envelope list.
                if (!string.IsNullOrEmpty(envelopesValue))
                {
                    connectionDetails = "envelopesValue: " + envelopesValue;
                }

                if (envelopeTarget != null)
                {
                    connectionDetails = connectionDetails + ", recordID: " + envelopeTarget.Id.ToString() + ", recordEntityName: " + envelopeTarget.LogicalName;
                }

                WriteDebug(connectionDetails);

                if (docucore != null)
                {
                    WriteDebug(docucore.GetConnectionDetails());
                }

                WriteError(ex);

                if (ex != null && !string.IsNullOrEmpty(ex.Message))
                {
                    // A message with the case-insensitive prefix "nice message{" is shown to the
                    // user as is. The 13-character prefix and the final character are stripped, so
                    // "Nice message{Bad input}" (23 characters) becomes Substring(13, 9), which is
                    // "Bad input".
                    if (ex.Message.ToLower().StartsWith("nice message{"))
                    {
                        srvMssg = ex.Message;
                        srvMssg = srvMssg.Substring(13, srvMssg.Length - 14);
                        throw new InvalidPluginExecutionException(srvMssg);
                    }
                }

                // DocuSign ApiException messages are matched by substring against known error
                // codes in this order. The first match decides the fixed message, and the raw text
                // reaches only the debug log, where it is written for the suspended-account case.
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

                // Anything unmatched, including non-API failures, surfaces with the class name
                // prefix, for example "GetDocuments-Error:" followed by the original message.
                throw new InvalidPluginExecutionException(errMsg + ex.Message);
            }
        }

        #endregion
    }
}

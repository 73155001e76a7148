/*
 * Workflow step that rebuilds an envelope's documents from an AutoMerge working item. After the
 * base class has initialized services for this run, ExecuteInternal checks the envelope ID and the
 * working item reference, then creates a DocuSignCore. It then runs four calls in a fixed order:
 * ReadFromWorkingItem yields the package ID, AddDocument yields resource data for the first
 * envelope ID, LoadAnchorText loads anchors for that package, and UpdateEnvelope applies the data.
 * A false return from any of these steps except LoadAnchorText stops the run, and exceptions are
 * traced and rethrown with an "Update-Error:" prefix.
 */
namespace DravaTix
{
    using System;
    using System.Activities;
    using System.IO;

    using AutoMergePlugin.DocuSign;

    using DravaTix.Internal;

    using DocuSign.eSign.Client;

    using Microsoft.Xrm.Sdk;
    using Microsoft.Xrm.Sdk.Workflow;

    public sealed class UpdateEnvelope : CodeActivityBase
    {
        #region Input Parameters

        /// <summary>
        /// Only the text before the first comma is used, so "A,B" updates envelope A.
        /// </summary>
        [Input("Envelope ID")]
        [Default("")]
        [RequiredArgument]
        public InArgument<string> EnvelopeID { get; set; }

        /// <summary>
        /// Must reference alvoria_automergeworkingitems with a non-empty ID; anything else stops
        /// the run.
        /// </summary>
        [Input("BELMETIX.com AutoMerge Working Item")]
        [ReferenceTarget("alvoria_automergeworkingitems")]
        [RequiredArgument]
        public InArgument<EntityReference> WorkingItem { get; set; }

        /// <summary>
        /// Copied into a static flag on DocuSignCore, so the setting is held by the type rather
        /// than by this core instance.
        /// </summary>
        [Input("Login fallback for SOBO")]
        [Default("false")]
        public InArgument<bool> LoginFallback { get; set; }

        #endregion

        #region Output Parameters

        /// <summary>
        /// Set from the core right after the working item is read, before any document work.
        /// </summary>
        [Output("InPerson Signing")]
        [Default("false")]
        public OutArgument<bool> InPersonSign { get; set; }

        #endregion

        #region Protected Methods

        /// <summary>
        /// Prefix for this step's trace lines.
        /// </summary>
        protected override string GetClassName()
        {
            return "UpdateEnvelope";
        }

        protected override void ExecuteInternal()
        {
            EntityReference workingItem = null;
            DocuSignCore docu = null;
            Guid workingItemId = Guid.Empty;
            Guid docuPackageId = Guid.Empty;
            string[] envelopesIDs = null;
            string envelopesValue = null;
            string resourceData = null;

            // Errors thrown inside this try, including the explicit
            // InvalidPluginExecutionExceptions, are caught below and wrapped again; a false
            // AddDocument, for example, ends as "Update-Error:Failed to AddDocument".
            try
            {
                // check input parameters
                if (this.EnvelopeID.Get(this.Context) == null)
                {
                    // A null ID is rejected, but an empty string passes and splits into one empty
                    // entry.
                    throw new InvalidDataException("EnvelopeID is not available");
                }

                envelopesValue = this.EnvelopeID.Get(this.Context);

                this.WriteDebug("envelopesValue: {0}", envelopesValue);

                // it's working with the first ID in the List
                envelopesIDs = envelopesValue.Split(',');

                // WorkingItem
                workingItem = this.WorkingItem.Get(this.Context);

                if (workingItem != null)
                {
                    this.WriteDebug("WorkingItem.LogicalName: {0}, WorkingItem.Id: {1}", workingItem.LogicalName, workingItem.Id);

                    // An ordinal, case-sensitive comparison, so the logical name must match
                    // exactly.
                    if (workingItem.LogicalName != "alvoria_automergeworkingitems")
                    {
                        this.WriteDebug("WorkingItem.LogicalName != alvoria_automergeworkingitems - Value:" + workingItem.LogicalName);
                        throw new InvalidPluginExecutionException("The WorkingItem entity must be alvoria_automergeworkingitems, but it is " + workingItem.LogicalName + ".");
                    }

                    workingItemId = workingItem.Id;
                }
                else
                {
                    this.WriteDebug("WorkingItem is null");
                    throw new InvalidPluginExecutionException("Failed to retrieve the WorkingItem from context.");
                }

                // Rejects a reference whose ID is the empty GUID.
                if (workingItemId == Guid.Empty)
                {
                    this.WriteDebug("WorkingItemID is null");
                    throw new InvalidPluginExecutionException("WorkingItem ID = " + Guid.Empty.ToString());
                }

                var loginFallback = this.LoginFallback.Get(this.Context);

                // init DocuSignCore
                docu = this.GetDocuCore();
                DocuSignCore.TryLoginWithSOBOID2 = loginFallback;

                // get some infos from working item
                this.WriteDebug("ReadFromWorkingItem..");
                // docuPackageId starts empty and is filled through ref; the later steps use it, so
                // they run only when this call returns true.
                if (docu.ReadFromWorkingItem(workingItemId, ref docuPackageId))
                {
                    this.WriteDebug("Set InPerson..");
                    this.InPersonSign.Set(this.Context, docu.inPersonRequired);

                    this.WriteDebug("AddDocument..");
                    // resourceData comes back through out and feeds both of the following calls.
                    if (docu.AddDocument(envelopesIDs[0], docuPackageId, out resourceData))
                    {

                        this.WriteDebug("LoadAnchorText..");
                        // Its result is not checked, so the update runs in any case.
                        docu.LoadAnchorText(docuPackageId.ToString(), resourceData);

                        this.WriteDebug("UpdateEnvelope..");
                        if (docu.UpdateEnvelope(envelopesIDs[0], resourceData))
                        {
                            this.WriteDebug("Finished..");
                        }
                        else
                        {
                            this.WriteDebug("UpdateEnvelopeNew returned false");
                            throw new InvalidPluginExecutionException("Failed to UpdateEnvelope");
                        }
                    }
                    else
                    {
                        this.WriteDebug("AddDocument returned false");
                        throw new InvalidPluginExecutionException("Failed to AddDocument");
                    }

                }
                else
                {
                    this.WriteDebug("ReadFromWorkingItem returned false");
                    throw new InvalidPluginExecutionException("Failed to ReadFromWorkingItem.");
                }

            }
            catch (Exception ex)
            {
                string ErrorMsg = "Update-Error:";

                // Forces tracing on so that the inputs and the error below are written.
                this.ActivateDebugging();

                if (!string.IsNullOrEmpty(envelopesValue))
                {
                    this.WriteDebug("envelopesValue: {0}", envelopesValue);
                }

                if (workingItem != null)
                {
                    this.WriteDebug("WorkingItem.LogicalName: {0}, WorkingItem.Id: {1}", workingItem.LogicalName, workingItem.Id);
                }

                if (docu != null)
                {
                    this.WriteDebug(docu.GetConnectionDetails());
                }

                this.WriteError(ex);

                // ApiException only adds a marker, giving "Update-Error: Docu-Sign-Error:"
                // followed by the message.
                if (ex is ApiException)
                {
                    // nothing special yet
                    ErrorMsg += " Docu-Sign-Error:";
                }

                // most likely this will not be displayed to the user BUT it will be shown in an audit message
                throw new InvalidPluginExecutionException(ErrorMsg + ex.Message);
            }
        }
        #endregion
    }

}

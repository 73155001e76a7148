/*
 * Workflow step that reads one tagged field value from an envelope and exposes it as typed
 * outputs. The base class's Execute clones the activity, initializes services and then calls
 * ExecuteInternal on the clone, so Context and the culture properties used here are already bound
 * to this run. ExecuteInternal checks the inputs and sets neutral output defaults. It then picks a
 * culture from the Formatting input, asks DocuSignCore for the value under the first envelope ID,
 * and copies each typed part of the result that is present. Failures are traced with debugging
 * forced on and rethrown as InvalidPluginExecutionException, with some DocuSign messages reworded.
 */
namespace DravaTix
{
    using System;
    using System.Activities;
    using System.Globalization;
    using System.IO;

    using AutoMergePlugin.DocuSign;

    using DravaTix.Internal;

    using DocuSign.eSign.Client;

    using Microsoft.Xrm.Sdk;
    using Microsoft.Xrm.Sdk.Workflow;

    public sealed class GetFieldValue : CodeActivityBase
    {
        #region Input Parameters

        /// <summary>
        /// A comma-separated list is accepted, but only the part before the first comma is used, so
        /// "A,B" looks up envelope A.
        /// </summary>
        [Input("Envelope ID")]
        [Default("")]
        [RequiredArgument]
        public InArgument<string> EnvelopeID { get; set; }

        /// <summary>
        /// A null value aborts the run with an error; an empty string passes the check and is
        /// passed on unchanged.
        /// </summary>
        [Input("Data Label/Tag Label")]
        [Default("")]
        [RequiredArgument]
        public InArgument<string> DataLabel { get; set; }

        /// <summary>
        /// Chooses the parsing culture: USER or CRM in any letter case, a numeric culture ID such
        /// as 1031, or anything else, including empty or null, for culture 1033.
        /// </summary>
        [Input("Formatting")]
        [Default("")]
        public InArgument<string> UseFormat { get; set; }

        #endregion

        #region Output Parameters

        /// <summary>
        /// True only when DocuSignCore returned a result; it is reset to false at the start of each
        /// run.
        /// </summary>
        [Output("Value exists")]
        public OutArgument<bool> ValueExists { get; set; }

        [Output("Value as Boolean")]
        public OutArgument<bool> ValueBool { get; set; }

        [Output("Value is DateTime")]
        public OutArgument<bool> ValueIsDateTime { get; set; }

        /// <summary>
        /// Set to 1 January 1753 at the start of each run and replaced only by a result date that
        /// passes the year check.
        /// </summary>
        [Output("Value as DateTime")]
        [Default("01/01/1753")]
        public OutArgument<DateTime> ValueDate { get; set; }

        /// <summary>
        /// This and the typed outputs below are assigned only when the result carries a value of
        /// that type; otherwise the step leaves them unassigned.
        /// </summary>
        [Output("Value as Decimal")]
        public OutArgument<decimal> ValueDecimal { get; set; }

        [Output("Value as Double")]
        public OutArgument<double> ValueDouble { get; set; }

        [Output("Value as Money")]
        public OutArgument<Money> ValueMoney { get; set; }

        [Output("Value as Integer")]
        public OutArgument<int> ValueInteger { get; set; }

        [Output("Value as Text")]
        public OutArgument<string> ValueString { get; set; }

        #endregion

        #region Protected Methods

        /// <summary>
        /// Supplies the prefix that the base class puts on every trace line and on the start and
        /// finish messages.
        /// </summary>
        protected override string GetClassName()
        {
            return "GetFieldValue";
        }

        protected override void ExecuteInternal()
        {
            DocuSignCore docu = null;
            string[] envelopesIDs = null;
            string envelopesValue = null;
            string dataLabel = null;
            string useFormat = null;
            DocuSignCore.GetFieldValueResult retVal = null;
            CultureInfo culture = null;
            int cultureID = 0;

            // Exceptions thrown inside this try, including the input checks, reach the catch
            // below; a null Envelope ID, for example, ends as "GetFieldValue-Error:EnvelopeID is
            // not available".
            try
            {
                // check input parameters
                if (this.EnvelopeID.Get(this.Context) == null)
                {
                    throw new InvalidDataException("EnvelopeID is not available");
                }

                if (this.DataLabel.Get(this.Context) == null)
                {
                    throw new InvalidDataException("DataLabel is not available");
                }

                // Only the two required inputs are checked for null; Formatting may be null and is
                // handled by the culture selection.
                envelopesValue = this.EnvelopeID.Get(this.Context);
                dataLabel = this.DataLabel.Get(this.Context);
                useFormat = this.UseFormat.Get(this.Context);

                // Traces only when debugging is on, either through the Activate Debugging input or
                // through the Debug settings key read during initialization.
                this.WriteDebug("envelopesValue: {0}, DataLabel: {1}, useFormat: {2}", envelopesValue, dataLabel, useFormat);

                // it's working with the first ID in the List
                envelopesIDs = envelopesValue.Split(',');

                this.WriteDebug("set default output values..");
                // Defaults are set before any lookup, so a run that finds no value still leaves
                // these three outputs defined.
                this.ValueExists.Set(this.Context, false);
                this.ValueIsDateTime.Set(this.Context, false);
                this.ValueDate.Set(this.Context, new DateTime(1753, 1, 1));

                // init DocuSignCore
                docu = this.GetDocuCore();

                this.WriteDebug("get culture.. {0}", useFormat);
                // string.Equals with a null useFormat returns false, and int.TryParse of null
                // fails, so a missing input falls through to the default branch.
                if (string.Equals(useFormat, "USER", StringComparison.OrdinalIgnoreCase))
                {
                    // If the user's settings row cannot be read this falls back to the
                    // organization culture, which itself falls back to 1033.
                    culture = this.CRMUserCultureInfo;
                }
                else if (string.Equals(useFormat, "CRM", StringComparison.OrdinalIgnoreCase))
                {
                    culture = this.CRMCultureInfo;
                }
                else if (int.TryParse(useFormat, out cultureID))
                {
                    // An ID that does not name a culture makes the constructor throw; the catch
                    // turns that into a GetFieldValue-Error.
                    culture = new CultureInfo(cultureID);
                }
                else
                {
                    this.WriteDebug("use default culture.. 1033");
                    culture = new CultureInfo(1033);
                }

                // Only the first split part is looked up; an empty input splits into one empty
                // entry, so index 0 always exists.
                retVal = docu.GetFieldValue(envelopesIDs[0], dataLabel, culture);

                if (retVal != null)
                {
                    // culture is non-null here because every branch above assigns it.
                    this.WriteDebug("fieldValue: {0} - set output values.., used Culture {1}", retVal, culture.LCID);
                    this.ValueExists.Set(this.Context, true);
                    this.ValueBool.Set(this.Context, retVal.BoolValue);

                    this.WriteDebug("set output values..is DateTime: {0}", retVal.DateTimeValue.HasValue);
                    // A date before 1753 leaves both date outputs at their defaults, so
                    // ValueIsDateTime stays false.
                    if (retVal.DateTimeValue.HasValue && retVal.DateTimeValue.Value.Year >= 1753)
                    {
                        this.WriteDebug("DateTime: {0}", retVal.DateTimeValue.Value);
                        this.ValueIsDateTime.Set(this.Context, true);
                        this.ValueDate.Set(this.Context, retVal.DateTimeValue.Value);
                    }

                    if (retVal.DecimalValue.HasValue)
                    {
                        this.WriteDebug("DecimalValue: {0}", retVal.DecimalValue.Value);
                        this.ValueDecimal.Set(this.Context, retVal.DecimalValue.Value);
                    }

                    if (retVal.DoubleValue.HasValue)
                    {
                        this.ValueDouble.Set(this.Context, retVal.DoubleValue.Value);
                    }

                    if (retVal.IntegerValue.HasValue)
                    {
                        this.ValueInteger.Set(this.Context, retVal.IntegerValue.Value);
                    }

                    // MoneyValue is a reference, so null rather than HasValue marks its absence.
                    if (retVal.MoneyValue != null)
                    {
                        this.WriteDebug("MoneyValue: {0}", retVal.MoneyValue.Value);
                        this.ValueMoney.Set(this.Context, retVal.MoneyValue);
                    }

                    // Assigned even when null, unlike the typed outputs above.
                    this.ValueString.Set(this.Context, retVal.StringValue);
                }
                else
                {
                    // Only the defaults set earlier apply, and the run ends without an error.
                    this.WriteDebug("fieldValue is empty");
                }
            }
            catch (Exception ex)
            {
                const string ErrorMsg = "GetFieldValue-Error:";
                string innermsg = null;

                // Forces tracing on for this run, so the diagnostics below are written even when
                // the Activate Debugging input was false.
                this.ActivateDebugging();

                if (!string.IsNullOrEmpty(envelopesValue))
                {
                    this.WriteDebug("envelopesValue: {0}", envelopesValue);
                }

                if (retVal != null)
                {
                    this.WriteDebug("fieldValue: {0}", retVal);
                }

                if (docu != null)
                {
                    // Present only if the failure happened after GetDocuCore created the core.
                    this.WriteDebug(docu.GetConnectionDetails());
                }

                // Traces the exception and then each inner exception in turn.
                this.WriteError(ex);

                // Handle a Nice-Message differently, we need rethrow it to the user without any changes
                if (ex != null && !string.IsNullOrEmpty(ex.Message)
                    && ex.Message.ToLower().StartsWith("nice message{"))
                {
                    innermsg = ex.Message;
                    // Drops the 13-character prefix and the final character: "nice message{abc}"
                    // (17 characters) gives Substring(13, 3) = "abc". The prefix test ignores
                    // letter case, but the kept text keeps its own.
                    innermsg = innermsg.Substring(13, innermsg.Length - 14); // cutof NICE MESSAGE and path to the textresource
                    // Thrown from inside the catch, so it leaves the method without being reworded
                    // again.
                    throw new InvalidPluginExecutionException(innermsg);
                }

                // API messages are matched by substring in the order below, and the first match
                // decides the text; an unmatched one falls through to the generic message.
                if (ex is ApiException)
                {
                    innermsg = ex.Message;

                    if (!string.IsNullOrEmpty(innermsg) && innermsg.Contains("HOURLY_APIINVOCATION_LIMIT_EXCEEDED"))
                    {
                        this.WriteDebug("DocuSign - Error: The maximum number of hourly API invocations has been exceeded.");
                        throw new InvalidPluginExecutionException("Error while executing Action. "
                                                                    + "DocuSign - Error: The maximum number of hourly API invocations has been exceeded.");
                    }

                    if (!string.IsNullOrEmpty(innermsg) && innermsg.Contains("USER_LACKS_MEMBERSHIP"))
                    {
                        this.WriteDebug("DocuSign - Error: The UserID does not have a valid membership in this Account.");
                        throw new InvalidPluginExecutionException("Error while executing Action. "
                                                                    + "DocuSign - Error: The UserID does not have a valid membership in this Account.");
                    }

                    if (!string.IsNullOrEmpty(innermsg) && innermsg.Contains("ACCOUNT_HAS_BEEN_SUSPENDED"))
                    {
                        this.WriteDebug("DocuSign - Error: The specified Account is suspended. Inner execption: " + innermsg);
                        throw new InvalidPluginExecutionException("Error while executing Action. "
                                                                    + "DocuSign - Error: The specified Account is suspended. "
                                                                    + "See inner execption for more details.");
                    }

                    if (!string.IsNullOrEmpty(innermsg) && innermsg.Contains("ENVELOPE_DOES_NOT_EXIST"))
                    {
                        this.WriteDebug("DocuSign - Error: The envelope specified either does not exist or you have no rights to it.");
                        // Unlike the three cases above, this message has no "Error while executing
                        // Action." prefix.
                        throw new InvalidPluginExecutionException("DocuSign - Error: The envelope specified either does not exist or you have no rights to it.");
                    }
                }

                // most likely this will not be displayed to the user BUT it will be shown in an audit message
                throw new InvalidPluginExecutionException(ErrorMsg + ex.Message);
            }
        }
        #endregion
    }
}

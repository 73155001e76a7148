/*
 * Sends a document stored as a Dynamics 365 note to DocuSign for signature and reads signing
 * results back, using the DocuSign eSign SDK and the organization service. Every public operation
 * first calls CreateConnection, which loads the account configuration and the acting user's
 * docusign_user row once per instance, logs in, and keeps the resulting Configuration and
 * AccountId in fields that later API calls share. Send chains AddDocument, LoadAnchorText, the
 * private UpdateEnvelope with CreateRecipients, and CreateEnvelope, then writes a post and a
 * docusign_status row on the primary record. Other entry points update an existing envelope, read
 * form values, create in-person signing links, download the signed PDF as a new note, or write
 * account diagnostics to a StringBuilder. Whether a failure is rethrown or swallowed differs per
 * method and often depends on Debugger.ThrowOnException.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Xml;
using DocxCreator.MergeFields;
using Microsoft.Crm.Sdk.Messages;
using Microsoft.Xrm.Sdk;
using Microsoft.Xrm.Sdk.Messages;
using Microsoft.Xrm.Sdk.Query;
using DocuSign.eSign.Api;
using DocuSign.eSign.Client;
using DocuSign.eSign.Model;
using ALVORIA.CrmDataProvider.PerfectCoding;
using AutoMergePlugin;
using AutoMergePlugin.ElectronicSignatureServices;
using DocuSign.eSign.Extension;
using System.Security.Cryptography;
using System.ServiceModel;
using Newtonsoft.Json;
using Money = Microsoft.Xrm.Sdk.Money;

namespace AutoMergePlugin.DocuSign
{
    /// <summary>
    /// One instance serves one job. The settings, login and anchor values it caches in fields are
    /// filled on first use and no code here resets them, so a changed configuration row is only
    /// seen by a new instance. Members used here but not declared in this class, such as signers,
    /// Subject, Message, inPersonRequired, inPersonHostName, inPersonHostEmail, LoadSigners and
    /// SetDirectLinks, come from the base type ElectronicSignature.
    /// </summary>
    public sealed class DocuSignCore : ElectronicSignature
    {
        #region public variables & properties

        /// <summary>
        /// Static, so it is shared by every instance in the process. When set, a failed default
        /// login in CreateConnection is retried once with the second send-on-behalf-of id read from
        /// docusign_docusignuserid.
        /// </summary>
        public static bool TryLoginWithSOBOID2 { get; set; }

        public static bool InSandbox { get; set; }

        /// <summary>
        /// Send writes the docusign_status tracking row only while this is true; setting it to
        /// false skips that row but still writes the post.
        /// </summary>
        public bool CreateDocuSignStatus = true;

        public string EnvelopeStatus = "sent";

        #endregion

        #region private variables

        /// <summary>
        /// Sent as the IntegratorKey value inside the authentication header that CreateConnection
        /// builds.
        /// </summary>
        private const string IntegratorKey = "YOUR_INTEGRATOR_KEY";

        /// <summary>
        /// Prefix put on error messages about recipients and signer fields; every constructor also
        /// assigns it to ERR_MSG of the base type.
        /// </summary>
        public const string VELTEVIK_ERROR = "VELTEVIK_ERROR:";
        public const string DS_JSONERROR = "DS_JSONERROR";

        /// <summary>
        /// Separates anchor entries in AnchorText. CreateRecipients also turns the character ¶ back
        /// into this separator when the anchor text starts with a separator.
        /// </summary>
        private const char DocuSignFieldSeparatorChar = ',';

        /// <summary>
        /// Built by CreateConnection and handed to every DocuSign API object; it carries the
        /// authentication header and, after a matching login, an ApiClient that points at the
        /// account's own base address.
        /// </summary>
        private Configuration conf;
        /// <summary>
        /// Host context used for every Dynamics 365 read and write: the organization service, the
        /// user id and the caller-id switching done in Send.
        /// </summary>
        private PluginData pData;

        /// <summary>
        /// Logical name and id of the record a send belongs to; WriteSendPost and
        /// WriteDocuSignStatus attach their rows to it. The private constructor leaves both null.
        /// </summary>
        private string primaryEntityName;
        private string primaryEntityId;
        /// <summary>
        /// User id as GUID text. When set it selects the docusign_user row instead of pData.UserId,
        /// and Send switches the caller to it before writing the post and status row.
        /// </summary>
        private string impersonatingUser;

        /// <summary>
        /// ServerAdress, AccountPassword and AccountMailAdress are filled by ReadDocuSettings from
        /// the first docusign_accountconfiguration row; AccountPassword holds the password after
        /// decryption.
        /// </summary>
        private string ServerAdress;
        private string AccountPassword;
        /// <summary>
        /// SOBOUserId, SOBOUserId_2 and CRMUserName come from ReadDocuUserSettings. SOBOUserId is
        /// also used as the default in-person host email and as user name and email of the
        /// signing-link requests.
        /// </summary>
        private string SOBOUserId;
        private string SOBOUserId_2;
        private string CRMUserName;
        private string AccountMailAdress;
        /// <summary>
        /// MailSubject starts as the configured subject and is replaced by DocumentSubject in the
        /// public UpdateEnvelope; DocumentSubject itself is filled by LoadAnchorText from the
        /// document properties.
        /// </summary>
        private string MailSubject;
        private string DocumentSubject;
        /// <summary>
        /// Comma-separated anchor definitions read by CreateRecipients. LoadAnchorText sets it;
        /// being public it can also be set directly, which the public UpdateEnvelope needs because
        /// that method does not load it.
        /// </summary>
        public string AnchorText;
        /// <summary>
        /// DocumentAccessCode, GatewayId and PaymentCurrency come from the document property XML
        /// read by LoadAnchorText and are handed to signers with an access code and to every tab
        /// built from the anchors.
        /// </summary>
        private string DocumentAccessCode;
        private string GatewayId;
        private string PaymentCurrency;

        /// <summary>
        /// Set once the matching read succeeds. From then on ReadDocuSettings and
        /// ReadDocuUserSettings return at once, so after a success each table is queried only once
        /// per instance; a failed read leaves the flag false and is tried again next time.
        /// </summary>
        private bool DocuSettingsLoaded = false;
        private bool DocuUserSettingsLoaded = false;

        /// <summary>
        /// AccountGuid is the configured account; AccountId is the account id that the login
        /// returns for that GUID and that every later API call takes.
        /// </summary>
        private string AccountId;
        private string AccountGuid;

        /// <summary>
        /// Set after a login pass finishes without an exception. Later CreateConnection calls then
        /// return early and reuse conf, while a failed login leaves it false so the next call logs
        /// in again.
        /// </summary>
        private bool ConnectionCreated = false;

        #endregion

        #region constructors

        /// <summary>
        /// Only LogInformations uses this constructor. No primary record and no signers are set, so
        /// on such an instance only the connection and diagnostic paths work.
        /// </summary>
        private DocuSignCore(PluginData pdata, string impersonatinguser)
        {
            this.Service = SignService.DocuSign;
            this.ERR_MSG = VELTEVIK_ERROR;
            pData = pdata;
            pDataDebug = pData;
            this.impersonatingUser = impersonatinguser;
        }


        /// <summary>
        /// Leaves signers null, so CreateRecipients throws until signers are loaded, for example
        /// through ReadFromWorkingItem.
        /// </summary>
        internal DocuSignCore(PluginData pdata, string primaryentityname, string primaryentityid, string impersonatingUserId = null)
        {
            this.Service = SignService.DocuSign;
            this.ERR_MSG = VELTEVIK_ERROR;
            pData = pdata;
            pDataDebug = pData;
            primaryEntityName = primaryentityname;
            primaryEntityId = primaryentityid;
            this.impersonatingUser = impersonatingUserId;
            signers = null;
        }

        /// <summary>
        /// Loads the signers at once by handing the two field names to LoadSigners of the base
        /// type, so Send can follow directly.
        /// </summary>
        public DocuSignCore(PluginData pluginData, string primarEntityName, string primarEntityId, string impersonatingUserId, string nameField, string emailField)
        {
            this.Service = SignService.DocuSign;
            this.ERR_MSG = VELTEVIK_ERROR;
            pData = pluginData;
            pDataDebug = pData;
            primaryEntityName = primarEntityName;
            primaryEntityId = primarEntityId;
            this.impersonatingUser = impersonatingUserId;
            this.LoadSigners(nameField, emailField);
        }

        #endregion

        #region login

        /// <summary>
        /// Chooses which send-on-behalf-of id, if any, CreateConnection writes into the
        /// authentication header.
        /// </summary>
        public enum ConnectOption
        {
            /// <summary>
            /// Uses SOBOUserId; when that is empty the header gets no send-on-behalf-of entry at
            /// all, and the second id is not used instead.
            /// </summary>
            DefaultWithSOBO,
            /// <summary>
            /// WithSOBOID2 uses SOBOUserId_2 in the same way; NoSOBO logs in as the configured
            /// account alone.
            /// </summary>
            WithSOBOID2,
            NoSOBO
        }

        /// <summary>
        /// Loads both settings rows, then logs in once per instance and points conf at the
        /// account's own server. User name, password and integrator key travel as a JSON string in
        /// the X-DocuSign-Authentication header that the SDK adds to requests made through conf.
        /// Every failure, including a missing settings row, is caught here and rethrown only when
        /// Debugger.ThrowOnException is set, so without that flag a caller continues after a failed
        /// login.
        /// </summary>
        [MethodName("CreateConnection")]
        private void CreateConnection(ConnectOption connect = ConnectOption.DefaultWithSOBO)
        {
            // The debugger object only exists while debugging is on; every log call below is
            // guarded and null-conditional, so with debugging off nothing is logged. The same
            // setup opens every instrumented method in this class.
            IDebugger debugger = null;
            if (Debugger.DebuggingIsActive)
                debugger = Debugger.PluginDebuggerNoSandbox(pData).StartMemberDebugging();

            try
            {
                string serveraddress = null;

                // Both reads run before the ConnectionCreated check, but their own loaded flags
                // make them return at once after a first success. A failure in either, or a null
                // server address afterwards, ends up in the catch below.
                ReadDocuSettings();
                ReadDocuUserSettings();

                if (Debugger.DebuggingIsActive)
                    debugger?.Information($"creating connection");

                if (ConnectionCreated)
                {
                    if (Debugger.DebuggingIsActive)
                        debugger?.Information($"Connection already Created");
                    return;
                }
                    
                if (Debugger.DebuggingIsActive)
                    debugger?.Information($"create ApiClient");

                // Strips a trailing API version so the client gets the REST root: an address
                // ending in v2 loses two characters, one ending in v2.1 loses four, and any slash
                // before them stays.
                serveraddress = ServerAdress;
                if (serveraddress.EndsWith("v2"))
                    serveraddress = serveraddress.Substring(0, serveraddress.Length - 2);
                if (serveraddress.EndsWith("v2.1"))
                    serveraddress = serveraddress.Substring(0, serveraddress.Length - 4);

                if (Debugger.DebuggingIsActive)
                    debugger?.Information("ServerAdress:" + serveraddress);

                // A new Configuration is built on every real login attempt, so the retry made from
                // the catch block does not inherit the header of the failed attempt.
                conf = new Configuration();
                ApiClient apiClient = new ApiClient(serveraddress);
                conf.ApiClient = apiClient;

                if (conf.DefaultHeader == null || !conf.DefaultHeader.ContainsKey("X-DocuSign-Authentication"))
                {
                    // The JSON is assembled by hand. User name and password are quoted and escaped
                    // by JsonConvert.ToString, while the quote that opens the IntegratorKey value
                    // is left open here; the optional send-on-behalf-of part continues from it and
                    // the final quote and brace close it.
                    var json = $"{{\"Username\":{JsonConvert.ToString(AccountMailAdress)}, \"Password\":{JsonConvert.ToString(AccountPassword)}," +
                        $" \"IntegratorKey\":\"{IntegratorKey}";

                    // Example: with DefaultWithSOBO, integrator key K and SOBOUserId S the header
                    // ends in "IntegratorKey":"K","SendOnBehalfOf":"S"}, and without an id it ends
                    // in "IntegratorKey":"K"}. The id text is appended as it is.
                    if(connect == ConnectOption.DefaultWithSOBO && !string.IsNullOrEmpty(SOBOUserId))
                    {
                        json += "\",\"SendOnBehalfOf\":\"" + SOBOUserId;
                    }
                    else if(connect == ConnectOption.WithSOBOID2 && !string.IsNullOrEmpty(SOBOUserId_2))
                    {
                        json += "\",\"SendOnBehalfOf\":\"" + SOBOUserId_2;
                    }

                    json += "\"}";

                    conf.AddDefaultHeader("X-DocuSign-Authentication", json);
                }

                if (Debugger.DebuggingIsActive)
                    debugger?.Information($"login");

                // The login lists every account of the authenticated user; includeAccountIdGuid
                // asks for the GUID of each account so it can be compared with the configured
                // AccountGuid.
                AuthenticationApi authApi = new AuthenticationApi(conf);
                AuthenticationApi.LoginOptions loginOps = new AuthenticationApi.LoginOptions();
                loginOps.includeAccountIdGuid = "true";
                LoginInformation loginInfo = authApi.Login(loginOps);
                // Each account's BaseUrl is split at /v2 and the first piece kept, so a BaseUrl of
                // the form root/restapi/v2/accounts/123 becomes root/restapi, which replaces the
                // client built from the configured server.
                string[] splitter = { "/v2" };

                foreach (LoginAccount acct in loginInfo.LoginAccounts) //Checks through all the accounts the user has
                {
                    // Only the account whose GUID text equals the configured one exactly is used.
                    // With no match AccountId keeps its earlier value, null on a first login, and
                    // the client stays on the configured server.
                    if(AccountGuid == acct.AccountIdGuid)
                    {
                        AccountId = acct.AccountId;
                        serveraddress = (acct.BaseUrl.Split(splitter, StringSplitOptions.RemoveEmptyEntries))[0];

                        apiClient = new ApiClient(serveraddress);
                        conf.ApiClient = apiClient;
                        break;
                    }
                }

                // Marked as created even when no account matched, so later calls reuse this
                // connection as it stands.
                ConnectionCreated = true;

                if (Debugger.DebuggingIsActive)
                    debugger?.Information($"finished");

            }
            catch (Exception ex)
            {
                // Logs the exception and then each inner exception, outermost first, and keeps the
                // outer one in LastException; the same block recurs in the other methods.
                if (Debugger.DebuggingIsActive && debugger != null)
                {
                    debugger?.Error(ex);
                    var inner = ex.InnerException;
                    while (inner != null)
                    {
                        debugger?.InnerError(inner);

                        inner = inner.InnerException;
                    }

                    debugger.LastException = ex;
                }

                // Only the first, default attempt falls back. The recursive call uses WithSOBOID2,
                // so it cannot recurse again, and its own outcome, success or swallowed error, is
                // what this call returns with.
                if (TryLoginWithSOBOID2 && connect == ConnectOption.DefaultWithSOBO)
                {
                    // some dirty workaround to support DocuSign Demo Accounts
                    if (Debugger.DebuggingIsActive)
                        debugger?.Information("Try to login with SOBOID2");

                    CreateConnection(ConnectOption.WithSOBOID2);
                    return;
                }

                // Without ThrowOnException the error ends here and the method returns normally
                // with ConnectionCreated still false.
                if (Debugger.ThrowOnException)
                    throw ex;

                if (Debugger.DebuggingIsActive)
                    debugger?.Information($"ExceptionHandling returning");
                return;
            }
            finally
            {
                if (Debugger.DebuggingIsActive)
                    debugger?.StopMemberDebugging();
            }
        }
        #endregion

        #region Interface stuff

        /// <summary>
        /// Sends the note body of record DocId into an existing envelope as document 1. Returns
        /// true only when the response lists exactly one document that has an id and no error
        /// details; an error entry or any other count gives false. DocName receives the note's file
        /// name. Every exception, including a failed read, is logged and rethrown.
        /// </summary>
        [MethodName("AddDocument")]
        public Boolean AddDocument(String EnvelopeId, Guid DocId, out String DocName)
        {
            IDebugger debugger = null;
            if (Debugger.DebuggingIsActive)
                debugger = Debugger.PluginDebuggerNoSandbox(pData).StartMemberDebugging();
            string _memberLocalDebugMsg = "";

            Boolean returnValue = false;
            DocName = "";

            try
            {
                EnvelopeDefinition enDef = null;
                EnvelopeDocumentsResult documentsResult = null;

                // Reuses the connection when it already exists; the AccountId used below comes
                // from that login.
                CreateConnection(ConnectOption.DefaultWithSOBO);

                if (Debugger.DebuggingIsActive)
                    debugger?.Information($"read Document from DocID:" + DocId.ToString());

                enDef = new EnvelopeDefinition();

                // The private overload fills enDef.Documents with that single document; it returns
                // true or throws.
                if (AddDocument(enDef, DocId, out DocName))
                {
                    if (Debugger.DebuggingIsActive)
                        debugger?.Information($"UpdateDocuments");

                    EnvelopesApi envelopesApi = new EnvelopesApi(conf);
                    // The definition holds one document with id 1, so the envelope's document 1 is
                    // the one addressed.
                    documentsResult = envelopesApi.UpdateDocuments(AccountId, EnvelopeId, enDef);

                    if (Debugger.DebuggingIsActive)
                        debugger?.Information($"result...");

                    // A null result, a missing list or a count other than one leaves returnValue
                    // false without any log entry.
                    if (documentsResult != null && documentsResult.EnvelopeDocuments != null && documentsResult.EnvelopeDocuments.Count == 1)
                    {
                        if (documentsResult.EnvelopeDocuments[0].ErrorDetails == null && !string.IsNullOrEmpty(documentsResult.EnvelopeDocuments[0].DocumentId))
                        {
                            returnValue = true;
                        }
                        else
                        {
                            if (Debugger.DebuggingIsActive)
                                debugger?.Information($"error occured");

                            if (documentsResult.EnvelopeDocuments[0].ErrorDetails != null)
                            {
                                if (Debugger.DebuggingIsActive)
                                    debugger?.Information($"error message:" + documentsResult.EnvelopeDocuments[0].ErrorDetails.Message);

                                if (Debugger.DebuggingIsActive)
                                    debugger?.Information($"error code:" + documentsResult.EnvelopeDocuments[0].ErrorDetails.ErrorCode);
                            }

                            returnValue = false;
                        }
                    }
                }
                else
                {
                    if (Debugger.DebuggingIsActive)
                        debugger?.Information($"error while adding Document");

                    throw new Exception("unkown error while adding Document");
                }
                if (Debugger.DebuggingIsActive)
                    _memberLocalDebugMsg = "finished with " + returnValue.ToString();

                return returnValue;

            }
            catch (Exception ex)
            {
                if (Debugger.DebuggingIsActive && debugger != null)
                {
                    debugger?.Error(ex);
                    var inner = ex.InnerException;
                    while (inner != null)
                    {
                        debugger?.InnerError(inner);

                        inner = inner.InnerException;
                    }

                    debugger.LastException = ex;
                }

                throw ex;
            }
            finally
            {
                if (Debugger.DebuggingIsActive)
                    debugger?.StopMemberDebugging(_memberLocalDebugMsg);
            }
        }
        
        /// <summary>
        /// Reads the note body of record DocId, Base64-encodes it and sets it as the only document
        /// of enDef with DocumentId 1, the same id CreateRecipients gives every tab, so the anchors
        /// land on this document. Returns true or throws; a failed read is rethrown after logging.
        /// </summary>
        [MethodName("AddDocument")]        
        private Boolean AddDocument(EnvelopeDefinition enDef, Guid DocId, out String DocName)
        {
            IDebugger debugger = null;
            if (Debugger.DebuggingIsActive)
                debugger = Debugger.PluginDebuggerNoSandbox(pData).StartMemberDebugging();
            string _memberLocalDebugMsg = "";

            Boolean returnValue = false;
            Document document = null;
            DocName = "";
            try
            {
                // ReadDocument hands over a stream positioned at 0; this using block disposes it
                // once its bytes are in the Base64 string.
                using (MemoryStream memoryStream = ReadDocument(DocId.ToString(), ref DocName))
                {
                    if (Debugger.DebuggingIsActive)
                        debugger?.Information($"preparing update");

                    document = new Document();
                    document.DocumentBase64 = Convert.ToBase64String(memoryStream.ToArray());
                    document.Name = DocName;
                    document.DocumentId = "1";

                    try
                    {
                        // Path.GetExtension keeps the dot: Offer.docx gives .docx and a name
                        // without a dot gives an empty string. If it throws, the error is only
                        // logged and the document goes out without an extension.
                        document.FileExtension = Path.GetExtension(DocName);
                    }
                    catch (Exception ex1)
                    {
                        if (Debugger.DebuggingIsActive)
                            debugger?.Information("error while getting FileExtension");
                        if (Debugger.DebuggingIsActive && debugger != null)
                        {
                            debugger?.Error(ex1);
                            var inner = ex1.InnerException;
                            while (inner != null)
                            {
                                debugger?.InnerError(inner);

                                inner = inner.InnerException;
                            }

                            debugger.LastException = ex1;
                        }
                    }

                    // Assigning a new list drops any documents the definition already had, so the
                    // definition ends up with exactly one document.
                    enDef.Documents = new List<Document>();
                    enDef.Documents.Add(document);
                }

                returnValue = true;
                if (Debugger.DebuggingIsActive)
                    _memberLocalDebugMsg = "finished with " + returnValue.ToString();

                return returnValue;
            }
            catch (Exception ex)
            {
                if (Debugger.DebuggingIsActive && debugger != null)
                {
                    debugger?.Error(ex);
                    var inner = ex.InnerException;
                    while (inner != null)
                    {
                        debugger?.InnerError(inner);

                        inner = inner.InnerException;
                    }

                    debugger.LastException = ex;
                }

                throw ex;
            }
            finally
            {
                if (Debugger.DebuggingIsActive)
                    debugger?.StopMemberDebugging(_memberLocalDebugMsg);
            }
        }
        
        /// <summary>
        /// Holds one form value in every type it could be parsed as. StringValue is the raw text;
        /// each nullable field stays null when the text did not parse to that type, and BoolValue
        /// stays false unless the text is a Boolean or X.
        /// </summary>
        public class GetFieldValueResult
        {
            public string StringValue;
            public bool BoolValue;
            public DateTime? DateTimeValue;
            public decimal? DecimalValue;
            public double? DoubleValue;
            public int? IntegerValue;
            public Money MoneyValue;

            /// <summary>
            /// Returns the raw text, which is what the debug message of GetFieldValue prints.
            /// </summary>
            public override string ToString()
            {
                return StringValue;
            }
        }

        /// <summary>
        /// Reads the form data of every recipient of the envelope, merges it into one tag-to-value
        /// map and returns the value of DataTag parsed into several types, or null when no
        /// recipient has that tag. Each parse tries the given culture first, the current culture
        /// when none is given, and then en-US. Connection and API errors are logged and rethrown.
        /// </summary>
        [MethodName("GetFieldValue")]
        /// <param name="EnvelopeID">The Envelope ID (Document + Recipients) containing data</param>
        /// <param name="DataTag">The field name</param>
        /// <param name="culture">Culture used for conversion</param>
        public GetFieldValueResult GetFieldValue(string EnvelopeID, string DataTag, CultureInfo culture = null)
        {
            IDebugger debugger = null;
            if (Debugger.DebuggingIsActive)
                debugger = Debugger.PluginDebuggerNoSandbox(pData).StartMemberDebugging();
            string _memberLocalDebugMsg = "";

            GetFieldValueResult returnValue = null;
            try
            {
                // LCID 1033 is en-US, the fallback culture for dates and numbers below.
                CultureInfo en_cult = new CultureInfo(1033);
                Dictionary<string, string> retValues = new Dictionary<string, string>();
                EnvelopeFormData envelopeContent = null;
                String value = null;
                String dataTag = null;
                Boolean boolValue = false;
                DateTime dateTimeValue;
                decimal decimalValue = 0;
                double doubleValue = 0;
                int intValue = 0;

                if (Debugger.DebuggingIsActive)
                    debugger?.Information($"create Connection");

                CreateConnection(ConnectOption.DefaultWithSOBO);

                if (culture == null)
                    culture = CultureInfo.CurrentCulture;

                try
                {
                    // Probe query with the empty GUID. Its only purpose is to confirm the
                    // alvoria_belmetixtemp entity exists, and any failure is reported as a missing
                    // installation.
                    var retrieved = pData.Service.RetrieveMultiple(GetBelmeTixTempQuery(new Guid().ToString()));
                }
                catch (Exception)
                {
                    throw new Exception("NICE MESSAGE{DocumentsCorePack installation missing}");
                }

                EnvelopesApi envelopesApi = new EnvelopesApi(conf);

                if (Debugger.DebuggingIsActive)
                    debugger?.Information($"get FormData");

                envelopeContent = envelopesApi.GetFormData(AccountId, EnvelopeID);

                if (Debugger.DebuggingIsActive)
                    debugger?.Information($"received, add to list");

                // Recipients and their fields are walked in the order returned; if several carry
                // the same tag, the first value met is kept and later duplicates are skipped.
                if (envelopeContent != null)
                {
                    foreach (RecipientFormData signerData in envelopeContent.RecipientFormData)
                    {
                        foreach (FormDataItem data in signerData.FormData)
                        {
                            dataTag = data.Name;

                            // A name starting with a backslash and a star is stored twice, once as
                            // it is and once without those two characters: \*Amount with value 12
                            // gives the keys \*Amount and Amount.
                            if (!string.IsNullOrEmpty(dataTag) && dataTag.StartsWith("\\*"))
                            {
                                if (!retValues.ContainsKey(dataTag))
                                    retValues.Add(dataTag, data.Value);

                                dataTag = dataTag.Substring(2);
                            }

                            // DocuSign-Data-Labels for AutoMerge must not contain * or ) or ",".

                            if (!retValues.ContainsKey(dataTag))
                                retValues.Add(dataTag, data.Value);

                        }
                    }
                }

                if (Debugger.DebuggingIsActive)
                    debugger?.Information($"get value: " + DataTag);

                // Lookup is exact and case-sensitive, using the default comparer of the
                // Dictionary.
                if (retValues != null && retValues.ContainsKey(DataTag))
                {
                    returnValue = new GetFieldValueResult();

                    value = retValues[DataTag];

                    returnValue.StringValue = value ;

                    if (Debugger.DebuggingIsActive)
                        debugger?.Information($"parse value:" + value + "to types, culture:" + culture.LCID);

                    // Every type is tried on its own, so one value can fill several fields: 12
                    // sets DecimalValue, MoneyValue, DoubleValue and IntegerValue;
                    // Boolean.TryParse accepts true and false in any letter case.
                    if (Boolean.TryParse(value, out boolValue))
                    {
                        returnValue.BoolValue = boolValue;
                    }

                    // An uppercase X alone also counts as true; a lowercase x does not.
                    if (value == "X")
                        returnValue.BoolValue = true;

                    // Dates use the given culture first and en-US second, so an ambiguous
                    // day-month order is settled by the first culture that accepts the text.
                    if (DateTime.TryParse(value, culture, DateTimeStyles.None, out dateTimeValue))
                    {
                        returnValue.DateTimeValue = dateTimeValue;
                    }
                    else if (DateTime.TryParse(value, en_cult, DateTimeStyles.None, out dateTimeValue))
                    {
                        returnValue.DateTimeValue = dateTimeValue;
                    }

                    // NumberStyles.Any allows group separators, currency symbols and parentheses,
                    // so the first culture decides ambiguous text: 1,5 is 1.5 under a culture with
                    // a decimal comma but 15 under en-US, and en-US is only tried when the first
                    // culture rejects the text.
                    if (decimal.TryParse(value, NumberStyles.Any, culture, out decimalValue))
                    {
                        if (Debugger.DebuggingIsActive)
                            debugger?.Information($"is decimal:" + decimalValue);
                        returnValue.DecimalValue = decimalValue;
                        returnValue.MoneyValue = new Money(decimalValue);
                    }
                    else if (decimal.TryParse(value, NumberStyles.Any, en_cult, out decimalValue))
                    {
                        if (Debugger.DebuggingIsActive)
                            debugger?.Information($"is decimal in en-US format:" + decimalValue);
                        returnValue.DecimalValue = decimalValue;
                        returnValue.MoneyValue = new Money(decimalValue);
                    }

                    if (Double.TryParse(value, NumberStyles.Any, culture, out doubleValue))
                    {
                        returnValue.DoubleValue = doubleValue;
                    }
                    else if (Double.TryParse(value, NumberStyles.Any, en_cult, out doubleValue))
                    {
                        returnValue.DoubleValue = doubleValue;
                    }

                    // With NumberStyles.Any an integer parse accepts 12.0, whose fraction is zero,
                    // but rejects 12.5, which leaves IntegerValue null while the decimal and
                    // double fields are set.
                    if (Int32.TryParse(value, NumberStyles.Any, culture, out intValue))
                    {
                        returnValue.IntegerValue = intValue;
                    }
                    else if (Int32.TryParse(value, NumberStyles.Any, en_cult, out intValue))
                    {
                        returnValue.IntegerValue = intValue;
                    }
                }

                if (Debugger.DebuggingIsActive)
                {
                    if (returnValue != null)
                        _memberLocalDebugMsg = "finished with " + returnValue.ToString();
                    else
                        _memberLocalDebugMsg = "finished with returnValue of NULL";
                }

                return returnValue;
            }
            catch (Exception ex)
            {
                if (Debugger.DebuggingIsActive && debugger != null)
                {
                    debugger?.Error(ex);
                    var inner = ex.InnerException;
                    while (inner != null)
                    {
                        debugger?.InnerError(inner);

                        inner = inner.InnerException;
                    }

                    debugger.LastException = ex;
                }

                throw ex;
            }
            finally
            {
                if (Debugger.DebuggingIsActive)
                    debugger?.StopMemberDebugging(_memberLocalDebugMsg);
            }
        }

        /// <summary>
        /// Brings an existing envelope in line with the loaded signers: it may update email subject
        /// and blurb, replaces the recipients, then adds each recipient's tabs through the
        /// recipient GUID that DocuSign assigned. Needs signers loaded and AnchorText set
        /// beforehand, since neither is loaded here. Throws, with the VELTEVIK_ERROR prefix, when
        /// the server's recipient list differs in size from the one sent or a recipient cannot be
        /// found again; every exception is logged and rethrown.
        /// </summary>
        [MethodName("UpdateEnvelope")]
        public Boolean UpdateEnvelope(String EnvelopeId, String DocName = null)
        {
            IDebugger debugger = null;
            if (Debugger.DebuggingIsActive)
                debugger = Debugger.PluginDebuggerNoSandbox(pData).StartMemberDebugging();

            string _memberLocalDebugMsg = "";

            Boolean returnValue = false;
            try
            {
                Envelope enDef = null;
                EnvelopesApi envelopesApi = null;

                Recipients recipientsToBeSet;
                Recipients recipients;

                Tabs tabs;

                String recordId;

                Boolean hasPayment = false;

                if (Debugger.DebuggingIsActive)
                    debugger?.Information($"create Connection");

                CreateConnection(ConnectOption.DefaultWithSOBO);

                envelopesApi = new EnvelopesApi(conf);

                // A subject from the document properties replaces the configured subject for this
                // instance, and that subject then becomes the fallback subject of each signer
                // below.
                if (!string.IsNullOrEmpty(DocumentSubject))
                {
                    if (Debugger.DebuggingIsActive)
                        debugger?.Information($"use DocumentSubject for Mail Subject");

                    MailSubject = DocumentSubject;
                }

                // With no envelope subject the note's file name without extension is used, so
                // Offer.docx gives Offer and a null DocName leaves Subject null. Only in this case
                // do signers without their own subject get MailSubject, and signers.ToList throws
                // when no signers are loaded.
                if (String.IsNullOrEmpty(Subject))
                {
                    if (Debugger.DebuggingIsActive)
                        debugger?.Information($"fix issue with DocumentName");

                    Subject = Path.GetFileNameWithoutExtension(DocName);

                    foreach (Recipient rec in signers.ToList())
                    {
                        if (string.IsNullOrEmpty(rec.Subject))
                            rec.Subject = MailSubject;
                    }
                }

                if (Debugger.DebuggingIsActive)
                    debugger?.Information($"if needed update subject and message");

                // Subject and blurb are sent only when at least one is set, through an Envelope
                // that carries just those two properties.
                if (!string.IsNullOrEmpty(Subject) || !string.IsNullOrEmpty(Message))
                {
                    enDef = new Envelope();

                    if (!String.IsNullOrEmpty(Subject))
                        enDef.EmailSubject = Subject;
                    if (!String.IsNullOrEmpty(Message))
                        enDef.EmailBlurb = Message;

                    if (Debugger.DebuggingIsActive)
                        debugger?.Information($"update envelope with new subject and message");

                    envelopesApi.Update(AccountId, EnvelopeId, enDef);

                    if (Debugger.DebuggingIsActive)
                        debugger?.Information($"updated envelope with new subject and message");
                }

                if (Debugger.DebuggingIsActive)
                    debugger?.Information($"create Recipients");

                // hasPayment tells whether any anchor is a payment sum field, which decides
                // whether duplicate payment formula tabs are removed after each CreateTabs call.
                recipientsToBeSet = CreateRecipients(AnchorText, out hasPayment);

                if (Debugger.DebuggingIsActive)
                    debugger?.Information($"update Recipients");

                envelopesApi.UpdateRecipients(AccountId, EnvelopeId, recipientsToBeSet).ThrowErrors();

                if (Debugger.DebuggingIsActive)
                    debugger?.Information($"get all Recipients");

                // The server's list is read back because CreateTabs needs each recipient's
                // RecipientIdGuid, which the locally built recipients do not carry.
                recipients = envelopesApi.ListRecipients(AccountId, EnvelopeId);

                // Proceeds when the server returned either kind of signer; otherwise the else
                // branch at the end throws.
                if (recipients != null && (recipients.Signers != null || recipients.InPersonSigners != null))
                {
                    // The counts must match exactly: two signers sent and one returned throws with
                    // Expected: 2 Current: 1. This check also ensures the server list is not null
                    // whenever the matching loop below runs; the same holds for in-person signers.
                    if (recipientsToBeSet.Signers != null && recipientsToBeSet.Signers.Count > 0)
                    {
                        if (recipients.Signers == null || recipientsToBeSet.Signers.Count != recipients.Signers.Count)
                            throw new Exception(VELTEVIK_ERROR + "The number of created Recipients is different to the number of declared Recipients. Please check the E-Mail address field. " +
                                $"Expected: {recipientsToBeSet.Signers.Count} Current: {recipients.Signers?.Count ?? 0}");
                    }

                    if (recipientsToBeSet.InPersonSigners != null && recipientsToBeSet.InPersonSigners.Count > 0)
                    {
                        if (recipients.InPersonSigners == null || recipientsToBeSet.InPersonSigners.Count != recipients.InPersonSigners.Count)
                            throw new Exception(VELTEVIK_ERROR + "The number of created Recipients is different to the number of declared Recipients. Please check the E-Mail address field. " +
                                $"Expected (InPersonSigners): {recipientsToBeSet.InPersonSigners.Count} Current: {recipients.InPersonSigners?.Count ?? 0}");
                    }

                    if (recipientsToBeSet.Signers != null)
                    {
                        // Each local signer is matched to the server's by RecipientId, the text
                        // index+1 set in CreateRecipients, and that server entry's RecipientIdGuid
                        // addresses CreateTabs.
                        for (int i = 0; i < recipientsToBeSet.Signers.Count; i++)
                        {
                            recordId = null;
                            foreach (Signer recData in recipients.Signers)
                            {
                                if (recData.RecipientId == recipientsToBeSet.Signers[i].RecipientId)
                                {
                                    recordId = recData.RecipientIdGuid;
                                    break;
                                }
                            }

                            if (string.IsNullOrEmpty(recordId))
                                throw new Exception(VELTEVIK_ERROR + "Couldn't find recipient with id: " + recipientsToBeSet.Signers[i].RecipientId);

                            // A signer whose anchors all belong to other recipients has no tabs
                            // and gets no CreateTabs call.
                            if (recipientsToBeSet.Signers[i].Tabs.HasTabs())
                            {
                                if (Debugger.DebuggingIsActive)
                                    debugger?.Information($"update Recipients tab. Index:" + i);

                                tabs = envelopesApi.CreateTabs(AccountId, EnvelopeId, recordId, recipientsToBeSet.Signers[i].Tabs);
                                tabs.ThrowErrors();

                                // CreateTabs returns the tabs it created, including formula tabs,
                                // so duplicate payment tabs are removed right after each
                                // recipient's tabs are made.
                                if (hasPayment)
                                {
                                    FixPaymentDupplicates(envelopesApi, AccountId, EnvelopeId, recordId, tabs);
                                }
                            }
                            else
                            {
                                if (Debugger.DebuggingIsActive)
                                    debugger?.Information($"Recipients has no tabs. Index:" + i);
                            }
                        }
                    }

                    // Same matching and tab creation for in-person signers, against the server's
                    // InPersonSigners list.
                    if (recipientsToBeSet.InPersonSigners != null)
                    {
                        for (int i = 0; i < recipientsToBeSet.InPersonSigners.Count; i++)
                        {
                            recordId = null;
                            foreach (InPersonSigner recData in recipients.InPersonSigners)
                            {
                                if (recData.RecipientId == recipientsToBeSet.InPersonSigners[i].RecipientId)
                                {
                                    recordId = recData.RecipientIdGuid;
                                    break;
                                }
                            }

                            if (string.IsNullOrEmpty(recordId))
                                throw new Exception(VELTEVIK_ERROR + "Couldn't find recipient with id: " + recipientsToBeSet.InPersonSigners[i].RecipientId);

                            if (recipientsToBeSet.InPersonSigners[i].Tabs.HasTabs())
                            {
                                if (Debugger.DebuggingIsActive)
                                    debugger?.Information($"update Recipients tab. (InPersonSigners) Index:" + i);
                                tabs = envelopesApi.CreateTabs(AccountId, EnvelopeId, recordId, recipientsToBeSet.InPersonSigners[i].Tabs);
                                tabs.ThrowErrors();

                                if (hasPayment)
                                {
                                    FixPaymentDupplicates(envelopesApi, AccountId, EnvelopeId, recordId, tabs);
                                }
                            }
                            else
                            {
                                if (Debugger.DebuggingIsActive)
                                    debugger?.Information($"Recipients has no tabs. (InPersonSigners) Index:" + i);
                            }
                        }
                    }
                  

                    returnValue = true;
                }
                else
                    throw new Exception(VELTEVIK_ERROR + "No Recipients to update. Please check the E-Mail address field.");

                if (Debugger.DebuggingIsActive)
                    _memberLocalDebugMsg = "finished with " + returnValue.ToString();

                return returnValue;
            }
            catch (Exception ex)
            {
                if (Debugger.DebuggingIsActive && debugger != null)
                {
                    debugger?.Error(ex);
                    var inner = ex.InnerException;
                    while (inner != null)
                    {
                        debugger?.InnerError(inner);

                        inner = inner.InnerException;
                    }

                    debugger.LastException = ex;
                }

                throw ex;
            }
            finally
            {
                if (Debugger.DebuggingIsActive)
                    debugger?.StopMemberDebugging(_memberLocalDebugMsg);
            }
        }

        /// <summary>
        /// Keeps one formula tab labelled payment for a recipient and deletes the others. The list
        /// is walked from the end, so the tab with the highest index is the one kept: payment tabs
        /// at indexes 1, 4 and 6 leave 6 and delete 1 and 4. Nothing is deleted with one or no such
        /// tab. Errors are logged and rethrown only with Debugger.ThrowOnException.
        /// </summary>
        [MethodName("FixPaymentDupplicates")]
        private void FixPaymentDupplicates(EnvelopesApi envelopesApi, String AccountId, String EnvelopeId, string recpId, Tabs tabs)
        {
            IDebugger debugger = null;
            if (Debugger.DebuggingIsActive)
                debugger = Debugger.PluginDebuggerNoSandbox(pData).StartMemberDebugging();

            try
            {
                Tabs tabsToDelete = null;

                if(tabs != null && tabs.FormulaTabs != null)
                {
                    bool firstFound = false;
                    for (int i = tabs.FormulaTabs.Count - 1; i >= 0; i--)
                    {
                        // The label is compared exactly and case-sensitively with payment.
                        if(tabs.FormulaTabs[i].TabLabel == "payment")
                        {
                            if (!firstFound)
                                firstFound = true;
                            else
                            {
                                if (tabsToDelete == null)
                                    tabsToDelete = new Tabs();

                                if (tabsToDelete.FormulaTabs == null)
                                    tabsToDelete.FormulaTabs = new List<FormulaTab>();
                                tabsToDelete.FormulaTabs.Add(tabs.FormulaTabs[i]);
                            }
                        }
                    }
                }

                // All duplicates go to the server in a single DeleteTabs call.
                if (tabsToDelete != null)
                {
                    envelopesApi.DeleteTabs(AccountId, EnvelopeId, recpId, tabsToDelete);
                }

                if (Debugger.DebuggingIsActive)
                    debugger?.Information($"finished");
            }
            catch (Exception ex)
            {
                if (Debugger.DebuggingIsActive && debugger != null)
                {
                    debugger?.Error(ex);
                    var inner = ex.InnerException;
                    while (inner != null)
                    {
                        debugger?.InnerError(inner);
                        inner = inner.InnerException;
                    }

                    debugger.LastException = ex;
                }

                if (Debugger.ThrowOnException)
                    throw ex;

                if (Debugger.DebuggingIsActive)
                    debugger?.Information($"ExceptionHandling returning");

                return;
            }
            finally
            {
                if (Debugger.DebuggingIsActive)
                    debugger?.StopMemberDebugging();
            }
        }

        /// <summary>
        /// Summary of the current connection for logs; it does not include the password, and
        /// AccountId is null before a login has matched an account.
        /// </summary>
        public String GetConnectionDetails()
        {
            return String.Format("Connection- AccountId:{0}, SOB: {1}, ServerAdress:{2}, AccountGuid:{3}", AccountId, SOBOUserId, ServerAdress, AccountGuid);
        }

        /// <summary>
        /// Used by Send on a definition that is not created yet: it only assigns the recipients
        /// built from AnchorText, so their tabs travel inside the definition rather than being
        /// added per recipient afterwards. Returns true or rethrows after logging.
        /// </summary>
        [MethodName("UpdateEnvelope")]
        private Boolean UpdateEnvelope(EnvelopeDefinition enDef)
        {
            IDebugger debugger = null;
            if (Debugger.DebuggingIsActive)
                debugger = Debugger.PluginDebuggerNoSandbox(pData).StartMemberDebugging();

            string _memberLocalDebugMsg = "";

            Boolean returnValue = false;
            Boolean hasPayment = false;
            try
            {
                if (Debugger.DebuggingIsActive)
                    debugger?.Information($"create Recipients");

                enDef.Recipients = CreateRecipients(AnchorText, out hasPayment);

                returnValue = true;
                if (Debugger.DebuggingIsActive)
                    _memberLocalDebugMsg = "finished with " + returnValue.ToString();

                return returnValue;
            }
            catch (Exception ex)
            {
                if (Debugger.DebuggingIsActive && debugger != null)
                {
                    debugger?.Error(ex);
                    var inner = ex.InnerException;
                    while (inner != null)
                    {
                        debugger?.InnerError(inner);

                        inner = inner.InnerException;
                    }

                    debugger.LastException = ex;
                }

                throw ex;
            }
            finally
            {
                if (Debugger.DebuggingIsActive)
                    debugger?.StopMemberDebugging(_memberLocalDebugMsg);
            }
        }

        /// <summary>
        /// Builds one recipient per loaded signer, in list order: a remote Signer, or an
        /// InPersonSigner with a host when inPersonRequired is set. Each gets RecipientId index+1
        /// and the tabs of every anchor entry whose tenth |-separated part equals its zero-based
        /// index. hasPayment turns true when any such anchor is a payment sum. Throws
        /// ArgumentNullException when no signers are loaded, and a null anchor text fails at the
        /// split.
        /// </summary>
        private Recipients CreateRecipients(String docuSignAnchors, out Boolean hasPayment)
        {
            hasPayment = false;

            if (signers == null)
                throw new ArgumentNullException("signers");

            Recipients enRecipients = new Recipients();
            InPersonSigner signeeIPS = null;
            Signer signeeNP = null;
            Tabs signeeTabs = null;
            string _signerOrder = null;
            Boolean isMultiAnchorsNeeded = false;

            if (signers != null)
            {
                int index = 0;
                foreach (Recipient rec in signers)
                {
                    if (!inPersonRequired)
                    {
                        signeeNP = new Signer();
                        signeeNP.Tabs = new Tabs();
                        // Ids are the texts 1, 2, 3 by position; the public UpdateEnvelope relies
                        // on them to find each recipient again on the server.
                        signeeNP.RecipientId = (index + 1).ToString();

                        signeeTabs = signeeNP.Tabs;

                        // The single access code from the document properties goes only to signers
                        // flagged HasAccessCode.
                        if (rec.HasAccessCode)
                        {
                            signeeNP.AccessCode = DocumentAccessCode;
                        }
                    }
                    else
                    {
                        signeeIPS = new InPersonSigner();
                        signeeIPS.Tabs = new Tabs();
                        signeeIPS.RecipientId = (index + 1).ToString();

                        signeeTabs = signeeIPS.Tabs;
                        if (rec.HasAccessCode)
                        {
                            signeeIPS.AccessCode = DocumentAccessCode;
                        }
                    }
                    // Reset per signer so a signing order taken from one signer's anchors does not
                    // carry over to the next.
                    _signerOrder = null;


                    // The anchor text is split again for every signer and each entry is checked
                    // against the current index, so each entry becomes tabs of exactly one
                    // recipient.
                    var anchors = docuSignAnchors.Split(DocuSignFieldSeparatorChar);

                    string anchor = null;

                    // A leading comma leaves an empty first entry and switches on the replacement
                    // of ¶ by a comma in every non-empty entry, so a field can carry commas of its
                    // own. The flag depends only on the text, so it is the same for all signers.
                    if(docuSignAnchors.StartsWith(","))
                    {
                        isMultiAnchorsNeeded = true;
                    }

                    foreach (string anch in anchors)
                    {
                        String[] s = null;

                        if (isMultiAnchorsNeeded && !string.IsNullOrEmpty(anch))
                        {
                            anchor = anch.Replace('¶', DocuSignFieldSeparatorChar);
                        }
                        else
                            anchor = anch;

                        // Part 9 of the |-separated entry is the zero-based recipient index. With
                        // fewer than ten parts or an empty part 9 the entry belongs to the first
                        // signer, and a non-numeric value makes Convert.ToInt16 throw. An entry
                        // whose tenth part is 1 goes to the second signer.
                        s = anchor.Split('|');

                        if ( Convert.ToInt16((s.Length > 9 && !String.IsNullOrEmpty(s[9])) ? s[9] : "0") == index)
                        {
                            // The entry is parsed by DocuSignFieldREST through a DummyMergeField.
                            // Every tab points at document 1, the id AddDocument gives the only
                            // document, and page 0 is taken as page 1.
                            DocuSignFieldREST dsField = new DocuSignFieldREST(DummyMergeField.CreateWithDSPraefix(anchor));
                            dsField.DocumentId = 1;
                            if (dsField.PageNumber == 0)
                                dsField.PageNumber = 1;

                            // A positive signing order sets the routing order; when several
                            // anchors of one signer carry one, the last wins, and without any the
                            // routing order is index+1.
                            if (dsField.SigningOrder > 0)
                                _signerOrder = dsField.SigningOrder.ToString();

                            // hasPayment is never cleared inside the loop: once any signer has a
                            // payment sum anchor it stays true for the whole call.
                            if (dsField.FieldType == DSFieldType.PaymentSum)
                            {
                                hasPayment = true;
                            }

                            // GatewayId and PaymentCurrency from LoadAnchorText are passed with
                            // every tab; AddToTabs decides per field type what to do with them.
                            dsField.AddToTabs(signeeTabs, GatewayId, PaymentCurrency);
                        }

                    }

                    if (!inPersonRequired)
                    {
                        // Name and address are trimmed, so a null Email or Name throws
                        // NullReferenceException here.
                        signeeNP.Email = rec.Email.Trim();
                        signeeNP.Name = rec.Name.Trim();
                        signeeNP.RoutingOrder = (!String.IsNullOrEmpty(_signerOrder)) ? _signerOrder : (index + 1).ToString();
                        signeeNP.RecipientId = (index + 1).ToString();

                        // A phone number switches the recipient to SMS authentication with that
                        // single number under the configuration name SMS Auth $.
                        if (!String.IsNullOrEmpty(rec.TelNr))
                        {
                            signeeNP.IdCheckConfigurationName = "SMS Auth $";
                            signeeNP.SmsAuthentication = new RecipientSMSAuthentication();
                            signeeNP.SmsAuthentication.SenderProvidedNumbers = new List<string>();
                            signeeNP.SmsAuthentication.SenderProvidedNumbers.Add(rec.TelNr);
                        }

                        // A recipient notification is only added when the signer has its own
                        // message or subject; a subject alone leaves EmailBody null.
                        if (!string.IsNullOrEmpty(rec.Message) || !String.IsNullOrEmpty(rec.Subject))
                        {
                            signeeNP.EmailNotification = new RecipientEmailNotification();
                            signeeNP.EmailNotification.EmailSubject = rec.Subject;
                            signeeNP.EmailNotification.EmailBody = rec.Message;
                        }

                        if (enRecipients.Signers == null)
                            enRecipients.Signers = new List<Signer>();

                        enRecipients.Signers.Add(signeeNP);
                    }
                    else
                    {
                        signeeIPS.SignerEmail = rec.Email.Trim();
                        signeeIPS.SignerName = rec.Name.Trim();
                        // In-person signers all get routing order 0 and delivery by email; signing
                        // orders from their anchors are not applied.
                        signeeIPS.RoutingOrder = "0";
                        signeeIPS.DeliveryMethod = "email";
                        signeeIPS.RecipientId = (index + 1).ToString();

                        // Custom host values are used only when both name and email are set; if
                        // either is empty the host is the user's full name with SOBOUserId as
                        // email.
                        if (String.IsNullOrEmpty(inPersonHostName) || String.IsNullOrEmpty(inPersonHostEmail))
                        {
                            signeeIPS.HostName = CRMUserName;
                            signeeIPS.HostEmail = SOBOUserId;
                        }
                        else
                        {
                            signeeIPS.HostName = inPersonHostName;
                            signeeIPS.HostEmail = inPersonHostEmail;
                        }

                        if (!String.IsNullOrEmpty(rec.TelNr))
                        {
                            signeeIPS.IdCheckConfigurationName = "SMS Auth $";
                            signeeIPS.SmsAuthentication = new RecipientSMSAuthentication();
                            signeeIPS.SmsAuthentication.SenderProvidedNumbers = new List<string>();
                            signeeIPS.SmsAuthentication.SenderProvidedNumbers.Add(rec.TelNr);
                        }

                        if (!string.IsNullOrEmpty(rec.Message) || !String.IsNullOrEmpty(rec.Subject))
                        {
                            signeeIPS.EmailNotification = new RecipientEmailNotification();
                            // The notification subject here is the envelope-level Subject, not the
                            // signer's own, while the body is still the signer's message.
                            signeeIPS.EmailNotification.EmailSubject = this.Subject;
                            signeeIPS.EmailNotification.EmailBody = rec.Message;
                        }

                        if (enRecipients.InPersonSigners == null)
                            enRecipients.InPersonSigners = new List<InPersonSigner>();

                        enRecipients.InPersonSigners.Add(signeeIPS);
                    }

                    index++;
                }
            }

            return enRecipients;
        }

        #endregion

        #region send //

        /// <summary>
        /// Creates and sends a new envelope for the note attached to record DocId and returns its
        /// envelope id. Document, anchor settings and recipients go into one definition whose
        /// status is set to sent before the single CreateEnvelope call. After that the envelope
        /// exists, so failures of sign links, post or status row are swallowed; a failure before it
        /// is rethrown wrapped in an exception with the message Error while sending to DocuSign.
        /// </summary>
        [MethodName("Send")]
        public override String Send(String DocId)
        {
            IDebugger debugger = null;
            if (Debugger.DebuggingIsActive)
                debugger = Debugger.PluginDebuggerNoSandbox(pData).StartMemberDebugging();

            string _memberLocalDebugMsg = "";

            EnvelopeSummary envelopeRes = null;
            EnvelopesApi envelopesApi = null;
            EnvelopeDefinition enDef = null;
            String DocName = "";

            try
            {
                if (Debugger.DebuggingIsActive)
                    debugger?.Information($" *********************** DocuSign  ************************ ");

                // While debugging, String.Join prints each signer's ToString and throws
                // ArgumentNullException when signers is null, which the outer catch wraps.
                if (Debugger.DebuggingIsActive)
                    debugger?.Information($"signers: " + String.Join("|",signers));

                CreateConnection(ConnectOption.DefaultWithSOBO);
                
                envelopesApi = new EnvelopesApi(conf);

                enDef = new EnvelopeDefinition();
                // The status is only a local value until CreateEnvelope; it is switched to sent
                // once the recipients are in place, which makes CreateEnvelope send the envelope
                // rather than keep it as a draft.
                enDef.Status = "created";
                // The configured subject is the default and Subject replaces it when set; Message
                // becomes the email blurb.
                enDef.EmailSubject = MailSubject;

                if (!string.IsNullOrEmpty(Subject))
                    enDef.EmailSubject = Subject;
                if (!string.IsNullOrEmpty(Message))
                    enDef.EmailBlurb = Message;

                if (Debugger.DebuggingIsActive)
                    debugger?.Information($"AddDocument..");

                // new Guid(DocId) throws FormatException for text that is not a GUID, which ends
                // up in the outer wrapper.
                if (!AddDocument(enDef, new Guid(DocId), out DocName))
                {
                    if (Debugger.DebuggingIsActive)
                        debugger?.Information($"AddDocument returned false");

                    throw new Exception("Error while adding Document");
                }

                // Runs after AddDocument because it needs the file name to look up the same
                // document on another record when this one has no stored properties. It sets
                // AnchorText, access code, gateway, currency and DocumentSubject used by the
                // recipients.
                LoadAnchorText(DocId, DocName);

                if (Debugger.DebuggingIsActive)
                    debugger?.Information($"UpdateEnvelope..");

                if (UpdateEnvelope(enDef) == true)
                {
                    if (Debugger.DebuggingIsActive)
                        debugger?.Information($"updated..");

                    enDef.Status = "sent";
                }
                else
                {
                    if (Debugger.DebuggingIsActive)
                        debugger?.Information($"UpdateEnvelope returned false");
                    throw new Exception("Error while updating Envelope/adding Receipients");
                }

                try
                {
                    if (Debugger.DebuggingIsActive)
                        debugger?.Information($"CreateEnvelope");

                    // The only call in Send that creates anything at DocuSign; everything before
                    // it builds the definition locally or reads data.
                    envelopeRes = envelopesApi.CreateEnvelope(AccountId, enDef);
                }
                catch (ApiException apiEx)
                {
                    // Error code and response content of an ApiException go into the NICE MESSAGE
                    // text; other exceptions contribute only their message.
                    string apiError = "Error code:  " + apiEx.ErrorCode.ToString() + "\nMessage: " + apiEx.ErrorContent;

                    if (Debugger.DebuggingIsActive)
                        debugger?.Information(apiError);

                    throw new Exception("NICE MESSAGE{Error creating DocuSign Envelope: " + apiError + "}");
                }
                catch (Exception ex1)
                {
                    if (Debugger.DebuggingIsActive)
                        debugger?.Information(ex1.Message);

                    throw new Exception("NICE MESSAGE{Error creating DocuSign Envelope: " + ex1.Message + "}");
                }

                //sign-link

                if (envelopeRes != null && inPersonRequired)
                {
                    // The envelope is sent already, so a failed sign link is only logged and the
                    // post and status row below are still written.
                    try
                    {
                        GetSignLinks(envelopeRes.EnvelopeId, enDef);
                    }
                    catch (Exception ex2)
                    {
                        if (Debugger.DebuggingIsActive)
                            debugger?.Information("creating the sign links failed: " + ex2.Message);
                    }
                }

                // A null summary counts as a failed request and is thrown even though the call
                // raised no exception.
                if (envelopeRes != null)
                {
                    if (Debugger.DebuggingIsActive)
                        debugger?.Information("Signature request has been sent, envelopeId is " + envelopeRes.EnvelopeId);
                }
                else
                {
                    string error = "Error encountered while requesting signature on document, please review your envelope and recipient data.";
                    if (Debugger.DebuggingIsActive)
                        debugger?.Information(error);

                    throw new Exception("NICE MESSAGE{Error creating DocuSign Envelope: " + error + "}");
                }

                try
                {
                    // The caller is switched to the impersonated user before the post and status
                    // row are written. An unparsable id or a failing SetCallerId is ignored, and
                    // the rows are then written with the current caller.
                    if( !String.IsNullOrEmpty(impersonatingUser) )
                    {
                        if (Debugger.DebuggingIsActive)
                            debugger?.Information("Impersonate Call as : " + impersonatingUser);

                        try
                        {
                            if (!String.IsNullOrEmpty(impersonatingUser))
                            {
                                pData.impersonateUser = Guid.Parse(impersonatingUser);
                                pData.SetCallerId(pData.impersonateUser);
                            }
                        }
                        catch(Exception)
                        {

                        }
                    }

                    // WriteSendPost swallows its own errors, WriteDocuSignStatus rethrows only
                    // with ThrowOnException, and the empty catch below drops that too, so the
                    // envelope id is returned either way.
                    WriteSendPost(DocName, MailSubject);

                    if (CreateDocuSignStatus)
                        WriteDocuSignStatus(envelopeRes.EnvelopeId, envelopeRes.Uri, primaryEntityName, primaryEntityId);
                    else if (Debugger.DebuggingIsActive)
                        debugger?.Information($"do not create the DocuSign_Status row!!!");
                }
                catch
                {
                }
                finally
                {
                    // Runs even when a write failed: the current caller id is passed back to
                    // SetCallerId with the second argument true.
                    var systemUserId = pData.GetCallerId();
                    if (systemUserId != null)
                    {
                        pData.SetCallerId(systemUserId, true);
                    }
                }

                return envelopeRes.EnvelopeId;
            }
            catch (Exception ex)
            {
                // Every earlier failure, including the NICE MESSAGE errors above, is wrapped once
                // more with the original as inner exception.
                if (Debugger.DebuggingIsActive)
                    debugger?.Error("Error while sending to DocuSign.", ex);
                throw new Exception("Error while sending to DocuSign.", ex);
            }

        }
        #endregion


        
        /// <summary>
        /// Appends readable diagnostics to output: server build data, account settings, user
        /// settings of the configured or send-on-behalf-of user, and, when the login had to drop
        /// send-on-behalf-of, that user's record and permission profile. Every exception is logged
        /// and swallowed, so output may stop part way.
        /// </summary>
        [MethodName("ReadDocuSignInfos")]
        public void ReadDocuSignInfos(StringBuilder output = null)
        {
            IDebugger debugger = null;
            if (Debugger.DebuggingIsActive)
                debugger = Debugger.PluginDebuggerNoSandbox(pData).StartMemberDebugging();

            AccountsApi accounts = null;
            AccountSettingsInformation signingSettings = null;
            ServiceInformation serviceInformation = null;
            UsersApi users = null;
            UserSettingsInformation userSettings = null;
            UserInformationList userDetails = null;
            PermissionProfile permissions = null;

            Guid userId = Guid.Empty;
            string permissionId = null;
            string accountMail = null;
            bool soboUser = false;

            try
            {
                if (output == null)
                    output = new StringBuilder();

                try
                {
                    // A permission error of the send-on-behalf-of user is answered by one new
                    // login without it; other errors go to the outer catch. This only sees
                    // exceptions that CreateConnection lets through, which depends on
                    // Debugger.ThrowOnException and the SOBOID2 fallback.
                    CreateConnection(ConnectOption.DefaultWithSOBO);
                }
                catch(Exception ex)
                {
                    if (Debugger.DebuggingIsActive)
                        debugger?.Information(ex.Message);

                    if (ex.Message.Contains("USER_LACKS_PERMISSIONS"))
                    {
                        if (Debugger.DebuggingIsActive)
                            debugger?.Information("try again without sobo user");

                        output.AppendLine("try again without sobo user:" + SOBOUserId);

                        // soboUser records that the connection now runs without send-on-behalf-of,
                        // which turns on the user and permission checks further down.
                        soboUser = true;
                        CreateConnection(ConnectOption.NoSOBO);
                    }
                    else
                        throw;
                }

                var diagnosticsApi = new DiagnosticsApi(conf);
                // Server build information; each value is written only when it is not empty.
                serviceInformation = diagnosticsApi.GetService();

                if (serviceInformation != null)
                {
                    if (Debugger.DebuggingIsActive)
                        debugger?.Information("DocuSign Server:");

                    output.AppendLine("DocuSign Server:");

                    if (!String.IsNullOrEmpty(serviceInformation.BuildBranch))
                        output.AppendLine("BuildBranch: " + serviceInformation.BuildBranch);

                    if (!String.IsNullOrEmpty(serviceInformation.BuildBranchDeployedDateTime))
                        output.AppendLine("BuildBranchDeployedDateTime: " + serviceInformation.BuildBranchDeployedDateTime);

                    if (!String.IsNullOrEmpty(serviceInformation.BuildSHA))
                        output.AppendLine("BuildSHA: " + serviceInformation.BuildSHA);

                    if (!String.IsNullOrEmpty(serviceInformation.BuildVersion))
                    {
                        if (Debugger.DebuggingIsActive)
                            debugger?.Information("BuildVersion: " + serviceInformation.BuildVersion);
                        output.AppendLine("BuildVersion: " + serviceInformation.BuildVersion);
                    }
                        
                    if (serviceInformation.LinkedSites != null)
                    {
                        for (int i = 0; i < serviceInformation.LinkedSites.Count; i++)
                            output.AppendLine("LinkedSite[" + i.ToString() + "]: " + serviceInformation.LinkedSites[i]);
                    }
                }
                else
                    if (Debugger.DebuggingIsActive)
                    debugger?.Information("DocuSign Server: no infos received");


                accounts = new AccountsApi(conf);
                signingSettings = accounts.ListSettings(AccountId);

                output.AppendLine();
                output.AppendLine("Account settings:");
                output.AppendLine();

                if (signingSettings != null)
                {
                    if (Debugger.DebuggingIsActive)
                        debugger?.Information("Received settings..");

                    // ToString of the SDK models gives multi-line text with bare \n breaks, turned
                    // into the platform newline here.
                    output.AppendLine(signingSettings.ToString().Replace("\n",Environment.NewLine));
                }
                else
                    if (Debugger.DebuggingIsActive)
                    debugger?.Information("no account settings");

                // The user is whichever of SOBOUserId or AccountMailAdress parses as a GUID,
                // SOBOUserId first; if neither does, accountMail stays null when passed to
                // GetSettings, while the lines below still print both raw values.
                if (!string.IsNullOrEmpty(SOBOUserId) && Guid.TryParse(SOBOUserId, out userId))
                {
                    accountMail = SOBOUserId;
                }
                else if (!string.IsNullOrEmpty(AccountMailAdress) && Guid.TryParse(AccountMailAdress, out userId))
                {
                    accountMail = AccountMailAdress;
                }

                output.AppendLine();
                output.AppendLine("User Settings for: " + accountMail);
                output.AppendLine("AccountMailAdress: " + AccountMailAdress);
                output.AppendLine("SOBOUserId: " + SOBOUserId);
                output.AppendLine();

                if (Debugger.DebuggingIsActive)
                    debugger?.Information("Get user settings..");

                users = new UsersApi(conf);
                userSettings = users.GetSettings(AccountId, accountMail);

                if (userSettings != null)
                {
                    if (Debugger.DebuggingIsActive)
                        debugger?.Information("Received user settings..");

                    output.AppendLine(userSettings.ToString().Replace("\n", Environment.NewLine));
                }
                else
                    if (Debugger.DebuggingIsActive)
                    debugger?.Information("no user settings");

                if (soboUser)
                {
                    // the sobo user might be disabled or missing permissions

                    if (Debugger.DebuggingIsActive)
                        debugger?.Information("check sobo user because of connection issue");

                    // SOBOUserId is passed as the email filter; only the first user returned is
                    // printed and its permission profile id kept.
                    userDetails = users.List(AccountId, new UsersApi.ListOptions() { email = SOBOUserId });

                    if (Debugger.DebuggingIsActive)
                        debugger?.Information("Received user details..");

                    if (userDetails != null && userDetails.Users != null && userDetails.Users.Count > 0)
                    {
                        output.AppendLine("SOBOUser Infos: " + SOBOUserId);
                        output.AppendLine();

                        output.AppendLine(userDetails.Users[0].ToString().Replace("\n", Environment.NewLine));

                        permissionId = userDetails.Users[0].PermissionProfileId;

                        if (Debugger.DebuggingIsActive)
                            debugger?.Information("sobo user-permission-id: " + permissionId + " - " + userDetails.Users[0].PermissionProfileName);
                    }

                    if (Debugger.DebuggingIsActive)
                        debugger?.Information("check sobo user-permission");

                    if (!String.IsNullOrEmpty(permissionId))
                    {
                        permissions = accounts.GetPermissionProfile(AccountId, permissionId);
                        
                        if (Debugger.DebuggingIsActive)
                            debugger?.Information("Received permission details..");

                        // AllowEnvelopeSending of false is only logged as an error; the profile is
                        // written to output either way.
                        if (string.Equals(permissions.Settings.AllowEnvelopeSending, "false", StringComparison.OrdinalIgnoreCase))
                        {
                            if (Debugger.DebuggingIsActive)
                                debugger?.Error("Issue found: AllowEnvelopeSending = false");
                        }

                        output.AppendLine("permission Infos: " + permissionId);
                        output.AppendLine();

                        output.AppendLine(permissions.ToString().Replace("\n", Environment.NewLine));
                    }
                }

                if (Debugger.DebuggingIsActive)
                    debugger?.Information($"finished");
                return;
            }
            catch (Exception ex)
            {
                if (Debugger.DebuggingIsActive && debugger != null)
                {
                    debugger?.Error(ex);
                    var inner = ex.InnerException;
                    while (inner != null)
                    {
                        debugger?.InnerError(inner);

                        inner = inner.InnerException;
                    }

                    debugger.LastException = ex;
                }

                if (Debugger.DebuggingIsActive)
                    debugger?.Information($"ExceptionHandling returning");

                return;
            }
            finally
            {
                if (Debugger.DebuggingIsActive)
                    debugger?.StopMemberDebugging();
            }
        }

        /// <summary>
        /// Static diagnostic entry point: finds the calling user with WhoAmI, builds a PluginData
        /// and an instance without primary record for it, and runs ReadDocuSignInfos. The collected
        /// text goes only to the debugger, so nothing is visible while debugging is off, and every
        /// error is swallowed.
        /// </summary>
        [MethodName("LogInformations")]
        public static void LogInformations(IOrganizationService inService, string impersonatinguser)
        {
            IDebugger debugger = null;
            if (Debugger.DebuggingIsActive)
                debugger = Debugger.UserDebugger.StartMemberDebugging();

            try
            {
                PluginData pdata = null;
                StringBuilder output = new StringBuilder();

                WhoAmIResponse resp = null;

                if (Debugger.DebuggingIsActive)
                    debugger?.Information("get userId");

                resp = (WhoAmIResponse)inService.Execute(new WhoAmIRequest());

                if (Debugger.DebuggingIsActive)
                    debugger?.Information("init");

                pdata = new PluginData(inService);
                // The WhoAmI user id selects the docusign_user row unless impersonatinguser is
                // given.
                pdata.UserId = resp.UserId;

                if (Debugger.DebuggingIsActive)
                    debugger?.Information("userId:" + pdata.UserId.ToString());

                if (Debugger.DebuggingIsActive)
                    debugger?.Information("impersonatinguser:" + impersonatinguser);

                var ds = new DocuSignCore(pdata, impersonatinguser);

                if (Debugger.DebuggingIsActive)
                    debugger?.Information("read infos");

                ds.ReadDocuSignInfos(output);

                if (Debugger.DebuggingIsActive)
                    debugger?.Information("DocuSign Infos: " + Environment.NewLine + output.ToString());

                if (Debugger.DebuggingIsActive)
                    debugger?.Information($"finished");
                return;
            }
            catch (Exception ex)
            {
                if (Debugger.DebuggingIsActive && debugger != null)
                {
                    debugger?.Error(ex);
                    var inner = ex.InnerException;
                    while (inner != null)
                    {
                        debugger?.InnerError(inner);

                        inner = inner.InnerException;
                    }

                    debugger.LastException = ex;
                }

                if (Debugger.DebuggingIsActive)
                    debugger?.Information($"ExceptionHandling returning");

                return;
            }
            finally
            {
                if (Debugger.DebuggingIsActive)
                    debugger?.StopMemberDebugging();
            }
        }

        #region private helpers //

        /// <summary>
        /// Loads both send-on-behalf-of ids and the full name of the acting user from an active
        /// docusign_user row, once per instance. The acting user is impersonatingUser when set,
        /// otherwise pData.UserId. With several active rows only the first returned is used; with
        /// none a NICE MESSAGE error is thrown.
        /// </summary>
        [MethodName("ReadDocuUserSettings")]
        private void ReadDocuUserSettings()
        {
            IDebugger debugger = null;
            if (Debugger.DebuggingIsActive)
                debugger = Debugger.PluginDebuggerNoSandbox(pData).StartMemberDebugging();

            try
            {
                String condValue = "";
                if (DocuUserSettingsLoaded)
                {
                    if (Debugger.DebuggingIsActive)
                        debugger?.Information($"DocuUserSettingsLoaded");

                    return;
                }
                if (Debugger.DebuggingIsActive)
                    debugger?.Information($"Query to docusign_user..." + pData.UserId.ToString());
                if (Debugger.DebuggingIsActive)
                    debugger?.Information($"pData.UserId = " + pData.UserId.ToString());
                if (Debugger.DebuggingIsActive)
                    debugger?.Information($"impersonatinguser = " + impersonatingUser);

                if (String.IsNullOrEmpty(impersonatingUser) )
                    condValue = pData.UserId.ToString();
                else
                {
                    if (Debugger.DebuggingIsActive)
                        debugger?.Information($"using Impersonate User!!");

                    condValue = impersonatingUser;
                }

                QueryExpression q = new QueryExpression
                {
                    EntityName = "docusign_user",
                    ColumnSet = new ColumnSet("docusign_docusignid", "docusign_docusignuserid"),
                    Criteria =
                    {
                        FilterOperator = LogicalOperator.And,
                        Conditions =
                        {
                            new ConditionExpression
                            {
                                // The lookup is compared with the user id as text, and statecode 0
                                // keeps only active rows.
                                AttributeName = "docusign_systemuser",
                                Operator = ConditionOperator.Equal,
                                Values = { condValue }
                            },
                            new ConditionExpression
                            {
                                AttributeName = "statecode",
                                Operator = ConditionOperator.Equal,
                                Values = { 0 }
                            }
                        }
                    }
                };

                // AddLink joins systemuser as an inner join, so a docusign_user row without its
                // system user is not found; the full name is read below as systemuser1.fullname.
                LinkEntity linked = q.AddLink("systemuser", "docusign_systemuser", "systemuserid");
                linked.Columns = new ColumnSet("fullname");

                EntityCollection ec = pData.Service.RetrieveMultiple(q);

                if (ec.Entities.Count != 0)
                {
                    if (Debugger.DebuggingIsActive)
                        debugger?.Information($"Found docusign_user...");

                    SOBOUserId = ec.Entities[0].GetAttributeValue<string>("docusign_docusignid");
                    SOBOUserId_2 = ec.Entities[0].GetAttributeValue<string>("docusign_docusignuserid");
                    // Value.ToString throws when the aliased full name is absent from the result,
                    // and the settings then stay unloaded.
                    CRMUserName = ec.Entities[0].GetAttributeValue<AliasedValue>("systemuser1.fullname").Value.ToString();

                    if (Debugger.DebuggingIsActive)
                        debugger?.Information($"docusign_docusignid: " + SOBOUserId);

                    if (Debugger.DebuggingIsActive)
                        debugger?.Information($"docusign_docusignuserid: " + SOBOUserId_2);

                    if (Debugger.DebuggingIsActive)
                        debugger?.Information($"CRMUserName: " + CRMUserName);

                    DocuUserSettingsLoaded = true;
                }
                else
                {
                    if (Debugger.DebuggingIsActive)
                        debugger?.Information($"No Data found at QueryExpression of docusign_user!");

                    throw new Exception("NICE MESSAGE{Could not find User in table docusign_user!<br>Please read the Documentation how to set up Dynamics 365-Users for Docusign.}");
                }

                if (Debugger.DebuggingIsActive)
                    debugger?.Information($"finished");
                return;
            }
            catch (Exception ex)
            {
                if (Debugger.DebuggingIsActive && debugger != null)
                {
                    debugger?.Error(ex);
                    var inner = ex.InnerException;
                    while (inner != null)
                    {
                        debugger?.InnerError(inner);

                        inner = inner.InnerException;
                    }

                    debugger.LastException = ex;
                }

                // Without the user's send-on-behalf-of ids the login would act as the system
                // account, so settings that did not load are thrown whatever ThrowOnException says.
                if (Debugger.ThrowOnException || !DocuUserSettingsLoaded)
                    throw ex;

                if (Debugger.DebuggingIsActive)
                    debugger?.Information($"ExceptionHandling returning");

                return;
            }
            finally
            {
                if (Debugger.DebuggingIsActive)
                    debugger?.StopMemberDebugging();
            }
        }

        /// <summary>
        /// Loads server address, account user, account GUID, email subject and the encrypted
        /// password from the first docusign_accountconfiguration row and decrypts the password with
        /// the stored key, once per instance. A missing row throws a NICE MESSAGE error, but any
        /// failure here is rethrown only with Debugger.ThrowOnException; otherwise the fields stay
        /// unset, the flag stays false and the next CreateConnection reads again.
        /// </summary>
        [MethodName("ReadDocuSettings")]
        private void ReadDocuSettings()
        {
            IDebugger debugger = null;
            if (Debugger.DebuggingIsActive)
                debugger = Debugger.PluginDebuggerNoSandbox(pData).StartMemberDebugging();

            try
            {
                if (DocuSettingsLoaded)
                {
                    if (Debugger.DebuggingIsActive)
                        debugger?.Information($"DocuSettingsLoaded...");

                    return;
                }

                if (Debugger.DebuggingIsActive)
                    debugger?.Information($"Query to docusign_accountconfiguration...");

                var q = new QueryExpression
                {
                    EntityName = "docusign_accountconfiguration",
                    ColumnSet = new ColumnSet("docusign_server", "docusign_systemsenduserid", "docusign_systemsendaccountid", "docusign_loginpasswordencrypted", 
                    "docusign_emailsubject", "docusign_emailbody", "docusign_encryptionkey")
                };

                // The refresh token column is requested only while debugging and only to log
                // whether a value is stored; since the platform leaves empty columns out of a
                // result, ContainsKey below tells just that. The token is not kept.
                if (Debugger.DebuggingIsActive)
                    q.ColumnSet.AddColumn("docusign_sharepoint_refreshtoken");

                EntityCollection entCollection = pData.Service.RetrieveMultiple(q);

                String dsEmailBody = "";

                if (entCollection.Entities.Count != 0)
                {
                    if (Debugger.DebuggingIsActive)
                        debugger?.Information($"Found docusign_accountconfiguration...");

                    ServerAdress = entCollection.Entities[0].GetAttributeValue<string>("docusign_server");
                    AccountMailAdress = entCollection.Entities[0].GetAttributeValue<string>("docusign_systemsenduserid");
                    AccountGuid = entCollection.Entities[0].GetAttributeValue<string>("docusign_systemsendaccountid");
                    // The email body is read and logged but not kept in a field.
                    dsEmailBody = entCollection.Entities[0].GetAttributeValue<string>("docusign_emailbody");
                    MailSubject = entCollection.Entities[0].GetAttributeValue<string>("docusign_emailsubject");
                    String dsPasswordEncry = entCollection.Entities[0].GetAttributeValue<string>("docusign_loginpasswordencrypted");
                    String dsEncryptionKey = entCollection.Entities[0].GetAttributeValue<string>("docusign_encryptionkey");

                    if (Debugger.DebuggingIsActive)
                        debugger?.Information($"ServerAdress: " + ServerAdress);

                    if (Debugger.DebuggingIsActive)
                        debugger?.Information($"AccountMailAdress: " + AccountMailAdress);

                    if (Debugger.DebuggingIsActive)
                        debugger?.Information($"AccountGuid: " + AccountGuid);

                    if (Debugger.DebuggingIsActive)
                        debugger?.Information($"dsEmailBody: " + dsEmailBody);

                    if (Debugger.DebuggingIsActive)
                        debugger?.Information($"MailSubject: " + MailSubject);

                    if (Debugger.DebuggingIsActive)
                        debugger?.Information($"dsPasswordEncry: " + (string.IsNullOrEmpty(dsPasswordEncry) ? "<empty>" : "***"));

                    if (Debugger.DebuggingIsActive)
                        debugger?.Information($"dsEncryptionKey: " + (string.IsNullOrEmpty(dsEncryptionKey) ? "<empty>" : "***"));

                    // Crypto wraps an AesManaged instance and is initialised with the stored key
                    // before decrypting; if this throws, DocuSettingsLoaded stays false.
                    Crypto crypto = new Crypto(new AesManaged());
                    crypto.Init(dsEncryptionKey);
                    AccountPassword = crypto.Decrypt(dsPasswordEncry);

                    if (Debugger.DebuggingIsActive)
                        debugger?.Information($"AccountPassword: " + (string.IsNullOrEmpty(AccountPassword) ? "<empty>" : "***"));

                    if (Debugger.DebuggingIsActive)
                    {
                        if (entCollection.Entities[0].Attributes.ContainsKey("docusign_sharepoint_refreshtoken"))
                            debugger?.Information($"Sharepoint is enabled");
                        else
                            debugger?.Information($"Sharepoint is disabled");
                    }

                    DocuSettingsLoaded = true;
                }
                else
                {
                    if (Debugger.DebuggingIsActive)
                        debugger?.Information($"No Data found at QueryExpression of docusign_accountconfiguration!");

                    throw new Exception("NICE MESSAGE{DocuSign configuration is missing. Please go to DocuSign Admin and configure DocuSign.}");
                }

                if (Debugger.DebuggingIsActive)
                    debugger?.Information($"finished");
                return;
            }
            catch (Exception ex)
            {
                if (Debugger.DebuggingIsActive && debugger != null)
                {
                    debugger?.Error(ex);
                    var inner = ex.InnerException;
                    while (inner != null)
                    {
                        debugger?.InnerError(inner);

                        inner = inner.InnerException;
                    }

                    debugger.LastException = ex;
                }

                if (Debugger.ThrowOnException)
                    throw ex;

                if (Debugger.DebuggingIsActive)
                    debugger?.Information($"ExceptionHandling returning");

                return;
            }
            finally
            {
                if (Debugger.DebuggingIsActive)
                    debugger?.StopMemberDebugging();
            }
        }

        [MethodName("CheckIfDocuSignV4")]
        protected Boolean CheckIfDocuSignV4()
        {

            IDebugger debugger = null;
            if (Debugger.DebuggingIsActive)
                debugger = Debugger.PluginDebuggerNoSandbox(pData).StartMemberDebugging();

            string _memberLocalDebugMsg = "";

            Boolean returnValue = false;
            try
            {

                QueryExpression q = new QueryExpression
                {
                    EntityName = "solution",
                    ColumnSet = new ColumnSet("version"),
                    Criteria =
                    {
                        FilterOperator = LogicalOperator.And,
                        Conditions =
                        {
                            new ConditionExpression
                            {
                                AttributeName = "uniquename",
                                Operator = ConditionOperator.Equal,
                                Values = { "DocuSign" }
                            }
                        }
                    }
                };

                EntityCollection entCollection = pData.Service.RetrieveMultiple(q);

                if (entCollection.Entities.Count != 0)
                {
                    String value = entCollection.Entities[0].GetAttributeValue<string>("version");
                    if (Debugger.DebuggingIsActive)
                        debugger?.Information($"DocuSign Version: " + value);

                    if (Convert.ToByte(value.Substring(0, 1)) >= 4)
                    {
                        returnValue = true;
                        if (Debugger.DebuggingIsActive)
                            debugger?.Information($"DocuSign VersionGreater 4 ??? : " + returnValue.ToString());
                    }
                }
                if (Debugger.DebuggingIsActive)
                    _memberLocalDebugMsg = "finished with " + returnValue.ToString();
                return returnValue;
            }
            catch (Exception ex)
            {
                if (Debugger.DebuggingIsActive && debugger != null)
                {
                    debugger?.Error(ex);
                    var inner = ex.InnerException;
                    while (inner != null)
                    {
                        debugger?.InnerError(inner);

                        inner = inner.InnerException;
                    }

                    debugger.LastException = ex;
                }

                if (Debugger.DebuggingIsActive)
                    debugger?.Error(@"Error loading solution to get DocuSign Version! " + ex.InnerException?.ToString());

                throw new Exception(@"NICE MESSAGE{Error loading Solution to get DocuSign Version! " + ex.InnerException?.ToString() + "}");
            }
            finally
            {
                if (Debugger.DebuggingIsActive)
                    debugger?.StopMemberDebugging(_memberLocalDebugMsg);
            }
        }

        /// <summary>
        /// Creates the docusign_status row that tracks a new envelope on the primary record:
        /// envelope id and view URL, entity type and id, the acting user id, a return URL base and
        /// the creation moment as last status check. A failed create becomes a NICE MESSAGE error,
        /// which leaves the method only with Debugger.ThrowOnException.
        /// </summary>
        [MethodName("WriteDocuSignStatus")]
        protected void WriteDocuSignStatus(String EnvelopeId, String SenderViewUrl, String primaryEntityName, String primaryEntityId)
        {
            IDebugger debugger = null;
            if (Debugger.DebuggingIsActive)
                debugger = Debugger.PluginDebuggerNoSandbox(pData).StartMemberDebugging();

            try
            {
                var dsStatus = new Microsoft.Xrm.Sdk.Entity();
                dsStatus.LogicalName = "docusign_status";

                dsStatus.Attributes.Add("docusign_name", "DocuSign Transaction");
                dsStatus.Attributes.Add("docusign_envelopeid", EnvelopeId);
                dsStatus.Attributes.Add("statuscode", new OptionSetValue(1));
                dsStatus.Attributes.Add("docusign_entitytype", primaryEntityName);
                // The entity id is stored as lower-case text, so lookups on this column must
                // compare lower-case GUID strings.
                dsStatus.Attributes.Add("docusign_entityid", primaryEntityId.ToLower());
                // pData.UserId is stored even when Send switched the caller to an impersonated
                // user.
                dsStatus.Attributes.Add("docusign_docusignuserid", pData.UserId.ToString());
                dsStatus.Attributes.Add("docusign_envelopestatus", "created");
                dsStatus.Attributes.Add("docusign_envelopeviewurl", SenderViewUrl);

                if (Debugger.DebuggingIsActive)
                    debugger?.Information("Now looking for the ServiceEndpoint...");

                String serverUrl = pData.GetServerAddress();

                if (Debugger.DebuggingIsActive)
                    debugger?.Information("Dynamics 365 Url... Total: " + serverUrl);

                if (!string.IsNullOrEmpty(serverUrl) && serverUrl.Contains("/XRMServices"))
                {
                    serverUrl = serverUrl.Substring(0, serverUrl.IndexOf("/XRMServices"));
                }

                if (Debugger.DebuggingIsActive)
                    debugger?.Information("Dynamics 365 Url...Cutted: " + serverUrl);

                dsStatus.Attributes.Add("docusign_returnurlbase", serverUrl);
                dsStatus.Attributes.Add("docusign_transactionaction", new OptionSetValue(506100002));
                // Local time goes into the date column, and a UTC round-trip text with seven
                // fraction digits and a trailing Z goes into the text column.
                dsStatus.Attributes.Add("docusign_laststatuscheck", System.DateTime.Now);
                string TimeStampUTC = System.DateTime.UtcNow.ToString("yyyy-MM-ddTHH:mm:ss.fffffffZ");
                dsStatus.Attributes.Add("docusign_laststatuschecktimestamp", TimeStampUTC);

                // The lookup column name is built from the entity name, so account gives
                // docusign_parent_accountid; that column must exist on docusign_status for every
                // entity that is sent, or the create fails.
                dsStatus.Attributes.Add("docusign_parent_" + primaryEntityName + "id", new EntityReference(primaryEntityName, new Guid(primaryEntityId)));

                var cReq1 = new CreateRequest();
                cReq1.Target = dsStatus;

                try
                {
                    if (Debugger.DebuggingIsActive)
                        debugger?.Information($"SaveDocument Before Create DocuSign_Status");
                    var response1 = (CreateResponse)pData.Service.Execute(cReq1);
                    if (Debugger.DebuggingIsActive)
                        debugger?.Information($"SaveDocument After Create DocuSign_Status");
                }
                catch (Exception ex)
                {
                    if (Debugger.DebuggingIsActive)
                    {
                        debugger?.Error("create DocuSign_Status failed... Error:", ex);
                    }

                    throw new Exception("NICE MESSAGE{Sent to DocusSign were successful, but could not create DocuSign_Transaction, so there is no traking in Dynamics 365... ErrorMessage: " + ex.Message + "}");
                }

                
                if (Debugger.DebuggingIsActive)
                    debugger?.Information($"finished");
                return;
            }
            catch (Exception ex)
            {
                if (Debugger.DebuggingIsActive && debugger != null)
                {
                    debugger?.Error(ex);
                    var inner = ex.InnerException;
                    while (inner != null)
                    {
                        debugger?.InnerError(inner);

                        inner = inner.InnerException;
                    }

                    debugger.LastException = ex;
                }

                if (Debugger.ThrowOnException)
                    throw ex;

                if (Debugger.DebuggingIsActive)
                    debugger?.Information($"ExceptionHandling returning");

                return;
            }
            finally
            {
                if (Debugger.DebuggingIsActive)
                    debugger?.StopMemberDebugging();
            }
        }

        /// <summary>
        /// Returns the body of the first note carrying a file on record DocId, skipping notes named
        /// amdocpreview.png, as a stream at position 0, and sets DocName to its file name. The
        /// caller owns and disposes the stream. No matching note throws; every failure is logged
        /// and rethrown.
        /// </summary>
        [MethodName("ReadDocument")]
        protected MemoryStream ReadDocument(string DocId, ref String DocName)
        {
            IDebugger debugger = null;
            if (Debugger.DebuggingIsActive)
                debugger = Debugger.PluginDebuggerNoSandbox(pData).StartMemberDebugging();

            string _memberLocalDebugMsg = "";

            MemoryStream returnValue = null;
            try
            {
                if (Debugger.DebuggingIsActive)
                {
                    debugger?.Information($"Getting document from Dynamics 365...");
                }

                // DocName is a ref parameter and is cleared first, so a failed read leaves the
                // caller's variable empty.
                DocName = "";
                var qex = GetAnnotationQuery(DocId);
                EntityCollection ec = pData.Service.RetrieveMultiple(qex);
                MemoryStream memory = new MemoryStream();
                if (ec.Entities.Count != 0)
                {
                    DocName = ec.Entities[0].GetAttributeValue<string>("filename");
                    if (Debugger.DebuggingIsActive)
                        debugger?.Information($"Found doc: " + DocName);

                    // A null documentbody makes Convert.FromBase64String throw
                    // ArgumentNullException.
                    byte[] docBytes = Convert.FromBase64String(ec.Entities[0].GetAttributeValue<string>("documentbody"));
                    memory.Write(docBytes, 0, docBytes.Length);
                    memory.Position = 0;
                }
                else
                {
                    throw new Exception("Couldn't find Annotation or it doesn't contain a document. Id:" + DocId);
                }

                returnValue = memory;
                if (Debugger.DebuggingIsActive)
                {
                    if (returnValue != null)
                        _memberLocalDebugMsg = "finished with " + returnValue.ToString();
                    else
                        _memberLocalDebugMsg = "finished with returnValue of NULL";
                }

                return returnValue;
            }
            catch (Exception ex)
            {
                if (Debugger.DebuggingIsActive && debugger != null)
                {
                    debugger?.Error(ex);
                    var inner = ex.InnerException;
                    while (inner != null)
                    {
                        debugger?.InnerError(inner);

                        inner = inner.InnerException;
                    }

                    debugger.LastException = ex;
                }

                throw ex;
            }
            finally
            {
                if (Debugger.DebuggingIsActive)
                    debugger?.StopMemberDebugging(_memberLocalDebugMsg);
            }
        }

        /// <summary>
        /// Query for the alvoria_belmetixtemp row with the given id, reading only its document
        /// properties.
        /// </summary>
        private QueryExpression GetBelmeTixTempQuery(String DocId)
        {
            QueryExpression qex = null;
            FilterExpression filter = null;

            qex = new QueryExpression("alvoria_belmetixtemp");
            qex.ColumnSet = new ColumnSet("alvoria_documentproperty");
            filter = new FilterExpression(LogicalOperator.And);
            qex.Criteria = filter;
            filter.Conditions.Add(new ConditionExpression("alvoria_belmetixtempid", ConditionOperator.Equal, DocId));

            return qex;
        }

        /// <summary>
        /// Notes that carry a file and are attached to the given record; the preview image
        /// amdocpreview.png is excluded so it is not taken as the document. With no sort order,
        /// which match comes first is up to the server.
        /// </summary>
        private QueryExpression GetAnnotationQuery(String DocId)
        {
            QueryExpression qex = null;
            FilterExpression filter = null;

            qex = new QueryExpression("annotation");
            qex.ColumnSet = new ColumnSet("documentbody", "filename", "mimetype");

            filter = new FilterExpression(LogicalOperator.And);
            qex.Criteria = filter;
            filter.Conditions.Add(new ConditionExpression("isdocument", ConditionOperator.Equal, "1"));
            filter.Conditions.Add(new ConditionExpression("objectid", ConditionOperator.Equal, DocId));
            filter.Conditions.Add(new ConditionExpression("filename", ConditionOperator.NotEqual, "amdocpreview.png"));

            return qex;
        }

        /// <summary>
        /// Notes with the same file name on any other record, newest first; LoadAnchorText uses the
        /// first hit's record to borrow stored document properties when the given record has none.
        /// </summary>
        private QueryExpression GetAnnotationQueryOriginalRec(String DocName, string DocId)
        {
            QueryExpression qex = null;
            FilterExpression filter = null;

            qex = new QueryExpression("annotation");
            qex.ColumnSet = new ColumnSet("objectid", "mimetype");
            qex.Orders.Add(new OrderExpression("createdon", OrderType.Descending));

            filter = new FilterExpression(LogicalOperator.And);
            qex.Criteria = filter;
            filter.Conditions.Add(new ConditionExpression("isdocument", ConditionOperator.Equal, "1"));
            filter.Conditions.Add(new ConditionExpression("filename", ConditionOperator.Equal, DocName));
            filter.Conditions.Add(new ConditionExpression("objectid", ConditionOperator.NotEqual, DocId));

            return qex;
        }

        /// <summary>
        /// Reads the document property XML stored for DocId and fills AnchorText, payment currency,
        /// access code, gateway and DocumentSubject. When the stored XML is empty it uses that of
        /// the record holding the newest note with the same file name. A missing row, unreadable
        /// XML or a missing DocuSign node leaves AnchorText empty, the latter two only logged,
        /// while the other values keep whatever was set before the failure.
        /// </summary>
        [MethodName("LoadAnchorText")]
        public void LoadAnchorText(String DocId, String DocName)
        {
            IDebugger debugger = null;
            if (Debugger.DebuggingIsActive)
                debugger = Debugger.PluginDebuggerNoSandbox(pData).StartMemberDebugging();

            try
            {
                
                QueryExpression qex = GetBelmeTixTempQuery(DocId);
                EntityCollection ec = pData.Service.RetrieveMultiple(qex);
                string DsAnchorInfoComp = "";
                if (ec.Entities.Count != 0)
                {
                    string DsAnchorInfo = ec.Entities[0].GetAttributeValue<string>("alvoria_documentproperty");

                    if (Debugger.DebuggingIsActive)
                        debugger?.Information(@"alvoria_documentproperty: " + DsAnchorInfo);

                    if (string.IsNullOrEmpty(DsAnchorInfo))
                    {
                        if (Debugger.DebuggingIsActive)
                            debugger?.Information(@"alvoria_documentproperty: is Empty, try to find the original one...");

                        // Only the first, newest match is used, and its properties are taken only
                        // if that record has a row of its own.
                        var qexOR = GetAnnotationQueryOriginalRec(DocName, DocId);
                        EntityCollection ecOR = pData.Service.RetrieveMultiple(qexOR);
                        string recordId = "";
                        if (ecOR.Entities.Count != 0)
                        {
                            recordId = ecOR.Entities[0].GetAttributeValue<EntityReference>("objectid").Id.ToString();
                            if (Debugger.DebuggingIsActive)
                                debugger?.Information(@"alvoria_documentproperty: try it with objectID: " + recordId );

                            QueryExpression qex2 = GetBelmeTixTempQuery(recordId);
                            EntityCollection ec2 = pData.Service.RetrieveMultiple(qex2);
                            if (ec2.Entities.Count != 0)
                            {
                                DsAnchorInfo = ec2.Entities[0].GetAttributeValue<string>("alvoria_documentproperty");
                                if (Debugger.DebuggingIsActive)
                                    debugger?.Information(@"alvoria_documentproperty: the other one: " + DsAnchorInfo);
                            }
                        }
                    }

                    XmlDocument xml = new XmlDocument();
                    // A null XmlResolver keeps LoadXml from resolving external entities or DTDs.
                    xml.XmlResolver = null;
                    XmlNode node = null;
                    try
                    {
                        // A null or empty property text makes LoadXml throw, which lands in the
                        // catch below with AnchorText left empty.
                        xml.LoadXml(DsAnchorInfo);
                        Boolean MoreResults = true;
                        int i = 0;
                        string test = "";
                        if (Debugger.DebuggingIsActive)
                            debugger?.Information(@"reading payment properties");

                        node = xml.SelectSingleNode("//WordMailMergeDocuSignCurrency");
                        if (node != null)
                        {
                            PaymentCurrency = node.InnerText;
                        }

                        node = xml.SelectSingleNode("//WordMailMergeDocuSignAccessCodeValue");
                        if (node != null)
                        {
                            DocumentAccessCode = node.InnerText;
                        }

                        node = xml.SelectSingleNode("//WordMailMergeDocuSignGateway");
                        if (node != null)
                        {
                            GatewayId = node.InnerText;
                        }

                        // The subject node wins even when it is empty; the document name node is
                        // only read when no subject node exists.
                        node = xml.SelectSingleNode("//WordMailMergeSubjectValue");
                        if (node != null)
                        {
                            DocumentSubject = node.InnerText;
                        }
                        else
                        {
                            node = xml.SelectSingleNode("//WordMailMergeDocumentNameValue");
                            if (node != null)
                            {
                                DocumentSubject = node.InnerText;
                            }
                        }

                        if (Debugger.DebuggingIsActive)
                            debugger?.Information(@"reading DocuSign properties");

                        // Anchor text may be split over numbered nodes DocuSign1, DocuSign2 and so
                        // on, joined in order with nothing in between; reading stops at the first
                        // missing number. a,b in DocuSign1 and ,c in DocuSign2 give a,b,c, while
                        // DocuSign1 and DocuSign3 without DocuSign2 give only DocuSign1.
                        do
                        {
                            i++;
                            node = xml.SelectSingleNode("//DocuSign" + i.ToString());
                            if (node != null)
                            {
                                test = node.InnerText;
                                if (test.Length > 0)
                                {
                                    DsAnchorInfoComp += test;
                                }
                            }
                            else
                            {
                                MoreResults = false;
                            }
                        } while (MoreResults == true);
                        // Without numbered nodes, or when all of them are empty, the single
                        // DocuSign node is used; if that is missing too, the
                        // NullReferenceException is caught below.
                        if (DsAnchorInfoComp.Length == 0)
                        {
                            DsAnchorInfoComp = xml.SelectSingleNode("//DocuSign").InnerText;
                        }
                    }
                    catch
                    {
                        string sError = "No DocuSignAnchors found!";
                        if (Debugger.DebuggingIsActive)
                            debugger?.Information(sError);
                    }
                }
                // Also reached when no property row exists, which sets AnchorText to an empty
                // string and replaces any earlier value.
                AnchorText = DsAnchorInfoComp;

                if (Debugger.DebuggingIsActive)
                    debugger?.Information(@"AnchortText:" + AnchorText);

                if (Debugger.DebuggingIsActive)
                    debugger?.Information($"finished");       
                return;
            }
            catch (Exception ex)
            {
                if (Debugger.DebuggingIsActive && debugger != null)
                {
                    debugger?.Error(ex);
                    var inner = ex.InnerException;
                    while (inner != null)
                    {
                        debugger?.InnerError(inner);

                        inner = inner.InnerException;
                    }

                    debugger.LastException = ex;
                }

                if (Debugger.ThrowOnException)
                    throw ex;

                if (Debugger.DebuggingIsActive)
                    debugger?.Information($"ExceptionHandling returning");

                return;
            }
            finally
            {
                if (Debugger.DebuggingIsActive)
                    debugger?.StopMemberDebugging();
            }
        }

        /// <summary>
        /// Adds a post regarding the primary record that names the sent subject and file. Send
        /// passes MailSubject as the subject text. Every failure is logged and swallowed, so a
        /// missing or malformed primary record id only costs the post.
        /// </summary>
        [MethodName("WriteSendPost")]
        protected void WriteSendPost( String DocumentName, String MailSubject)
        {
            IDebugger debugger = null;
            if (Debugger.DebuggingIsActive)
                debugger = Debugger.PluginDebuggerNoSandbox(pData).StartMemberDebugging();

            try
            {
                Microsoft.Xrm.Sdk.Entity post = new Microsoft.Xrm.Sdk.Entity();
                Microsoft.Xrm.Sdk.Messages.CreateRequest cReq1 = null;

                post.LogicalName = "post";

                post.Attributes.Add("regardingobjectid", new EntityReference(primaryEntityName, new Guid(primaryEntityId)));

                post.Attributes.Add("text", "You have successfully sent '" + MailSubject + "' (" + DocumentName + ") out for signature with DocumentsCorePack.");
                post.Attributes.Add("source", new OptionSetValue(1));// 1=Simulated

                cReq1 = new Microsoft.Xrm.Sdk.Messages.CreateRequest();
                cReq1.Target = post;
                if (Debugger.DebuggingIsActive)
                    debugger?.Information($"Before Create Post");

                Microsoft.Xrm.Sdk.Messages.CreateResponse cRes1 = (Microsoft.Xrm.Sdk.Messages.CreateResponse)pData.Service.Execute(cReq1);

                if (Debugger.DebuggingIsActive)
                    debugger?.Information($"After Create Post");

                if (Debugger.DebuggingIsActive)
                    debugger?.Information($"finished");
                return;
            }
            catch (Exception ex)
            {
                if (Debugger.DebuggingIsActive)
                    debugger?.Information($"create post failed... Error:");

                if (Debugger.DebuggingIsActive && debugger != null)
                {
                    debugger?.Error(ex);
                    var inner = ex.InnerException;
                    while (inner != null)
                    {
                        debugger?.InnerError(inner);

                        inner = inner.InnerException;
                    }

                    debugger.LastException = ex;
                }

                // Returns normally whatever Debugger.ThrowOnException says; the caller cannot tell
                // that the post is missing.
                return;
            }
            finally
            {
                if (Debugger.DebuggingIsActive)
                    debugger?.StopMemberDebugging();
            }
        }

        /// <summary>
        /// Loads signers, the impersonated user and the document id from a working item. The
        /// document id comes from alvoria_documentguid_signid, or from alvoria_createddocumentid when that
        /// is empty. Throws when both are empty.
        /// </summary>
        [MethodName("ReadFromWorkingItem")]
        public Boolean ReadFromWorkingItem(Guid WorkingItemID, ref Guid DocumentID)
        {
            IDebugger debugger = null;
            if (Debugger.DebuggingIsActive)
                debugger = Debugger.PluginDebuggerNoSandbox(pData).StartMemberDebugging();

            string _memberLocalDebugMsg = "";

            Boolean returnValue = false;
            try
            {
                ColumnSet cols = null;
                EntityReference tempref = null;
                Entity workingItem = null;
                Guid TempID = new Guid();
                String sSignName = null;
                String sSignEmail = null;

                // Both are reset first, so an item without an impersonating user also clears one
                // given to the constructor, and in-person signing is turned off for a working
                // item.
                impersonatingUser = null;
                inPersonRequired = false;

                if (Debugger.DebuggingIsActive)
                    debugger?.Information($"WorkingItemID: " + WorkingItemID.ToString());

                cols = new ColumnSet("alvoria_impersonatinguser", "alvoria_signemail", "alvoria_signname",
                    "alvoria_documentguid_signid", "alvoria_createddocumentid");

                workingItem = pData.Service.Retrieve("alvoria_automergeworkingitems", WorkingItemID, cols);

                if (workingItem != null)
                {
                    tempref = workingItem.GetAttributeValue<EntityReference>("alvoria_impersonatinguser");

                    if (tempref != null)
                        impersonatingUser = tempref.Id.ToString();

                    if (Debugger.DebuggingIsActive)
                        debugger?.Information($"impersonatingUser: " + impersonatingUser);

                    sSignName = workingItem.GetAttributeValue<string>("alvoria_signname");
                    sSignEmail = workingItem.GetAttributeValue<string>("alvoria_signemail");

                    if (Debugger.DebuggingIsActive)
                        debugger?.Information($"docuSignName: " + sSignName);

                    // The name field is required while the email field may be empty; both go to
                    // LoadSigners as they are.
                    if (String.IsNullOrEmpty(sSignName))
                        throw new Exception("VELTEVIK_ERROR:Please check the SignName field. The field must contains data.");

                    LoadSigners(sSignName, sSignEmail);

                    // When the sign id lookup is set it wins and the created-document lookup is
                    // not read.
                    tempref = workingItem.GetAttributeValue<EntityReference>("alvoria_documentguid_signid");
                    if (tempref != null)
                    {
                        TempID = tempref.Id;
                    }
                    else
                    {
                        if (Debugger.DebuggingIsActive)
                            debugger?.Information($"check alvoria_createddocumentid");

                        tempref = workingItem.GetAttributeValue<EntityReference>("alvoria_createddocumentid");
                    }

                    if (tempref != null)
                    {
                        TempID = tempref.Id;
                    }
                    if (Debugger.DebuggingIsActive)
                        debugger?.Information($"tempID: " + TempID.ToString());

                    if (TempID == Guid.Empty)
                        throw new ArgumentNullException("alvoria_documentguid_signid and alvoria_createddocumentid", "Fields contains no data in alvoria_automergeworkingitems.");

                    // DocumentID is written only on success, so a failed call leaves the caller's
                    // value as it was.
                    DocumentID = TempID;
                    returnValue = true;
                }
                else
                    throw new ArgumentNullException("alvoria_automergeworkingitems", "WorkingItem cannot be null");

                if (Debugger.DebuggingIsActive)
                    _memberLocalDebugMsg = "finished with " + returnValue.ToString();

                return returnValue;
            }
            catch (Exception ex)
            {
                if (Debugger.DebuggingIsActive && debugger != null)
                {
                    debugger?.Error(ex);
                    var inner = ex.InnerException;
                    while (inner != null)
                    {
                        debugger?.InnerError(inner);

                        inner = inner.InnerException;
                    }

                    debugger.LastException = ex;
                }

                throw ex;
            }
            finally
            {
                if (Debugger.DebuggingIsActive)
                    debugger?.StopMemberDebugging(_memberLocalDebugMsg);
            }
        }

        #region Documentate //

        /// <summary>
        /// Creates an embedded signing URL for every in-person signer of the envelope and passes
        /// them to SetDirectLinks keyed by signer email. Recipients come from enDef when given, as
        /// Send does right after creating the envelope, otherwise from the server. Each view
        /// request uses SOBOUserId as user name and email; errors are logged and rethrown.
        /// </summary>
        [MethodName("GetSignLinks")]
        public void GetSignLinks(String EnvelopeId, EnvelopeDefinition enDef = null)
        {
            IDebugger debugger = null;
            if (Debugger.DebuggingIsActive)
                debugger = Debugger.PluginDebuggerNoSandbox(pData).StartMemberDebugging();

            try
            {
                RecipientViewRequest viewReq = null;
                Dictionary<string, string> urls = new Dictionary<string, string>();

                EnvelopesApi envelopesApi = null;

                Recipients recipients = null;

                if (Debugger.DebuggingIsActive)
                    debugger?.Information($"create connection");

                CreateConnection(ConnectOption.DefaultWithSOBO);

                if (Debugger.DebuggingIsActive)
                    debugger?.Information($"check");

                Guid docId = new Guid();
                try
                {
                    var query = pData.Service.RetrieveMultiple(GetBelmeTixTempQuery(docId.ToString()));
                }
                catch (Exception)
                {
                    throw new Exception("NICE MESSAGE{DocumentsCorePack installation missing}");
                }

                if (Debugger.DebuggingIsActive)
                    debugger?.Information($"create api con");

                envelopesApi = new EnvelopesApi(conf);

                // Recipients from the given definition are the ones sent with CreateEnvelope, so
                // their RecipientIds are those the envelope was created with.
                if (enDef == null)
                {
                    if (Debugger.DebuggingIsActive)
                        debugger?.Information($"load the envelope");
                    recipients = envelopesApi.ListRecipients(AccountId, EnvelopeId);
                }
                else
                    recipients = enDef.Recipients;

                if (Debugger.DebuggingIsActive)
                    debugger?.Information($"create view req");

                // An envelope without in-person signers has a null InPersonSigners list, which
                // makes this loop throw.
                foreach (InPersonSigner signer in recipients.InPersonSigners)
                {
                    viewReq = new RecipientViewRequest();

                    viewReq.ReturnUrl = "https://www.docusign.com/";
                    viewReq.ClientUserId = signer.ClientUserId; //needs to be  the same as clientUserId for the correct recipient
                    viewReq.AuthenticationMethod = "email";
                    viewReq.UserName = SOBOUserId;
                    viewReq.Email = SOBOUserId;
                    viewReq.RecipientId = signer.RecipientId;

                     var result = envelopesApi.CreateRecipientView(AccountId, EnvelopeId, viewReq);
                    // Two in-person signers with the same email make Add throw ArgumentException,
                    // which the catch rethrows.
                    urls.Add(signer.SignerEmail, result.Url);
                }

                if (Debugger.DebuggingIsActive)
                    debugger?.Information($"SetDirectLinks");

                SetDirectLinks(urls);

                if (Debugger.DebuggingIsActive)
                    debugger?.Information($"finished");
                return;
            }
            catch (Exception ex)
            {
                if (Debugger.DebuggingIsActive && debugger != null)
                {
                    debugger?.Error(ex);
                    var inner = ex.InnerException;
                    while (inner != null)
                    {
                        debugger?.InnerError(inner);

                        inner = inner.InnerException;
                    }

                    debugger.LastException = ex;
                }

                throw ex;
            }
            finally
            {
                if (Debugger.DebuggingIsActive)
                    debugger?.StopMemberDebugging();
            }
        }

        #region Documentgeneration

        /// <summary>
        /// Downloads the signed PDF of an envelope and stores it as a new note on record SaveToId
        /// of entity SaveToEntity. The file name comes from the first listed document, while the
        /// bytes are those of document 1, or of the combined PDF with certificate when includeCert
        /// is set. With no documents listed nothing is stored; errors are logged and rethrown only
        /// with Debugger.ThrowOnException.
        /// </summary>
        [MethodName("GetDocuments")]
        public void GetDocuments(String EnvelopeId, String SaveToEntity, String SaveToId, Boolean includeCert = false)
        {
            IDebugger debugger = null;
            if (Debugger.DebuggingIsActive)
                debugger = Debugger.PluginDebuggerNoSandbox(pData).StartMemberDebugging();

            try
            {
                Microsoft.Xrm.Sdk.Entity entity = null;

                EnvelopeDocumentsResult docArray = null;

                EnvelopesApi envelopesApi = null;
                EnvelopesApi.GetDocumentOptions docOptions = null;

                String base64 = null;
                String filename = null;

                // Document id 1 is the id AddDocument gives the single uploaded document;
                // includeCert replaces it with combined.
                String docId = "1";

                if (Debugger.DebuggingIsActive)
                    debugger?.Information($"create connection");

                CreateConnection(ConnectOption.DefaultWithSOBO);

                if (Debugger.DebuggingIsActive)
                    debugger?.Information($"check");

                // Same installation probe as in GetFieldValue, run before any document is fetched.
                Guid docIdAlternative = new Guid();
                try
                {
                    var retrieved = pData.Service.RetrieveMultiple(GetBelmeTixTempQuery(docIdAlternative.ToString()));
                }
                catch (System.Exception)
                {
                    throw new System.Exception("NICE MESSAGE{DocumentsCorePack installation missing}");
                }

                if (Debugger.DebuggingIsActive)
                    debugger?.Information($"create api con");

                envelopesApi = new EnvelopesApi(conf);

                if (Debugger.DebuggingIsActive)
                    debugger?.Information($"get document list");

                docArray = envelopesApi.ListDocuments(AccountId, EnvelopeId);

                // download the first document
                if (docArray != null && docArray.EnvelopeDocuments.Count > 0)
                {
                    if (Debugger.DebuggingIsActive)
                        debugger?.Information($"prepare filename");

                    // The last dot starts the replaced extension: Offer.docx becomes
                    // Offer_signed.pdf and my.offer.docx becomes my.offer_signed.pdf; a name
                    // without a dot makes Substring throw.
                    filename = docArray.EnvelopeDocuments[0].Name;

                    filename = filename.Substring(0, filename.LastIndexOf("."));
                    filename += "_signed.pdf";

                    if (Debugger.DebuggingIsActive)
                        debugger?.Information($"get document data, filename:" + filename);

                    if (includeCert)
                    {
                        if (Debugger.DebuggingIsActive)
                            debugger?.Information($"include cert");

                        docOptions = new EnvelopesApi.GetDocumentOptions();
                        docOptions.certificate = "true";
                        docId = "combined";
                    }

                    // docOptions stays null without includeCert, so document 1 is fetched with the
                    // API defaults.
                    Stream responseStream = envelopesApi.GetDocument(AccountId, EnvelopeId, docId, docOptions);
                    if (Debugger.DebuggingIsActive)
                        debugger?.Information($"received document - prepare");

                    // The response is read as a MemoryStream to get its bytes in one array.
                    base64 = Convert.ToBase64String((responseStream as MemoryStream).ToArray());

                    if (Debugger.DebuggingIsActive)
                        debugger?.Information($"create Entity");

                    entity = new Microsoft.Xrm.Sdk.Entity();
                    entity.LogicalName = "annotation";

                    entity.Attributes.Add("isdocument", true);
                    entity.Attributes.Add("filename", filename);
                    entity.Attributes.Add("mimetype", "application/pdf");
                    entity.Attributes.Add("notetext", "This is the signed document returned by DocuSign. Added by DocumentsCorePack");
                    entity.Attributes.Add("documentbody", base64);
                    // new Guid(SaveToId) throws FormatException for text that is not a GUID,
                    // before any request is sent.
                    entity.Attributes.Add("objectid", new EntityReference(SaveToEntity, new Guid(SaveToId)));

                    if (Debugger.DebuggingIsActive)
                        debugger?.Information($"GetDocuments create request");
                    var cReq = new CreateRequest();
                    cReq.Target = entity;

                    CreateResponse createResp = null;

                    try
                    {
                        createResp = (CreateResponse)pData.Service.Execute(cReq);
                    }
                    catch (FaultException<Microsoft.Xrm.Sdk.OrganizationServiceFault> ex)
                    {
                        if (Debugger.DebuggingIsActive)
                            debugger?.Information($"Exception:" + ex.ToString());

                        // Platform faults are rethrown as InvalidPluginExecutionException with the
                        // fault inside; the outer catch still decides whether it leaves the
                        // method.
                        throw new Microsoft.Xrm.Sdk.InvalidPluginExecutionException("Create AnnotationError", ex);
                    }
                    catch (Exception ex2)
                    {
                        if (Debugger.DebuggingIsActive)
                            debugger?.Information($"GetDocuments error create execute");
                        throw ex2;
                    }
                    finally
                    {
                        // The reference to the Base64 text is dropped after the create, whether it
                        // succeeded or not.
                        base64 = null;
                    }

                    if (Debugger.DebuggingIsActive)
                        debugger?.Information($"GetDocuments created ID: " + createResp.id.ToString());
                }
                else
                {
                    if (Debugger.DebuggingIsActive)
                        debugger?.Information($"GetDocuments no documents found");
                }

                if (Debugger.DebuggingIsActive)
                    debugger?.Information($"finished");
                return;
            }
            catch (Exception ex)
            {
                if (Debugger.DebuggingIsActive && debugger != null)
                {
                    debugger?.Error(ex);
                    var inner = ex.InnerException;
                    while (inner != null)
                    {
                        debugger?.InnerError(inner);

                        inner = inner.InnerException;
                    }

                    debugger.LastException = ex;
                }

                if (Debugger.ThrowOnException)
                    throw ex;

                if (Debugger.DebuggingIsActive)
                    debugger?.Information($"ExceptionHandling returning");

                return;
            }
            finally
            {
                if (Debugger.DebuggingIsActive)
                    debugger?.StopMemberDebugging();
            }
        }

        #endregion

        #endregion

        #endregion

    }
}

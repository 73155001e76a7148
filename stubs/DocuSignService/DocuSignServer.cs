// Stand-in for DocuSign's eSignature REST service: an HTTP server on 127.0.0.1 that answers the
// calls DocuSign's C# SDK makes for the workflow steps, with the accounts, users and envelopes it
// keeps in memory. It reads and writes JSON in the shapes of the SDK's own model classes and
// answers errors as DocuSign does: a 4xx with {"errorCode": "...", "message": "..."}.
namespace DocuSignService
{
    using System;
    using System.Collections.Generic;
    using System.IO;
    using System.Linq;
    using System.Net;
    using System.Net.Sockets;
    using System.Text;
    using System.Threading.Tasks;
    using DocuSign.eSign.Model;
    using Newtonsoft.Json;
    using Newtonsoft.Json.Linq;

    public class DocuSignServer : IDisposable
    {
        private HttpListener listener;
        private Task loop;

        public List<Account> Accounts { get; } = new List<Account>();

        public int Port { get; private set; }

        /// <summary>The address the SDK is pointed at, such as http://127.0.0.1:port/restapi.</summary>
        public string RestApiUrl
        {
            get { return "http://127.0.0.1:" + Port + "/restapi"; }
        }

        public Account AddAccount(string accountId, string name)
        {
            var account = new Account { AccountId = accountId, Name = name };
            account.Settings.AccountName = name;
            Accounts.Add(account);
            return account;
        }

        /// <summary>Starts serving at a free port of 127.0.0.1.</summary>
        public DocuSignServer Start()
        {
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            Port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();

            listener = new HttpListener();
            listener.Prefixes.Add("http://127.0.0.1:" + Port + "/");
            listener.Start();
            loop = Task.Run(Serve);
            return this;
        }

        public void Dispose()
        {
            listener?.Close();
        }

        private async Task Serve()
        {
            while (listener.IsListening)
            {
                HttpListenerContext context;
                try
                {
                    context = await listener.GetContextAsync();
                }
                catch (Exception)
                {
                    return;
                }

                try
                {
                    lock (Accounts)
                        Answer(context);
                }
                catch (ServiceError error)
                {
                    Write(context.Response, error.Status, JsonConvert.SerializeObject(new { errorCode = error.Code, message = error.Message }));
                }
                catch (Exception ex)
                {
                    // A request body that is not valid JSON ends here as a 500. DocuSign answers a
                    // malformed body with a 400 error.
                    Write(context.Response, 500, JsonConvert.SerializeObject(new { errorCode = "INTERNAL_SERVER_ERROR", message = ex.Message }));
                }
            }
        }

        private sealed class ServiceError : Exception
        {
            public readonly int Status;
            public readonly string Code;

            public ServiceError(int status, string code, string message) : base(message)
            {
                Status = status;
                Code = code;
            }
        }

        private void Answer(HttpListenerContext context)
        {
            HttpListenerRequest request = context.Request;
            string[] path = request.Url.AbsolutePath.Trim('/').Split('/').Select(Uri.UnescapeDataString).ToArray();
            string method = request.HttpMethod;
            string body;
            using (var reader = new StreamReader(request.InputStream, Encoding.UTF8))
                body = reader.ReadToEnd();

            if (path.Length < 2 || path[0] != "restapi")
                throw new ServiceError(404, "INVALID_REQUEST_PARAMETER", "The URL " + request.Url.AbsolutePath + " is not known.");

            User user;
            // Every call must carry the legacy X-DocuSign-Authentication header here,
            // service_information included. DocuSign also accepts OAuth bearer tokens in the
            // Authorization header, which this stub ignores, so such calls get 401.
            Account account = Authenticate(request.Headers["X-DocuSign-Authentication"], out user);

            if (path[1] == "service_information" && method == "GET")
            {
                Json(context, new ServiceInformation
                {
                    BuildVersion = "stand-in " + typeof(DocuSignServer).Assembly.GetName().Version,
                    BuildBranch = "stand-in",
                    BuildBranchDeployedDateTime = DateTime.UtcNow.ToString("o"),
                    LinkedSites = new List<string> { RestApiUrl }
                });
                return;
            }

            // Only the first account that holds the user is listed, always marked as default.
            // DocuSign lists every account the user belongs to.
            if (path.Length == 3 && path[1] == "v2.1" && path[2] == "login_information" && method == "GET")
            {
                bool withGuid = string.Equals(request.QueryString["include_account_id_guid"], "true", StringComparison.OrdinalIgnoreCase);
                Json(context, new LoginInformation
                {
                    LoginAccounts = new List<LoginAccount>
                    {
                        new LoginAccount
                        {
                            AccountId = account.AccountId,
                            AccountIdGuid = withGuid ? account.AccountIdGuid : null,
                            BaseUrl = RestApiUrl + "/v2.1/accounts/" + account.AccountId,
                            Name = account.Name,
                            UserId = user.UserId,
                            UserName = user.UserName,
                            Email = user.Email,
                            IsDefault = "true"
                        }
                    }
                });
                return;
            }

            if (path.Length < 5 || path[1] != "v2.1" || path[2] != "accounts")
                throw new ServiceError(404, "INVALID_REQUEST_PARAMETER", "The URL " + request.Url.AbsolutePath + " is not known.");

            // The account id in the URL is skipped and never checked, so calls act on the account
            // found from the credentials. DocuSign acts on the account named in the URL and
            // refuses one the user does not belong to.
            string[] rest = path.Skip(4).ToArray();
            string route = method + " " + string.Join("/", rest.Select((p, i) => i % 2 == 1 && rest[0] != "settings" ? "{}" : p));

            switch (route)
            {
                case "GET settings":
                    Json(context, account.Settings);
                    return;
                case "GET users/{}/settings":
                    User settingsUser = Found(account.FindUser(rest[1]), "USER_DOES_NOT_EXIST_IN_SYSTEM", "The user does not exist.");
                    string canSend = account.PermissionProfiles[settingsUser.PermissionProfileId].Settings.AllowEnvelopeSending;
                    Json(context, new UserSettingsInformation { CanSendEnvelope = canSend });
                    return;
                case "GET users":
                    string email = request.QueryString["email"];
                    var users = account.Users.Where(u => email == null || string.Equals(u.Email, email, StringComparison.OrdinalIgnoreCase))
                        .Select(u => new UserInformation
                        {
                            UserId = u.UserId,
                            UserName = u.UserName,
                            Email = u.Email,
                            UserStatus = "Active",
                            PermissionProfileId = u.PermissionProfileId,
                            PermissionProfileName = account.PermissionProfiles[u.PermissionProfileId].PermissionProfileName
                        }).ToList();
                    Json(context, new UserInformationList { Users = users, ResultSetSize = users.Count.ToString(), TotalSetSize = users.Count.ToString() });
                    return;
                case "GET permission_profiles/{}":
                    PermissionProfile profile;
                    account.PermissionProfiles.TryGetValue(rest[1], out profile);
                    Json(context, Found(profile, "INVALID_PERMISSION_PROFILE_ID", "The permission profile does not exist."));
                    return;
                case "POST envelopes":
                    // A status such as "sent" is only stored. No e-mail goes out, and the status
                    // never moves on to delivered or completed, as it does at DocuSign when
                    // recipients act.
                    Json(context, CreateEnvelope(account, user, JsonConvert.DeserializeObject<EnvelopeDefinition>(body)), 201);
                    return;
            }

            Envelope envelope;
            account.Envelopes.TryGetValue(rest.Length > 1 ? rest[1] : "", out envelope);
            if (rest[0] == "envelopes" && envelope == null)
                throw new ServiceError(404, "ENVELOPE_DOES_NOT_EXIST", "The envelope specified either does not exist or you have no rights to it.");

            switch (route)
            {
                case "PUT envelopes/{}":
                    var update = JsonConvert.DeserializeObject<DocuSign.eSign.Model.Envelope>(body);
                    envelope.EmailSubject = update.EmailSubject ?? envelope.EmailSubject;
                    envelope.EmailBlurb = update.EmailBlurb ?? envelope.EmailBlurb;
                    Json(context, new EnvelopeUpdateSummary { EnvelopeId = envelope.EnvelopeId });
                    return;
                case "PUT envelopes/{}/documents":
                    var documents = JsonConvert.DeserializeObject<EnvelopeDefinition>(body).Documents ?? new List<Document>();
                    documents.ForEach(d => AddDocument(envelope, d));
                    Json(context, DocumentList(envelope, documents.Select(d => d.DocumentId)));
                    return;
                case "GET envelopes/{}/documents":
                    Json(context, DocumentList(envelope, envelope.Documents.Select(d => d.DocumentId)));
                    return;
                case "GET envelopes/{}/documents/{}":
                    Write(context.Response, 200, DocumentBytes(envelope, rest[3], string.Equals(request.QueryString["certificate"], "true", StringComparison.OrdinalIgnoreCase)), "application/pdf");
                    return;
                case "PUT envelopes/{}/recipients":
                    Json(context, UpdateRecipients(envelope, JsonConvert.DeserializeObject<Recipients>(body)));
                    return;
                case "GET envelopes/{}/recipients":
                    var listed = JObject.FromObject(envelope.Recipients);
                    foreach (JObject recipient in listed.Properties().Select(p => p.Value).OfType<JArray>().SelectMany(a => a.OfType<JObject>()))
                        recipient.Remove("tabs");
                    listed["recipientCount"] = envelope.Recipients.Signers.Count + envelope.Recipients.InPersonSigners.Count;
                    Write(context.Response, 200, listed.ToString(Formatting.None));
                    return;
                case "POST envelopes/{}/recipients/{}/tabs":
                    Json(context, AddTabs(envelope, FindRecipient(envelope, rest[3]), JsonConvert.DeserializeObject<Tabs>(body)), 201);
                    return;
                case "DELETE envelopes/{}/recipients/{}/tabs":
                    Json(context, DeleteTabs(FindRecipient(envelope, rest[3]), JsonConvert.DeserializeObject<Tabs>(body)));
                    return;
                case "POST envelopes/{}/views/{}" when rest[3] == "recipient":
                    var view = JsonConvert.DeserializeObject<RecipientViewRequest>(body);
                    object viewer = FindRecipient(envelope, view.RecipientId);
                    // The signing URL is not served by this stub: its path does not start with
                    // restapi, so a request to it gets 404, unlike DocuSign's signing page.
                    Json(context, new ViewUrl { Url = "http://127.0.0.1:" + Port + "/signing/" + envelope.EnvelopeId + "/" + Tabbed.Get(viewer, "RecipientIdGuid") }, 201);
                    return;
                case "GET envelopes/{}/form_data":
                    Json(context, FormData(envelope));
                    return;
            }

            throw new ServiceError(404, "INVALID_REQUEST_PARAMETER", "The URL " + request.Url.AbsolutePath + " is not known for " + method + ".");
        }

        /// <summary>
        /// Checks the legacy header: the user and password, and the send-on-behalf-of user, who
        /// must belong to the account and be allowed to send. The acting user comes back.
        /// </summary>
        private Account Authenticate(string header, out User user)
        {
            JObject credentials = null;
            try
            {
                credentials = header == null ? null : JObject.Parse(header);
            }
            catch (JsonException)
            {
            }

            string userName = (string)credentials?["Username"];
            string password = (string)credentials?["Password"];
            string sendOnBehalfOf = (string)credentials?["SendOnBehalfOf"];

            Account account = Accounts.FirstOrDefault(a => a.FindUser(userName ?? "") != null);
            user = account?.FindUser(userName);
            if (user == null || user.Password != password || string.IsNullOrEmpty((string)credentials?["IntegratorKey"]))
                throw new ServiceError(401, "USER_AUTHENTICATION_FAILED", "One or both of Username and Password are invalid.");

            if (!string.IsNullOrEmpty(sendOnBehalfOf))
            {
                user = account.FindUser(sendOnBehalfOf);
                if (user == null)
                    throw new ServiceError(400, "USER_DOES_NOT_BELONG_TO_SPECIFIED_ACCOUNT", "The specified User is not a member of the specified Account.");
                if (account.PermissionProfiles[user.PermissionProfileId].Settings.AllowEnvelopeSending != "true")
                    throw new ServiceError(400, "USER_LACKS_PERMISSIONS", "This user lacks sufficient permissions to access this resource.");
            }
            return account;
        }

        private static T Found<T>(T value, string code, string message) where T : class
        {
            if (value == null)
                throw new ServiceError(404, code, message);
            return value;
        }

        private EnvelopeSummary CreateEnvelope(Account account, User sender, EnvelopeDefinition definition)
        {
            var envelope = new Envelope
            {
                Status = string.IsNullOrEmpty(definition.Status) ? "created" : definition.Status,
                EmailSubject = definition.EmailSubject,
                EmailBlurb = definition.EmailBlurb,
                Sender = sender
            };
            (definition.Documents ?? new List<Document>()).ForEach(d => AddDocument(envelope, d));

            var recipients = definition.Recipients ?? new Recipients();
            var all = (recipients.Signers ?? new List<Signer>()).Cast<object>().Concat(recipients.InPersonSigners ?? new List<InPersonSigner>()).ToList();

            foreach (object recipient in all)
            {
                var tabs = (Tabs)Tabbed.Value(recipient, "Tabs");
                Tabbed.Set(recipient, "Tabs", null);
                AddRecipient(envelope, recipient);
                var failed = Tabbed.All(AddTabs(envelope, recipient, tabs ?? new Tabs())).Select(t => Tabbed.Value(t, "ErrorDetails") as ErrorDetails).FirstOrDefault(e => e != null);
                if (failed != null)
                    throw new ServiceError(400, failed.ErrorCode, failed.Message);
            }

            account.Envelopes[envelope.EnvelopeId] = envelope;
            return new EnvelopeSummary
            {
                EnvelopeId = envelope.EnvelopeId,
                Status = envelope.Status,
                StatusDateTime = DateTime.UtcNow.ToString("o"),
                Uri = "/envelopes/" + envelope.EnvelopeId
            };
        }

        private static void AddDocument(Envelope envelope, Document document)
        {
            envelope.Documents.RemoveAll(d => d.DocumentId == document.DocumentId);
            envelope.Documents.Add(new EnvelopeFile
            {
                DocumentId = document.DocumentId,
                Name = document.Name,
                FileExtension = document.FileExtension,
                Bytes = Convert.FromBase64String(document.DocumentBase64 ?? "")
            });
        }

        private static EnvelopeDocumentsResult DocumentList(Envelope envelope, IEnumerable<string> documentIds)
        {
            return new EnvelopeDocumentsResult
            {
                EnvelopeId = envelope.EnvelopeId,
                EnvelopeDocuments = documentIds.Select(id => envelope.Documents.First(d => d.DocumentId == id)).Select(d => new EnvelopeDocument
                {
                    DocumentId = d.DocumentId,
                    Name = d.Name,
                    Type = "content",
                    SizeBytes = d.Bytes.Length.ToString(),
                    Uri = "/envelopes/" + envelope.EnvelopeId + "/documents/" + d.DocumentId
                }).ToList()
            };
        }

        /// <summary>One document's bytes, or with "combined" all of them, followed by the certificate when asked.</summary>
        private static byte[] DocumentBytes(Envelope envelope, string documentId, bool certificate)
        {
            // Documents come back as the bytes they were uploaded with, under a PDF content type.
            // DocuSign converts them to PDF, and its certificate is a PDF, not the plain text
            // appended here.
            var parts = envelope.Documents.Where(d => documentId == "combined" || d.DocumentId == documentId).Select(d => d.Bytes).ToList();
            if (parts.Count == 0)
                throw new ServiceError(404, "DOCUMENT_DOES_NOT_EXIST", "The document specified was not found.");

            if (documentId == "combined" && certificate)
            {
                var text = new StringBuilder("Certificate of Completion\n");
                text.Append("Envelope Id: " + envelope.EnvelopeId + "\nStatus: " + envelope.Status + "\n");
                foreach (object recipient in Recipients(envelope))
                    text.Append("Recipient: " + (Tabbed.Get(recipient, "Name") ?? Tabbed.Get(recipient, "SignerName")) + " <" + (Tabbed.Get(recipient, "Email") ?? Tabbed.Get(recipient, "SignerEmail")) + ">, status: " + Tabbed.Get(recipient, "Status") + "\n");
                parts.Add(Encoding.UTF8.GetBytes(text.ToString()));
            }
            return parts.SelectMany(p => p).ToArray();
        }

        private static IEnumerable<object> Recipients(Envelope envelope)
        {
            return envelope.Recipients.Signers.Cast<object>().Concat(envelope.Recipients.InPersonSigners);
        }

        private static object FindRecipient(Envelope envelope, string recipientId)
        {
            return Found(Recipients(envelope).FirstOrDefault(r => Tabbed.Get(r, "RecipientId") == recipientId || Tabbed.Get(r, "RecipientIdGuid") == recipientId),
                "UNKNOWN_ENVELOPE_RECIPIENT", "The recipient you have identified is not a valid recipient of the specified envelope.");
        }

        private static void AddRecipient(Envelope envelope, object recipient)
        {
            if (string.IsNullOrEmpty(Tabbed.Get(recipient, "RecipientIdGuid")))
                Tabbed.Set(recipient, "RecipientIdGuid", Guid.NewGuid().ToString());
            Tabbed.Set(recipient, "Status", envelope.Status);

            string id = Tabbed.Get(recipient, "RecipientId");
            envelope.Recipients.Signers.RemoveAll(s => s.RecipientId == id);
            envelope.Recipients.InPersonSigners.RemoveAll(s => s.RecipientId == id);
            if (recipient is Signer signer)
                envelope.Recipients.Signers.Add(signer);
            else
                envelope.Recipients.InPersonSigners.Add((InPersonSigner)recipient);
        }

        /// <summary>Adds or replaces the recipients by id; an e-mail without "@" is refused for that recipient.</summary>
        private static RecipientsUpdateSummary UpdateRecipients(Envelope envelope, Recipients recipients)
        {
            var results = new List<RecipientUpdateResponse>();
            var all = (recipients.Signers ?? new List<Signer>()).Cast<object>().Concat(recipients.InPersonSigners ?? new List<InPersonSigner>());

            foreach (object recipient in all)
            {
                string email = Tabbed.Get(recipient, "Email") ?? Tabbed.Get(recipient, "SignerEmail");
                var result = new RecipientUpdateResponse { RecipientId = Tabbed.Get(recipient, "RecipientId") };
                if (email == null || !email.Contains("@"))
                {
                    result.ErrorDetails = new ErrorDetails { ErrorCode = "INVALID_EMAIL_ADDRESS_FOR_RECIPIENT", Message = "The email address for the recipient is invalid. The recipient Id follows." };
                }
                else
                {
                    // The tabs of a recipient are set through its own tabs call.
                    Tabbed.Set(recipient, "Tabs", null);
                    AddRecipient(envelope, recipient);
                    result.RecipientIdGuid = Tabbed.Get(recipient, "RecipientIdGuid");
                    result.ErrorDetails = new ErrorDetails { ErrorCode = "SUCCESS", Message = "" };
                }
                results.Add(result);
            }
            return new RecipientsUpdateSummary { RecipientUpdateResults = results };
        }

        /// <summary>
        /// Stores the tabs with new ids on the recipient. A tab whose anchor does not occur in the
        /// text of the envelope's documents carries an error instead.
        /// </summary>
        private static Tabs AddTabs(Envelope envelope, object recipient, Tabs tabs)
        {
            // Anchors are looked up in the raw document text: the UTF-8 reading of the bytes, or
            // the text runs of a .docx. An anchor inside compressed PDF content is therefore not
            // found, though DocuSign would find it on the rendered page.
            string text = string.Concat(envelope.Documents.Select(Tabbed.DocumentText));
            var stored = (Tabs)Tabbed.Value(recipient, "Tabs") ?? new Tabs();

            foreach (object tab in Tabbed.All(tabs))
            {
                string anchor = Tabbed.Get(tab, "AnchorString");
                if (!string.IsNullOrEmpty(anchor) && !text.Contains(anchor))
                {
                    Tabbed.Set(tab, "ErrorDetails", new ErrorDetails { ErrorCode = "ANCHOR_TAB_STRING_NOT_FOUND", Message = "The specified Anchor Tab string was not found in the document. Anchor Tab String \"" + anchor + "\" not found." });
                    continue;
                }
                Tabbed.Set(tab, "TabId", Guid.NewGuid().ToString());
                Tabbed.Set(tab, "RecipientId", Tabbed.Get(recipient, "RecipientId"));
            }

            Tabbed.AddValid(stored, tabs);
            Tabbed.Set(recipient, "Tabs", stored);
            return tabs;
        }

        private static Tabs DeleteTabs(object recipient, Tabs tabs)
        {
            var ids = new HashSet<string>(Tabbed.All(tabs).Select(t => Tabbed.Get(t, "TabId")).Where(id => id != null));
            Tabbed.Remove((Tabs)Tabbed.Value(recipient, "Tabs"), ids);
            return tabs;
        }

        private static EnvelopeFormData FormData(Envelope envelope)
        {
            return new EnvelopeFormData
            {
                EnvelopeId = envelope.EnvelopeId,
                EmailSubject = envelope.EmailSubject,
                Status = envelope.Status,
                RecipientFormData = Recipients(envelope).Select(r => new RecipientFormData
                {
                    RecipientId = Tabbed.Get(r, "RecipientId"),
                    Name = Tabbed.Get(r, "Name") ?? Tabbed.Get(r, "SignerName"),
                    Email = Tabbed.Get(r, "Email") ?? Tabbed.Get(r, "SignerEmail"),
                    FormData = Tabbed.All((Tabs)Tabbed.Value(r, "Tabs"))
                        .Where(t => Tabbed.Get(t, "TabLabel") != null && !string.IsNullOrEmpty(Tabbed.Get(t, "Value")))
                        .Select(t => new FormDataItem { Name = Tabbed.Get(t, "TabLabel"), Value = Tabbed.Get(t, "Value") }).ToList()
                }).ToList()
            };
        }

        private static void Json(HttpListenerContext context, object model, int status = 200)
        {
            Write(context.Response, status, JsonConvert.SerializeObject(model, new JsonSerializerSettings { NullValueHandling = NullValueHandling.Ignore }));
        }

        private static void Write(HttpListenerResponse response, int status, string text, string contentType = "application/json")
        {
            Write(response, status, Encoding.UTF8.GetBytes(text), contentType);
        }

        private static void Write(HttpListenerResponse response, int status, byte[] bytes, string contentType = "application/json")
        {
            response.StatusCode = status;
            response.ContentType = contentType;
            response.ContentLength64 = bytes.Length;
            response.OutputStream.Write(bytes, 0, bytes.Length);
            response.Close();
        }
    }
}

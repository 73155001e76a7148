/*
 * Builds the list of signature recipients for an electronic signature request, along with the
 * request-wide subject, message, in-person host and direct-link XML that subclasses use when they
 * implement Send. LoadSigners takes one of two inputs: an XML block containing <Signing> in the
 * name field, or parallel pipe-separated name and email strings. From it, LoadSigners fills
 * signers, Subject, Message, inPersonRequired and the host fields. SetDirectLinks turns a map of
 * email to URL into a <DirectLinks> XML string. Service has to be set before LoadSigners runs,
 * because the DocuSign-only parsing checks it.
 */
using Microsoft.Xrm.Sdk;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml;
using ALVORIA.CrmDataProvider.PerfectCoding;
using Microsoft.Xrm.Sdk.Messages;

namespace AutoMergePlugin.ElectronicSignatureServices
{
    /// <summary>
    /// One signer as filled by LoadSigners; Subject and Message come from the Signee's own XML
    /// elements, and HasAccessCode is set only for DocuSign.
    /// </summary>
    public class Recipient
    {
        public string Name;
        public string Email;
        public string TelNr;
        public string AccessCode;
        public bool HasAccessCode;
        public bool InPerson;

        public string Subject { get; internal set; }
        public string Message { get; internal set; }

        /// <summary>
        /// Uses Name, or "#N/A" when it is empty, then appends email and phone only when present;
        /// e.g. Name "A", Email "e", TelNr "t" gives "A-E:e-T:t", and an empty Name with only Email
        /// "e" gives "#N/A-E:e".
        /// </summary>
        public override string ToString()
        {
            string result = Name;
            if (!string.IsNullOrEmpty(Name))
            {
                result = Name;
            }
            else
            {
                result = "#N/A";
            }

            if (!string.IsNullOrEmpty(Email))
            {
                result += "-E:" + Email;
            }
            if (!string.IsNullOrEmpty(TelNr))
            {
                result += "-T:" + TelNr;
            }

            return result;
        }
    }

    public abstract class ElectronicSignature
    {
        /// <summary>
        /// Prefix put in front of every exception message LoadSigners throws; empty unless a
        /// subclass sets it.
        /// </summary>
        protected string ERR_MSG = "";
        /// <summary>
        /// Replaced as a whole by each successful LoadSigners call and stays null until then.
        /// </summary>
        public IEnumerable<Recipient> signers;

        public abstract string Send(string DocId);

        public SignService Service { get; protected set; }
        /// <summary>
        /// Set from the XML InPerson element when one exists; otherwise it keeps whatever value it
        /// already had.
        /// </summary>
        public bool inPersonRequired { get; set; }
        public string Subject { get; protected set; }
        public string Message { get; private set; }
        protected IDebugDataExtensionBase pDataDebug;
        /// <summary>
        /// Read only when in-person signing is required and the service is DocuSign; either both
        /// are non-empty or both are empty.
        /// </summary>
        protected string inPersonHostName;
        protected string inPersonHostEmail;
        [MethodName("LoadSigners")]
        protected void LoadSigners(string nameField, string emailField)
        {
            IDebugger pDebug = null;
            if (Debugger.DebuggingIsActive)
                pDebug = Debugger.PluginDebuggerNoSandbox(pDataDebug).StartMemberDebugging("LoadSigners", null);
            List<string> nameList = null;
            List<string> emailList = null;
            List<Recipient> _signers = null;
            Recipient signer = null;
            XmlDocument doc = null;
            XmlNodeList xml_signers = null;
            XmlNode temp_node = null;
            try
            {
                if (string.IsNullOrEmpty(nameField))
                {
                    throw new Exception(ERR_MSG + "Please check the SignName field. The field must contains data.");
                }

                // The route is chosen by a plain substring test; on the XML route emailField is
                // ignored.
                if (nameField.Contains("<Signing>"))
                {
                    if (Debugger.DebuggingIsActive && pDebug != null)
                        pDebug.Information("nameField is XML");
                    doc = new XmlDocument();
                    try
                    {
                        doc.LoadXml(nameField);
                    }
                    catch (Exception ex)
                    {
                        throw new Exception(ERR_MSG + "Please check the SignName field. The XML is invalid.", ex);
                    }

                    if (Debugger.DebuggingIsActive && pDebug != null)
                        pDebug.Information("check for subject and message");
                    temp_node = doc.SelectSingleNode("/Signing/Subject");
                    if (temp_node != null)
                        this.Subject = temp_node.InnerText;
                    temp_node = doc.SelectSingleNode("/Signing/Message");
                    if (temp_node != null)
                        this.Message = temp_node.InnerText.Replace("\\n", "\r\n");

                    if (Debugger.DebuggingIsActive && pDebug != null)
                        pDebug.Information("read the signers");
                    xml_signers = doc.SelectNodes("/Signing/Signees/Signee");
                    if (xml_signers != null && xml_signers.Count > 0)
                    {
                        _signers = new List<Recipient>();
                        // The first InPerson element found across all Signee nodes decides the
                        // flag for every signer; bool.Parse accepts only true/false (any case),
                        // and other text throws, which the outer catch logs and rethrows.
                        string _inPerson = xml_signers.Cast<XmlNode>().Select(x => x.SelectSingleNode("InPerson")?.InnerText).FirstOrDefault(x => x != null);
                        if (!string.IsNullOrEmpty(_inPerson))
                        {
                            if (Debugger.DebuggingIsActive && pDebug != null)
                                pDebug.Information("inPerson:" + _inPerson);
                            this.inPersonRequired = bool.Parse(_inPerson);
                        }
                        foreach (XmlNode xml_signer in xml_signers)
                        {
                            signer = new Recipient();
                            temp_node = xml_signer.SelectSingleNode("Name");
                            if (temp_node == null)
                            {
                                throw new Exception(ERR_MSG + "Couldn't find the signer's name in the XML.");
                            }
                            // Name and Email are required for each Signee; a missing element
                            // aborts the whole load.
                            signer.Name = temp_node.InnerText.Trim();

                            temp_node = xml_signer.SelectSingleNode("Email");
                            if (temp_node == null)
                            {
                                throw new Exception(ERR_MSG + "Couldn't find the signer's email in the XML.");
                            }
                            signer.Email = temp_node.InnerText.Trim();

                            // Telnr is optional, but if the element is present it must not be
                            // empty; unlike name and email it is not trimmed.
                            temp_node = xml_signer.SelectSingleNode("Telnr");
                            if (temp_node != null)
                            {
                                signer.TelNr = temp_node.InnerText;
                                if (signer.TelNr == string.Empty)
                                {
                                    throw new Exception(ERR_MSG + "Couldn't find the signer's telnr in the XML.");
                                }
                            }

                            temp_node = xml_signer.SelectSingleNode("Subject");
                            if (temp_node != null)
                            {
                                signer.Subject = temp_node.InnerText;
                            }

                            temp_node = xml_signer.SelectSingleNode("Message");
                            if (temp_node != null)
                            {
                                signer.Message = temp_node.InnerText.Replace("\\n", "\r\n");
                            }

                            if (Service == SignService.DocuSign)
                            {
                                // Only the presence of HasAccessCode matters; its content is
                                // ignored and AccessCode itself is not filled here.
                                temp_node = xml_signer.SelectSingleNode("HasAccessCode");
                                if (temp_node != null)
                                {
                                    signer.HasAccessCode = true;
                                }
                            }

                            // Every signer gets the same in-person flag, taken from the first
                            // InPerson value.
                            signer.InPerson = this.inPersonRequired;

                            _signers.Add(signer);
                        }
                        // Assigned only after all Signee nodes parse, so an exception part way
                        // through leaves the previous signers list in place.
                        signers = _signers;

                        if (this.inPersonRequired == true && Service == SignService.DocuSign)
                        {
                            // Host name and email are each taken from the first Signee that has
                            // that element, and they need not come from the same Signee.
                            this.inPersonHostName = xml_signers.Cast<XmlNode>().Select(x => x.SelectSingleNode("HostName")?.InnerText).FirstOrDefault(x => x != null);
                            if (Debugger.DebuggingIsActive && pDebug != null)
                                pDebug.Information("inPersonHostName:" + this.inPersonHostName);
                            this.inPersonHostEmail = xml_signers.Cast<XmlNode>().Select(x => x.SelectSingleNode("HostEmail")?.InnerText).FirstOrDefault(x => x != null);
                            if (Debugger.DebuggingIsActive && pDebug != null)
                                pDebug.Information("inPersonHostEmail:" + this.inPersonHostEmail);
                            // Rejects the case where exactly one of the two is given; leaving both
                            // out passes.
                            if ((!string.IsNullOrEmpty(this.inPersonHostName) && string.IsNullOrEmpty(this.inPersonHostEmail)) ||
                               (string.IsNullOrEmpty(this.inPersonHostName) && !string.IsNullOrEmpty(this.inPersonHostEmail)))
                            {
                                throw new Exception(ERR_MSG + "Please check the Host's name and email. One of them is missing. The XML is incorrect.");
                            }
                        }
                    }
                    else
                    {
                        // A <Signing> block with no /Signing/Signees/Signee nodes is treated as
                        // invalid.
                        throw new Exception(ERR_MSG + "Please check the SignName field. The XML is incorrect.");
                    }
                }
                else
                {
                    if (Debugger.DebuggingIsActive && pDebug != null)
                        pDebug.Information("old way - no xml");
                    // Legacy format: "A|B" with "a|b" gives two signers paired by position; empty
                    // segments are kept, so "A|" counts as two names.
                    nameList = nameField.Split('|').ToList();
                    if (Debugger.DebuggingIsActive && pDebug != null)
                        pDebug.Information("emailField: " + emailField);
                    if (string.IsNullOrEmpty(emailField))
                    {
                        throw new Exception(ERR_MSG + "Please check the Sign E-Mail address field. The field must contains data.");
                    }
                    emailList = emailField.Split('|').ToList();
                    // Counts must match exactly, because names and emails are paired only by
                    // index.
                    if (nameList.Count() != emailList.Count())
                    {
                        throw new Exception(ERR_MSG + "There is a difference between the number of Names and the number of E-Mail addresses. " +
                            "Please check the Name and the E-Mail address field. " +
                            "Names: " + nameList.Count().ToString() + " E-Mails: " + emailList.Count().ToString());
                    }

                    _signers = new List<Recipient>();
                    for (int i = 0; i < nameList.Count; i++)
                    {
                        signer = new Recipient();
                        signer.Name = nameList[i].Trim();
                        signer.Email = emailList[i].Trim();
                        _signers.Add(signer);
                    }
                    signers = _signers;
                }
                if (Debugger.DebuggingIsActive && pDebug != null)
                    pDebug.Information("finished");
            }
            catch (Exception ex)
            {
                // Logs the exception and each inner exception to the debugger, then rethrows so
                // the caller still sees the failure.
                if (Debugger.DebuggingIsActive && pDebug != null)
                {
                    pDebug.Error(ex);
                    Exception iex = ex.InnerException;
                    while (iex != null)
                    {
                        pDebug.InnerError(iex);
                        iex = iex.InnerException;
                    }
                    pDebug.LastException = ex;
                }
                throw ex;
            }
            finally
            {
                // Stops member debugging whether the load succeeded or threw.
                if (Debugger.DebuggingIsActive && pDebug != null)
                    pDebug.StopMemberDebugging();
            }
        }
        /// <summary>
        /// Starts as an empty string; SetDirectLinks replaces it.
        /// </summary>
        public string DirectLinksXML { get; set; } = "";
        protected void SetDirectLinks(Dictionary<string, string> linkUrls)
        {
            // Cleared first, so if building fails (for example, a null linkUrls makes the foreach
            // throw), the property is null rather than holding an older list.
            this.DirectLinksXML = null;
            XmlDocument xDoc = new XmlDocument();
            xDoc.LoadXml("<DirectLinks></DirectLinks>");
            XmlNode xDocLinks = xDoc.SelectSingleNode("/DirectLinks");
            // Dictionary keys are unique, so there is one Link per email, in the dictionary's
            // enumeration order; InnerText escapes characters such as & in the URL.
            foreach (KeyValuePair<string,string> kvp in linkUrls)
            {
                XmlElement xLink = xDoc.CreateElement("Link");
                XmlElement xEmail = xDoc.CreateElement("Email");
                xEmail.InnerText = kvp.Key;
                xLink.AppendChild(xEmail);
                XmlElement xUrl = xDoc.CreateElement("Url");
                xUrl.InnerText = kvp.Value;
                xLink.AppendChild(xUrl);
                xDocLinks.AppendChild(xLink);
            }
            // E.g. {"e": "u"} gives
            // "<DirectLinks><Link><Email>e</Email><Url>u</Url></Link></DirectLinks>", and an empty
            // dictionary gives "<DirectLinks></DirectLinks>".
            this.DirectLinksXML = xDoc.InnerXml;
        }
    }
}

/*
 * Models a docparts XML document: a root that carries four boolean flags, a file name and entity
 * identifiers, plus a list of docpart child elements. Callers build it through the Append helpers,
 * which create the Parts list on first use. They may call Sort to order parts by their numeric
 * Order text and SetUpdateFieldsOnLast to flag the final part, then call ToXml to get the markup.
 * XmlToObject and TryLoad read text back, but only when it contains a "<doc>" tag, and they unwrap
 * it first when the text begins with that tag. Each boolean setting goes through a string shadow
 * property so that loosely written true/false text still parses.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml;
using System.Xml.Serialization;
using System.IO;


namespace AutoMergePlugin.Common
{
    /// <summary>
    /// The root element is docparts with no namespace. The setter of each string shadow property
    /// writes the matching private bool field directly, because TryParse needs a field or variable
    /// as its out target.
    /// </summary>
    [Serializable] 
    [XmlRoot("docparts",Namespace ="", IsNullable =false)]
    public class MultiPartXml
    {
        private bool convertToPDF;
        private bool saveToSharePoint;
        private bool pngPreview;
        private bool enableEncryption;

        /// <summary>
        /// Each docpart child element becomes one entry. Sort reads this list without a null check,
        /// so Parts must exist before Sort is called, and Append is the only member shown that
        /// creates it.
        /// </summary>
        [XmlElement("docpart")]
        public List<MultiPartXmlPart> Parts { get; set; }
        /// <summary>
        /// The XmlIgnore bool properties are the view used in code. The serializer sees only the
        /// matching Internal string attributes, which read and write the same backing fields.
        /// </summary>
        [XmlIgnore] 
        public bool ConvertToPDF
        {
            get { return convertToPDF; }
            set { convertToPDF = value; }
        }
        [XmlIgnore] 
        public bool SaveToSharePoint
        {
            get { return saveToSharePoint; }
            set { saveToSharePoint = value; }
        }
        [XmlIgnore]
        public bool PNGPreview
        {
            get { return pngPreview; }
            set { pngPreview = value; }
        }
        [XmlIgnore]
        public bool EnableEncryption
        {
            get { return enableEncryption; }
            set { enableEncryption = value; }
        }

        /// <summary>
        /// This is written with bool.ToString, so the attribute reads True or False. On read, the
        /// text is lowercased and then parsed. Text that TryParse rejects leaves the field false,
        /// because TryParse sets its out target to false on failure. For example, "TRUE" sets the
        /// flag, "yes" clears it, and a missing or empty attribute also gives false.
        /// </summary>
        [XmlAttribute("converttopdf")]
        public string ConvertToPDFInternal
        {
            get
            {
                return ConvertToPDF.ToString();
            }
            set
            {
                if (!string.IsNullOrEmpty(value))
                {
                    Boolean.TryParse(value.ToLower(), out convertToPDF);
                }
                else
                {
                    convertToPDF = false;
                }
            }
        }

        /// <summary>
        /// This follows the same parse and write rules as converttopdf.
        /// </summary>
        [XmlAttribute("savetosharepoint")]
        public string SaveToSharePointInternal
        {
            get
            {
                return SaveToSharePoint.ToString();
            }
            set
            {
                if (!string.IsNullOrEmpty(value))
                {
                    Boolean.TryParse(value.ToLower(), out saveToSharePoint);
                }
                else
                {
                    saveToSharePoint = false;
                }
            }
        }

        /// <summary>
        /// This follows the same parse and write rules as converttopdf.
        /// </summary>
        [XmlAttribute("pngpreview")]
        public string PNGPreviewInternal
        {
            get
            {
                return PNGPreview.ToString();
            }
            set
            {
                if (!string.IsNullOrEmpty(value))
                {
                    Boolean.TryParse(value.ToLower(), out pngPreview);
                }
                else
                {
                    pngPreview = false;
                }
            }
        }

        /// <summary>
        /// FileName, StsEntityType and StsEntityID pass through as plain attributes and are not
        /// parsed.
        /// </summary>
        [XmlAttribute("filename")]
        public string FileName { get;set; }

        [XmlAttribute("stsentitytype")]
        public string StsEntityType { get; set; }

        [XmlAttribute("stsentityid")]
        public string StsEntityID { get; set; }

        /// <summary>
        /// This follows the same rules as converttopdf and is always written, even when false.
        /// </summary>
        [XmlAttribute("enablepdfencryption")]
        public string EnableEncryptionInternal {
            get
            {
                return EnableEncryption.ToString();
            }
            set
            {
                if (!string.IsNullOrEmpty(value))
                {
                    Boolean.TryParse(value.ToLower(), out enableEncryption);
                }
                else
                {
                    enableEncryption = false;
                }
            }
        }

        /// <summary>
        /// Replaces Parts with a new list ordered by Order read as an integer. A part whose Order
        /// is null or not an integer sorts as 9999, so it lands after every part numbered below
        /// that. OrderBy is stable, so parts with equal keys keep their insertion order. For
        /// example, orders "2", null, "1" become "1", "2", null.
        /// </summary>
        public void Sort()
        {
            System.Linq.IOrderedEnumerable<MultiPartXmlPart> results = Parts
                .OrderBy(d => (Int32.TryParse(d.Order, out var x)) ? Int32.Parse(d.Order) : 9999);
            this.Parts = results.ToList<MultiPartXmlPart>();
        }

        /// <summary>
        /// Serializes through XmlWriterCustom, which drops the XML declaration and strips prefixes
        /// and namespaces from elements. The empty namespace mapping keeps the serializer from
        /// adding xmlns attributes. Any exception during serialization gives an empty string
        /// instead of propagating.
        /// </summary>
        public string ToXml()
        {

            XmlWriterCustom writer = null;
            XmlSerializer xmlSerialser = null;
            XmlSerializerNamespaces nss = null;
            StringWriter strWriter = new StringWriter();

            try
            {
                xmlSerialser = new XmlSerializer(typeof(MultiPartXml), "");


                nss = new XmlSerializerNamespaces();
                nss.Add("", "");

                writer = new XmlWriterCustom(strWriter);
                xmlSerialser.Serialize(writer, this, nss);

                // Closing a StringWriter keeps its buffer, so ToString still returns the written
                // text.
                strWriter.Close();
                
                return strWriter.ToString();
            }
            catch (Exception)
            {

            }
            return "";
        }

        /// <summary>
        /// Returns null for null or empty input, for input that starts with a pipe character, and
        /// for input that lacks the literal "&lt;doc&gt;" substring. Parse or deserialize failures
        /// also return null, because result stays unassigned when the catch is reached.
        /// </summary>
        public static MultiPartXml XmlToObject(string xml)
        {
            XmlNode node = null;
            MultiPartXml result = null;
            StringReader sr = null;

            try
            {
                if (String.IsNullOrEmpty(xml) || xml.StartsWith("|") || !xml.Contains("<doc>"))
                {
                    return null;
                }
                // When the text begins with "<doc>", it is loaded as a document and replaced with
                // the inner XML of the doc root, so the serializer sees docparts as its root. In
                // all other cases the whole string is deserialized as it is.
                if (xml.StartsWith("<doc>"))
                {
                    XmlDocument doc = new XmlDocument();
                    doc.LoadXml(xml);
                    node = doc.SelectSingleNode("doc");
                    if(node != null)
                    {
                        xml = node.InnerXml;
                    }

                }
                
                
                var xmlSerialser = new XmlSerializer(typeof(MultiPartXml));

                sr = new StringReader(xml);

                result = (MultiPartXml)xmlSerialser.Deserialize(sr);

                sr.Close();
            }
            catch (Exception)
            {

            }
            return result;
        }

        /// <summary>
        /// Reports only whether the text deserializes; the parsed object is discarded.
        /// </summary>
        public static bool TryLoad(string xml)
        {
            MultiPartXml result = null;
            return TryLoad(xml, out result);
        }

        /// <summary>
        /// On success, result holds the parsed object and the method returns true. Otherwise result
        /// is null and it returns false.
        /// </summary>
        public static bool TryLoad(string xml, out MultiPartXml result)
        {
            result = null;
            try
            {
                result = XmlToObject(xml);
                if (result != null)
                {
                    return true;
                }
            }
            catch (Exception)
            {

            }
            return false;
        }

        /// <summary>
        /// Creates Parts on first use, so a new instance can be filled without setting up the list.
        /// Items are added in call order, and duplicates are not checked.
        /// </summary>
        internal void Append(MultiPartXmlPart item)
        {
            if (Parts == null)
            {
                Parts = new List<MultiPartXmlPart>();
            }

            Parts.Add(item);
        }

        /// <summary>
        /// Order stays null here, so after Sort this part takes the 9999 position behind every
        /// numbered part.
        /// </summary>
        internal void AppendTemplate(Guid templateID, string entity, string entityid)
        {
            MultiPartXmlPart p = new MultiPartXmlPart();
            p.Template = templateID.ToString();

            p.EntityType = entity;
            p.EntityID = entityid;

            Append(p);
        }

        /// <summary>
        /// The template Guid is stored as its default text form, hex digits with hyphens.
        /// </summary>
        internal void AppendTemplate(string order, Guid templateID, string entity, string entityid, string concatenatetype)
        {
            MultiPartXmlPart p = new MultiPartXmlPart();

            p.Order = order;
            p.Template = templateID.ToString();

            p.EntityType = entity;
            p.EntityID = entityid;

            p.ConcatinateType = concatenatetype;

            Append(p);
        }

        /// <summary>
        /// A note part carries only its order and note id. The entity fields stay null, so the
        /// serializer leaves out those attributes.
        /// </summary>
        internal void AppendNote(string order, Guid noteId)
        {
            MultiPartXmlPart p = new MultiPartXmlPart();

            p.Order = order;

            p.Note = noteId.ToString();

            Append(p);
        }

        internal void AppendSharePointURL(string order, string sharepointURL)
        {
            MultiPartXmlPart p = new MultiPartXmlPart();

            p.Order = order;

            p.SharepointUrl = sharepointURL;

            Append(p);
        }

        /// <summary>
        /// Flags only the part that is last in the current list order, so Sort should run first if
        /// the flag belongs on the highest-ordered part. Does nothing when Parts is null or empty.
        /// </summary>
        internal void SetUpdateFieldsOnLast()
        {
            if (Parts != null && Parts.Count > 0)
            {
                Parts.Last().UpdateFields = true;
            }
        }

        /// <summary>
        /// A file part names a field together with its entity type and id, and carries no template.
        /// </summary>
        internal void AppendFile(string order, string filefield, string entity, string entityid)
        {
            MultiPartXmlPart p = new MultiPartXmlPart();

            p.Order = order;
            p.FileField = filefield;
            
            p.EntityType = entity;
            p.EntityID = entityid;

            Append(p);
        }
    }

    /// <summary>
    /// One docpart element, with every value stored as an attribute; null strings are left out of
    /// the output. Order is XmlIgnore, so it never travels through XML, and a deserialized part
    /// sorts as 9999 unless Order is set in code.
    /// </summary>
    [Serializable] 
    public class MultiPartXmlPart
    {
        [XmlAttribute("SharepointUrl")]
        public string SharepointUrl { get; set; }
        /// <summary>
        /// Both spellings, SharepointUrl and SharePointUrl, are accepted on read and land in
        /// SharepointUrl. This getter returns null, so only the first spelling is written.
        /// </summary>
        [XmlAttribute("SharePointUrl")]
        public string SharepointUrl_Fallback { get { return null; } set { SharepointUrl = value; } }

        [XmlAttribute("template")]
        public string Template { get; set; }

        [XmlAttribute("Note")]
        public string Note { get; set; }

        [XmlIgnore()]
        public string Order { get; set; }

        [XmlAttribute("entity")]
        public string EntityType { get; set; }


        [XmlAttribute("entityid")]
        public string EntityID { get; set; }

        [XmlAttribute("concatinatetype")]
        public string ConcatinateType { get; set; }

        [XmlIgnore()]
        public bool DocPreview { get; set; }

        /// <summary>
        /// Writes docpreview only when it is true; false returns null, so the attribute is left
        /// out. On read, unparseable or empty text gives false.
        /// </summary>
        [XmlAttribute("docpreview")]
        public string DocPreviewInternal {
            get {
                if (this.DocPreview) {
                    return this.DocPreview.ToString();
                }
                return null;
            }
            set {
                bool internalValue = false;
                if (!string.IsNullOrEmpty(value)) {
                    Boolean.TryParse(value.ToLower(), out internalValue);
                }
                this.DocPreview = internalValue;
            }
        }

        [XmlIgnore()]
        public bool OnlySPSUpload { get; set; }

        /// <summary>
        /// This follows the same rules as docpreview: it is written only when true and parsed
        /// loosely on read.
        /// </summary>
        [XmlAttribute("onlyspsupload")]
        public string OnlySPSUploadInternal {
            get {
                if (this.OnlySPSUpload) {
                    return this.OnlySPSUpload.ToString();
                }
                return null;
            }
            set {
                bool internalValue = false;
                if (!string.IsNullOrEmpty(value)) {
                    Boolean.TryParse(value.ToLower(), out internalValue);
                }
                this.OnlySPSUpload = internalValue;
            }
        }







        [XmlIgnore()]
        public bool UpdateFields { get; set; }

        /// <summary>
        /// This follows the same rules as docpreview: it is written only when true and parsed
        /// loosely on read. SetUpdateFieldsOnLast is the shown member that sets it.
        /// </summary>
        [XmlAttribute("updatefields")]
        public string UpdateFieldsInternal
        {
            get
            {
                if (UpdateFields)
                {
                    return UpdateFields.ToString();
                }
                return null;
            }
            set
            {
                bool x = false;
                if (!string.IsNullOrEmpty(value))
                {
                    Boolean.TryParse(value.ToLower(), out x);
                }
                UpdateFields = x;
            }
        }

        [XmlAttribute("filefield")]
        public string FileField { get; set; }

        /// <summary>
        /// Child elements of a docpart that no other member maps are collected here on read.
        /// </summary>
        [XmlAnyElement]
        public List<XmlElement> DataElements { get; set; }

        [XmlAnyAttribute]
        public List<XmlAttribute> OtherAttributes { get; set; }

    }

    /// <summary>
    /// An indented text writer that suppresses the XML declaration by overriding WriteStartDocument
    /// with an empty body. It also writes every element with no prefix and no namespace, whatever
    /// the serializer passes in. Attributes are not overridden.
    /// </summary>
    public class XmlWriterCustom : XmlTextWriter
    {

        public XmlWriterCustom(TextWriter output) : base(output)
        {
            this.Formatting = System.Xml.Formatting.Indented;
        }

        public override void WriteStartDocument()
        {
        }

        public override void WriteStartElement(string prefix, string localName, string ns)
        {
            base.WriteStartElement("", localName, "");
        }

        public override System.Threading.Tasks.Task WriteStartElementAsync(string prefix, string localName, string ns)
        {
            return base.WriteStartElementAsync("", localName, "");
        }
    }

}

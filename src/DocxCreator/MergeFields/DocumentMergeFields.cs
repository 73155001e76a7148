namespace DocxCreator.MergeFields
{
    /// <summary>
    /// Each member is a position within a field tag. Several names share one position because what
    /// a position holds depends on the kind of field. For example, index 4 is FormatValue,
    /// StaticDocumentID or QRCodeLevel. Turning a shared value back into a name yields only one of
    /// its aliases.
    /// </summary>
    public enum CCTagPart
    {
        VELTEVIK = 0,
        Entity = 1,
        Table = 2,
        PromptType = Table,
        HTMLVersion = 3,
        PromptFormat = HTMLVersion,
        FormatValue = 4,
        StaticDocumentID = FormatValue,
        QRCodeLevel = FormatValue,
        StaticDocumentEntityType = 5,
        FormatCulture = StaticDocumentEntityType,
        QRCodeErrorCorrection = StaticDocumentEntityType,
        StaticDocumentName = 6,
        QRCodeForegroundColor = StaticDocumentName,
        QRCodeBackgroundColor = 7,
        /// <summary>
        /// None lies outside the tag positions 0 to 7.
        /// </summary>
        None = -1
    }
    /// <summary>
    /// Placeholder types.
    /// </summary>
    public enum DSFieldType
    {
        /// <summary>
        /// Unkown is the zero default, so an unset DSFieldType reads as Unkown.
        /// </summary>
        Unkown = 0,
        Signature,
        Checkbox,
        Title,
        Initiale,
        Fullname,
        RadioButton,
        Note,
        DateSigned,
        EMail,
        Company,
        Text,
        PaymentSum
    }
    /// <summary>
    /// Members after Normal are numbered implicitly in declaration order. Inserting or moving one
    /// renumbers every member after it.
    /// </summary>
    public enum FieldType
    {
        Normal = 0,
        /// <summary>
        /// Bild (Verlinkung)
        /// </summary>
        Picture,
        /// <summary>
        /// Verlinkung zu einem Bild
        /// </summary>
        PictureLink,
        /// <summary>
        /// QR-Code
        /// </summary>
        QRCode,
        /// <summary>
        /// URL zum CDP Dokument
        /// </summary>
        Document,
        HTML,
        /// <summary>
        /// Dynamic word document
        /// </summary>
        staticDocument,
        /// <summary>
        /// Dynamisch erzeugter Join von zwei oder mehr Tabellen.
        /// </summary>
        staticJoinTables,
        staticPageBreak,
        staticRemoveEmptyLines,
        AdvancedString,
        ComputedField,
        Hyperlink,
        DocuSign,
        AssureSign,
        /// <summary>
        /// Replaces the target document with this one.
        /// </summary>
        backSyncDocument,
        /// <summary>
        /// Tables
        /// </summary>
        tableGroupHeader,
        tableGroupFooter,
        tableHeader,
        tableFooter,
        /// <summary>
        /// Can be used to decide if a table is repearting and so on...
        /// </summary>
        Condition,
        /// <summary>
        /// Renders dynamic table columns, foreach field in the attribute set
        /// </summary>
        lineItem,
        /// <summary>
        /// Used only for the header label of dynmaically generated 
        /// line item fields in a dynamic line item table.
        /// </summary>
        labelItem,
        PromptField,
        DateTimeField,
        Chart,
        AdobeSign,
        MultiselectPicklist
    }
}

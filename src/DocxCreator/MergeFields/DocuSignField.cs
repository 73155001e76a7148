/*
 * Wraps one merge field, keeps its DocuSign settings as numbered tag parts of that field, and
 * turns the field into a DocuSign eSign tab object. Every typed property goes through the
 * protected GetTagPart/SetTagPart pair. That pair forwards to the wrapped MergeFieldBase, and
 * GetTagPart turns any failure into null. Private helpers parse that text into int, long, double
 * or bool and format values back. The field type is parsed once and cached; AddToTabs switches on
 * it to pick a ConvertTo method and appends the result to the matching list of a shared Tabs
 * object, creating the list on first use. DocumentId, PageNumber and RecipientId are plain
 * properties read by every converter, so they need to be set before AddToTabs.
 */
using System;
using System.Collections.Generic;
using System.Globalization;

namespace DocxCreator.MergeFields
{
    /// <summary>
    /// Built around one MergeFieldBase. Most properties re-read the field's tag parts on every
    /// access, so changes made through the wrapped field show up in later reads. The exceptions are
    /// the cached field type and the latching style and collaboration flags further down.
    /// </summary>
    public class DocuSignField
    {
        /// <summary>
        /// Positions of the tag parts. Each is passed by its integer value to MergeFieldBase
        /// through a cast to CCTagPart, so renumbering a member changes which stored part it reads
        /// and writes. Numbering starts at 3, and this class never addresses parts below that.
        /// </summary>
        public enum DocuSignTagPart : int
        {
            DocuSignFieldType = 3,
            Name = 4,
            Font = 5,
            FontSize = 6,
            FontColor = 7,
            XOffset = 8,
            YOffset = 9,
            FontStyle = 10,
            Required = 11,
            BelongsTo = 12,
            SigningOrder = 13,
            CharLimit = 14,
            HideTextWithAsterisk = 15,
            FixedWidth = 16,
            CollaborationSetting = 17,
            Value = 18,
            RelativePositionX = 19,
            RelativePositionY = 20,
            Width = 21,
            Height = 22,
            GroupName = 23,
            ValidationPattern = 24,
            NoPaymentLines = 25,
            PaymentText = 26,
        }

        /// <summary>
        /// The merge field whose tag parts hold all settings. When it is null, reads yield null and
        /// writes are dropped.
        /// </summary>
        private MergeFieldBase myField;
        /// <summary>
        /// Cache for FieldType; it is filled on the first read of FieldType.
        /// </summary>
        private DSFieldType dsFieldType;
        /// <summary>
        /// Turns true on the first FieldType read, so the type tag part is parsed at most once per
        /// instance, even when that parse fails.
        /// </summary>
        private Boolean bFieldTypeLoaded;

        /// <summary>
        /// Maps a type keyword to DSFieldType case-insensitively, e.g. "CB" → Checkbox and "PaySum"
        /// → PaymentSum; any other word yields Unkown. A null name throws from ToLower, so every
        /// caller here either checks for null first or catches.
        /// </summary>
        private static DSFieldType GetDSFieldType(string name)
        {
            DSFieldType ret = DSFieldType.Unkown;
            switch (name.ToLower())
            {
                case "cb":
                    ret = DSFieldType.Checkbox;
                    break;
                case "signature":
                    ret = DSFieldType.Signature;
                    break;
                case "initiale":
                    ret = DSFieldType.Initiale;
                    break;
                case "fullname":
                    ret = DSFieldType.Fullname;
                    break;
                case "date":
                    ret = DSFieldType.DateSigned;
                    break;
                case "email":
                    ret = DSFieldType.EMail;
                    break;
                case "company":
                    ret = DSFieldType.Company;
                    break;
                case "title":
                    ret = DSFieldType.Title;
                    break;
                case "text":
                    ret = DSFieldType.Text;
                    break;
                case "rb":
                    ret = DSFieldType.RadioButton;
                    break;
                case "note":
                    ret = DSFieldType.Note;
                    break;
                case "paysum":
                    ret = DSFieldType.PaymentSum;
                    break;
            }
            return ret;
        }

        /// <summary>
        /// Reading FieldType here fills the type cache during construction. A later change to the
        /// type tag part is therefore not seen by this instance.
        /// </summary>
        public DocuSignField(MergeFieldBase field)
        {
            myField = field;

            // docusign textfield placeholder
            // Text DocProps only and no Tags for Text (DocusSign Textbox)
            if (FieldType == DSFieldType.Text)
            {
                myField.TagUpdateOnlyDocProp = true;
            }
        }

        /// <summary>
        /// True for Text and Note fields, judged from the cached FieldType.
        /// </summary>
        public Boolean TextboxPlaceholder
        {
            get
            {
                return HasTextboxPlaceholder(FieldType);
            }
        }

        /// <summary>
        /// Works on a raw type string and drops everything from the first '|' on before mapping,
        /// e.g. "paysum|numbers" → "paysum" → PaymentSum → true. Null or empty input returns false
        /// without reaching GetDSFieldType, which would throw on null.
        /// </summary>
        public static Boolean IsPaymentField(string typename)
        {
            if (string.IsNullOrEmpty(typename))
            {
                return false;
            }
            // split off the ValidationPattern
            if (typename.Contains("|"))
            {
                // IndexOf finds the first '|' only, so "text|zip|x" keeps just "text".
                typename = typename.Substring(0, typename.IndexOf('|'));
            }
            return GetDSFieldType(typename) == DSFieldType.PaymentSum;
        }
        /// <summary>
        /// Uses the same splitting as IsPaymentField, e.g. "note|letters" → Note → true and "cb" →
        /// Checkbox → false; null or empty gives false.
        /// </summary>
        public static Boolean HasTextboxPlaceholder(string typename)
        {
            if (string.IsNullOrEmpty(typename))
            {
                return false;
            }
            // split off the ValidationPattern
            if (typename.Contains("|"))
            {
                typename = typename.Substring(0, typename.IndexOf('|'));
            }
            return HasTextboxPlaceholder(GetDSFieldType(typename));
        }
        /// <summary>
        /// Only Text and Note count as textbox placeholders; every other type, including Unkown and
        /// PaymentSum, returns false.
        /// </summary>
        private static Boolean HasTextboxPlaceholder(DSFieldType fieldtype)
        {
            if (fieldtype == DSFieldType.Text || fieldtype == DSFieldType.Note)
            {
                return true;
            }
            return false;
        }

        /// <summary>
        /// Writes one tag part as text on the wrapped field; the typed overloads below format their
        /// value into this. Nothing happens when no field is wrapped.
        /// </summary>
        protected void SetTagPart(String value, DocuSignTagPart cCTagPart)
        {
            if (myField != null)
            {
                myField.SetTagPart(value, (CCTagPart)cCTagPart);
            }
        }

        /// <summary>
        /// Returns the raw text of one tag part, or null when no field is wrapped or when
        /// MergeFieldBase throws. Every exception is swallowed here, so a getter's own catch only
        /// matters for work it does on the returned text.
        /// </summary>
        protected String GetTagPart(DocuSignTagPart cCTagPart)
        {
            try
            {
                if (myField != null)
                {
                    return myField.GetTagPart((CCTagPart)cCTagPart);
                }
            }
            catch
            {
            }
            return null;
        }

        /// <summary>
        /// Reads a tag part as an int with invariant culture. Null or empty gives 0, and text that
        /// does not parse or overflows gives -1, e.g. "25" → 25 and "abc" → -1. Callers cannot tell
        /// an absent part from a stored "0".
        /// </summary>
        private int GetTagPartInt(DocuSignTagPart cCTagPart)
        {
            string value = null;
            int ret = 0;
            try
            {
                value = GetTagPart(cCTagPart);
                if (!string.IsNullOrEmpty(value))
                {
                    ret = Convert.ToInt32(value, CultureInfo.InvariantCulture);
                }
            }
            catch
            {
                ret = -1;
            }
            return ret;
        }
        /// <summary>
        /// Same rules as GetTagPartInt for a 64-bit value: empty → 0, unparsable or out-of-range
        /// text → -1.
        /// </summary>
        private Int64 GetTagPartLong(DocuSignTagPart cCTagPart)
        {
            string value = null;
            Int64 ret = 0;
            try
            {
                value = GetTagPart(cCTagPart);
                if (!string.IsNullOrEmpty(value))
                {
                    ret = Convert.ToInt64(value, CultureInfo.InvariantCulture);
                }
            }
            catch
            {
                ret = -1;
            }
            return ret;
        }
        /// <summary>
        /// Reads a tag part as a nullable double. ".." and then "," are each rewritten to "."
        /// before an invariant parse, so "12,5" → 12.5 and "3..25" → 3.25. Empty or unparsable text
        /// yields null, so callers must handle a missing number.
        /// </summary>
        private double? GetTagPartDouble(DocuSignTagPart cCTagPart)
        {
            string value = null;
            try
            {
                value = GetTagPart(cCTagPart);
                if (!string.IsNullOrEmpty(value))
                {
                    // some vendors use .. or , instead of . to sepearate the decimal
                    value = value.Replace("..", ".").Replace(",", ".");
                    return Convert.ToDouble(value, CultureInfo.InvariantCulture);
                }
            }
            catch
            {
            }
            return null;
        }
        /// <summary>
        /// Reads a flag stored as text. Null or empty gives null, and exactly "1" gives true. Any
        /// other text, including "true" or "0", gives false. Each property supplies its own default
        /// for null with ??.
        /// </summary>
        private bool? GetTagPartBool(DocuSignTagPart cCTagPart)
        {
            string value = null;
            bool? ret = null;
            try
            {
                value = GetTagPart(cCTagPart);
                if (!string.IsNullOrEmpty(value))
                {
                    ret = (value == "1");
                }
            }
            catch
            {
            }
            return ret;
        }
        /// <summary>
        /// Writes true as "1", false as "0" and null as an empty string. Reading the empty string
        /// back gives null, so the property's default (true for Required, false for the others)
        /// applies again.
        /// </summary>
        private void SetTagPart(bool? value, DocuSignTagPart cCTagPart)
        {
            string tempvalue = "";
            // On a nullable, comparing with null and checking HasValue are the same test; both
            // must hold for a value to be written.
            if (value != null && value.HasValue)
            {
                if (value.Value)
                {
                    tempvalue = "1";
                }
                else
                {
                    tempvalue = "0";
                }
            }
            SetTagPart(tempvalue, cCTagPart);
        }
        /// <summary>
        /// Format "0" writes a plain integer with no group separators under invariant culture, e.g.
        /// 1500 → "1500" and -3 → "-3". GetTagPartInt parses this back unchanged.
        /// </summary>
        private void SetTagPart(int value, DocuSignTagPart cCTagPart)
        {
            string tempvalue = value.ToString("0", CultureInfo.InvariantCulture);
            SetTagPart(tempvalue, cCTagPart);
        }
        /// <summary>
        /// Always writes two decimals with '.' as separator, e.g. 12.5 → "12.50" and 7 → "7.00".
        /// GetTagPartDouble reads this form back.
        /// </summary>
        private void SetTagPart(double value, DocuSignTagPart cCTagPart)
        {
            string tempvalue = value.ToString("0.00", CultureInfo.InvariantCulture);
            SetTagPart(tempvalue, cCTagPart);
        }
        /// <summary>
        /// A null value writes nothing. Assigning null to Width, Height or a relative position
        /// leaves the stored text as it was rather than emptying it.
        /// </summary>
        private void SetTagPart(double? value, DocuSignTagPart cCTagPart)
        {
            double tempvalue = 0;
            if (value != null && value.HasValue)
            {
                tempvalue = value.Value;
                SetTagPart(tempvalue, cCTagPart);
            }
        }

        #region Docusign Tags

        /// <summary>
        /// Parsed with Convert.ToInt16 under the current culture rather than through GetTagPartInt.
        /// Empty, unparsable or out-of-range text (e.g. "40000", above 32767) yields 0, not -1. The
        /// setter writes value.ToString(), also in the current culture.
        /// </summary>
        public int BelongsTo
        {
            get
            {
                string sTemp = null;
                int value = 0;
                try
                {
                    sTemp = GetTagPart(DocuSignTagPart.BelongsTo);
                    if (!string.IsNullOrEmpty(sTemp))
                    {
                        value = Convert.ToInt16(sTemp);
                    }
                }
                catch
                {
                }
                return value;
            }
            set
            {
                SetTagPart(value.ToString(), DocuSignTagPart.BelongsTo);
            }
        }
        /// <summary>
        /// Read through GetTagPartInt, so an absent part gives 0 and an unparsable one -1. The
        /// text-family converters only emit MaxLength when the value is above 0, which excludes
        /// both cases.
        /// </summary>
        public int CharLimit
        {
            get
            {
                return GetTagPartInt(DocuSignTagPart.CharLimit);
            }
            set
            {
                SetTagPart(value, DocuSignTagPart.CharLimit);
            }
        }
        #region docusign TagProperties
        /// <summary>
        /// There is no setter. The constructor triggers the first read, so the value reflects the
        /// type tag part as it was when this wrapper was created.
        /// </summary>
        public DSFieldType FieldType
        {
            get
            {
                if (!bFieldTypeLoaded)
                {
                    // The flag is set before parsing, so a parse that fails is not retried on
                    // later reads.
                    bFieldTypeLoaded = true;
                    InitFieldType();
                }
                return dsFieldType;
            }
        }
        /// <summary>
        /// A missing type part reaches GetDSFieldType as null and throws. The catch then leaves
        /// dsFieldType at its default value instead of Unkown.
        /// </summary>
        private void InitFieldType()
        {
            string value = null;
            try
            {
                value = GetTagPart(DocuSignTagPart.DocuSignFieldType);
                dsFieldType = GetDSFieldType(value);
            }
            catch
            {
            }
        }
        #endregion
        #region FormattingTags
        /// <summary>
        /// Falls back to "LucidaConsole" when the part is absent or empty; the styled converters
        /// copy the result into the tab's Font.
        /// </summary>
        public string Font
        {
            get
            {
                string value = "LucidaConsole";
                string sTemp = null;
                try
                {
                    sTemp = GetTagPart(DocuSignTagPart.Font);
                    if (!string.IsNullOrEmpty(sTemp))
                    {
                        value = sTemp;
                    }
                }
                catch
                {
                }
                return value;
            }
            set
            {
                SetTagPart(value, DocuSignTagPart.Font);
            }
        }
        /// <summary>
        /// Falls back to "Black" when the part is absent or empty.
        /// </summary>
        public string FontColor
        {
            get
            {
                string value = "Black";
                string sTemp = null;
                try
                {
                    sTemp = GetTagPart(DocuSignTagPart.FontColor);
                    if (!string.IsNullOrEmpty(sTemp))
                    {
                        value = sTemp;
                    }
                }
                catch
                {
                }
                return value;
            }
            set
            {
                SetTagPart(value, DocuSignTagPart.FontColor);
            }
        }
        /// <summary>
        /// Stored as "Size" followed by the number. The getter strips the first four characters,
        /// e.g. "Size9" → "9", and the setter adds the prefix back, e.g. "12" → "Size12". The
        /// getter returns "9" when the part is absent. It also returns "9" when the stored text is
        /// under four characters, because Substring throws and the catch keeps the default.
        /// </summary>
        public string FontSize
        {
            get
            {
                string value = "9";
                string sTemp = null;
                try
                {
                    sTemp = GetTagPart(DocuSignTagPart.FontSize); // Size8 or Size9
                    if (!string.IsNullOrEmpty(sTemp))
                    {
                        // Any first four characters are dropped without checking that they spell
                        // "Size", so "Font12" also gives "12".
                        sTemp = sTemp.Substring(4);
                        value = sTemp;
                    }
                }
                catch
                {
                }
                return value;
            }
            set
            {
                SetTagPart("Size" + value, DocuSignTagPart.FontSize);
            }
        }
        /// <summary>
        /// Three positional flags: 'B' at index 0, 'I' at 1 and 'U' at 2, each replaced by a space
        /// when off; e.g. "B U" means bold and underlined. When the part is absent or empty the
        /// getter returns three spaces, which Bold reads as no styling.
        /// </summary>
        public string FontStyle
        {
            get
            {
                string value = "   ";
                string sTemp = null;
                try
                {
                    sTemp = GetTagPart(DocuSignTagPart.FontStyle);
                    if (!string.IsNullOrEmpty(sTemp))
                    {
                        value = sTemp;
                    }
                }
                catch
                {
                }
                return value;
            }
            set { SetTagPart(value, DocuSignTagPart.FontStyle); }
        }
        /// <summary>
        /// Read through GetTagPartInt, so absent → 0 and unparsable → -1. It is written with
        /// value.ToString() under the current culture.
        /// </summary>
        public int SigningOrder
        {
            get
            {
                return GetTagPartInt(DocuSignTagPart.SigningOrder);
            }
            set
            {
                SetTagPart(value.ToString(), DocuSignTagPart.SigningOrder);
            }
        }
        /// <summary>
        /// An absent or empty part counts as required; a stored text other than "1" turns it off.
        /// The converters that copy Required therefore send it by default.
        /// </summary>
        public bool Required
        {
            get
            {
                return GetTagPartBool(DocuSignTagPart.Required) ?? true;
            }
            set
            {
                SetTagPart(value, DocuSignTagPart.Required);
            }
        }
        /// <summary>
        /// Absent or empty → false, and only "1" makes it true. The same default rule holds for
        /// NoPaymentLines and HideTextWithAsterisk.
        /// </summary>
        public bool FixedWidth
        {
            get
            {
                return GetTagPartBool(DocuSignTagPart.FixedWidth) ?? false;
            }
            set
            {
                SetTagPart(value, DocuSignTagPart.FixedWidth);
            }
        }
        public bool NoPaymentLines
        {
            get
            {
                return GetTagPartBool(DocuSignTagPart.NoPaymentLines) ?? false;
            }
            set
            {
                SetTagPart(value, DocuSignTagPart.NoPaymentLines);
            }
        }
        /// <summary>
        /// When true, the text-family converters set ConcealValueOnDocument to "true".
        /// </summary>
        public bool HideTextWithAsterisk
        {
            get
            {
                return GetTagPartBool(DocuSignTagPart.HideTextWithAsterisk) ?? false;
            }
            set
            {
                SetTagPart(value, DocuSignTagPart.HideTextWithAsterisk);
            }
        }
        #endregion
        #region positieing tags
        /// <summary>
        /// Raw anchor offset text, null when absent. No number parsing happens, so the stored text
        /// reaches AnchorXOffset exactly as written.
        /// </summary>
        public string XOffset
        {
            get
            {
                string sTemp = null;
                try
                {
                    sTemp = GetTagPart(DocuSignTagPart.XOffset);
                }
                catch
                {
                }
                return sTemp;
            }
            set
            {
                SetTagPart(value, DocuSignTagPart.XOffset);
            }
        }
        /// <summary>
        /// Same handling as XOffset, feeding AnchorYOffset.
        /// </summary>
        public string YOffset
        {
            get
            {
                string sTemp = null;
                try
                {
                    sTemp = GetTagPart(DocuSignTagPart.YOffset);
                }
                catch
                {
                }

                return sTemp;
            }
            set
            {
                SetTagPart(value, DocuSignTagPart.YOffset);
            }
        }
        /// <summary>
        /// Parsed by GetTagPartDouble, so a comma decimal separator is accepted, and absent or
        /// unparsable text gives null. The text-family converters use absolute XPosition/YPosition
        /// only when both X and Y are present.
        /// </summary>
        public double? RelativePositionX
        {
            get
            {
                return GetTagPartDouble(DocuSignTagPart.RelativePositionX);
            }
            set
            {
                SetTagPart(value, DocuSignTagPart.RelativePositionX);
            }
        }
        public double? RelativePositionY
        {
            get
            {
                return GetTagPartDouble(DocuSignTagPart.RelativePositionY);
            }
            set
            {
                SetTagPart(value, DocuSignTagPart.RelativePositionY);
            }
        }
        /// <summary>
        /// Parsed like the relative positions. Converters apply a size only when Width and Height
        /// are both present, and they truncate it to an int.
        /// </summary>
        public double? Width
        {
            get
            {
                return GetTagPartDouble(DocuSignTagPart.Width);
            }
            set
            {
                SetTagPart(value, DocuSignTagPart.Width);
            }
        }
        public double? Height
        {
            get
            {
                return GetTagPartDouble(DocuSignTagPart.Height);
            }
            set
            {
                SetTagPart(value, DocuSignTagPart.Height);
            }
        }
        /// <summary>
        /// Builds the placeholder text that anchored tabs are placed on, e.g. Name "sign1" →
        /// "&lt;&lt;sign1&gt;&gt;"; a null Name gives "&lt;&lt;&gt;&gt;".
        /// </summary>
        public string AnchorString
        {
            get
            {
                return "<<" + Name + ">>";
            }
        }
        #endregion
        #region name & value tags
        /// <summary>
        /// Raw tag part, null when absent. It is used as the tab Name, inside AnchorString and,
        /// usually with a prefix, as TabLabel.
        /// </summary>
        public string Name
        {
            get
            {
                string sTemp = null;
                try
                {
                    sTemp = GetTagPart(DocuSignTagPart.Name);
                }
                catch
                {
                }
                return sTemp;
            }
            set { SetTagPart(value, DocuSignTagPart.Name); }
        }
        /// <summary>
        /// Radio buttons are merged into groups by this name. When it is null or empty,
        /// ConvertToRadioButton uses "RBGroup000", so all unnamed radio buttons end up in one
        /// group.
        /// </summary>
        public string GroupName
        {
            get
            {
                string sTemp = null;
                try
                {
                    sTemp = GetTagPart(DocuSignTagPart.GroupName);
                }
                catch
                {
                }
                return sTemp;
            }
            set { SetTagPart(value, DocuSignTagPart.GroupName); }
        }
        /// <summary>
        /// Raw tag part with no default. For Text and Note fields, AddToTabs rewrites it in place
        /// before conversion. For checkboxes, only "1" means checked.
        /// </summary>
        public string Value
        {
            get
            {
                return GetTagPart(DocuSignTagPart.Value);
            }
            set
            {
                SetTagPart(value, DocuSignTagPart.Value);
            }
        }
        public string PaymentText
        {
            get
            {
                return GetTagPart(DocuSignTagPart.PaymentText);
            }
            set
            {
                SetTagPart(value, DocuSignTagPart.PaymentText);
            }
        }

        #endregion
        #region collaboration
        /// <summary>
        /// Three positional flags: 'S' (shared) at index 0, 'R' (require initial on shared change)
        /// at 1 and 'A' (require all) at 2, with spaces when off. When the part is absent or empty
        /// the getter returns three spaces. SetCollaborationSettings writes this form and Shared
        /// parses it.
        /// </summary>
        public string CollaborationSetting
        {
            get
            {
                string value = "   ";
                string sTemp = null;
                try
                {
                    sTemp = GetTagPart(DocuSignTagPart.CollaborationSetting);
                    if (!string.IsNullOrEmpty(sTemp))
                    {
                        value = sTemp;
                    }
                }
                catch
                {
                }
                return value;
            }
            set
            {
                SetTagPart(value, DocuSignTagPart.CollaborationSetting);
            }
        }
        /// <summary>
        /// These flags are filled only by the Shared getter. They start false and can be set to
        /// true but are never reset, so on the same instance a later CollaborationSetting change
        /// cannot turn them off.
        /// </summary>
        private Boolean _Shared = false;
        private Boolean _RequireInitialOnSharedChange = false;
        private Boolean _RequireAll = false;
        /// <summary>
        /// Parses CollaborationSetting on every read and sets the two companion flags as a side
        /// effect. RequireAll and RequireInitialOnSharedChange only mean something after Shared has
        /// been read, which is why every converter tests Shared first. The setting needs at least
        /// three characters, otherwise Substring throws here uncaught.
        /// </summary>
        public Boolean Shared
        {
            get
            {
                string sTemp = CollaborationSetting;
                if (!string.IsNullOrEmpty(sTemp))
                {
                    if (sTemp.Substring(0, 1) == "S")
                    {
                        _Shared = true;
                    }
                    if (sTemp.Substring(1, 1) == "R")
                    {
                        _RequireInitialOnSharedChange = true;
                    }
                    if (sTemp.Substring(2, 1) == "A")
                    {
                        _RequireAll = true;
                    }
                }
                return _Shared;
            }
        }
        /// <summary>
        /// Builds the three-character setting; R and A are kept only when shared is true. For
        /// example, (true, false, true) → "S A" and (false, true, true) → "   ".
        /// </summary>
        public void SetCollaborationSettings(bool shared, bool reqInitial, bool reqAll)
        {
            string sTemp = "";
            if (shared)
            {
                sTemp += "S";
            }
            else
            {
                sTemp += " ";
            }
            // The non-short-circuit '&' on two bool values gives the same result as '&&' here.
            if (shared & reqInitial)
            {
                sTemp += "R";
            }
            else
            {
                sTemp += " ";
            }
            if (shared & reqAll)
            {
                sTemp += "A";
            }
            else
            {
                sTemp += " ";
            }
            CollaborationSetting = sTemp;
        }
        /// <summary>
        /// Returns the value latched by the last Shared read, or false if Shared has not been read
        /// on this instance.
        /// </summary>
        public Boolean RequireAll
        {
            get
            {
                return _RequireAll;
            }
        }
        /// <summary>
        /// Latched by the Shared getter in the same way as RequireAll.
        /// </summary>
        public Boolean RequireInitialOnSharedChange
        {
            get
            {
                return _RequireInitialOnSharedChange;
            }
        }
        #endregion
        #region FORMATING
        /// <summary>
        /// These use the same latching as the collaboration flags, but they are filled only by the
        /// Bold getter.
        /// </summary>
        private bool _Bold = false;
        private bool _Italic = false;
        private bool _Underline = false;
        /// <summary>
        /// Parses FontStyle on every read and sets Italic and Underline as a side effect. Callers
        /// must read Bold before Italic or Underline, as the styled converters do. FontStyle needs
        /// at least three characters or Substring throws uncaught; the three-space default
        /// satisfies this.
        /// </summary>
        public Boolean Bold
        {
            get
            {
                string sTemp = FontStyle;
                if (!string.IsNullOrEmpty(sTemp))
                {
                    if (sTemp.Substring(0, 1) == "B")
                    {
                        _Bold = true;
                    }

                    if (sTemp.Substring(1, 1) == "I")
                    {
                        _Italic = true;
                    }
                    if (sTemp.Substring(2, 1) == "U")
                    {
                        _Underline = true;
                    }
                }
                return _Bold;
            }
        }
        /// <summary>
        /// Reflects FontStyle only after Bold has been read; until then it returns false.
        /// </summary>
        public Boolean Italic
        {
            get
            {
                return _Italic;
            }
        }
        /// <summary>
        /// Same dependency on an earlier Bold read as Italic.
        /// </summary>
        public Boolean Underline
        {
            get
            {
                return _Underline;
            }
        }
        #endregion
        /// <summary>
        /// AddToTabsText lowercases this keyword to choose the tab kind for text fields. An empty
        /// or unrecognised keyword produces a plain text tab.
        /// </summary>
        public string ValidationPattern
        {
            get
            {
                /* these correspond to predefined fields in Docusign

                        date
                        e-mail
                        letters
                        numbers
                        ssn
                        zip
                        zip5-4
                   */
                return GetTagPart(DocuSignTagPart.ValidationPattern);
            }
            set
            {
                SetTagPart(value, DocuSignTagPart.ValidationPattern);
            }
        }

        /// <summary>
        /// These three are not stored in tag parts; every converter copies them. When unset they
        /// convert to "0", "0" and null.
        /// </summary>
        public int DocumentId { get; set; }
        public int PageNumber { get; set; }
        public string RecipientId { get; set; }

        /// <summary>
        /// Returns the stored text unchanged, e.g. "Size9", unlike FontSize, which strips the
        /// prefix. When the part is absent, GetTagPart returns null, and that null replaces the
        /// initial "Size9".
        /// </summary>
        public string DSFontSize
        {
            get
            {
                string value = "Size9";
                try
                {
                    value = GetTagPart(DocuSignTagPart.FontSize);  // Size8 or Size9
                }
                catch
                {
                }

                return value;
            }
        }
        #endregion
        #region conversion to docusign fields

        /// <summary>
        /// Builds the shape shared by the styled read-only tabs: page, document, anchor offsets
        /// when not null, anchor string, name and recipient, style flags, and font settings. Style
        /// flags are assigned "true" only when set; false flags are left unassigned.
        /// </summary>
        private DocuSign.eSign.Model.FullName ConvertToFullName()
        {
            DocuSign.eSign.Model.FullName temp = new DocuSign.eSign.Model.FullName();
            temp.PageNumber = PageNumber.ToString();
            temp.DocumentId = DocumentId.ToString();
            if (XOffset != null)
            {
                temp.AnchorXOffset = XOffset.ToString();
            }
            if (YOffset != null)
            {
                temp.AnchorYOffset = YOffset.ToString();
            }
            temp.AnchorString = AnchorString;
            temp.Name = Name;
            temp.RecipientId = RecipientId;
            // Bold is read first because its getter fills the cached values that Italic and
            // Underline return.
            if (Bold)
            {
                temp.Bold = "true";
            }
            if (Italic)
            {
                temp.Italic = "true";
            }
            if (Underline)
            {
                temp.Underline = "true";
            }

            temp.Font = this.Font;
            temp.FontSize = DSFontSize;
            temp.FontColor = this.FontColor;
            return temp;
        }

        /// <summary>
        /// Used for fields typed as email. ConvertToEMail is a different method: it serves text
        /// fields with the "e-mail" validation pattern and can carry a value.
        /// </summary>
        private DocuSign.eSign.Model.Email ConvertToEmail()
        {
            DocuSign.eSign.Model.Email temp = new DocuSign.eSign.Model.Email();
            temp.PageNumber = PageNumber.ToString();
            temp.DocumentId = DocumentId.ToString();
            if (XOffset != null)
            {
                temp.AnchorXOffset = XOffset.ToString();
            }
            if (YOffset != null)
            {
                temp.AnchorYOffset = YOffset.ToString();
            }
            temp.AnchorString = AnchorString;
            temp.Name = Name;
            temp.RecipientId = RecipientId;
            if (Bold)
            {
                temp.Bold = "true";
            }
            if (Italic)
            {
                temp.Italic = "true";
            }
            if (Underline)
            {
                temp.Underline = "true";
            }
            // Because Required defaults to true, this flag is sent unless the part stores
            // something other than "1".
            if (Required)
            {
                temp.Required = "true";
            }
            temp.Font = this.Font;
            temp.FontSize = DSFontSize;
            temp.FontColor = this.FontColor;
            return temp;
        }

        private DocuSign.eSign.Model.Title ConvertToTitle()
        {
            DocuSign.eSign.Model.Title temp = new DocuSign.eSign.Model.Title();
            temp.PageNumber = PageNumber.ToString();
            temp.DocumentId = DocumentId.ToString();
            if (XOffset != null)
            {
                temp.AnchorXOffset = XOffset.ToString();
            }
            if (YOffset != null)
            {
                temp.AnchorYOffset = YOffset.ToString();
            }
            temp.AnchorString = AnchorString;
            temp.Name = Name;
            temp.RecipientId = RecipientId;
            if (Bold)
            {
                temp.Bold = "true";
            }
            if (Italic)
            {
                temp.Italic = "true";
            }
            if (Underline)
            {
                temp.Underline = "true";
            }
            if (Required)
            {
                temp.Required = "true";
            }
            temp.Font = this.Font;
            // The font size here comes from FontSize, the number without the "Size" prefix (e.g.
            // "9"). The other styled converters pass DSFontSize instead.
            temp.FontSize = this.FontSize;
            temp.FontColor = this.FontColor;
            return temp;
        }

        private DocuSign.eSign.Model.Company ConvertToCompany()
        {
            DocuSign.eSign.Model.Company temp = new DocuSign.eSign.Model.Company();
            temp.PageNumber = PageNumber.ToString();
            temp.DocumentId = DocumentId.ToString();
            if (XOffset != null)
            {
                temp.AnchorXOffset = XOffset.ToString();
            }
            if (YOffset != null)
            {
                temp.AnchorYOffset = YOffset.ToString();
            }
            temp.AnchorString = AnchorString;
            temp.Name = Name;
            temp.RecipientId = RecipientId;
            if (Bold)
            {
                temp.Bold = "true";
            }
            if (Italic)
            {
                temp.Italic = "true";
            }
            if (Underline)
            {
                temp.Underline = "true";
            }
            if (Required)
            {
                temp.Required = "true";
            }
            temp.Font = this.Font;
            temp.FontSize = DSFontSize;
            temp.FontColor = this.FontColor;
            return temp;
        }

        private DocuSign.eSign.Model.DateSigned ConvertToDateSigned()
        {
            DocuSign.eSign.Model.DateSigned temp = new DocuSign.eSign.Model.DateSigned();
            temp.PageNumber = PageNumber.ToString();
            temp.DocumentId = DocumentId.ToString();
            if (XOffset != null)
            {
                temp.AnchorXOffset = XOffset.ToString();
            }
            if (YOffset != null)
            {
                temp.AnchorYOffset = YOffset.ToString();
            }
            temp.AnchorString = AnchorString;
            temp.Name = Name;
            temp.RecipientId = RecipientId;
            if (Bold)
            {
                temp.Bold = "true";
            }
            if (Italic)
            {
                temp.Italic = "true";
            }
            if (Underline)
            {
                temp.Underline = "true";
            }
            temp.Font = this.Font;
            temp.FontSize = DSFontSize;
            temp.FontColor = this.FontColor;
            return temp;
        }

        /// <summary>
        /// Signature and initial tabs carry only placement, name and recipient. No style, Required
        /// or value settings are copied.
        /// </summary>
        private DocuSign.eSign.Model.SignHere ConvertToSignHere()
        {
            DocuSign.eSign.Model.SignHere temp = new DocuSign.eSign.Model.SignHere();
            temp.PageNumber = PageNumber.ToString();
            temp.DocumentId = DocumentId.ToString();
            if (XOffset != null)
            {
                temp.AnchorXOffset = XOffset.ToString();
            }
            if (YOffset != null)
            {
                temp.AnchorYOffset = YOffset.ToString();
            }
            temp.AnchorString = AnchorString;
            temp.Name = Name;
            temp.RecipientId = RecipientId;
            return temp;
        }
        /// <summary>
        /// Same minimal shape as ConvertToSignHere, for initial tabs.
        /// </summary>
        private DocuSign.eSign.Model.InitialHere ConvertToInitialHere()
        {
            DocuSign.eSign.Model.InitialHere temp = new DocuSign.eSign.Model.InitialHere();
            temp.PageNumber = PageNumber.ToString();
            temp.DocumentId = DocumentId.ToString();
            if (XOffset != null)
            {
                temp.AnchorXOffset = XOffset.ToString();
            }
            if (YOffset != null)
            {
                temp.AnchorYOffset = YOffset.ToString();
            }
            temp.AnchorString = AnchorString;
            temp.Name = Name;
            temp.RecipientId = RecipientId;
            return temp;
        }

        /// <summary>
        /// Builds an editable text tab. Placement is by anchor unless both relative positions
        /// exist, in which case rounded absolute coordinates are used. An explicit size turns off
        /// auto sizing. The value, concealment, length limit, sharing and Required settings are
        /// copied.
        /// </summary>
        private DocuSign.eSign.Model.Text ConvertToText()
        {
            DocuSign.eSign.Model.Text temp = new DocuSign.eSign.Model.Text();
            temp.PageNumber = PageNumber.ToString();
            temp.DocumentId = DocumentId.ToString();
            // Unlike the styled converters, empty offsets are skipped here, not just null ones.
            if (!string.IsNullOrEmpty(XOffset))
            {
                temp.AnchorXOffset = XOffset.ToString();
            }
            if (!string.IsNullOrEmpty(YOffset))
            {
                temp.AnchorYOffset = YOffset.ToString();
            }
            temp.Name = Name;
            // The C# literal "\\*" is a backslash followed by an asterisk, so Name "zip1" gives
            // the label \*zip1.
            temp.TabLabel = "\\*" + Name;
            temp.RecipientId = RecipientId;
            // AnchorString is used when either coordinate is missing, e.g. X = 120 with Y absent →
            // anchored; with both present, the tab has no anchor string at all.
            if (RelativePositionX == null || !RelativePositionX.HasValue || RelativePositionY == null || !RelativePositionY.HasValue)
            {
                temp.AnchorString = AnchorString;
            }
            else
            {
                // Inside this branch both values are known to be present, so these inner checks
                // always pass.
                if (RelativePositionX != null && RelativePositionX.HasValue)
                {
                    // Math.Round with zero digits rounds halves to even: 120.4 → "120", 120.5 →
                    // "120", 121.5 → "122".
                    temp.XPosition = Math.Round(RelativePositionX.Value, 0).ToString();
                }
                if (RelativePositionY != null && RelativePositionY.HasValue)
                {
                    temp.YPosition = Math.Round(RelativePositionY.Value, 0).ToString();
                }
            }
            // Both Height and Width must be present for either to be set. The int cast truncates,
            // e.g. 20.9 → "20".
            if (Height != null && Height.HasValue && Width != null && Width.HasValue)
            {
                temp.DisableAutoSize = "true";
                temp.Height = ((int)Height.Value).ToString();
                temp.Width = ((int)Width.Value).ToString();
            }
            if (HideTextWithAsterisk)
            {
                temp.ConcealValueOnDocument = "true";
            }
            if (CharLimit > 0)
            {
                temp.MaxLength = CharLimit.ToString();
            }
            // Locked is always "false", so the recipient can edit the prefilled value.
            temp.Locked = "false";
            temp.Value = Value;
            // Reading Shared fills RequireInitialOnSharedChange and RequireAll, which are tested
            // next.
            if (Shared)
            {
                temp.Shared = "true";
                if (RequireInitialOnSharedChange)
                {
                    temp.RequireInitialOnSharedChange = "true";
                }
                if (RequireAll)
                {
                    temp.RequireAll = "true";
                }
            }
            if (Required)
            {
                temp.Required = "true";
            }

            return temp;
        }

        /// <summary>
        /// Same layout as ConvertToText, used for text fields with the "date" pattern. When a size
        /// is given only Width is sent, although both Height and Width must exist for it.
        /// </summary>
        private DocuSign.eSign.Model.Date ConvertToDate()
        {
            DocuSign.eSign.Model.Date temp = new DocuSign.eSign.Model.Date();
            temp.PageNumber = PageNumber.ToString();
            temp.DocumentId = DocumentId.ToString();
            if (!string.IsNullOrEmpty(XOffset))
            {
                temp.AnchorXOffset = XOffset.ToString();
            }
            if (!string.IsNullOrEmpty(YOffset))
            {
                temp.AnchorYOffset = YOffset.ToString();
            }
            temp.Name = Name;
            temp.TabLabel = "\\*" + Name;
            temp.RecipientId = RecipientId;
            if (RelativePositionX == null || !RelativePositionX.HasValue || RelativePositionY == null || !RelativePositionY.HasValue)
            {
                temp.AnchorString = AnchorString;
            }
            else
            {
                if (RelativePositionX != null && RelativePositionX.HasValue)
                {
                    temp.XPosition = Math.Round(RelativePositionX.Value, 0).ToString();
                }
                if (RelativePositionY != null && RelativePositionY.HasValue)
                {
                    temp.YPosition = Math.Round(RelativePositionY.Value, 0).ToString();
                }
            }
            if (Height != null && Height.HasValue && Width != null && Width.HasValue)
            {
                temp.DisableAutoSize = "true";
                temp.Width = ((int)Width.Value).ToString();
            }
            if (HideTextWithAsterisk)
            {
                temp.ConcealValueOnDocument = "true";
            }
            if (CharLimit > 0)
            {
                temp.MaxLength = CharLimit.ToString();
            }
            temp.Locked = "false";
            temp.Value = Value;
            if (Shared)
            {
                temp.Shared = "true";
                if (RequireInitialOnSharedChange)
                {
                    temp.RequireInitialOnSharedChange = "true";
                }
                if (RequireAll)
                {
                    temp.RequireAll = "true";
                }
            }
            if (Required)
            {
                temp.Required = "true";
            }
            return temp;
        }

        /// <summary>
        /// Email tab for text fields with the "e-mail" pattern; it uses the same layout and size
        /// handling as ConvertToDate.
        /// </summary>
        private DocuSign.eSign.Model.Email ConvertToEMail()
        {
            DocuSign.eSign.Model.Email temp = new DocuSign.eSign.Model.Email();
            temp.PageNumber = PageNumber.ToString();
            temp.DocumentId = DocumentId.ToString();
            if (!string.IsNullOrEmpty(XOffset))
            {
                temp.AnchorXOffset = XOffset.ToString();
            }
            if (!string.IsNullOrEmpty(YOffset))
            {
                temp.AnchorYOffset = YOffset.ToString();
            }
            temp.Name = Name;
            temp.TabLabel = "\\*" + Name;
            temp.RecipientId = RecipientId;
            if (RelativePositionX == null || !RelativePositionX.HasValue || RelativePositionY == null || !RelativePositionY.HasValue)
            {
                temp.AnchorString = AnchorString;
            }
            else
            {
                if (RelativePositionX != null && RelativePositionX.HasValue)
                {
                    temp.XPosition = Math.Round(RelativePositionX.Value, 0).ToString();
                }
                if (RelativePositionY != null && RelativePositionY.HasValue)
                {
                    temp.YPosition = Math.Round(RelativePositionY.Value, 0).ToString();
                }
            }
            if (Height != null && Height.HasValue && Width != null && Width.HasValue)
            {
                temp.DisableAutoSize = "true";
                temp.Width = ((int)Width.Value).ToString();
            }
            if (HideTextWithAsterisk)
            {
                temp.ConcealValueOnDocument = "true";
            }
            if (CharLimit > 0)
            {
                temp.MaxLength = CharLimit.ToString();
            }
            temp.Locked = "false";
            temp.Value = Value;
            if (Shared)
            {
                temp.Shared = "true";
                if (RequireInitialOnSharedChange)
                {
                    temp.RequireInitialOnSharedChange = "true";
                }
                if (RequireAll)
                {
                    temp.RequireAll = "true";
                }
            }
            if (Required)
            {
                temp.Required = "true";
            }
            return temp;
        }
        /// <summary>
        /// Number tab for the "numbers" pattern, with the same layout as ConvertToDate.
        /// </summary>
        private DocuSign.eSign.Model.Number ConvertToNumbers()
        {
            DocuSign.eSign.Model.Number temp = new DocuSign.eSign.Model.Number();
            temp.PageNumber = PageNumber.ToString();
            temp.DocumentId = DocumentId.ToString();
            if (!string.IsNullOrEmpty(XOffset))
            {
                temp.AnchorXOffset = XOffset.ToString();
            }
            if (!string.IsNullOrEmpty(YOffset))
            {
                temp.AnchorYOffset = YOffset.ToString();
            }
            temp.Name = Name;
            temp.TabLabel = "\\*" + Name;
            temp.RecipientId = RecipientId;
            if (RelativePositionX == null || !RelativePositionX.HasValue || RelativePositionY == null || !RelativePositionY.HasValue)
            {
                temp.AnchorString = AnchorString;
            }
            else
            {
                if (RelativePositionX != null && RelativePositionX.HasValue)
                {
                    temp.XPosition = Math.Round(RelativePositionX.Value, 0).ToString();
                }
                if (RelativePositionY != null && RelativePositionY.HasValue)
                {
                    temp.YPosition = Math.Round(RelativePositionY.Value, 0).ToString();
                }
            }
            if (Height != null && Height.HasValue && Width != null && Width.HasValue)
            {
                temp.DisableAutoSize = "true";
                temp.Width = ((int)Width.Value).ToString();
            }
            if (HideTextWithAsterisk)
            {
                temp.ConcealValueOnDocument = "true";
            }
            if (CharLimit > 0)
            {
                temp.MaxLength = CharLimit.ToString();
            }
            temp.Locked = "false";
            temp.Value = Value;
            if (Shared)
            {
                temp.Shared = "true";
                if (RequireInitialOnSharedChange)
                {
                    temp.RequireInitialOnSharedChange = "true";
                }
                if (RequireAll)
                {
                    temp.RequireAll = "true";
                }
            }
            if (Required)
            {
                temp.Required = "true";
            }
            return temp;
        }
        /// <summary>
        /// SSN tab for the "ssn" pattern, with the same layout as ConvertToDate.
        /// </summary>
        private DocuSign.eSign.Model.Ssn ConvertToSSN()
        {
            DocuSign.eSign.Model.Ssn temp = new DocuSign.eSign.Model.Ssn();
            temp.PageNumber = PageNumber.ToString();
            temp.DocumentId = DocumentId.ToString();
            if (!string.IsNullOrEmpty(XOffset))
            {
                temp.AnchorXOffset = XOffset.ToString();
            }
            if (!string.IsNullOrEmpty(YOffset))
            {
                temp.AnchorYOffset = YOffset.ToString();
            }
            temp.Name = Name;
            temp.TabLabel = "\\*" + Name;
            temp.RecipientId = RecipientId;
            if (RelativePositionX == null || !RelativePositionX.HasValue || RelativePositionY == null || !RelativePositionY.HasValue)
            {
                temp.AnchorString = AnchorString;
            }
            else
            {
                if (RelativePositionX != null && RelativePositionX.HasValue)
                {
                    temp.XPosition = Math.Round(RelativePositionX.Value, 0).ToString();
                }
                if (RelativePositionY != null && RelativePositionY.HasValue)
                {
                    temp.YPosition = Math.Round(RelativePositionY.Value, 0).ToString();
                }
            }
            if (Height != null && Height.HasValue && Width != null && Width.HasValue)
            {
                temp.DisableAutoSize = "true";
                temp.Width = ((int)Width.Value).ToString();
            }
            if (HideTextWithAsterisk)
            {
                temp.ConcealValueOnDocument = "true";
            }
            if (CharLimit > 0)
            {
                temp.MaxLength = CharLimit.ToString();
            }
            temp.Locked = "false";
            temp.Value = Value;
            if (Shared)
            {
                temp.Shared = "true";
                if (RequireInitialOnSharedChange)
                {
                    temp.RequireInitialOnSharedChange = "true";
                }
                if (RequireAll)
                {
                    temp.RequireAll = "true";
                }
            }
            if (Required)
            {
                temp.Required = "true";
            }
            return temp;
        }
        /// <summary>
        /// Zip tab for both zip patterns. UseDash4 is passed as true only for "zip5-4", which sets
        /// the tab's UseDash4 to "true"; the rest matches ConvertToDate.
        /// </summary>
        private DocuSign.eSign.Model.Zip ConvertToZip(bool UseDash4 = false)
        {
            DocuSign.eSign.Model.Zip temp = new DocuSign.eSign.Model.Zip();
            temp.PageNumber = PageNumber.ToString();
            temp.DocumentId = DocumentId.ToString();
            if (!string.IsNullOrEmpty(XOffset))
            {
                temp.AnchorXOffset = XOffset.ToString();
            }
            if (!string.IsNullOrEmpty(YOffset))
            {
                temp.AnchorYOffset = YOffset.ToString();
            }
            temp.Name = Name;
            temp.TabLabel = "\\*" + Name;
            temp.RecipientId = RecipientId;
            if (RelativePositionX == null || !RelativePositionX.HasValue || RelativePositionY == null || !RelativePositionY.HasValue)
            {
                temp.AnchorString = AnchorString;
            }
            else
            {
                if (RelativePositionX != null && RelativePositionX.HasValue)
                {
                    temp.XPosition = Math.Round(RelativePositionX.Value, 0).ToString();
                }
                if (RelativePositionY != null && RelativePositionY.HasValue)
                {
                    temp.YPosition = Math.Round(RelativePositionY.Value, 0).ToString();
                }
            }
            if (Height != null && Height.HasValue && Width != null && Width.HasValue)
            {
                temp.DisableAutoSize = "true";
                temp.Width = ((int)Width.Value).ToString();
            }
            if (UseDash4)
            {
                temp.UseDash4 = "true";
            }
            if (HideTextWithAsterisk)
            {
                temp.ConcealValueOnDocument = "true";
            }
            if (CharLimit > 0)
            {
                temp.MaxLength = CharLimit.ToString();
            }
            temp.Locked = "false";
            temp.Value = Value;
            if (Shared)
            {
                temp.Shared = "true";
                if (RequireInitialOnSharedChange)
                {
                    temp.RequireInitialOnSharedChange = "true";
                }
                if (RequireAll)
                {
                    temp.RequireAll = "true";
                }
            }
            if (Required)
            {
                temp.Required = "true";
            }
            return temp;
        }

        /// <summary>
        /// TabLabel is the plain Name with no prefix. Selected becomes "true" only when Value is
        /// exactly "1", so "true" or "yes" leave the box unchecked. When the field is shared,
        /// RequireInitialOnSharedChange is copied but RequireAll is not.
        /// </summary>
        private DocuSign.eSign.Model.Checkbox ConvertToCheckbox()
        {
            DocuSign.eSign.Model.Checkbox temp = new DocuSign.eSign.Model.Checkbox();
            temp.PageNumber = PageNumber.ToString();
            temp.DocumentId = DocumentId.ToString();
            if (XOffset != null)
            {
                temp.AnchorXOffset = XOffset.ToString();
            }
            if (YOffset != null)
            {
                temp.AnchorYOffset = YOffset.ToString();
            }
            temp.AnchorString = AnchorString;
            temp.Name = Name;
            temp.RecipientId = RecipientId;
            temp.TabLabel = Name;
            if (!string.IsNullOrEmpty(Value) && Value == "1")
            {
                temp.Selected = "true";
            }
            if (Required)
            {
                temp.Required = "true";
            }
            if (Shared)
            {
                temp.Shared = "true";
                if (RequireInitialOnSharedChange)
                {
                    temp.RequireInitialOnSharedChange = "true";
                }
            }
            return temp;
        }

        /// <summary>
        /// Returns a group that holds a single Radio. Group-level data (document, recipient, name,
        /// sharing) goes on the group, and per-button data (anchor, page, Required, Value) goes on
        /// the radio. AddToTabs then merges this group into an existing one with the same name.
        /// </summary>
        private DocuSign.eSign.Model.RadioGroup ConvertToRadioButton()
        {
            // create a radio group
            // convert this field to a radio (with ref to its group name)
            // add it to the group
            // ==> caller will try to find a matching group

            DocuSign.eSign.Model.RadioGroup temp = new DocuSign.eSign.Model.RadioGroup();
            DocuSign.eSign.Model.Radio radio = new DocuSign.eSign.Model.Radio();
            temp.DocumentId = DocumentId.ToString();
            temp.RecipientId = RecipientId;
            if (string.IsNullOrEmpty(GroupName))
            {
                // All radio buttons without a group name fall back to this one name, so AddToTabs
                // merges them into a single group.
                temp.GroupName = "RBGroup000";
            }
            else
            {
                temp.GroupName = GroupName;
            }

            if (Shared)
            {
                temp.Shared = "true";
                if (RequireInitialOnSharedChange)
                {
                    temp.RequireInitialOnSharedChange = "true";
                }
                if (RequireAll)
                {
                    temp.RequireAll = "true";
                }
            }

            radio.AnchorString = AnchorString;

            if (Required)
            {
                radio.Required = "true";
            }
            radio.PageNumber = PageNumber.ToString();
            radio.Value = Value;
            temp.Radios = new List<DocuSign.eSign.Model.Radio>();
            temp.Radios.Add(radio);
            return temp;
        }

        /// <summary>
        /// Builds a note tab. Its label prefix "\\\\*" is two backslashes and an asterisk, one more
        /// backslash than the text tabs use. Placement and size follow ConvertToText, but the size
        /// is set without DisableAutoSize. No Required, Locked or sharing settings are copied.
        /// </summary>
        internal DocuSign.eSign.Model.Note ConvertToNote()
        {
            DocuSign.eSign.Model.Note temp = new DocuSign.eSign.Model.Note();
            temp.PageNumber = PageNumber.ToString();
            temp.DocumentId = DocumentId.ToString();
            if (!string.IsNullOrEmpty(XOffset))
            {
                temp.AnchorXOffset = XOffset.ToString();
            }
            if (!string.IsNullOrEmpty(YOffset))
            {
                temp.AnchorYOffset = YOffset.ToString();
            }
            temp.Name = Name;
            temp.RecipientId = RecipientId;
            temp.TabLabel = "\\\\*" + Name;
            // Comparing a nullable with null is the same as testing !HasValue, so this matches the
            // test in ConvertToText.
            if (RelativePositionX == null || RelativePositionY == null)
            {
                temp.AnchorString = AnchorString;
            }
            else
            {
                if (RelativePositionX != null && RelativePositionX.HasValue)
                {
                    temp.XPosition = Math.Round(RelativePositionX.Value, 0).ToString();
                }
                if (RelativePositionY != null && RelativePositionY.HasValue)
                {
                    temp.YPosition = Math.Round(RelativePositionY.Value, 0).ToString();
                }
            }
            // Same presence rule as the text tab: both Height and Width are needed, and each is
            // truncated by the int cast.
            if (Height != null && Width != null)
            {
                temp.Height = ((int)Height.Value).ToString();
                temp.Width = ((int)Width.Value).ToString();
            }
            temp.Value = Value;
            return temp;
        }

        /// <summary>
        /// Appends this field's tab to the matching list of the given Tabs object, creating the
        /// list on first use. Types with no case, such as PaymentSum or Unkown, add nothing.
        /// Calling this for several fields on one Tabs object collects all their tabs in call
        /// order.
        /// </summary>
        public void AddToTabs(DocuSign.eSign.Model.Tabs tab)
        {
            DocuSign.eSign.Model.RadioGroup radioGrp = null;
            bool bFound = false;

            switch (FieldType)
            {
                default:
                    break;
                case DSFieldType.Signature:
                    if (tab.SignHereTabs == null)
                    {
                        tab.SignHereTabs = new List<DocuSign.eSign.Model.SignHere>();
                    }
                    tab.SignHereTabs.Add(ConvertToSignHere());
                    break;
                case DSFieldType.Initiale:
                    if (tab.InitialHereTabs == null)
                    {
                        tab.InitialHereTabs = new List<DocuSign.eSign.Model.InitialHere>();
                    }
                    tab.InitialHereTabs.Add(ConvertToInitialHere());
                    break;
                case DSFieldType.DateSigned:
                    if (tab.DateSignedTabs == null)
                    {
                        tab.DateSignedTabs = new List<DocuSign.eSign.Model.DateSigned>();
                    }
                    tab.DateSignedTabs.Add(ConvertToDateSigned());
                    break;
                case DSFieldType.Company:
                    if (tab.CompanyTabs == null)
                    {
                        tab.CompanyTabs = new List<DocuSign.eSign.Model.Company>();
                    }
                    tab.CompanyTabs.Add(ConvertToCompany());
                    break;
                case DSFieldType.Title:
                    if (tab.TitleTabs == null)
                    {
                        tab.TitleTabs = new List<DocuSign.eSign.Model.Title>();
                    }
                    tab.TitleTabs.Add(ConvertToTitle());
                    break;
                case DSFieldType.EMail:
                    if (tab.EmailTabs == null)
                    {
                        tab.EmailTabs = new List<DocuSign.eSign.Model.Email>();
                    }
                    tab.EmailTabs.Add(ConvertToEmail());
                    break;
                case DSFieldType.Fullname:
                    if (tab.FullNameTabs == null)
                    {
                        tab.FullNameTabs = new List<DocuSign.eSign.Model.FullName>();
                    }
                    tab.FullNameTabs.Add(ConvertToFullName());
                    break;
                case DSFieldType.Checkbox:
                    if (tab.CheckboxTabs == null)
                    {
                        tab.CheckboxTabs = new List<DocuSign.eSign.Model.Checkbox>();
                    }
                    tab.CheckboxTabs.Add(ConvertToCheckbox());
                    break;
                case DSFieldType.Text:
                    if (!string.IsNullOrEmpty(Value))
                    {
                        // "\\r\\n" is the four-character text backslash, r, backslash, n, not a
                        // real line break. It is replaced by Environment.NewLine and written back
                        // through the Value setter, so the stored tag part changes as well.
                        // Calling this again finds nothing more to replace.
                        Value = Value.Replace("\\r\\n", Environment.NewLine);
                    }
                    // Text fields go through AddToTabsText, which chooses the tab kind from
                    // ValidationPattern.
                    AddToTabsText(tab);
                    break;
                case DSFieldType.Note:
                    if (!string.IsNullOrEmpty(Value))
                    {
                        // Same newline rewrite as for text fields, done before ConvertToNote reads
                        // Value.
                        Value = Value.Replace("\\r\\n", Environment.NewLine);
                    }
                    if (tab.NoteTabs == null)
                    {
                        tab.NoteTabs = new List<DocuSign.eSign.Model.Note>();
                    }
                    tab.NoteTabs.Add(ConvertToNote());
                    break;
                case DSFieldType.RadioButton:
                    if (tab.RadioGroupTabs == null)
                    {
                        tab.RadioGroupTabs = new List<DocuSign.eSign.Model.RadioGroup>();
                    }

                    // Have to add all radios of the group in the same object
                    bFound = false;
                    // Each call builds a one-radio group. If a group with the same name already
                    // exists, only the radio is moved into it, and this group's sharing, document
                    // and recipient settings are discarded. So the first radio seen for a name
                    // decides the group-level settings.
                    radioGrp = ConvertToRadioButton();
                    if (tab.RadioGroupTabs.Count > 0)
                    {
                        foreach (var lst in tab.RadioGroupTabs)
                        {
                            // Names are compared with ordinal, case-sensitive equality, and only
                            // the first matching group receives the radio.
                            if (lst.GroupName == radioGrp.GroupName)
                            {
                                lst.Radios.Add(radioGrp.Radios[0]);
                                bFound = true;
                                break;
                            }
                        }
                    }
                    if (!bFound)
                    {
                        tab.RadioGroupTabs.Add(radioGrp);
                    }
                    break;
            }
        }

        /// <summary>
        /// Dispatches on the lowercased ValidationPattern. "none" is only a placeholder that
        /// matches no case and so falls to the plain text tab.
        /// </summary>
        private void AddToTabsText(DocuSign.eSign.Model.Tabs tab)
        {
            DocuSign.eSign.Model.Text text = null;
            string sTemp = "none";
            if (!string.IsNullOrEmpty(ValidationPattern))
            {
                sTemp = ValidationPattern.ToLower();
            }
            switch (sTemp)
            {
                case "date":

                    if (tab.DateTabs == null)
                    {
                        tab.DateTabs = new List<DocuSign.eSign.Model.Date>();
                    }
                    tab.DateTabs.Add(ConvertToDate());
                    break;
                case "e-mail":
                    if (tab.EmailTabs == null)
                    {
                        tab.EmailTabs = new List<DocuSign.eSign.Model.Email>();
                    }
                    tab.EmailTabs.Add(ConvertToEMail());
                    break;
                case "letters":
                    // A plain text tab that also carries a validation message and pattern.
                    text = ConvertToText();
                    text.ValidationMessage = "Enter only letters";
                    // ReSharper disable once StringLiteralTypo
                    text.ValidationPattern = "^[a-zA-Z ]{1,}$";
                    if (tab.TextTabs == null)
                    {
                        tab.TextTabs = new List<DocuSign.eSign.Model.Text>();
                    }
                    tab.TextTabs.Add(text);
                    break;
                case "numbers":
                    if (tab.NumberTabs == null)
                    {
                        tab.NumberTabs = new List<DocuSign.eSign.Model.Number>();
                    }
                    tab.NumberTabs.Add(ConvertToNumbers());
                    break;
                case "ssn":
                    if (tab.SsnTabs == null)
                    {
                        tab.SsnTabs = new List<DocuSign.eSign.Model.Ssn>();
                    }
                    tab.SsnTabs.Add(ConvertToSSN());
                    break;
                case "zip":
                    if (tab.ZipTabs == null)
                    {
                        tab.ZipTabs = new List<DocuSign.eSign.Model.Zip>();
                    }
                    tab.ZipTabs.Add((ConvertToZip()));
                    break;
                case "zip5-4":
                    if (tab.ZipTabs == null)
                    {
                        tab.ZipTabs = new List<DocuSign.eSign.Model.Zip>();
                    }
                    // Goes into the same ZipTabs list as "zip", differing only by UseDash4.
                    tab.ZipTabs.Add((ConvertToZip(true)));
                    break;
                // Any keyword not listed above, including the "none" placeholder, produces an
                // unvalidated text tab.
                default:
                    if (tab.TextTabs == null)
                    {
                        tab.TextTabs = new List<DocuSign.eSign.Model.Text>();
                    }
                    tab.TextTabs.Add(ConvertToText());
                    break;
            }
        }
        #endregion
    }
}

/*
 * Parses and edits a field tag whose parts are separated by "|". Initialize sorts the tag into a
 * FieldType from its entity, table and kind parts. GetTagPart and ModifyTag read and rewrite
 * single parts by position, with a CCTagPart value used as the split index, and every rewrite goes
 * through the Tag setter, which sets TagChanged. StartEdit takes the "groupby" and "list" markers
 * out of the tag so that positional parts such as Format can be edited, and EditEnd appends them
 * again, so the two calls must bracket any such edit. Title and Text setters set their own change
 * flags, which HasChanged combines.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace DocxCreator.MergeFields
{
    /// <summary>
    /// Reduced for Plugin-Package and DocuSign
    /// </summary>
    /// <exclude>
    /// </exclude>
    public class MergeFieldBase
    {
        #region Private und Protected Datenfelder
        public bool TagUpdateOnlyDocProp { get; set; }

        /// <summary>
        /// Stays null until the first SetDocProperty call creates it; GetDocProperty in this class
        /// does not read it.
        /// </summary>
        protected Dictionary<string, string> _DocProperties;

        /// <summary>
        /// Each flag is set only when a setter receives a value that differs from the stored one,
        /// and nothing in this class resets them.
        /// </summary>
        protected bool TagChanged;
        protected bool TitleChanged;
        protected bool TextChanged;
        protected bool DocPropertiesChanged;

        /// <summary>
        /// Raw tag text; Initialize reads it only when called, so later changes through Tag do not
        /// update Type, entity or table.
        /// </summary>
        protected string propertyTag;
        protected string propertyTitle;
        protected string propertyDataType;
        protected string propertyTagWMMName;

        /// <summary>
        /// Filled by PrepareGroupBy during StartEdit and read by EditEndGroupField, so this state
        /// links the two calls.
        /// </summary>
        private bool isGroupBy;
        private bool removeGroupByPart;
        private bool isGroupByCount;

        /// <summary>
        /// Filled by PrepareListField during StartEdit; removeListPart tells EditEndListField to
        /// append "list" and the saved delimiter again.
        /// </summary>
        private bool isListField;
        private bool removeListPart;
        private string delimiterChar;
        /// <summary>
        /// Makes sure the virtual InitializeText runs once, on the first read or write of Text.
        /// </summary>
        private bool textLoaded = false;

        /// <summary>
        /// Add_oValue and Remove_oValue wrap Title in these to rebuild Text, so Title "amount" with
        /// the suffix added gives Text "&lt;&lt;amount_ovalue&gt;&gt;".
        /// </summary>
        public const string LeftClipChars = "<<";
        public const string RightClipChars = ">>";
        private const string oValueText = "_ovalue";
        #endregion Private und Protected Datenfelder
        protected string ccTag = "";

        private string entity;

        private string prefix = "veltevik";

        protected string ccTitle = "";

        private string table;

        protected string ccText = "";

        /// <summary>
        /// Both accessors load the text first, so a write is compared against the loaded text and
        /// not against the initial empty string.
        /// </summary>
        public string Text
        {
            get
            {
                if (!textLoaded)
                {
                    InitializeText();
                    textLoaded = true;
                }
                return this.ccText;
            }
            set
            {
                if (!textLoaded)
                {
                    InitializeText();
                    textLoaded = true;
                }
                // Assigning the same text again leaves TextChanged untouched.
                if (value != this.ccText)
                {
                    this.ccText = value;
                    this.TextChanged = true;
                }
            }
        }
        /// <summary>
        /// Der Feld-Tag verwaltet die Gruppen, Entity, Summen und Berechnungen
        /// </summary>

        public string Tag
        {
            get { return this.propertyTag; }
            // Ordinal comparison; any real change, including one made by ModifyTag or TagAttach,
            // sets TagChanged.
            set
            {
                if (value != this.propertyTag)
                {
                    this.propertyTag = value;
                    this.TagChanged = true;
                }
            }
        }
        private string type;
        /// <summary>
        /// Der Titel ist zuständig für das Attribut, Bezug auf DisplayFields oder Fetch-XML, sowie für den Erzeugten Text, vorgeschrieben durch
        /// ein <![CDATA[ << >> ]]> Clip.
        /// </summary>

        public string Title
        {
            get { return this.propertyTitle; }
            set
            {
                if (value != this.propertyTitle)
                {
                    this.propertyTitle = value;
                    this.TitleChanged = true;
                }
            }
        }

        public string TitleShort
        {
            get
            {
                if (!string.IsNullOrEmpty(this.Title))
                {
                    if (this.Title.EndsWith(oValueText))
                    {
                        // A title "amount_ovalue" becomes "amount".
                        return Title.Substring(0, Title.Length - oValueText.Length);
                    }
                    else
                    {
                        return Title;
                    }
                }
                return Title;
            }
        }

        public string DataType
        {
            get { return this.propertyDataType; }
        }
        /// <summary>
        /// Wird dieses Feld verwendet, löst es den JobDone-Event aus, zum Beispiel autmatisiertes Anlegen von CRM-Daten
        /// </summary>

        public bool IsJobDone
        {
            get
            {
                if (string.IsNullOrEmpty(this.propertyTag))
                {
                    return false;
                }
                // The Contains test already covers the EndsWith case, and the search ignores case
                // and part boundaries, so "x|JobDone" and "x|jobdonelater" both count.
                if (!this.propertyTag.ToLower().EndsWith("|jobdone") && !this.propertyTag.ToLower().Contains("|jobdone"))
                {
                    return false;
                }
                return true;
            }
        }
        /// <summary>
        /// Felder müssen nicht unbedingt VELTEVIK-Felder sein. Wollen wir zum Beispiel auf andere Felder zeigen, können wir nur die entsprechenden Hyperlink-Felder verwenden.
        /// </summary>

        public bool IsVELTEVIKField
        {
            get
            {
                // A field only counts as a VELTEVIK field when part 0 equals "veltevik" ignoring case; an
                // empty or prefix-less tag gives null here and so false.
                return string.Equals(this.GetTagPart(CCTagPart.VELTEVIK), this.prefix, StringComparison.OrdinalIgnoreCase);
            }
        }
        /// <summary>
        /// Die Entity ist die Bezugsklasse im CRM, sie kann auf Static oder StaticDocument zeigen.
        /// Sie dient auch zur Lokalisation von Entitätstyp oder Entität selbst
        /// </summary>

        public string Entity
        {
            // Reads the tag at call time rather than the entity field set by Initialize, and
            // lowercases it; it returns null when the tag has too few parts and "" for an empty
            // part.
            get
            {
                string ValueString = null;
                ValueString = this.GetTagPart(CCTagPart.Entity);
                if (!string.IsNullOrEmpty(ValueString))
                    ValueString = ValueString.ToLower();
                return ValueString;
            }
        }

        public string Table
        {
            // Like Entity this re-reads the tag; it lowercases the value, while Initialize stores
            // its table field in the original case.
            get
            {
                string valueString = null;
                valueString = this.GetTagPart(CCTagPart.Table);
                if (!string.IsNullOrEmpty(valueString))
                    valueString = valueString.ToLower();
                return valueString;
            }
        }
        /// <summary>
        /// Der o-Value-Anhang erzwingt Original-Werte, also ohne Format, bei Auswahllisten slawzahl statt Klartext
        /// </summary>

        public bool TitleContains_oValue
        {
            get
            {
                // The suffix test uses the default EndsWith with no comparison option, so
                // "_OVALUE" in upper case does not count.
                if (!string.IsNullOrEmpty(this.Title) && this.Title.EndsWith(oValueText))
                {
                    return true;
                }
                return false;
            }
        }
        /// <summary>
        /// Prompt-Format ist zuständig für Prompt-Felder, andere Felder bitte in VELTEVIKField Tag-Table ändern
        /// </summary>

        public string PromptFormat
        {
            // Reading gives null when the tag is too short; writing null or "" clears the part,
            // and dropping it when it is the last one shortens the tag.
            get { return this.GetTagPart(CCTagPart.PromptFormat); }
            set { this.ModifyTag(value, CCTagPart.PromptFormat); }
        }

        public string PromptType
        {
            get { return this.GetTagPart(CCTagPart.PromptType); }
            set { this.ModifyTag(value, CCTagPart.PromptType); }
        }

        public string Format
        {
            get { return this.GetTagPart(CCTagPart.FormatValue); }
            set { this.ModifyTag(value, CCTagPart.FormatValue); }
        }

        public string FormatCulture
        {
            get { return this.GetTagPart(CCTagPart.FormatCulture); }
            set { this.ModifyTag(value, CCTagPart.FormatCulture); }
        }

        /// <summary>
        /// DataType is only set by Initialize for Normal fields, so fields of any other type never
        /// count as string fields here.
        /// </summary>
        private bool IsStringField
        {
            get
            {
                return string.Equals(this.DataType, "string", StringComparison.OrdinalIgnoreCase);
            }
        }

        public bool HasWMMTag
        {
            get
            {
                return !string.IsNullOrEmpty(this.propertyTagWMMName);
            }
        }

        public bool IsListField
        {
            get { return this.isListField; }
        }

        public bool RemovedListField
        {
            get { return this.removeListPart; }
        }

        public string ListDelimiterChar
        {
            get { return this.delimiterChar; }
        }
        /// <summary>
        /// Wird nur intern beim Speichern von Text oder anderen Feldern verwendet
        /// </summary>

        public bool HasChanged
        {
            // DocPropertiesChanged is not part of this result.
            get { return this.TagChanged || this.TextChanged || this.TitleChanged; }
        }

        public void SetTagPart(string strValue, CCTagPart index)
        {
            ModifyTag(strValue, index);
        }

        /// <summary>
        /// Set only by Initialize; when no rule matches, it keeps its earlier value, which before
        /// any match is the default of FieldType.
        /// </summary>
        public FieldType Type { get; private set; }

        /// <summary>
        /// Must run after propertyTag is set, and DummyMergeField does exactly that in its
        /// constructor; a tag without "|" leaves every field untouched.
        /// </summary>
        protected void Initialize()
        {
            string fullTag = this.propertyTag;
            bool found = false;

            if (!string.IsNullOrEmpty(fullTag))
            {
                if (fullTag.Contains("|"))
                {
                    // Split keeps empty parts, so "veltevik|account||string" gives four parts with
                    // "" as the table.
                    string[] strParts = fullTag.Split(new char[]
                    {
                    ('|')
                    });
                    if (string.Equals(strParts[0], this.prefix, StringComparison.OrdinalIgnoreCase))
                    {
                        // Entity, table and kind are only read when there are at least four parts;
                        // a shorter "veltevik" tag falls through to the static checks on part 1 below.
                        if (strParts.Length > 3)
                        {
                            // Entity and kind are stored lowercase but table keeps its case; the
                            // prompt test below lowercases its own copy.
                            entity = strParts[1].ToLower();
                            table = strParts[2];
                            type = strParts[3].ToLower();
                            // A "prompt" table wins over any kind, so
                            // "veltevik|account|Prompt|string" becomes PromptField and not Normal.
                            if (strParts[2].ToLower() == "prompt")
                            {
                                Type = FieldType.PromptField;
                                found = true;
                            }
                            else
                            {
                                switch (type)
                                {
                                    case "document":
                                        Type = FieldType.Document;
                                        found = true;
                                        break;
                                    case "docusign":
                                        Type = FieldType.DocuSign;
                                        found = true;
                                        break;
                                    case "html":
                                    case "html2":
                                    case "html3":
                                    case "html4":
                                        Type = FieldType.HTML;
                                        found = true;
                                        break;
                                    case "hyperlink":
                                        Type = FieldType.Hyperlink;
                                        found = true;
                                        break;
                                    case "qrcode":
                                        Type = FieldType.QRCode;
                                        found = true;
                                        break;
                                    case "picture":
                                        Type = FieldType.Picture;
                                        found = true;
                                        break;
                                    case "picturelink":
                                        Type = FieldType.PictureLink;
                                        found = true;
                                        break;
                                    case "advancedstring":
                                        Type = FieldType.AdvancedString;
                                        found = true;
                                        break;
                                    case "computedfield":
                                        Type = FieldType.ComputedField;
                                        found = true;
                                        break;
                                    case "staticdoc":
                                        Type = FieldType.staticDocument;
                                        found = true;
                                        break;
                                    case "backsync":
                                        Type = FieldType.backSyncDocument;
                                        found = true;
                                        break;
                                    case "condition":
                                        Type = FieldType.Condition;
                                        found = true;
                                        break;
                                    case "prompt":
                                        Type = FieldType.PromptField;
                                        found = true;
                                        break;
                                    case "datetimefield":
                                        Type = FieldType.DateTimeField;
                                        found = true;
                                        break;
                                    case "chart":
                                        Type = FieldType.Chart;
                                        found = true;
                                        break;
                                    case "multiselectpicklist":
                                        Type = FieldType.MultiselectPicklist;
                                        found = true;
                                        break;
                                }
                                // An unknown kind is first checked against the signing providers
                                // named in the entity part; anything else becomes a normal field,
                                // and its part 3 is kept as the data type, for example
                                // "veltevik|account|x|string" has data type "string".
                                if (!found)
                                {
                                    // These tests read the entity part with a case-insensitive
                                    // comparison, so "veltevik|AdobeSign|t|x" becomes AdobeSign.
                                    if (string.Equals(strParts[1], "docusign", StringComparison.OrdinalIgnoreCase))
                                    {
                                        Type = FieldType.DocuSign;
                                        found = true;
                                    }
                                    else if (string.Equals(strParts[1], "assuresign", StringComparison.OrdinalIgnoreCase))
                                    {
                                        Type = FieldType.AssureSign;
                                        found = true;
                                    }
                                    else if (string.Equals(strParts[1], "adobesign", StringComparison.OrdinalIgnoreCase))
                                    {
                                        Type = FieldType.AdobeSign;
                                        found = true;
                                    }
                                    else
                                    {
                                        Type = FieldType.Normal;
                                        propertyDataType = type;
                                        found = true;
                                    }
                                }
                            }
                        }
                        // Static, table and item markers are matched on the entity part, so
                        // "veltevik|pagebreak" alone is enough.
                        if (!found)
                        {
                            // Indexing part 1 is always possible here because the tag contains "|"
                            // and so splits into at least two parts.
                            switch (strParts[1].ToLower())
                            {
                                case "jointables":
                                    Type = FieldType.staticJoinTables;
                                    found = true;
                                    break;
                                case "removeemptylines":
                                    Type = FieldType.staticRemoveEmptyLines;
                                    found = true;
                                    break;
                                case "pagebreak":
                                    Type = FieldType.staticPageBreak;
                                    found = true;
                                    break;
                                case "groupheader":
                                    Type = FieldType.tableGroupHeader;
                                    found = true;
                                    break;
                                case "groupfooter":
                                    Type = FieldType.tableGroupFooter;
                                    found = true;
                                    break;
                                case "tableheader":
                                    Type = FieldType.tableHeader;
                                    found = true;
                                    break;
                                case "tablefooter":
                                    Type = FieldType.tableFooter;
                                    found = true;
                                    break;
                                case "lineitem":
                                    Type = FieldType.lineItem;
                                    found = true;
                                    break;
                                case "label":
                                    Type = FieldType.labelItem;
                                    found = true;
                                    break;
                            }
                        }
                    }
                    else
                    {
                        // For tags without the "veltevik" prefix this switch reads the table field,
                        // which is only set by an earlier parse of a "veltevik" tag, so on a first
                        // parse it is still null and no case matches.
                        switch (this.table)
                        {
                            case "jointables":
                                Type = FieldType.staticJoinTables;
                                break;
                            case "removeemptylines":
                                Type = FieldType.staticRemoveEmptyLines;
                                break;
                            case "pagebreak":
                                Type = FieldType.staticPageBreak;
                                break;
                        }
                    }
                }
            }
        }

        /// <summary>
        /// A part that exists but is empty gives "", while a position past the end gives null;
        /// callers such as Entity treat both as empty.
        /// </summary>
        public string GetTagPart(CCTagPart part)
        {
            string[] strParts = null;
            string strValue = null;
            int iPart = (int)part;
            if (!string.IsNullOrEmpty(this.Tag))
            {
                strParts = this.Tag.Split(new char[]
                {
                ('|')
                });
                if (strParts != null && strParts.Length > iPart)
                {
                    strValue = strParts[iPart];
                }
            }
            return strValue;
        }

        private void ModifyTag(string strValue, CCTagPart part)
        {
            int iPart = (int)part;
            ModifyTag(strValue, iPart);
        }

        /// <summary>
        /// Does nothing when the tag is empty, so a tag cannot be built from nothing this way.
        /// </summary>
        private void ModifyTag(string strValue, int iPart)
        {
            string[] strParts = null;
            List<string> parts = null;


            bool LastWasNormal = true;

            if (!string.IsNullOrEmpty(this.Tag))
            {
                strParts = this.Tag.Split(new char[] { '|' });
                if (strParts != null)
                {
                    parts = strParts.ToList();
                    if (!string.IsNullOrEmpty(strValue))
                    {
                        // Pads with empty parts up to the target position, so setting position 4
                        // on "veltevik|account" to "X" gives "veltevik|account|||X".
                        while (parts.Count < iPart + 1)
                        {
                            parts.Add("");
                        }
                        parts[iPart] = strValue;
                    }
                    else if (parts.Count > iPart)
                    {
                        // Clearing the last part removes it; clearing an earlier one sets it to
                        // null, which Join writes as an empty part so later positions stay put, so
                        // clearing position 1 of "a|b|c" gives "a||c".
                        if (strParts.Length == iPart + 1)
                        {
                            parts.RemoveAt(iPart);
                        }
                        else
                        {
                            parts[iPart] = null;
                        }
                    }
                    // A clear beyond the end falls through to here and only re-joins the tag, so
                    // the trim below can still drop trailing pipes.
                    this.Tag = string.Join("|", parts);
                    try
                    {
                        // With a single part the index is -1 and the exception is swallowed,
                        // leaving LastWasNormal true; when the second-to-last part is "list" the
                        // last part holds the list delimiter, so "x|list|" keeps its empty last
                        // part.
                        if (string.Equals(parts[parts.Count - 2], "list", StringComparison.OrdinalIgnoreCase))
                        {
                            LastWasNormal = false;
                        }
                    }
                    catch (Exception)
                    {
                    }
                    if (LastWasNormal)
                    {
                        // All other tags lose their trailing pipes, so "veltevik|a|b||" is saved as
                        // "veltevik|a|b".
                        this.Tag = this.Tag.TrimEnd(new char[] { '|' });
                    }
                }

            }
        }
        /// <summary>
        /// Teile des Tags können verkettet werden, zum Beispiel | trennt Tagparts nach Index, , trennt ledigliche ähnliche Tagvalues, -- trennt Table von Fetch-XML
        /// </summary>

        public bool TagContains(string strValue)
        {
            string[] strParts = null;
            bool found = false;
            if (!string.IsNullOrEmpty(this.Tag))
            {
                strParts = this.Tag.Split(new char[]
                {
                ('|')
                });
                // Array Contains matches whole parts with case-sensitive equality, so "GroupBy" is
                // not found when searching for "groupby".
                if (strParts != null && strParts.Contains(strValue))
                {
                    found = true;
                }
            }
            return found;
        }

        /// <summary>
        /// Returns -1 when the tag is empty or the value is missing.
        /// </summary>
        public int TagGetIndex(string strValue)
        {
            string[] strParts = null;
            int index = -1;
            if (!string.IsNullOrEmpty(this.Tag))
            {
                strParts = this.Tag.Split(new char[]
                {
                ('|')
                });
                // The gate is case-sensitive but the loop ignores case and stops at the first hit,
                // so for "A|a" and the value "a" the result is 0.
                if (strParts != null && strParts.Contains(strValue))
                {
                    for (int i = 0; i < strParts.Length; i++)
                    {
                        if (string.Equals(strParts[i], strValue, StringComparison.OrdinalIgnoreCase))
                        {
                            index = i;
                            break;
                        }
                    }

                }
            }
            return index;
        }

        public void TagAttach(string strValue)
        {
            TagAttach(strValue, true, true);
        }

        /// <summary>
        /// Nothing is appended when the tag is empty; by default empty values and values already
        /// present as a whole part are skipped.
        /// </summary>
        public void TagAttach(string strValue, bool CheckIfContains, bool IgnoreEmptyValue)
        {
            string[] strParts = null;
            List<string> parts = null;
            if (!string.IsNullOrEmpty(this.Tag))
            {
                if (IgnoreEmptyValue && string.IsNullOrEmpty(strValue))
                {
                    return;
                }
                if (CheckIfContains)
                {
                    if (TagContains(strValue))
                    {
                        return;
                    }
                }
                strParts = this.Tag.Split(new char[]
                {
                ('|')
                });
                if (strParts != null)
                {
                    parts = strParts.ToList();
                    // A value that holds "|" becomes several parts after the join, which
                    // EditEndListField relies on when it attaches "list" and the delimiter in one
                    // call.
                    parts.Add(strValue);
                    this.Tag = string.Join("|", parts);
                }
            }
        }

        /// <summary>
        /// Goes through ModifyTag, so only the first match is cleared: it is removed when last and
        /// blanked otherwise, then trailing pipes are trimmed unless the "list" rule applies.
        /// </summary>
        public void TagRemove(string strValue)
        {
            int index = TagGetIndex(strValue);
            if (index >= 0)
            {
                ModifyTag(null, index);
            }
        }

        /// <summary>
        /// An empty Title makes this a no-op; the suffix is not added twice, and Text is rebuilt
        /// even when the suffix was already there.
        /// </summary>
        public void Add_oValue(bool ChangeText = true)
        {
            if (!string.IsNullOrEmpty(this.Title))
            {
                if (!Title.EndsWith(oValueText))
                {
                    Title += oValueText;
                }
                if (ChangeText)
                {
                    // Goes through the Text setter, which loads the text first and sets
                    // TextChanged only when the clipped title differs.
                    this.Text = LeftClipChars + this.Title + RightClipChars;
                }
            }
        }

        public void Remove_oValue(bool ChangeText = true)
        {
            if (!string.IsNullOrEmpty(Title))
            {
                if (Title.EndsWith(oValueText))
                {
                    Title = Title.Substring(0, Title.Length - oValueText.Length);
                }
                if (ChangeText)
                {
                    this.Text = LeftClipChars + this.Title + RightClipChars;
                }
            }
        }
        /// <summary>
        /// Mit diesen zwei Eigenschaften kann die Group-Eigenschaft lockerer bedient werden. Nun aber wieder strikt formatierte Werte im Tag.
        /// </summary>
        public void StartEdit()
        {
            // Group-by is handled before list, so the list index is looked up in the tag after the
            // group-by parts have gone.
            PrepareGroupBy();
            PrepareListField();
        }

        private void PrepareGroupBy()
        {
            int[] useCases = null;
            int indexGroupby = 0;
            isGroupByCount = false;
            useCases = new int[] { 4, 5, 6 };
            // Index 0 is the prefix part, so only a later "groupby" part counts.
            indexGroupby = TagGetIndex("groupby");
            if (indexGroupby > 0)
            {
                isGroupBy = true;
                // Only at positions 4 to 6, or for string fields, are the markers taken out;
                // elsewhere isGroupBy is set but the tag stays as it is.
                if (useCases.Contains(indexGroupby) || this.IsStringField)
                {
                    removeGroupByPart = true;
                    // The part before "groupby" is read before anything is cleared; for
                    // "veltevik|account|x|decimal|count|groupby" it is "count", clearing position
                    // 5 removes the last part, and clearing position 4 then removes "count",
                    // leaving "veltevik|account|x|decimal".
                    string val = this.GetTagPart((CCTagPart)(indexGroupby - 1));
                    this.SetTagPart(null, (CCTagPart)indexGroupby);
                    if (string.Equals(val, "count", StringComparison.OrdinalIgnoreCase))
                    {
                        this.isGroupByCount = true;
                        this.SetTagPart(null, (CCTagPart)(indexGroupby - 1));
                    }
                }
            }
        }

        private void PrepareListField()
        {
            int indexList = 0;
            isListField = false;
            removeListPart = false;

            indexList = TagGetIndex("list");
            if (indexList > 0)
            {
                isListField = true;
                // The part after "list" is the delimiter; it is kept for EditEnd even when the
                // markers stay in the tag.
                delimiterChar = GetTagPart((CCTagPart)(indexList + 1));
                if (indexList == 5 || IsStringField)
                {
                    removeListPart = true;
                    // The higher position is cleared first so that "list" then becomes the last
                    // part and is removed instead of blanked; "veltevik|account|x|string|f|list|;"
                    // becomes "veltevik|account|x|string|f" with ";" saved.
                    this.SetTagPart(null, (CCTagPart)(indexList + 1));
                    this.SetTagPart(null, (CCTagPart)(indexList));
                }
            }
        }

        public void EditEnd()
        {
            EditEndListField();
            EditEndGroupField();
        }

        private void EditEndListField()
        {
            // Runs before EditEndGroupField, so the list parts come back ahead of any "count" and
            // "groupby" parts.
            string valueList = "list|";
            if (removeListPart)
            {
                if (string.IsNullOrEmpty(this.Format) && string.IsNullOrEmpty(this.FormatCulture))
                {
                    // With no format and no culture the extra leading pipe inserts an empty part
                    // before "list", so "veltevik|account|x|string" with ";" becomes
                    // "veltevik|account|x|string||list|;".
                    valueList = "|" + valueList;
                }
                // The value holds pipes, so the duplicate check compares it against single parts
                // and does not match, and the value is appended as separate parts.
                TagAttach(valueList + this.delimiterChar);
                removeListPart = false;
            }
        }

        private void EditEndGroupField()
        {
            if (removeGroupByPart)
            {
                // Clearing an empty culture or format part drops it when it is the last part,
                // which keeps the re-attached markers from ending up after stray empty parts.
                if (string.IsNullOrEmpty(this.FormatCulture))
                {
                    this.SetTagPart(null, CCTagPart.FormatCulture);
                }
                if (string.IsNullOrEmpty(this.Format))
                {
                    this.SetTagPart(null, CCTagPart.FormatValue);
                }
                if (isGroupByCount)
                {
                    // "count" is attached before "groupby" so that PrepareGroupBy finds it
                    // directly before the marker on the next StartEdit; TagAttach skips it if some
                    // part is already exactly "count".
                    TagAttach("count");
                }
                TagAttach("groupby");
                removeGroupByPart = false;
            }
        }

        /// <summary>
        /// The base class saves nothing and reports false; a derived class supplies real storage.
        /// </summary>
        public virtual bool Save()
        {
            return false;
        }

        /// <summary>
        /// The base class loads no text, so Text starts as "" unless a derived class fills ccText
        /// here.
        /// </summary>
        protected virtual void InitializeText()
        {
            textLoaded = true;
        }

        /// <summary>
        /// The base class always returns null, even after SetDocProperty stored a value.
        /// </summary>
        public virtual string GetDocProperty(string propertyName)
        {
            return null;
        }

        /// <summary>
        /// Adds a new key or overwrites an existing one and sets DocPropertiesChanged either way; a
        /// null name makes the Dictionary throw ArgumentNullException.
        /// </summary>
        public void SetDocProperty(string propertyName, string value)
        {
            if (_DocProperties == null)
            {
                _DocProperties = new Dictionary<string, string>();
            }
            if (_DocProperties.ContainsKey(propertyName))
            {
                DocPropertiesChanged = true;
                _DocProperties[propertyName] = value;
            }
            else
            {
                DocPropertiesChanged = true;
                _DocProperties.Add(propertyName, value);
            }
        }

        /// <summary>
        /// With the default arguments the result is "veltevik|document||", ending in an empty table
        /// part and a trailing pipe for the kind.
        /// </summary>
        public static string CreateTagPrefix(string ls_addentity = "document", string ls_table = "")
        {
            // For example, CreateTagPrefix("account", "contact") gives "veltevik|account|contact|",
            // with an empty kind part still to be filled.
            return "veltevik|" + ls_addentity + "|" + ls_table + "|";
        }
    }
}

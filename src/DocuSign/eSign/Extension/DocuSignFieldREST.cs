/*
 * Turns one parsed merge field into DocuSign eSignature tab objects and appends them to a shared
 * Tabs model. A caller builds the object from a merge field, sets DocumentId, PageNumber and
 * RecipientId, then calls AddToTabs with the same Tabs instance for every field. AddToTabs picks a
 * private ConvertTo method from FieldType, and for text fields also from the validation pattern.
 * That method copies position, styling and behaviour flags into the matching model type. Each list
 * on Tabs is created on first use, so entries from earlier fields are kept and new ones are
 * appended; flags are written as strings, and most are set only when true, leaving the rest null.
 */
using System;
using System.Collections.Generic;
using DocuSign.eSign.Model;
using DocxCreator.MergeFields;

namespace DocuSign.eSign.Extension
{
    /// <summary>
    /// Adds the envelope placement values (document, page, recipient) to the field data held by the
    /// base class, and maps everything onto the REST model types.
    /// </summary>
    class DocuSignFieldREST : DocuSignField
    {
        /// <summary>
        /// All reading of the merge field happens in the base constructor; nothing else is set up
        /// here, so the three placement properties below keep their defaults until the caller
        /// assigns them.
        /// </summary>
        public DocuSignFieldREST(MergeFieldBase dField) : base(dField)
        {

        }

        /// <summary>
        /// Must be set before AddToTabs, because every converter reads it through ToString; if left
        /// unset, the int default of 0 is sent as "0".
        /// </summary>
        public int DocumentId { get; set; }
        public int PageNumber { get; set; }
        /// <summary>
        /// Copied unchanged into every tab and radio group; a null here stays null in the output.
        /// </summary>
        public string RecipientId { get; set; }

        /// <summary>
        /// Font size string sent on every styled tab, taken from the base class's tag parsing.
        /// </summary>
        public string DSFontSize
        {
            get
            {
                // Fallback used only when GetTagPart throws; if it returns normally, its result is
                // used as is, even when that result is null or empty.
                string ret = "Size9";

                // The empty catch swallows every exception type, so a malformed or absent
                // font-size tag part never stops conversion and simply yields "Size9".
                try
                {
                    ret = GetTagPart(DocuSignTagPart.FontSize);
                }
                catch
                {
                }

                return ret;
            }
        }

        /// <summary>
        /// Builds a full-name tab that is always anchored by AnchorString, with optional offsets
        /// and style; it carries no Required flag and no explicit coordinates.
        /// </summary>
        private FullName ConvertToFullName()
        {
            FullName ret = new FullName();
            // Page and document numbers become strings because the REST model stores every value
            // as a string.
            ret.PageNumber = PageNumber.ToString();
            ret.DocumentId = DocumentId.ToString();

            // Offsets are copied only when present, so an empty offset leaves the model property
            // null instead of sending an empty string.
            if (!string.IsNullOrEmpty(XOffset))
            {
                ret.AnchorXOffset = XOffset.ToString();
            }

            if (!string.IsNullOrEmpty(YOffset))
            {
                ret.AnchorYOffset = YOffset.ToString();
            }

            ret.AnchorString = AnchorString;
            ret.Name = Name;
            ret.RecipientId = RecipientId;

            // Style flags are written only when true; a false flag leaves the property null rather
            // than setting "false".
            if (this.Bold)
            {
                ret.Bold = "true";
            }

            if (this.Italic)
            {
                ret.Italic = "true";
            }

            if (this.Underline)
            {
                ret.Underline = "true";
            }

            ret.Font = Font;
            // Uses the tag-derived size, which falls back to "Size9" when the tag part cannot be
            // read.
            ret.FontSize = DSFontSize;
            ret.FontColor = FontColor;

            return ret;
        }


        /// <summary>
        /// Builds an email tab for the EMail field type, placed only by anchor string and offsets;
        /// the e-mail text-validation path uses ConvertToEMail further down instead, which also
        /// handles coordinates, size and value.
        /// </summary>
        private Email ConvertToEmail()
        {
            Email ret = new Email();
            ret.PageNumber = PageNumber.ToString();
            ret.DocumentId = DocumentId.ToString();

            if (!string.IsNullOrEmpty(XOffset))
            {
                ret.AnchorXOffset = XOffset.ToString();
            }

            if (!string.IsNullOrEmpty(YOffset))
            {
                ret.AnchorYOffset = YOffset.ToString();
            }

            ret.AnchorString = AnchorString;
            ret.Name = Name;
            ret.RecipientId = RecipientId;

            if (this.Bold)
            {
                ret.Bold = "true";
            }

            if (this.Italic)
            {
                ret.Italic = "true";
            }

            if (this.Underline)
            {
                ret.Underline = "true";
            }

            // Unlike the style flags, Required is always written explicitly as "true" or "false".
            if (this.Required)
            {
                ret.Required = "true";
            }
            else
            {
                ret.Required = "false";
            }

            ret.Font = Font;
            ret.FontSize = DSFontSize;
            ret.FontColor = FontColor;

            return ret;
        }

        /// <summary>
        /// Builds a title tab the same way as the email tab: anchored, styled, with an explicit
        /// Required value.
        /// </summary>
        private Title ConvertToTitle()
        {
            Title ret = new Title();
            ret.PageNumber = PageNumber.ToString();
            ret.DocumentId = DocumentId.ToString();

            if (!string.IsNullOrEmpty(XOffset))
            {
                ret.AnchorXOffset = XOffset.ToString();
            }

            if (!string.IsNullOrEmpty(YOffset))
            {
                ret.AnchorYOffset = YOffset.ToString();
            }

            ret.AnchorString = AnchorString;
            ret.Name = Name;
            ret.RecipientId = RecipientId;

            if (this.Bold)
            {
                ret.Bold = "true";
            }

            if (this.Italic)
            {
                ret.Italic = "true";
            }

            if (this.Underline)
            {
                ret.Underline = "true";
            }

            if (this.Required)
            {
                ret.Required = "true";
            }
            else
            {
                ret.Required = "false";
            }

            ret.Font = Font;
            ret.FontSize = DSFontSize;
            ret.FontColor = FontColor;

            return ret;
        }

        /// <summary>
        /// Builds a company tab with the same anchor, style and explicit Required handling as the
        /// title and email tabs.
        /// </summary>
        private Company ConvertToCompany()
        {
            Company ret = new Company();
            ret.PageNumber = PageNumber.ToString();
            ret.DocumentId = DocumentId.ToString();

            if (!string.IsNullOrEmpty(XOffset))
            {
                ret.AnchorXOffset = XOffset.ToString();
            }

            if (!string.IsNullOrEmpty(YOffset))
            {
                ret.AnchorYOffset = YOffset.ToString();
            }

            ret.AnchorString = AnchorString;
            ret.Name = Name;
            ret.RecipientId = RecipientId;

            if (this.Bold)
            {
                ret.Bold = "true";
            }

            if (this.Italic)
            {
                ret.Italic = "true";
            }

            if (this.Underline)
            {
                ret.Underline = "true";
            }

            if (this.Required)
            {
                ret.Required = "true";
            }
            else
            {
                ret.Required = "false";
            }

            ret.Font = Font;
            ret.FontSize = DSFontSize;
            ret.FontColor = FontColor;

            return ret;
        }

        /// <summary>
        /// Builds a date-signed tab: anchored and styled, but with no Required flag.
        /// </summary>
        private DateSigned ConvertToDateSigned()
        {
            DateSigned ret = new DateSigned();
            ret.PageNumber = PageNumber.ToString();
            ret.DocumentId = DocumentId.ToString();

            if (!string.IsNullOrEmpty(XOffset))
            {
                ret.AnchorXOffset = XOffset.ToString();
            }

            if (!string.IsNullOrEmpty(YOffset))
            {
                ret.AnchorYOffset = YOffset.ToString();
            }

            ret.AnchorString = AnchorString;
            ret.Name = Name;
            ret.RecipientId = RecipientId;

            if (this.Bold)
            {
                ret.Bold = "true";
            }

            if (this.Italic)
            {
                ret.Italic = "true";
            }

            if (this.Underline)
            {
                ret.Underline = "true";
            }

            ret.Font = Font;
            ret.FontSize = DSFontSize;
            ret.FontColor = FontColor;

            return ret;
        }

        /// <summary>
        /// Builds a signature tab with placement only: anchor, offsets, name and recipient, with no
        /// font, style or Required values.
        /// </summary>
        private SignHere ConvertToSignHere()
        {
            SignHere ret = new SignHere();
            ret.PageNumber = PageNumber.ToString();
            ret.DocumentId = DocumentId.ToString();

            if (!string.IsNullOrEmpty(XOffset))
            {
                ret.AnchorXOffset = XOffset.ToString();
            }

            if (!string.IsNullOrEmpty(YOffset))
            {
                ret.AnchorYOffset = YOffset.ToString();
            }

            ret.AnchorString = AnchorString;
            ret.Name = Name;
            ret.RecipientId = RecipientId;

            return ret;
        }

        /// <summary>
        /// Builds an initials tab with anchor placement and an Optional flag derived from Required.
        /// </summary>
        private InitialHere ConvertToInitialHere()
        {
            InitialHere ret = new InitialHere();
            ret.PageNumber = PageNumber.ToString();
            ret.DocumentId = DocumentId.ToString();

            if (!string.IsNullOrEmpty(XOffset))
            {
                ret.AnchorXOffset = XOffset.ToString();
            }

            if (!string.IsNullOrEmpty(YOffset))
            {
                ret.AnchorYOffset = YOffset.ToString();
            }

            ret.AnchorString = AnchorString;
            ret.Name = Name;
            ret.RecipientId = RecipientId;
            // bool.ToString gives capitalised text, so Required true becomes Optional "False" and
            // Required false becomes "True", unlike the lowercase "true" used elsewhere.
            ret.Optional = (!this.Required).ToString();

            return ret;
        }

        /// <summary>
        /// Builds a free-text tab for the default and "letters" text paths; placement, size,
        /// masking, length limit, sharing and style all come from the base field.
        /// </summary>
        private Text ConvertToText()
        {
            Text ret = new Text();
            ret.PageNumber = PageNumber.ToString();
            ret.DocumentId = DocumentId.ToString();

            if (!string.IsNullOrEmpty(XOffset))
            {
                ret.AnchorXOffset = XOffset.ToString();
            }

            if (!string.IsNullOrEmpty(YOffset))
            {
                ret.AnchorYOffset = YOffset.ToString();
            }

            ret.Name = Name;
            // The C# literal "\\*" is a backslash then an asterisk, so a field named "Amount" gets
            // the tab label \*Amount.
            ret.TabLabel = "\\*" + Name;
            ret.RecipientId = RecipientId;

            // Explicit coordinates win only when both are present; if either is null, the tab
            // falls back to anchor placement and no coordinates are written.
            if ((this.RelativePositionX != null) && (this.RelativePositionY != null))
            {
                if (RelativePositionX != null)
                {
                    // Math.Round with 0 digits uses banker's rounding by default, so 12.5 becomes
                    // "12", 13.5 becomes "14" and 12.6 becomes "13".
                    ret.XPosition = Math.Round((double)RelativePositionX, 0).ToString();
                }

                if (RelativePositionY != null)
                {
                    ret.YPosition = Math.Round((double)RelativePositionY, 0).ToString();
                }
            }
            else
            {
                // AnchorString is set only on this branch, so a tab with coordinates is never
                // anchored as well.
                ret.AnchorString = AnchorString;
            }

            // Both dimensions must be present before either is used; auto-size is then turned off
            // so the given box size is kept.
            if ((Height != null) && (Width != null))
            {
                ret.DisableAutoSize = "true";
                ret.Height = ((int)Height).ToString();
                ret.Width = ((int)Width).ToString();
            }

            // Masks the entered value on the rendered document when the field asks for asterisks.
            if (HideTextWithAsterisk)
            {
                ret.ConcealValueOnDocument = "true";
            }

            // A CharLimit of zero or less writes no MaxLength, so the tab has no length limit; 40
            // becomes "40".
            if (CharLimit > 0)
            {
                ret.MaxLength = CharLimit.ToString();
            }

            // Text tabs are always sent unlocked so the recipient can edit them; Value pre-fills
            // the entry.
            ret.Locked = "false";
            ret.Value = Value;

            // The two sub-flags are considered only for shared tabs; for a non-shared field they
            // stay null even when set on the base field.
            if (Shared)
            {
                ret.Shared = "true";

                if (RequireInitialOnSharedChange)
                {
                    ret.RequireInitialOnSharedChange = "true";
                }

                if (RequireAll)
                {
                    ret.RequireAll = "true";
                }
            }

            if (Required)
            {
                ret.Required = "true";
            }
            else
            {
                ret.Required = "false";
            }

            if (this.Bold)
            {
                ret.Bold = "true";
            }

            if (this.Italic)
            {
                ret.Italic = "true";
            }

            if (this.Underline)
            {
                ret.Underline = "true";
            }

            ret.Font = Font;
            ret.FontSize = DSFontSize;
            ret.FontColor = FontColor;

            return ret;
        }

        /// <summary>
        /// Builds a date tab for text fields whose validation pattern is "date"; it follows the
        /// same steps as the text converter.
        /// </summary>
        private Date ConvertToDate()
        {
            Date ret = new Date();
            ret.PageNumber = PageNumber.ToString();
            ret.DocumentId = DocumentId.ToString();

            if (!string.IsNullOrEmpty(XOffset))
            {
                ret.AnchorXOffset = XOffset.ToString();
            }

            if (!string.IsNullOrEmpty(YOffset))
            {
                ret.AnchorYOffset = YOffset.ToString();
            }

            ret.Name = Name;
            ret.TabLabel = "\\*" + Name;
            ret.RecipientId = RecipientId;

            // Same coordinate-or-anchor choice as the text tab: both relative positions are needed
            // for coordinates.
            if ((this.RelativePositionX != null) && (this.RelativePositionY != null))
            {
                if (RelativePositionX != null)
                {
                    ret.XPosition = Math.Round((double)RelativePositionX, 0).ToString();
                }

                if (RelativePositionY != null)
                {
                    ret.YPosition = Math.Round((double)RelativePositionY, 0).ToString();
                }
            }
            else
            {
                ret.AnchorString = AnchorString;
            }

            // Height is only part of the condition here; just Width is copied to the date tab,
            // together with turning off auto-size.
            if ((Height != null) && (Width != null))
            {
                ret.DisableAutoSize = "true";
                ret.Width = ((int)Width).ToString();
            }

            if (HideTextWithAsterisk)
            {
                ret.ConcealValueOnDocument = "true";
            }

            if (CharLimit > 0)
            {
                ret.MaxLength = CharLimit.ToString();
            }

            ret.Locked = "false";
            ret.Value = Value;

            if (Shared)
            {
                ret.Shared = "true";

                if (RequireInitialOnSharedChange)
                {
                    ret.RequireInitialOnSharedChange = "true";
                }

                if (RequireAll)
                {
                    ret.RequireAll = "true";
                }
            }

            if (Required)
            {
                ret.Required = "true";
            }
            else
            {
                ret.Required = "false";
            }

            if (this.Bold)
            {
                ret.Bold = "true";
            }

            if (this.Italic)
            {
                ret.Italic = "true";
            }

            if (this.Underline)
            {
                ret.Underline = "true";
            }

            ret.Font = Font;
            ret.FontSize = DSFontSize;
            ret.FontColor = FontColor;

            return ret;
        }

        /// <summary>
        /// Builds an email tab for text fields validated as "e-mail"; unlike ConvertToEmail, it
        /// supports coordinates, width, value, masking, length limit and sharing.
        /// </summary>
        private Email ConvertToEMail()
        {
            Email ret = new Email();
            ret.PageNumber = PageNumber.ToString();
            ret.DocumentId = DocumentId.ToString();

            if (!string.IsNullOrEmpty(XOffset))
            {
                ret.AnchorXOffset = XOffset.ToString();
            }

            if (!string.IsNullOrEmpty(YOffset))
            {
                ret.AnchorYOffset = YOffset.ToString();
            }

            ret.Name = Name;
            ret.TabLabel = "\\*" + Name;
            ret.RecipientId = RecipientId;

            // When both positions exist they replace the anchor; otherwise the anchor string is
            // used.
            if ((this.RelativePositionX != null) && (this.RelativePositionY != null))
            {
                if (RelativePositionX != null)
                {
                    ret.XPosition = Math.Round((double)RelativePositionX, 0).ToString();
                }

                if (RelativePositionY != null)
                {
                    ret.YPosition = Math.Round((double)RelativePositionY, 0).ToString();
                }
            }
            else
            {
                ret.AnchorString = AnchorString;
            }

            // Only Width is copied, although both dimensions must be present before it is.
            if ((Height != null) && (Width != null))
            {
                ret.DisableAutoSize = "true";
                ret.Width = ((int)Width).ToString();
            }

            if (HideTextWithAsterisk)
            {
                ret.ConcealValueOnDocument = "true";
            }

            if (CharLimit > 0)
            {
                ret.MaxLength = CharLimit.ToString();
            }

            ret.Locked = "false";
            ret.Value = Value;

            if (Shared)
            {
                ret.Shared = "true";

                if (RequireInitialOnSharedChange)
                {
                    ret.RequireInitialOnSharedChange = "true";
                }

                if (RequireAll)
                {
                    ret.RequireAll = "true";
                }
            }

            if (Required)
            {
                ret.Required = "true";
            }
            else
            {
                ret.Required = "false";
            }

            if (this.Bold)
            {
                ret.Bold = "true";
            }

            if (this.Italic)
            {
                ret.Italic = "true";
            }

            if (this.Underline)
            {
                ret.Underline = "true";
            }

            ret.Font = Font;
            ret.FontSize = DSFontSize;
            ret.FontColor = FontColor;

            return ret;
        }

        /// <summary>
        /// Builds a number tab for text fields validated as "numbers", with the same placement,
        /// width, limit, sharing and style steps as the date tab.
        /// </summary>
        private Number ConvertToNumbers()
        {
            Number ret = new Number();
            ret.PageNumber = PageNumber.ToString();
            ret.DocumentId = DocumentId.ToString();

            if (!string.IsNullOrEmpty(XOffset))
            {
                ret.AnchorXOffset = XOffset.ToString();
            }

            if (!string.IsNullOrEmpty(YOffset))
            {
                ret.AnchorYOffset = YOffset.ToString();
            }

            ret.Name = Name;
            ret.TabLabel = "\\*" + Name;
            ret.RecipientId = RecipientId;

            if ((this.RelativePositionX != null) && (this.RelativePositionY != null))
            {
                if (RelativePositionX != null)
                {
                    ret.XPosition = Math.Round((double)RelativePositionX, 0).ToString();
                }

                if (RelativePositionY != null)
                {
                    ret.YPosition = Math.Round((double)RelativePositionY, 0).ToString();
                }
            }
            else
            {
                ret.AnchorString = AnchorString;
            }

            // Needs both Height and Width, but only Width is written.
            if ((Height != null) && (Width != null))
            {
                ret.DisableAutoSize = "true";
                ret.Width = ((int)Width).ToString();
            }

            if (HideTextWithAsterisk)
            {
                ret.ConcealValueOnDocument = "true";
            }

            if (CharLimit > 0)
            {
                ret.MaxLength = CharLimit.ToString();
            }

            ret.Locked = "false";
            ret.Value = Value;

            if (Shared)
            {
                ret.Shared = "true";

                if (RequireInitialOnSharedChange)
                {
                    ret.RequireInitialOnSharedChange = "true";
                }

                if (RequireAll)
                {
                    ret.RequireAll = "true";
                }
            }

            if (Required)
            {
                ret.Required = "true";
            }
            else
            {
                ret.Required = "false";
            }

            if (this.Bold)
            {
                ret.Bold = "true";
            }

            if (this.Italic)
            {
                ret.Italic = "true";
            }

            if (this.Underline)
            {
                ret.Underline = "true";
            }

            ret.Font = Font;
            ret.FontSize = DSFontSize;
            ret.FontColor = FontColor;

            return ret;
        }

        /// <summary>
        /// Builds an SSN tab for the "ssn" validation pattern, with the same steps as the number
        /// tab.
        /// </summary>
        private Ssn ConvertToSSN()
        {
            Ssn ret = new Ssn();
            ret.PageNumber = PageNumber.ToString();
            ret.DocumentId = DocumentId.ToString();

            if (!string.IsNullOrEmpty(XOffset))
            {
                ret.AnchorXOffset = XOffset.ToString();
            }

            if (!string.IsNullOrEmpty(YOffset))
            {
                ret.AnchorYOffset = YOffset.ToString();
            }

            ret.Name = Name;
            ret.TabLabel = "\\*" + Name;
            ret.RecipientId = RecipientId;

            if ((this.RelativePositionX != null) && (this.RelativePositionY != null))
            {
                if (RelativePositionX != null)
                {
                    ret.XPosition = Math.Round((double)RelativePositionX, 0).ToString();
                }

                if (RelativePositionY != null)
                {
                    ret.YPosition = Math.Round((double)RelativePositionY, 0).ToString();
                }
            }
            else
            {
                ret.AnchorString = AnchorString;
            }

            // Only Width is sent, once both dimensions are known.
            if ((Height != null) && (Width != null))
            {
                ret.DisableAutoSize = "true";
                ret.Width = ((int)Width).ToString();
            }

            if (HideTextWithAsterisk)
            {
                ret.ConcealValueOnDocument = "true";
            }

            if (CharLimit > 0)
            {
                ret.MaxLength = CharLimit.ToString();
            }

            ret.Locked = "false";
            ret.Value = Value;

            if (Shared)
            {
                ret.Shared = "true";

                if (RequireInitialOnSharedChange)
                {
                    ret.RequireInitialOnSharedChange = "true";
                }

                if (RequireAll)
                {
                    ret.RequireAll = "true";
                }
            }

            if (Required)
            {
                ret.Required = "true";
            }
            else
            {
                ret.Required = "false";
            }

            if (this.Bold)
            {
                ret.Bold = "true";
            }

            if (this.Italic)
            {
                ret.Italic = "true";
            }

            if (this.Underline)
            {
                ret.Underline = "true";
            }

            ret.Font = Font;
            ret.FontSize = DSFontSize;
            ret.FontColor = FontColor;

            return ret;
        }

        /// <summary>
        /// Builds a ZIP tab for both ZIP patterns; the UseDash4 argument, false by default, chooses
        /// the dashed plus-four format.
        /// </summary>
        private Zip ConvertToZip(bool UseDash4 = false)
        {
            Zip ret = new Zip();
            ret.PageNumber = PageNumber.ToString();
            ret.DocumentId = DocumentId.ToString();

            if (!string.IsNullOrEmpty(XOffset))
            {
                ret.AnchorXOffset = XOffset.ToString();
            }

            if (!string.IsNullOrEmpty(YOffset))
            {
                ret.AnchorYOffset = YOffset.ToString();
            }

            ret.Name = Name;
            ret.TabLabel = "\\*" + Name;
            ret.RecipientId = RecipientId;

            if ((this.RelativePositionX != null) && (this.RelativePositionY != null))
            {
                if (RelativePositionX != null)
                {
                    ret.XPosition = Math.Round((double)RelativePositionX, 0).ToString();
                }

                if (RelativePositionY != null)
                {
                    ret.YPosition = Math.Round((double)RelativePositionY, 0).ToString();
                }
            }
            else
            {
                ret.AnchorString = AnchorString;
            }

            if ((Height != null) && (Width != null))
            {
                ret.DisableAutoSize = "true";
                ret.Width = ((int)Width).ToString();
            }

            // Called with true only from the "zip5-4" pattern; plain "zip" leaves UseDash4 null.
            if (UseDash4)
            {
                ret.UseDash4 = "true";
            }

            if (HideTextWithAsterisk)
            {
                ret.ConcealValueOnDocument = "true";
            }

            if (CharLimit > 0)
            {
                ret.MaxLength = CharLimit.ToString();
            }

            ret.Locked = "false";
            ret.Value = Value;

            if (Shared)
            {
                ret.Shared = "true";

                if (RequireInitialOnSharedChange)
                {
                    ret.RequireInitialOnSharedChange = "true";
                }

                if (RequireAll)
                {
                    ret.RequireAll = "true";
                }
            }

            if (Required)
            {
                ret.Required = "true";
            }
            else
            {
                ret.Required = "false";
            }

            if (this.Bold)
            {
                ret.Bold = "true";
            }

            if (this.Italic)
            {
                ret.Italic = "true";
            }

            if (this.Underline)
            {
                ret.Underline = "true";
            }

            ret.Font = Font;
            ret.FontSize = DSFontSize;
            ret.FontColor = FontColor;

            return ret;
        }

        /// <summary>
        /// Builds a checkbox tab that is anchored and styled; the merge value decides whether it
        /// starts checked.
        /// </summary>
        private Checkbox ConvertToCheckbox()
        {
            Checkbox ret = new Checkbox();
            ret.PageNumber = PageNumber.ToString();
            ret.DocumentId = DocumentId.ToString();

            if (!string.IsNullOrEmpty(XOffset))
            {
                ret.AnchorXOffset = XOffset.ToString();
            }

            if (!string.IsNullOrEmpty(YOffset))
            {
                ret.AnchorYOffset = YOffset.ToString();
            }

            ret.AnchorString = AnchorString;
            ret.Name = Name;
            ret.RecipientId = RecipientId;
            // Checkboxes use the plain field name as label, without the \* prefix the text-like
            // tabs add.
            ret.TabLabel = Name;

            // Only the exact string "1" checks the box; "0", "true", empty or null leave Selected
            // unset.
            if (!String.IsNullOrEmpty(Value) && Value == "1")
            {
                ret.Selected = "true";
            }

            if (Required)
            {
                ret.Required = "true";
            }
            else
            {
                ret.Required = "false";
            }

            // Checkboxes support sharing and initial-on-change, but RequireAll is not applied to
            // them.
            if (Shared)
            {
                ret.Shared = "true";

                if (RequireInitialOnSharedChange)
                {
                    ret.RequireInitialOnSharedChange = "true";
                }
            }

            if (this.Bold)
            {
                ret.Bold = "true";
            }

            if (this.Italic)
            {
                ret.Italic = "true";
            }

            if (this.Underline)
            {
                ret.Underline = "true";
            }

            ret.Font = Font;
            ret.FontSize = DSFontSize;
            ret.FontColor = FontColor;

            return ret;
        }

        /// <summary>
        /// Wraps one radio button in a new radio group; AddToTabs later merges it into any existing
        /// group with the same name, keeping only the radio.
        /// </summary>
        private RadioGroup ConvertToRadioButton()
        {
            RadioGroup ret_group = new RadioGroup();
            Radio ret_radio = new Radio();

            ret_group.DocumentId = DocumentId.ToString();
            ret_group.RecipientId = RecipientId;

            // Every radio without a group name goes to "RBGroup000", so all unnamed radio buttons
            // in a Tabs set end up in one group.
            if (String.IsNullOrEmpty(GroupName))
            {
                ret_group.GroupName = "RBGroup000";
            }
            else
            {
                ret_group.GroupName = GroupName;
            }


            // Sharing flags go on the group, not the radio, so they are dropped when the radio is
            // merged into a group that already exists.
            if (Shared)
            {
                ret_group.Shared = "true";

                if (RequireInitialOnSharedChange)
                {
                    ret_group.RequireInitialOnSharedChange = "true";
                }

                if (RequireAll)
                {
                    ret_group.RequireAll = "true";
                }
            }
            // The radio carries only anchor, required flag, page and value; offsets, fonts and
            // coordinates are not set on it.
            ret_radio.AnchorString = AnchorString;

            if (Required)
            {
                ret_radio.Required = "true";
            }
            else
            {
                ret_radio.Required = "false";
            }

            ret_radio.PageNumber = PageNumber.ToString();
            ret_radio.Value = Value;

            // The group always holds exactly one radio here, which AddToTabs reads as Radios[0]
            // when merging.
            ret_group.Radios = new List<Radio>();
            ret_group.Radios.Add(ret_radio);
            return ret_group;
        }

        /// <summary>
        /// Builds a note tab with the same placement and value handling as a text tab; it has no
        /// Required, Locked or DisableAutoSize settings. It is internal, unlike the other
        /// converters.
        /// </summary>
        internal Note ConvertToNote()
        {
            Note ret = new Note();

            ret.PageNumber = PageNumber.ToString();
            ret.DocumentId = DocumentId.ToString();

            if (!string.IsNullOrEmpty(XOffset))
            {
                ret.AnchorXOffset = XOffset.ToString();
            }

            if (!string.IsNullOrEmpty(YOffset))
            {
                ret.AnchorYOffset = YOffset.ToString();
            }

            ret.Name = Name;
            ret.RecipientId = RecipientId;
            ret.TabLabel = "\\*" + Name;
            

            // Both relative positions must be present to use coordinates; otherwise the note is
            // anchored.
            if ((this.RelativePositionX != null) && (this.RelativePositionY != null))
            {
                if (RelativePositionX != null)
                {
                    ret.XPosition = Math.Round((double)RelativePositionX, 0).ToString();
                }

                if (RelativePositionY != null)
                {
                    ret.YPosition = Math.Round((double)RelativePositionY, 0).ToString();
                }
            }
            else
            {
                ret.AnchorString = AnchorString;
            }

            // Unlike the date-like tabs, a note gets both Height and Width, but auto-size is left
            // as the model's default.
            if ((Height != null) && (Width != null))
            {
                ret.Height = ((int)Height).ToString();
                ret.Width = ((int)Width).ToString();
            }

            // Value already has literal \r\n sequences turned into real line breaks by AddToTabs
            // before this runs.
            ret.Value = Value;

            if (this.Bold)
            {
                ret.Bold = "true";
            }

            if (this.Italic)
            {
                ret.Italic = "true";
            }

            if (this.Underline)
            {
                ret.Underline = "true";
            }

            ret.Font = Font;
            ret.FontSize = DSFontSize;
            ret.FontColor = FontColor;

            return ret;
        }

        /// <summary>
        /// Adds formula tabs for a payment: an optional visible formula, plus one tab that carries
        /// the payment details and charges the amount held in the tab labelled Name.
        /// </summary>
        private void AddPaymentsSumToTab(Tabs tab, string gatewayID, string paymentCurrency)
        {
            FormulaTab ret = null;

            // An empty Value adds nothing at all, not even the payment tab.
            if (string.IsNullOrEmpty(Value)) { return; }

            // With NoPaymentLines set, the field itself becomes a locked, required formula tab
            // whose formula is Value, so its label Name holds the total that the payment tab
            // refers to. Without the flag, ret stays null and a tab labelled Name must come from
            // elsewhere.
            if (NoPaymentLines)
            {
                // This visible formula tab is placed only by AnchorString and offsets; no
                // DocumentId, PageNumber or RecipientId is set on it.
                ret = new FormulaTab
                {
                    Font = this.Font,
                    FontSize = DSFontSize,
                    FontColor = FontColor,
                    AnchorString = AnchorString,
                    TabLabel = Name,
                    Formula = Value,
                    RoundDecimalPlaces = "2",
                    Required = "true",
                    Locked = "true",
                    DisableAutoSize = "false"
                };
                if (!string.IsNullOrEmpty(XOffset))
                {
                    ret.AnchorXOffset = XOffset.ToString();
                }

                if (!string.IsNullOrEmpty(YOffset))
                {
                    ret.AnchorYOffset = YOffset.ToString();
                }
            }

            // The line item's name and description both show PaymentText.
            PaymentLineItem lineItem = new PaymentLineItem()
            {
                Name = this.PaymentText,
                Description = this.PaymentText,
                // We point to the value of the current FormulaTab               
                AmountReference = this.Name
            };

            PaymentDetails paymentDetails = new PaymentDetails()
            {
                GatewayAccountId = gatewayID,
                CurrencyCode = paymentCurrency,
                LineItems = new List<PaymentLineItem>() { lineItem }
            };

            // For a field named Total that evaluates to 19.95, the formula ([Total]) * 100 gives
            // 1995. The tab always sits at document "1", page "1", position 0,0, whatever
            // DocumentId and PageNumber hold.
            FormulaTab paymentSumFt = new FormulaTab
            {
                TabLabel = "payment",
                // We need to multiply by 100 because the payment amount needs to be in cents
                Formula = "([" + this.Name + "]) * 100",
                // We need to round to 2 decimal places. If we don't do this the decimal will be serialized to a string
                // like "19.950000000000000" (15 decimals) and the payment won't work because the value is not 
                // a valid integer or a valid decimal (more that 2 decimal places)
                RoundDecimalPlaces ="2",
                PaymentDetails = paymentDetails,
                Required = "true",
                Locked = "true",
                DocumentId = "1",
                PageNumber = "1",
                XPosition = "0",
                YPosition = "0"
            };
            
            // The list may already hold formula tabs from earlier fields, so it is created only
            // when missing.
            if (tab.FormulaTabs == null)
            {
                tab.FormulaTabs = new List<FormulaTab>();
            }
            // The visible formula is added before the payment tab, so when both exist, the tab its
            // formula refers to comes first in the list.
            if(ret!=null)
            {
                tab.FormulaTabs.Add(ret);
            }            
            // Added on every call that passes the empty-Value check, whether or not the visible
            // formula was made.
            tab.FormulaTabs.Add(paymentSumFt);
        }

        /// <summary>
        /// Main entry point: adds this field's tab or tabs to the shared Tabs object, creating the
        /// needed list on first use. The two payment arguments are used only by PaymentSum fields.
        /// </summary>
        public void AddToTabs(Tabs tab, string gatewayID, string paymentCurrency)
        {
            RadioGroup rg = null;
            bool retVal = false;

            // A FieldType with no case here adds nothing and raises no error.
            switch (this.FieldType)
            {
                case DSFieldType.Signature:
                    // Every case creates its list only when it is missing, so calling this for
                    // many fields accumulates entries in one Tabs object.
                    if (tab.SignHereTabs == null)
                    {
                        tab.SignHereTabs = new List<SignHere>();
                    }
                    tab.SignHereTabs.Add(ConvertToSignHere());
                    break;

                // Initials use the initial-here list; the Optional flag is worked out in
                // ConvertToInitialHere.
                case DSFieldType.Initiale:
                    if (tab.InitialHereTabs == null)
                    {
                        tab.InitialHereTabs = new List<InitialHere>();
                    }
                    tab.InitialHereTabs.Add(ConvertToInitialHere());
                    break;

                case DSFieldType.DateSigned:
                    if (tab.DateSignedTabs == null)
                    {
                        tab.DateSignedTabs = new List<DateSigned>();
                    }
                    tab.DateSignedTabs.Add(ConvertToDateSigned());
                    break;

                case DSFieldType.Company:
                    if (tab.CompanyTabs == null)
                    {
                        tab.CompanyTabs = new List<Company>();
                    }
                    tab.CompanyTabs.Add(ConvertToCompany());
                    break;

                case DSFieldType.Title:
                    if (tab.TitleTabs == null)
                    {
                        tab.TitleTabs = new List<Title>();
                    }
                    tab.TitleTabs.Add(ConvertToTitle());
                    break;

                case DSFieldType.EMail:
                    if (tab.EmailTabs == null)
                    {
                        tab.EmailTabs = new List<Email>();
                    }
                    tab.EmailTabs.Add(ConvertToEmail());
                    break;

                case DSFieldType.Fullname:
                    if (tab.FullNameTabs == null)
                    {
                        tab.FullNameTabs = new List<FullName>();
                    }
                    tab.FullNameTabs.Add(ConvertToFullName());
                    break;

                case DSFieldType.Checkbox:
                    if (tab.CheckboxTabs == null)
                    {
                        tab.CheckboxTabs = new List<Checkbox>();
                    }
                    tab.CheckboxTabs.Add(ConvertToCheckbox());
                    break;

                // Text fields are routed through AddToTabsText, which picks the tab type from the
                // validation pattern.
                case DSFieldType.Text:
                    if (!string.IsNullOrEmpty(Value))
                    {
                        // Turns the four literal characters \r\n into a real line break before
                        // conversion, because the converters read Value. Value stays changed on
                        // this instance, and a second call finds nothing more to replace.
                        Value = Value.Replace("\\r\\n", System.Environment.NewLine);
                    }
                    AddToTabsText(tab);
                    break;

                // Notes get the same line-break conversion as text before they are built.
                case DSFieldType.Note:
                    if (!string.IsNullOrEmpty(Value))
                    {
                        Value = Value.Replace("\\r\\n", System.Environment.NewLine);
                    }
                    if (tab.NoteTabs == null)
                    {
                        tab.NoteTabs = new List<Note>();
                    }
                    tab.NoteTabs.Add(ConvertToNote());
                    break;

                // Radios are grouped by GroupName: the new radio joins the first existing group
                // with the same name, otherwise its own group is added.
                case DSFieldType.RadioButton:
                    if (tab.RadioGroupTabs == null)
                    {
                        tab.RadioGroupTabs = new List<RadioGroup>();
                    }

                    retVal = false;

                    rg = ConvertToRadioButton();

                    // For the first radio in a group the list is empty or has no match, so retVal
                    // stays false and the whole new group is added below.
                    if (tab.RadioGroupTabs.Count > 0)
                    {
                        foreach (RadioGroup rgItem in tab.RadioGroupTabs)
                        {
                            if (rgItem.GroupName == rg.GroupName)
                            {
                                rgItem.Radios.Add(rg.Radios[0]);
                                retVal = true;
                                break;
                            }
                        }
                    }

                    // retVal records whether a matching group took the radio; if none did, the new
                    // group goes in with its own group-level flags.
                    if (retVal == false)
                    {
                        tab.RadioGroupTabs.Add(rg);
                    }

                    break;

                // Payment sums may add zero, one or two formula tabs, depending on Value and
                // NoPaymentLines.
                case DSFieldType.PaymentSum:
                    AddPaymentsSumToTab(tab, gatewayID, paymentCurrency);
                    break;
            }
        }

        /// <summary>
        /// Chooses the tab type for a text field from its validation pattern, compared
        /// case-insensitively; any unknown pattern falls through to a plain text tab.
        /// </summary>
        void AddToTabsText(Tabs tab)
        {
            // An empty or null pattern keeps "none", which matches no case and so reaches the
            // default text tab.
            string validationPattern = "none";

            if (!String.IsNullOrEmpty(ValidationPattern))
            {
                // Lowercasing lets "Date", "ZIP" or "SSN" match the lowercase case labels.
                validationPattern = ValidationPattern.ToLower();
            }

            // Each case lazily creates its list on the shared Tabs object before adding the
            // converted tab.
            switch (validationPattern)
            {
                case ("date"):
                    if (tab.DateTabs == null)
                    {
                        tab.DateTabs = new List<Date>();
                    }
                    tab.DateTabs.Add(ConvertToDate());
                    break;

                case ("e-mail"):
                    if (tab.EmailTabs == null)
                    {
                        tab.EmailTabs = new List<Email>();
                    }
                    tab.EmailTabs.Add(ConvertToEMail());
                    break;

                // "letters" still makes a plain Text tab, with a validation regex and message
                // added after conversion.
                case ("letters"):
                    Text ret = ConvertToText();

                    ret.ValidationMessage = "Enter only letters";
                    // Accepts one or more ASCII letters or spaces: "Anne Marie" passes, while
                    // "O'Neil", "Élan" and an empty entry fail.
                    ret.ValidationPattern = "^[a-zA-Z ]{1,}$";

                    if (tab.TextTabs == null)
                    {
                        tab.TextTabs = new List<Text>();
                    }

                    tab.TextTabs.Add(ret);
                    break;

                // Numeric fields become Number tabs, not Text tabs with a pattern.
                case ("numbers"):
                    if (tab.NumberTabs == null)
                    {
                        tab.NumberTabs = new List<Number>();
                    }
                    tab.NumberTabs.Add(ConvertToNumbers());

                    break;

                case ("ssn"):
                    if (tab.SsnTabs == null)
                    {
                        tab.SsnTabs = new List<Ssn>();
                    }
                    tab.SsnTabs.Add(ConvertToSSN());

                    break;

                // Plain "zip" converts with UseDash4 left at its default of false.
                case ("zip"):
                    if (tab.ZipTabs == null)
                    {
                        tab.ZipTabs = new List<Zip>();
                    }
                    tab.ZipTabs.Add(ConvertToZip());

                    break;

                // "zip5-4" shares the ZIP list with "zip" but asks for the dashed plus-four
                // format.
                case ("zip5-4"):
                    if (tab.ZipTabs == null)
                    {
                        tab.ZipTabs = new List<Zip>();
                    }
                    tab.ZipTabs.Add(ConvertToZip(true));
                    break;

                // Covers "none" and any pattern not listed above, giving a plain text tab with no
                // validation.
                default:
                    if (tab.TextTabs == null)
                    {
                        tab.TextTabs = new List<Text>();
                    }
                    tab.TextTabs.Add(ConvertToText());
                    break;
            }
        }
    }
}

/*
 * A DataGridView column whose cells draw a contact list item by hand. The base cell paints the
 * background and borders with no text, and then the contact name, formatted phone and phone type
 * name are drawn left to right, with the part that matches a search pattern in bold. Each drawn
 * piece moves the shared bounds rectangle right by its measured width, so the pieces must be drawn
 * in display order. Each cell keeps one StringFormat and uses it for both drawing and measuring.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

namespace PrintFaxProcessor
{
    public class DataGridViewContactColumn : DataGridViewTextBoxColumn 
    {
		public DataGridViewContactColumn() 
        {
            // Makes every cell this column creates a DataGridViewContactCell.
            CellTemplate = new DataGridViewContactCell();
		}
	}

    internal class DataGridViewContactCell : DataGridViewTextBoxCell
    {
        private StringFormat m_StringFormat;

        public DataGridViewContactCell() 
        {
            // Paint casts the cell value to this type.
            ValueType = typeof(ContactsPopUpForm.ListItem);

            m_StringFormat = (StringFormat)StringFormat.GenericTypographic.Clone();
            // Trailing spaces count in measured widths, so the piece after a ", " or " - "
            // separator starts after the space.
            m_StringFormat.FormatFlags |= StringFormatFlags.MeasureTrailingSpaces;
		}

        protected override void Paint(System.Drawing.Graphics graphics, System.Drawing.Rectangle clipBounds, System.Drawing.Rectangle cellBounds, int rowIndex, DataGridViewElementStates cellState, object value, object formattedValue,
                                      string errorText, DataGridViewCellStyle cellStyle, DataGridViewAdvancedBorderStyle advancedBorderStyle, DataGridViewPaintParts paintParts)
        {
            // Empty value and formatted value let the base draw the background, borders and
            // selection without its own text.
            base.Paint(graphics, clipBounds, cellBounds, rowIndex, cellState, "", "", errorText, cellStyle, advancedBorderStyle, paintParts);

            if (value != null) 
            {
                Rectangle bounds = new Rectangle(cellBounds.Location, cellBounds.Size);
                // drawString puts each text baseline on bounds.Bottom, so this raises the baseline
                // 7 pixels above the cell bottom.
                bounds.Offset(0, -7);

                ContactsPopUpForm.ListItem item = (ContactsPopUpForm.ListItem)value;
                if (item.GetContact() == null) 
                {
                    // A negative number index means the pattern did not match the phone, so it is
                    // drawn unhighlighted.
                    if (item.GetNumberIdx() >= 0)
                    {
                        string phone = StringUtils.TrimPhone(item.GetPhoneNumber());
                        string formattedPhone = StringUtils.FormatPhone(phone);
                        int filterIdx = item.GetNumberIdx();
                        int filterLen = item.GetPatternLen();
                        int origFilterLen = filterLen;
                        if (phone.Length == 11 && phone[0] == '1')
                        {
                            filterIdx--;
                        }
                        int origFilterIdx = filterIdx;
                        // Maps a match index in the ten digits to the same digits in "1(xxx)
                        // xxx-xxxx". Example: a match starting at digit 6 of 15551234567 is digit 5
                        // of the ten and moves to 5 + 2 + 2 = 9, past "1(" and ") ".
                        if (formattedPhone.StartsWith("1("))
                        {
                            filterIdx += 2;
                            // Ten-digit indexes 0 to 2 gain 2, 3 to 5 gain 4, and 6 to 9 gain 5.
                            // The length grows by 2 for ") " and by 1 for "-" when the match
                            // crosses them. For example, index 1 and length 4 become index 3 and
                            // length 6, which covers "55) 12".
                            if (origFilterIdx > 2)
                            {
                                filterIdx += 2;
                                if (origFilterIdx > 5)
                                {
                                    filterIdx++;
                                }
                                else if ((origFilterIdx + origFilterLen) > 6)
                                {
                                    filterLen++;
                                }
                            }
                            else if ((origFilterIdx + origFilterLen) > 3)
                            {
                                filterLen += 2;
                                if ((origFilterIdx + origFilterLen) > 6)
                                {
                                    filterLen++;
                                }
                            }
                        }
                        drawFilteredString(graphics, cellStyle.Font, ref bounds, formattedPhone, filterIdx, filterLen);
                    }
                    else
                    {
                        // With no match, the phone is drawn formatted as a whole.
                        drawString(graphics, cellStyle.Font, ref bounds, StringUtils.FormatPhone(item.GetPhoneNumber()));
                    }
                }
                else 
                {
                    // One pattern length serves both the name match and the phone match.
                    int filterLen = item.GetPatternLen();
                    int filterPhoneIdx = item.GetNumberIdx();

                    // A name index of -1 draws the name plainly, because drawFilteredString treats
                    // -1 as no match.
                    drawFilteredString(graphics, cellStyle.Font, ref bounds, item.GetContact().Name + ", ", item.GetNameIdx(), filterLen);

                    if (filterPhoneIdx >= 0)
                    {
                        string phone = StringUtils.TrimPhone(item.GetPhoneNumber());
                        string formattedPhone = StringUtils.FormatPhone(phone);
                        int filterLenPhone = filterLen;
                        if (phone.Length == 11 && phone[0] == '1')
                        {
                            filterPhoneIdx--;
                        }
                        int filterIdx = filterPhoneIdx;
                        // Same index mapping as the contact-less case above, keyed on the phone
                        // index in the ten digits.
                        if (formattedPhone.StartsWith("1("))
                        {
                            filterIdx += 2;
                            if (filterPhoneIdx > 2)
                            {
                                filterIdx += 2;
                                if (filterPhoneIdx > 5)
                                {
                                    filterIdx++;
                                }
                                else if ((filterPhoneIdx + filterLen) > 6)
                                {
                                    filterLenPhone++;
                                }
                            }
                            else if ((filterPhoneIdx + filterLen) > 3)
                            {
                                filterLenPhone += 2;
                                if ((filterPhoneIdx + filterLen) > 6)
                                {
                                    filterLenPhone++;
                                }
                            }
                        }
                        // The phone is drawn one point smaller than the cell font; the using block
                        // disposes the font once the piece is drawn.
                        using (Font font = new Font(cellStyle.Font.FontFamily, cellStyle.Font.Size - 1))
                        {
                            drawFilteredString(graphics, font, ref bounds, formattedPhone + " - ", filterIdx, filterLenPhone);
                        }
                    }
                    else
                    {
                        using (Font font = new Font(cellStyle.Font.FontFamily, cellStyle.Font.Size - 1))
                        {
                            drawString(graphics, font, ref bounds, StringUtils.FormatPhone(item.GetPhoneNumber()) + " - ");
                        }
                    }

                    // The type name is the last piece, so it is drawn italic and two points
                    // smaller with measure off, since nothing follows it.
                    using (Font font = new Font(cellStyle.Font.FontFamily, cellStyle.Font.Size - 2, FontStyle.Italic))
                    {
                        // Picks the matched phone's type name from the contact's Phones by the
                        // item's contact phone index.
                        drawString(graphics, font, ref bounds, item.GetContact().Phones[item.GetContactPhoneIdx()].TypeName, false);
                    }
                }
            }
        }

        /// <summary>
        /// Gets the pixel width of text, rounded to the nearest pixel, from a single character
        /// range that spans the whole string. The range is reset on the shared format at each call,
        /// and the returned region is disposed.
        /// </summary>
        private int measureString(Graphics grp, Font font, Rectangle bounds, string text)
        {
            CharacterRange[] ranges = { new CharacterRange(0, text.Length) };
            m_StringFormat.SetMeasurableCharacterRanges(ranges);
            using (Region region = grp.MeasureCharacterRanges(text, font, bounds, m_StringFormat)[0])
            {
                return (int)(region.GetBounds(grp).Width + 0.5f);
            }
        }

        /// <summary>
        /// Draws text in black so that its baseline sits on bounds.Bottom, which lines up fonts of
        /// different sizes on one line. Unless measure is false, it then moves bounds right by the
        /// text width. Empty text draws nothing and does not move bounds.
        /// </summary>
        private void drawString(Graphics grp, Font font, ref Rectangle bounds, string text, bool measure = true)
        {
            if (text.Length > 0)
            {
                // The font's ascent in points is its size scaled by cell ascent over em height.
                // For example, with a ratio of 0.9, a 9-point font gives 8.1 points, and at 96 dpi
                // that becomes 10.8 pixels, which rounds to 11.
                float emSize = font.SizeInPoints / font.FontFamily.GetEmHeight(font.Style) * font.FontFamily.GetCellAscent(font.Style);
                float pixSize = grp.DpiY / 72f * emSize;
                grp.DrawString(text, font, Brushes.Black, new Point(bounds.Left, bounds.Bottom - (int)(pixSize + 0.5f)), m_StringFormat);
                if (measure)
                {
                    bounds.X += measureString(grp, font, bounds, text);
                }
            }
        }

        /// <summary>
        /// Draws text as an unbold prefix, a bold match and an unbold rest. patternIdx + patternLen
        /// must not pass the text length, or Substring throws.
        /// </summary>
        private void drawFilteredString(Graphics grp, Font font, ref Rectangle bounds, string text, int patternIdx, int patternLen)
        {
            if (patternIdx == -1)
            {
                drawString(grp, font, ref bounds, text);
                return;
            }

            // A match at index 0 has no prefix to draw.
            if (patternIdx > 0)
            {
                drawString(grp, font, ref bounds, text.Substring(0, patternIdx));
            }

            using (Font boldFont = new Font(font, FontStyle.Bold))
            {
                drawString(grp, boldFont, ref bounds, text.Substring(patternIdx, patternLen));
            }

            // The rest may be empty, and drawString then skips it.
            drawString(grp, font, ref bounds, text.Substring(patternIdx + patternLen));
        }
    }
}

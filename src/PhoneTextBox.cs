using System.Drawing;
using System.Windows.Forms;

namespace PrintFaxProcessor
{
    /// <summary>
    /// Text box for a fax number that can be bound to one phone of a contact. Text always holds
    /// only the number; while bound and read-only the box shows the contact's name with it.
    /// </summary>
    public class PhoneTextBox : TextBox
    {
        private const int cWmPaint = 0x000F;

        private Contact m_Contact = null;
        private int m_ContactPhoneIdx = -1;

        /// <summary>
        /// The bound contact, or null when the box holds a plain number.
        /// </summary>
        public Contact Contact
        {
            get { return m_Contact; }
        }

        /// <summary>
        /// Index of the bound phone in Contact.Phones; -1 when unbound.
        /// </summary>
        public int ContactPhoneIdx
        {
            get { return m_ContactPhoneIdx; }
        }

        public void SetContactPhone(Contact contact, int phoneIdx)
        {
            // The text is set before the binding: TextChanged handlers may drop the binding with
            // SetPhone.
            Text = StringUtils.TrimPhone(contact.Phones[phoneIdx].Number);
            m_Contact = contact;
            m_ContactPhoneIdx = phoneIdx;
            Invalidate();
        }

        public void SetPhone(string number)
        {
            m_Contact = null;
            m_ContactPhoneIdx = -1;
            Text = number;
            Invalidate();
        }

        protected override void OnReadOnlyChanged(System.EventArgs e)
        {
            base.OnReadOnlyChanged(e);
            Invalidate();
        }

        protected override void WndProc(ref Message m)
        {
            base.WndProc(ref m);

            // The text box paints itself without OnPaint, so the contact view is drawn over it
            // once it has painted.
            if (m.Msg == cWmPaint && ReadOnly && m_Contact != null)
            {
                using (Graphics graphics = CreateGraphics())
                {
                    string text = m_Contact.Name + ", " + StringUtils.FormatPhone(Text);
                    graphics.Clear(BackColor);
                    TextRenderer.DrawText(graphics, text, Font, ClientRectangle, ForeColor, BackColor,
                        TextFormatFlags.Left | TextFormatFlags.VerticalCenter | TextFormatFlags.EndEllipsis);
                }
            }
        }
    }
}

/*
 * Paints a Button that, when disabled, is covered with a flat gray fill after normal painting,
 * with its text redrawn in ForeColor on the gray.
 */
using System.Drawing;
using System.Windows.Forms;

namespace PrintFaxProcessor
{
    public class SendButton : Button
    {
        public SendButton()
        {

        }

        protected override void OnPaint(PaintEventArgs pevent)
        {
            base.OnPaint(pevent);
            // Enabled buttons keep the base rendering unchanged.
            if (!Enabled)
            {
                using (SolidBrush brush = new SolidBrush(Color.FromArgb(158, 158, 158)))
                {
                    pevent.Graphics.FillRectangle(brush, ClientRectangle);
                }
                TextRenderer.DrawText(pevent.Graphics, Text, Font, ClientRectangle, ForeColor, Color.FromArgb(158, 158, 158));
            }
        }
    }
}

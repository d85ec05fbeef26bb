/*
 * Paints menus and tool strips flat, with a white background, a light gray fill behind the
 * selected item and a one-pixel gray outline.
 */
using System.Drawing;
using System.Windows.Forms;

namespace LorlaTro
{
    public class CustomMenuRenderer : ToolStripProfessionalRenderer
    {
        protected override void OnRenderToolStripBackground(ToolStripRenderEventArgs e)
        {
            e.Graphics.Clear(Color.White);
        }

        protected override void OnRenderMenuItemBackground(ToolStripItemRenderEventArgs e)
        {
            e.Graphics.FillRectangle(e.Item.Selected ? Brushes.LightGray : Brushes.White, new Rectangle(Point.Empty, e.Item.Size));
        }

        protected override void OnRenderToolStripBorder(ToolStripRenderEventArgs e)
        {
            // Width and Height minus one keep the right and bottom edges inside the strip, because
            // a one-pixel DrawRectangle reaches one pixel past the given size.
            e.Graphics.DrawRectangle(Pens.Gray, 0, 0, e.ToolStrip.Width - 1, e.ToolStrip.Height - 1);
        }
    }
}

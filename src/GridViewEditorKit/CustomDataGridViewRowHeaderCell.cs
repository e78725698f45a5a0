/*
 * Draws a cut marker in the row header of any grid row whose source node is part of the owning
 * GridViewPaneView's pending cut selection. The standard header is painted first. The cell then
 * reads the row's XmlNode from its "SourceNode" cell and checks it with DoesSelectionContainNode.
 * It picks CutNodeImage, or CutNodeAltImage while the view is in its alternate blink state.
 */
namespace TELTATRO.GridViewEditorKit
{
   using System;
   using System.Drawing;
   using System.Drawing.Imaging;
   using System.Windows.Forms;
   using System.Xml;

   public class CustomDataGridViewRowHeaderCell : DataGridViewRowHeaderCell
   {
      public CustomDataGridViewRowHeaderCell()
      {
      }

      protected override void Paint(Graphics graphics, Rectangle clipBounds, Rectangle cellBounds, int rowIndex, DataGridViewElementStates elementState, Object val, Object formattedVal, string errorText, DataGridViewCellStyle cellStyle, DataGridViewAdvancedBorderStyle advancedBorderStyle, DataGridViewPaintParts parts)
      {
         base.Paint(graphics, clipBounds, cellBounds, rowIndex, elementState, val, formattedVal, errorText, cellStyle, advancedBorderStyle, parts);

         // Would better be solved by "drawing cells" only, but without any spare bools...
         GridViewPaneView view = DataGridView as GridViewPaneView;

         if(view.CutSelection != null) {
            XmlNode node = view.Rows[rowIndex].Cells["SourceNode"].Value as XmlNode;
            if(DoesSelectionContainNode(view.CutSelection, node)) {

               Image image = view.CutNodeImage;

               if(view.UseAltState && view.CutNodeAltImage != null) {
                  image = view.CutNodeAltImage;
               }

               // With no image set, the header keeps only its standard look.
               if(image == null) {
                  return;
               }

               // The color key makes lime pixels transparent. The image sits 1 pixel in from the
               // header's right edge and is centred vertically: with cellBounds.Y 100, height 22
               // and a 16 pixel image, Y = 100 + (11 - 8) = 103.
               using(ImageAttributes att = new ImageAttributes()) {
                  att.SetColorKey(Color.Lime, Color.Lime);
                  Rectangle rc = cellBounds;
                  rc.X = cellBounds.Right - image.Width;
                  rc.X -= 1;
                  rc.Width = image.Width;
                  rc.Height = image.Height;
                  rc.Y = cellBounds.Y + (cellBounds.Height / 2 - image.Height / 2);
                  graphics.DrawImage(image, rc, 0, 0, image.Width, image.Height, GraphicsUnit.Pixel, att);
               }
            }
         }
      }

      /// <summary>
      /// Membership test used by Paint. It is virtual so a subclass can match nodes differently
      /// from a plain Rows.Contains.
      /// </summary>
      public virtual bool DoesSelectionContainNode(Selection selection, XmlNode node)
      {
         return selection.Rows.Contains(node);
      }

} // class CustomDataGridViewRowHeaderCell
} // TELTATRO.GridViewEditorKit

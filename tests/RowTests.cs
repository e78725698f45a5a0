/*
 * These tests check row-level editing in a GridViewEditor opened on copied XML fixtures. They
 * cover cell edits that become trimmed XML attributes, name checks, new items, copy, cut and paste
 * between two editors, delete and mark-deleted, rename and keyboard shortcuts inside an edit box.
 * Outcomes are read from the XML document, the grid, the selection, the OperationManager's undo
 * stack, the Modified counter and the messages collected by Harness.Messages in the order they
 * were reported. Rows appear sorted by Name: Apple, Cherry, Lemon, Pear and Plum in items.xml.
 */
namespace TELTATRO.GridViewEditorKit.Tests
{
   using System.Windows.Forms;
   using System.Xml;

   using TELTATRO.AppKit;
   using Xunit;

   public class RowTests
   {
      /// <summary>
      /// Finds the item element by Name with an XPath query on the document itself, bypassing the
      /// grid, and returns null when no item has that name.
      /// </summary>
      private static string Comment(GridViewEditor e, string name)
      {
         XmlNode node = e.Document.DocumentElement.SelectSingleNode("item[@Name='" + name + "']");
         return node == null ? null : node.Attributes["Comment"].Value;
      }

      [Fact]
      public void EditingACellSetsTheTrimmedAttributeUndoably()
      {
         using(Harness h = new Harness()) {
            GridViewEditor e = h.Open(h.Copy("items.xml"));

            // The typed value has spaces on both sides; the stored attribute has them trimmed.
            Assert.True(Harness.Type(e, 0, "Comment", "  Crisp  "));

            Assert.Equal("Crisp", Comment(e, "Apple"));
            Assert.Equal("Undo Set Comment", e.OperationManager.NextUndo == null ? null : "Undo " + e.OperationManager.NextUndo.Name);
            // Modified counts changes since loading: one after the edit, back to zero after
            // undoing it.
            Assert.Equal(1, e.Modified);
            Harness.Run(e, new EditUndoCommand());
            Assert.Equal("Keeps all winter", Comment(e, "Apple"));
            Assert.Equal(0, e.Modified);
         }
      }

      [Fact]
      public void ARestrictedCharacterOrADuplicateKeyIsRefused()
      {
         using(Harness h = new Harness()) {
            GridViewEditor e = h.Open(h.Copy("items.xml"));

            // "Ap*ple" is refused for its "*" and "Cherry" because another row already has it; the
            // two messages arrive in that order.
            Assert.False(Harness.Type(e, 0, "Name", "Ap*ple"));
            Assert.False(Harness.Type(e, 0, "Name", "Cherry"));

            Assert.Equal("The Name \"Ap*ple\" contains an invalid character ( * )", h.Messages[0]);
            Assert.Equal("The Name \"Cherry\" is not unique", h.Messages[1]);
            Assert.Equal("Apple", e.GridView.Rows[0].Cells["Name"].Value);
            // Neither refusal records an operation or changes the Name cell.
            Assert.Null(e.OperationManager.NextUndo);
         }
      }

      [Fact]
      public void NewItemsGetUniqueKeysAndAreSelected()
      {
         using(Harness h = new Harness()) {
            GridViewEditor e = h.Open(h.Copy("items.xml"));

            // The first New adds "NewItem"; the second finds that name taken and uses "Copy of
            // NewItem", which sorts into row 2 and becomes the selection.
            Harness.Run(e, new EditNewCommand());
            Harness.Run(e, new EditNewCommand());

            Assert.Equal(new[] { "Apple", "Cherry", "Copy of NewItem", "Lemon", "NewItem", "Pear", "Plum" }, Harness.Column(e, "Name"));
            Assert.Equal(new[] { "Copy of NewItem" }, Harness.Selected(e));
            Assert.True(e.GridView.Rows[2].Selected);
            // Undoing the second New leaves six rows and moves the selection back to "NewItem".
            Harness.Run(e, new EditUndoCommand());
            Assert.Equal(6, e.GridView.Rows.Count);
            Assert.Equal(new[] { "NewItem" }, Harness.Selected(e));
         }
      }

      [Fact]
      public void CopiedRowsPasteWithUniqueKeysHereAndInAnotherEditor()
      {
         using(Harness h = new Harness()) {
            GridViewEditor e = h.Open(h.Copy("items.xml"));
            GridViewEditor other = h.Open(h.Copy("DB.xml"));

            // Rows 0 and 1 are Apple and Cherry; the first paste here gives "Copy of" names, and
            // the second, finding those taken too, gives "Copy (1) of" names.
            Harness.SelectRows(e, 0, 1);
            Harness.Run(e, new EditCopyCommand());
            Harness.Run(e, new EditPasteCommand());
            Harness.Run(e, new EditPasteCommand());
            // DB.xml has no Apple or Cherry, so the rows paste there under their own names.
            Harness.Run(other, new EditPasteCommand());

            Assert.Equal(new[] { "Apple", "Cherry", "Copy (1) of Apple", "Copy (1) of Cherry", "Copy of Apple", "Copy of Cherry", "Lemon", "Pear", "Plum" }, Harness.Column(e, "Name"));
            Assert.Equal(new[] { "Copy (1) of Apple", "Copy (1) of Cherry" }, Harness.Selected(e));
            Assert.Equal(new[] { "Apple", "Cherry" }, Harness.Selected(other));
            Assert.Equal(7, other.Document.DocumentElement.ChildNodes.Count);
            string pasted = e.Document.OuterXml;
            // Undo then redo must rebuild the exact same XML, attribute for attribute.
            Harness.Run(e, new EditUndoCommand());
            Harness.Run(e, new EditRedoCommand());
            Assert.Equal(pasted, e.Document.OuterXml);
         }
      }

      [Fact]
      public void CutRowsAreMarkedAndRemovedWhenPastedElsewhere()
      {
         using(Harness h = new Harness()) {
            GridViewEditor e = h.Open(h.Copy("items.xml"));
            GridViewEditor other = h.Open(h.Copy("DB.xml"));

            // Rows 1 and 2 are Cherry and Lemon; Cut only marks them with CutSelection and a cut
            // image, leaving them in the grid until they are pasted somewhere.
            Harness.SelectRows(e, 1, 2);
            Harness.Run(e, new EditCutCommand());
            Assert.Equal(2, e.GridView.CutSelection.Count);
            Assert.NotNull(e.GridView.CutNodeImage);
            Assert.NotSame(e.GridView.CutNodeImage, e.GridView.CutNodeAltImage);

            // Pasting cut rows back into their own editor is refused with a message.
            Assert.False(Harness.Run(e, new EditPasteCommand()));
            Assert.Equal("Can't paste into source view", h.Messages[0]);

            // Pasting into the other editor removes the cut rows from this one, records a "Cut"
            // operation here and clears the mark.
            Harness.Run(other, new EditPasteCommand());
            Assert.Equal(new[] { "Apple", "Pear", "Plum" }, Harness.Column(e, "Name"));
            Assert.Equal("Cut", e.OperationManager.NextUndo.Name);
            Assert.Null(e.GridView.CutSelection);
            Assert.Equal(7, other.GridView.Rows.Count);

            // A later Copy clears a pending cut, and so does a cell edit.
            Harness.Run(e, new EditCutCommand());
            Harness.Run(e, new EditCopyCommand());
            Assert.Null(e.GridView.CutSelection);
            Harness.Run(e, new EditCutCommand());
            Harness.Type(e, 0, "Comment", "x");
            Assert.Null(e.GridView.CutSelection);
         }
      }

      [Fact]
      public void DeleteRemovesRowsAndUndoPutsThemBackWhereTheyWere()
      {
         using(Harness h = new Harness()) {
            GridViewEditor e = h.Open(h.Copy("items.xml"));
            string before = e.Document.OuterXml;

            // Rows 0 and 3 are Apple and Pear, so Cherry, Lemon and Plum remain.
            Harness.SelectRows(e, 0, 3);
            Harness.Run(e, new EditDeleteCommand());
            Assert.Equal(new[] { "Cherry", "Lemon", "Plum" }, Harness.Column(e, "Name"));

            Harness.Run(e, new EditUndoCommand());
            // Undo puts the rows back where they were, leaving the XML identical to before, and
            // selects both again.
            Assert.Equal(before, e.Document.OuterXml);
            Assert.Equal(new[] { "Apple", "Pear" }, Harness.Selected(e));
            Assert.Equal(2, e.GridView.SelectedRows.Count);
            Harness.Run(e, new EditRedoCommand());
            Assert.Equal(3, e.GridView.Rows.Count);
         }
      }

      [Fact]
      public void DeleteWithMarkDeletedMarksTheRowsInstead()
      {
         using(Harness h = new Harness()) {
            GridViewEditor e = h.Open(h.Copy("items.xml"));
            // With MarkDeleted on, Delete keeps the row, sets Deleted="True" and draws it red with
            // strikeout; undo removes the attribute and the red color.
            e.MarkDeleted = true;

            Harness.SelectRows(e, 0);
            Harness.Run(e, new EditDeleteCommand());

            XmlNode apple = (XmlNode)e.GridView.Rows[0].Tag;
            Assert.Equal("True", apple.Attributes["Deleted"].Value);
            Assert.Equal(System.Drawing.Color.Red, e.GridView.Rows[0].DefaultCellStyle.ForeColor);
            Assert.True(e.GridView.Rows[0].DefaultCellStyle.Font.Strikeout);
            Harness.Run(e, new EditUndoCommand());
            Assert.Null(apple.Attributes["Deleted"]);
            Assert.NotEqual(System.Drawing.Color.Red, e.GridView.Rows[0].DefaultCellStyle.ForeColor);
         }
      }

      [Fact]
      public void RenameEditsInPlaceAndCommittingMovesToTheNextRow()
      {
         using(Harness h = new Harness()) {
            GridViewEditor e = h.Open(h.Copy("items.xml"));

            // Rename puts the current cell, row 0's Name, into edit mode.
            Harness.Run(e, new EditRenameCommand());
            Assert.True(e.GridView.IsCurrentCellInEditMode);
            e.GridView.EditingControl.Text = "Apricot";
            // Opening the selection commits the edit and starts editing the next row's Name.
            Harness.Run(e, new ViewOpenSelectionCommand());

            Assert.Equal("Apricot", e.GridView.Rows[0].Cells["Name"].Value);
            Assert.True(e.GridView.IsCurrentCellInEditMode);
            Assert.Equal(1, e.GridView.CurrentCell.RowIndex);
            // CancelEdit then EndEdit leaves edit mode, so Select All acts on rows rather than the
            // text; it selects all five.
            e.GridView.CancelEdit();
            e.GridView.EndEdit();

            Harness.Run(e, new EditSelectAllCommand());
            Assert.Equal(5, e.GridView.SelectedRows.Count);
         }
      }

      [Fact]
      public void KeysInAnEditedCellGoThroughThePasteboardText()
      {
         using(Harness h = new Harness()) {
            GridViewEditor e = h.Open(h.Copy("items.xml"));
            GridViewPaneView g = e.GridView;
            g.CurrentCell = g.Rows[0].Cells["Comment"];
            g.BeginEdit(true);
            TextBox tb = (TextBox)g.EditingControl;
            tb.SelectAll();

            // Control+C copies the selected cell text to the pasteboard under "text", and
            // Control+V pastes it back into the emptied box.
            Key(g, Keys.Control | Keys.C);
            Assert.Equal("Keeps all winter", Pasteboard.Shared.GetData("text"));
            tb.Text = "";
            Key(g, Keys.Control | Keys.V);
            // Shift+Space inserts a no-break space (U+00A0) and Control+Shift+Minus a non-breaking
            // hyphen (U+2011).
            Key(g, Keys.Shift | Keys.Space);
            Key(g, Keys.Control | Keys.Shift | Keys.OemMinus);
            Assert.Equal("Keeps all winter\u00A0\u2011", tb.Text);
         }
      }

      /// <summary>
      /// Calls the protected ProcessCmdKey through reflection with an empty Message and asserts the
      /// grid reports the key as handled.
      /// </summary>
      private static void Key(Control c, Keys keys)
      {
         Message msg = new Message();
         object[] args = { msg, keys };
         Assert.True((bool)typeof(GridViewPaneView).GetMethod("ProcessCmdKey", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance).Invoke(c, args));
      }
   }
}

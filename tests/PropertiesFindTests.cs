/*
 * These tests drive a GridViewEditor opened on copied XML fixtures through a Harness, and check
 * the Properties dialog on a multi-row selection, double-clicking into that dialog, find within
 * the open editor and across a folder, and the View menu's info bar toggle. Each test owns a
 * Harness in a using block, so its copied files and editors go away when it ends. Dialog handlers
 * are registered with OnDialog before the action that shows the dialog, so the handler runs while
 * the dialog is up.
 */
namespace TELTATRO.GridViewEditorKit.Tests
{
   using System.Linq;
   using System.Windows.Forms;
   using System.Xml;

   using TELTATRO.AppKit;
   using TELTATRO.CoreKit;
   using Xunit;

   public class PropertiesFindTests
   {
      /// <summary>
      /// Reads an attribute from the XmlNode kept in a row's Tag, returning null when the row has
      /// no such attribute.
      /// </summary>
      private static string Attribute(GridViewEditor e, int row, string name)
      {
         XmlAttribute a = ((XmlNode)e.GridView.Rows[row].Tag).Attributes[name];
         return a == null ? null : a.Value;
      }

      [Fact]
      public void PropertiesShowSharedValuesAndApplyChangesToEverySelectedRow()
      {
         using(Harness h = new Harness()) {
            GridViewEditor e = h.Open(h.Copy("items.xml"));
            Harness.SelectRows(e, 0, 1);
            string type = null, comment = null;
            // Records what the Type and Comment pages show for rows 0 and 1, then changes only
            // Color; Modified is set after Text so that box counts as edited.
            Harness.OnDialog<PropertiesDialog>(d => {
               type = d.FindPage("Type").Controls[0].Text;
               comment = d.FindPage("Comment").Controls[0].Text;
               TextBox color = (TextBox)d.FindPage("Color").Controls[0];
               color.Text = "Pink";
               color.Modified = true;
               d.DialogResult = DialogResult.OK;
            });

            Assert.True(Harness.Click("Edit", "Properties"));

            Assert.Equal("a", type);
            // The Comment page shows empty for this two-row selection, and since that page is left
            // unedited, row 0 keeps its own Comment.
            Assert.Equal("", comment);
            Assert.Equal(new[] { "Pink", "Pink" }, new[] { Attribute(e, 0, "Color"), Attribute(e, 1, "Color") });
            Assert.Equal("Keeps all winter", Attribute(e, 0, "Comment"));
            // A PropertyPath of ("conditionTag", "Season") set to "Autumn" is stored on each
            // selected row as "Season/Autumn".
            e.GridView.Selection.SetProperty(new PropertyPath("conditionTag", "Season"), "Autumn");
            Assert.Equal(new[] { "Season/Autumn", "Season/Autumn" }, new[] { Attribute(e, 0, "conditionTag"), Attribute(e, 1, "conditionTag") });
            // The first undo reverts the conditionTag change and the second reverts the Color
            // change, so both rows read "Red" again.
            Harness.Run(e, new EditUndoCommand());
            Harness.Run(e, new EditUndoCommand());
            Assert.Equal(new[] { "Red", "Red" }, new[] { Attribute(e, 0, "Color"), Attribute(e, 1, "Color") });
         }
      }

      [Fact]
      public void DoubleClickingAReadOnlyCellOpensItsPage()
      {
         using(Harness h = new Harness()) {
            GridViewEditor e = h.Open(h.Copy("items.xml"));
            string page = null;
            Harness.OnDialog<PropertiesDialog>(d => {
               page = ((TabControl)d.FindPage("Color").Parent).SelectedTab.Name;
               d.DialogResult = DialogResult.Cancel;
            });

            int color = e.GridView.Columns["Color"].Index;
            // OnCellMouseDoubleClick is protected, so reflection raises it directly for row 2 of
            // the Color column; Pump then lets the dialog open.
            typeof(DataGridView).GetMethod("OnCellMouseDoubleClick", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance)
               .Invoke(e.GridView, new object[] { new DataGridViewCellMouseEventArgs(color, 2, 5, 5, new MouseEventArgs(MouseButtons.Left, 2, 5, 5, 0)) });
            Harness.Pump();

            Assert.Equal("Color", page);
            // Cancelling the dialog must leave nothing on the undo stack.
            Assert.Null(e.OperationManager.NextUndo);
         }
      }

      [Fact]
      public void FindInTheEditorSelectsTheCellOfAHit()
      {
         using(Harness h = new Harness()) {
            GridViewEditor e = h.Open(h.Copy("items.xml"));
            FindReplaceInFilesController find = TELTATRO.AppKit.Application.Shared.PrimaryMdiEditor.FindReplaceInFilesController;

            // An empty folder argument searches the open editor; both hits are there, and
            // Results[1] is in row 1, the Cherry row.
            find.Find("red", "");

            Assert.Equal(2, find.Results.Count);
            Assert.Same(e.GridView, find.CurrentFindAndReplaceable);
            find.OpenResult((FindSelection)find.Results[1]);
            Harness.Pump();
            Assert.Equal(1, e.GridView.CurrentCell.RowIndex);
            Assert.Equal("Color", e.GridView.CurrentCell.OwningColumn.Name);
            Assert.Equal(new[] { "Cherry" }, Harness.Selected(e));

            // Closing the editor must drop it as the find target.
            e.Close();
            Assert.Null(find.CurrentFindAndReplaceable);
         }
      }

      [Fact]
      public void FindInAFolderOpensTheFileOfAHit()
      {
         using(Harness h = new Harness()) {
            h.Copy("items.xml");
            h.Copy("DB.xml");
            FindReplaceInFilesController find = TELTATRO.AppKit.Application.Shared.PrimaryMdiEditor.FindReplaceInFilesController;

            // With a folder given, only DB.xml holds "grey"; each result prints as file, row and
            // column, then the value.
            find.Find("grey", h.Dir);

            Assert.Equal(new[] { "DB.xml (2, Color): Grey", "DB.xml (4, Color): Grey" }, find.Results.Cast<object>().Select(r => r.ToString()));
            // Opening the second hit opens DB.xml as the active editor and puts the current cell
            // on that hit.
            find.OpenResult((FindSelection)find.Results[1]);
            Harness.Pump();
            GridViewEditor e = (GridViewEditor)TELTATRO.AppKit.Application.Shared.PrimaryMdiEditor.ActiveEditor;
            Assert.Equal("DB.xml", e.Text);
            Assert.Equal("Color", e.GridView.CurrentCell.OwningColumn.Name);
            Assert.Equal(new[] { "Nut" }, Harness.Selected(e));
         }
      }

      [Fact]
      public void TheInfoBarIsShownOrHiddenFromTheViewMenu()
      {
         using(Harness h = new Harness()) {
            GridViewEditor e = h.Open(h.Copy("items.xml"));
            Assert.True(e.InfoBarVisible);

            // The menu item toggles the info bar, which starts out visible.
            Harness.Click("View", "Show Info Bar");

            Assert.False(e.InfoBarVisible);
         }
      }
   }
}

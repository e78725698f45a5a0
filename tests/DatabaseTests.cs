/*
 * Drives ItemsEditor over an XmlFileDatabase through the Harness: searching with a wildcard filter
 * and a page size, the save question when the filter changes while edits are unsaved, saving
 * through Upload, emptying the database, and disposing the wrapper. The wrapper reaches the editor
 * in one of two ways. It can come as the Url tag through Harness.Open, and then the editor leaves
 * it undisposed. Or it can come through Harness.OpenWithDatabase, which marks it owned. Each test
 * works on fresh copies in the harness folder, and message boxes take queued answers in the order
 * they appear.
 */
namespace TELTATRO.GridViewEditorKit.Tests
{
   using System;
   using System.IO;
   using System.Linq;
   using System.Windows.Forms;

   using ItemsEditor;
   using TELTATRO.AppKit;
   using Xunit;

   public class DatabaseTests
   {
      /// <summary>
      /// Counts disposals made through the interface. Listing IDatabaseWrapper again makes C# map
      /// that interface's members anew for this class, so the explicit IDisposable.Dispose below
      /// gets the interface call instead of XmlFileDatabase's empty public Dispose; a direct call
      /// on the class type still reaches the base.
      /// </summary>
      private class CountingDatabase : XmlFileDatabase, IDatabaseWrapper
      {
         public int Disposed;

         public CountingDatabase(string path)
            : base(path)
         {
         }

         void IDisposable.Dispose()
         {
            Disposed++;
         }
      }

      [Fact]
      public void SearchShowsTheRowsAndTheResultCount()
      {
         using(Harness h = new Harness()) {
            XmlFileDatabase db = new XmlFileDatabase(h.Copy("DB.xml"));
            // Search copies at most PageSize matching rows but counts every match in FullCount, so
            // with 3 here and five matching rows the grid shows three and the count item reports
            // both numbers.
            db.PageSize = 3;
            GridViewEditor e = h.Open(Path.Combine(h.Dir, "DB.xml"), db);

            Assert.Equal(new[] { "Bolt", "Nut", "Washer" }, Harness.Column(e, "Name"));
            // Item 1 of the main tool strip is the result count and item 0 the filter combo box.
            ToolStripItem count = Harness.ToolStrip()[1];
            Assert.Equal("Found 5 results. Showing 3.", count.Text);
            Assert.Equal(System.Drawing.Color.Red, count.ForeColor);
            Assert.Equal("No document is open.", e.InfoBarText);

            // With every match shown, as for the single N* row, the message has no Showing part,
            // and the combo box keeps the used filter after its All (*) entry.
            Harness.Run(e, new ViewSearchFilterCommand(), "N*");
            Assert.Equal(new[] { "Nut" }, Harness.Column(e, "Name"));
            Assert.Equal("Found 1 results.", Harness.ToolStrip()[1].Text);
            ToolStripComboBox filter = (ToolStripComboBox)Harness.ToolStrip()[0];
            Assert.Equal(new[] { "All (*)", "N*" }, filter.Items.Cast<object>().Select(i => i.ToString()));
         }
      }

      [Fact]
      public void ChangingTheFilterWithUnsavedChangesAsksFirst()
      {
         using(Harness h = new Harness()) {
            string path = h.Copy("DB.xml");
            GridViewEditor e = h.Open(path, new XmlFileDatabase(path));
            // The edit sets Modified to 1, so the next filter change first asks whether to save.
            Harness.Type(e, 0, "Comment", "Oak");

            // Cancel stops the command: Run returns false, and the grid and the pending edit stay
            // as they were.
            h.Answers.Enqueue(DialogResult.Cancel);
            Assert.False(Harness.Run(e, new ViewSearchFilterCommand(), "B*"));
            Assert.Equal(5, e.GridView.Rows.Count);
            Assert.Equal(1, e.Modified);

            // No drops the edit and searches; the names are sorted so the check holds whatever row
            // order the grid uses, and Oak is gone because the rows were read again from the file.
            h.Answers.Enqueue(DialogResult.No);
            Harness.Run(e, new ViewSearchFilterCommand(), "B*");
            Assert.Equal(new[] { "Board", "Bolt", "Bracket" }, Harness.Column(e, "Name").OrderBy(n => n));
            Assert.DoesNotContain("Oak", Harness.Column(e, "Comment"));

            // Row 0 is now one of the three B rows; Yes uploads the edit, which replaces that row
            // by its Id, before the * search brings all five rows back unmodified.
            Harness.Type(e, 0, "Comment", "Oak");
            h.Answers.Enqueue(DialogResult.Yes);
            Harness.Run(e, new ViewSearchFilterCommand(), "*");
            Assert.Contains("Comment=\"Oak\"", File.ReadAllText(path));
            Assert.Equal(5, e.GridView.Rows.Count);
            Assert.Equal(0, e.Modified);
         }
      }

      [Fact]
      public void SaveUploadsClearsUndoAndReloads()
      {
         using(Harness h = new Harness()) {
            string path = h.Copy("DB.xml");
            GridViewEditor e = h.Open(path, new XmlFileDatabase(path));
            // Deleting row 1, which holds Bolt, and pasting a copy of row 0 leave two unsaved
            // edits for Save to upload.
            Harness.SelectRows(e, 1);
            Harness.Run(e, new EditDeleteCommand());
            Harness.SelectRows(e, 0);
            Harness.Run(e, new EditCopyCommand());
            Harness.Run(e, new EditPasteCommand());

            // Upload removes the deleted row and gives a new row the number after the highest Id
            // in the file, so Id 6 follows a highest Id of 5; afterwards undo is cleared and the
            // rows are read back, four originals plus the copy.
            Assert.True(Harness.Click("File", "Save"));

            string saved = File.ReadAllText(path);
            Assert.DoesNotContain("Name=\"Bolt\"", saved);
            Assert.Contains("Id=\"6\" Name=\"Copy of Board\"", saved);
            Assert.Null(e.OperationManager.NextUndo);
            Assert.Equal(new[] { "Board", "Bracket", "Copy of Board", "Nut", "Washer" }, Harness.Column(e, "Name").OrderBy(n => n));
         }
      }

      [Fact]
      public void EmptyDatabaseAsksTwiceThenEmptiesAndReloads()
      {
         using(Harness h = new Harness()) {
            string path = h.Copy("DB.xml");
            GridViewEditor e = h.OpenWithDatabase(h.Copy("items.xml"), new XmlFileDatabase(path));
            Assert.Equal(5, e.GridView.Rows.Count);

            // Emptying asks two questions; OK then Cancel stops at the second, so neither the grid
            // nor the file changes.
            h.Answers.Enqueue(DialogResult.OK);
            h.Answers.Enqueue(DialogResult.Cancel);
            Harness.Click("File", "Empty Database");
            Assert.Equal(5, e.GridView.Rows.Count);
            Assert.Contains("Name=\"Bolt\"", File.ReadAllText(path));

            // With both answered OK, the rows leave the file and the grid reloads empty;
            // Messages[3] is the second question of this attempt, after the two messages of the
            // first.
            h.Answers.Enqueue(DialogResult.OK);
            h.Answers.Enqueue(DialogResult.OK);
            Harness.Click("File", "Empty Database");
            Assert.Equal(0, e.GridView.Rows.Count);
            Assert.DoesNotContain("<item ", File.ReadAllText(path));
            Assert.Equal("Are you really sure you want to empty the database?", h.Messages[3]);
            // Click returns the item's Enabled state, so false means Syncronize Database is
            // disabled at this point and was not clicked.
            Assert.False(Harness.Click("File", "Syncronize Database"));
         }
      }

      [Fact]
      public void OnlyAWrapperTheEditorOwnsIsDisposedWithIt()
      {
         using(Harness h = new Harness()) {
            string path = h.Copy("DB.xml");
            CountingDatabase handed = new CountingDatabase(path);
            CountingDatabase owned = new CountingDatabase(path);

            // Both wrappers use the same file copy; the one handed in as the Url tag stays
            // undisposed after Close, while the owned one is disposed through the interface that
            // CountingDatabase counts.
            h.Open(path, handed).Close();
            h.OpenWithDatabase(h.Copy("items.xml"), owned).Close();

            Assert.Equal(0, handed.Disposed);
            Assert.NotEqual(0, owned.Disposed);
         }
      }
   }
}

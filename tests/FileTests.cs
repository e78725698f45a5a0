/*
 * Checks how ItemsEditor handles a copy of items.xml as a file. Saving writes UTF-8 and clears the
 * modified mark, a trailing * in the title. Closing a modified editor asks once per close and
 * follows Cancel, No and Yes. The column order and widths set in one editor come back when the
 * same file opens again.
 */
namespace TELTATRO.GridViewEditorKit.Tests
{
   using System.IO;
   using System.Linq;
   using System.Text;
   using System.Windows.Forms;

   using TELTATRO.AppKit;
   using Xunit;

   public class FileTests
   {
      /// <summary>
      /// Column names in the order the user sees them, by DisplayIndex rather than collection
      /// order, since moving a column changes only DisplayIndex.
      /// </summary>
      private static string[] Order(GridViewEditor e)
      {
         return e.GridView.Columns.Cast<DataGridViewColumn>().OrderBy(c => c.DisplayIndex).Select(c => c.Name).ToArray();
      }

      [Fact]
      public void SaveWritesUtf8AndClearsTheModifiedMark()
      {
         using(Harness h = new Harness()) {
            string path = h.Copy("items.xml");
            GridViewEditor e = h.Open(path);
            // The ü tests the encoding: reading the file as UTF-8 finds the same text only if it
            // was written as UTF-8.
            Harness.Type(e, 0, "Comment", "Grün");
            Assert.EndsWith("*", e.Text);

            Assert.True(Harness.Click("File", "Save"));

            Assert.Contains("Comment=\"Grün\"", File.ReadAllText(path, Encoding.UTF8));
            Assert.Equal(0, e.Modified);
            Assert.Equal("items.xml", e.Text);
         }
      }

      [Fact]
      public void ClosingAModifiedEditorAsksToSave()
      {
         using(Harness h = new Harness()) {
            string path = h.Copy("items.xml");
            string before = File.ReadAllText(path);
            GridViewEditor e = h.Open(path);
            Harness.Type(e, 0, "Comment", "x");

            // Cancel keeps the editor open; No closes it without saving, so the file still matches
            // its text from before the edit.
            h.Answers.Enqueue(DialogResult.Cancel);
            e.Close();
            Assert.False(e.IsDisposed);
            h.Answers.Enqueue(DialogResult.No);
            e.Close();
            Assert.Equal(before, File.ReadAllText(path));

            e = h.Open(path);
            Harness.Type(e, 0, "Comment", "y");
            // Yes saves, then closes; each of the three Close calls asked the same question once,
            // hence three identical messages.
            h.Answers.Enqueue(DialogResult.Yes);
            e.Close();
            Assert.Contains("Comment=\"y\"", File.ReadAllText(path));
            Assert.Equal(new[] { "Save changes to items.xml?", "Save changes to items.xml?", "Save changes to items.xml?" }, h.Messages);
         }
      }

      [Fact]
      public void TheColumnLayoutComesBackOnTheNextOpen()
      {
         using(Harness h = new Harness()) {
            string path = h.Copy("items.xml");
            GridViewEditor e = h.Open(path);
            // Type moves to the second visible place and Name widens to 150; the next check
            // confirms only that the order changed.
            e.GridView.Columns["Type"].DisplayIndex = 1;
            e.GridView.Columns["Name"].Width = 150;
            string[] order = Order(e);
            Assert.NotEqual(new[] { "SourceNode", "Name", "Comment", "Type", "Color", "Filler" }, order);
            // The layout outlives the closed editor: reopening the same path restores both the
            // column order and the Name width.
            e.Close();

            e = h.Open(path);

            Assert.Equal(order, Order(e));
            Assert.Equal(150, e.GridView.Columns["Name"].Width);
            Assert.Equal(new[] { "Apple", "Cherry", "Lemon", "Pear", "Plum" }, Harness.Column(e, "Name"));
         }
      }
   }
}

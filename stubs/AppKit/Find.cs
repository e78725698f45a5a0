// Stand-in for the host framework TELTATRO.AppKit (find): a find target lists its hits in a
// context; the find window searches the current editor or the files of a folder.
namespace TELTATRO.AppKit
{
   using System;
   using System.Collections.Generic;
   using System.Drawing;
   using System.IO;
   using System.Windows.Forms;

   using TELTATRO.CoreKit;

   public interface IFindAndReplaceable
   {
      void FindAll(Url url, FindAndReplaceContext context);
   }

   /// <summary>
   /// The text to find (case ignored) and the hits found.
   /// </summary>
   public class FindAndReplaceContext
   {
      private string mFindText;
      private List<FindSelection> mResults = new List<FindSelection>();

      public FindAndReplaceContext(string findText)
      {
         mFindText = findText;
      }

      public string FindText { get { return mFindText; } }

      public List<FindSelection> Results { get { return mResults; } }

      public bool Matches(string text)
      {
         return text != null && text.IndexOf(mFindText, StringComparison.OrdinalIgnoreCase) >= 0;
      }

      public void Add(FindSelection sel)
      {
         mResults.Add(sel);
      }
   }

   /// <summary>
   /// A hit: the cell at row and column of the document at url.
   /// </summary>
   public class FindSelection
   {
      private Url mUrl;
      private int mRow;
      private string mColumn;
      private string mText;

      public FindSelection(Url url, int row, string column, string text)
      {
         mUrl = url;
         mRow = row;
         mColumn = column;
         mText = text;
      }

      public Url Url { get { return mUrl; } }

      public int Row { get { return mRow; } }

      public string Column { get { return mColumn; } }

      public override string ToString()
      {
         return Path.GetFileName(mUrl.Path) + " (" + (mRow + 1) + ", " + mColumn + "): " + mText;
      }
   }

   /// <summary>
   /// The find window of the main window. CurrentFindAndReplaceable is the find target of the
   /// current editor while a search runs in it.
   /// </summary>
   public class FindReplaceInFilesController : Form
   {
      private IFindAndReplaceable mCurrentFindAndReplaceable;
      private TextBox mFindText = new TextBox();
      private TextBox mFolder = new TextBox();
      private ListBox mResults = new ListBox();

      public FindReplaceInFilesController()
      {
         Text = "Find";
         ClientSize = new Size(420, 260);
         ShowInTaskbar = false;
         TableLayoutPanel top = new TableLayoutPanel();
         top.Dock = DockStyle.Top;
         top.Height = 60;
         top.ColumnCount = 3;
         Button find = new Button();
         find.Text = "Find";
         find.Click += delegate { Find(); };
         top.Controls.Add(new Label { Text = "Find what:" }, 0, 0);
         top.Controls.Add(mFindText, 1, 0);
         top.Controls.Add(find, 2, 0);
         top.Controls.Add(new Label { Text = "In folder:" }, 0, 1);
         top.Controls.Add(mFolder, 1, 1);
         mFindText.Width = mFolder.Width = 240;
         mResults.Dock = DockStyle.Fill;
         mResults.DoubleClick += delegate { OpenResult(mResults.SelectedItem as FindSelection); };
         mResults.KeyDown += delegate(object s, KeyEventArgs e) { if(e.KeyCode == Keys.Enter) { OpenResult(mResults.SelectedItem as FindSelection); } };
         Controls.Add(mResults);
         Controls.Add(top);
         AcceptButton = find;
      }

      public IFindAndReplaceable CurrentFindAndReplaceable
      {
         get { return mCurrentFindAndReplaceable; }
         set { mCurrentFindAndReplaceable = value; }
      }

      public ListBox.ObjectCollection Results { get { return mResults.Items; } }

      protected override void OnFormClosing(FormClosingEventArgs e)
      {
         if(e.CloseReason == CloseReason.UserClosing) {
            e.Cancel = true;
            Hide();
         }
         base.OnFormClosing(e);
      }

      /// <summary>
      /// Without a folder, searches the current editor; with one, each file whose registered
      /// editor opens "find-replace", through that editor's FindInFile.
      /// </summary>
      public void Find(string text, string folder)
      {
         mFindText.Text = text;
         mFolder.Text = folder;
         Find();
      }

      private void Find()
      {
         FindAndReplaceContext context = new FindAndReplaceContext(mFindText.Text);
         if(mFolder.Text.Trim().Length == 0) {
            Editor editor = Application.Shared.PrimaryMdiEditor.ActiveEditor;
            if(editor != null && editor.CurrentUrl != null && editor.GetFindAndReplaceable() != null) {
               mCurrentFindAndReplaceable = editor.GetFindAndReplaceable();
               mCurrentFindAndReplaceable.FindAll(new Url(editor.CurrentUrl.ToString()), context);
            }
         } else {
            foreach(string file in Directory.GetFiles(mFolder.Text.Trim())) {
               Type type = Application.Shared.GetEditorType(file);
               if(type == null) {
                  continue;
               }
               using(Editor editor = (Editor)Activator.CreateInstance(type)) {
                  editor.Init();
                  if(editor.Opens("find-replace")) {
                     editor.FindInFile(new Url(Path.GetFullPath(file)), context);
                  }
               }
            }
         }
         mResults.Items.Clear();
         mResults.Items.AddRange(context.Results.ToArray());
      }

      /// <summary>
      /// Opens the hit's file, or goes to the editor that has it open, and selects the cell.
      /// </summary>
      public void OpenResult(FindSelection sel)
      {
         if(sel != null) {
            Application.Shared.Open(new Url(sel.Url.ToString(), sel), (Type)null);
         }
      }
   }

   /// <summary>
   /// Images of "resources:" urls, from the Resources folder beside the program's libraries.
   /// </summary>
   public class ExternalImageManager
   {
      public static readonly ExternalImageManager Shared = new ExternalImageManager();

      private Dictionary<string, Image> mImages = new Dictionary<string, Image>();

      public Image GetImage(Url url)
      {
         Image image;
         if(!mImages.TryGetValue(url.Path, out image)) {
            string file = Path.Combine(Path.GetDirectoryName(typeof(ExternalImageManager).Assembly.Location), "Resources", url.Path);
            image = File.Exists(file) ? Image.FromFile(file) : null;
            mImages[url.Path] = image;
         }
         return image;
      }
   }
}

/*
 * Shows <item> rows from XML files or a database in a grid editor built on GridViewEditor. Main
 * registers the editor for .xml files, shows the main window and opens each url the command line
 * names. It then runs the message loop and, once that returns, disposes the databases it kept. The
 * columns depend on state set before they load: an editor with a DatabaseWrapper also gets a
 * Deleted check-box column, which GetDisplayColumn fills from the row's Deleted attribute.
 */
namespace ItemsEditor
{
   using System;
   using System.Collections.Generic;
   using System.IO;
   using System.Windows.Forms;
   using System.Xml;

   using TELTATRO.AppKit;
   using TELTATRO.CoreKit;
   using TELTATRO.GridViewEditorKit;

   /// <summary>
   /// An editor for the &lt;item&gt; rows of an XML file, or of a database.
   /// </summary>
   public class ItemsEditor : GridViewEditor
   {
      public ItemsEditor()
      {
         EnableInfoBar = true;
      }

      public override bool CanRunProperties { get { return true; } }

      protected override void LoadColumns(GridViewPaneView view)
      {
         AddColumn(view, new DataGridViewTextBoxColumn(), "Name", false);
         view.UniqueKeyColumns.Add("Name");
         // "*" and "?" are the search filter's wildcards.
         view.RestrictedChars["Name"] = new char[] { '*', '?', '/', '\\' };
         AddColumn(view, new DataGridViewTextBoxColumn(), "Comment", false);
         AddColumn(view, new DataGridViewTextBoxColumn(), "Type", false);
         AddColumn(view, new DataGridViewTextBoxColumn(), "Color", true);
         // LoadColumns reads DatabaseWrapper, so the wrapper has to be set before the columns
         // load, or the Deleted column and MarkDeleted are left out.
         if(DatabaseWrapper != null) {
            MarkDeleted = true;
            AddColumn(view, new DataGridViewCheckBoxColumn(), "Deleted", false);
         }
         LoadFillerColumn(view);
      }

      /// <summary>
      /// The column name doubles as header text and as the key that UniqueKeyColumns and
      /// RestrictedChars use.
      /// </summary>
      private void AddColumn(GridViewPaneView view, DataGridViewColumn c, string name, bool readOnly)
      {
         c.Name = name;
         c.HeaderText = name;
         c.ReadOnly = readOnly;
         c.SortMode = DataGridViewColumnSortMode.Automatic;
         view.Columns.Add(c);
      }

      public override object GetDisplayColumn(XmlNode root, string attribute)
      {
         if(attribute == "Deleted") {
            // A missing attribute shows unchecked, and so does any value but the exact,
            // case-sensitive text "True": "true" gives false.
            return root.Attributes["Deleted"] != null && root.Attributes["Deleted"].Value == "True";
         }
         return base.GetDisplayColumn(root, attribute);
      }

      public override Dialog CreatePropertiesDialog()
      {
         PropertiesDialog pd = new PropertiesDialog();
         pd.AddPage("Comment");
         pd.AddPage("Type");
         pd.AddPage("Color");
         return pd;
      }

      /// <summary>
      /// ItemsEditor FILE.xml ... opens each file; --database DB.xml opens the database alone, and
      /// --database DB.xml FILE.xml opens FILE.xml with the database as the editor's own.
      /// </summary>
      [STAThread]
      public static void Main(string[] args)
      {
         // Visual styles have to be enabled before any window is created, so this comes before the
         // main window is shown.
         System.Windows.Forms.Application.EnableVisualStyles();
         TELTATRO.AppKit.Application app = TELTATRO.AppKit.Application.Shared;
         app.RegisterEditor(".xml", typeof(ItemsEditor));
         List<IDisposable> databases = new List<IDisposable>();
         app.PrimaryMdiEditor.Show();

         // A lone "--database" has length 1 and falls to the else branch as a file path; with
         // three or more arguments, any after args[2] are ignored.
         if(args.Length >= 2 && args[0] == "--database") {
            XmlFileDatabase db = new XmlFileDatabase(Path.GetFullPath(args[1]));
            if(args.Length > 2) {
               ItemsEditor editor = new ItemsEditor();
               editor.DatabaseWrapper = db;
               // This database is not added to databases, so Main does not dispose it after Run.
               editor.OwnsDatabaseWrapper = true;
               app.Open(new Url(Path.GetFullPath(args[2])), editor);
            } else {
               databases.Add(db);
               app.Open(new Url(Path.GetFullPath(args[1]), db), typeof(ItemsEditor));
            }
         } else {
            foreach(string file in args) {
               // The cast picks the Open overload that takes a Type over the one that takes an
               // Editor, since a bare null would be ambiguous.
               app.Open(new Url(Path.GetFullPath(file)), (Type)null);
            }
         }

         app.Run();
         // Only the databases opened without a file are disposed here, after the main loop ends.
         foreach(IDisposable db in databases) {
            db.Dispose();
         }
      }
   }
}

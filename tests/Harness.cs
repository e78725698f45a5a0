/*
 * Hosts ItemsEditor inside the application's main MDI window for tests. The constructor clears the
 * GridViewEditor settings key and makes a unique temp folder. It also replaces message boxes with
 * a hook that logs each text to Messages and returns the next queued answer. Tests copy example
 * files into the folder, open them, drive the grid and menus, and call Pump after each step.
 * Dispose undoes this in turn, so each test creates one in a using block.
 */
namespace TELTATRO.GridViewEditorKit.Tests
{
   using System;
   using System.Collections.Generic;
   using System.IO;
   using System.Linq;
   using System.Windows.Forms;

   using TELTATRO.AppKit;
   using TELTATRO.CoreKit;

   /// <summary>
   /// Opens copies of the example's files in the example's editor inside the main window, runs
   /// commands as the menus run them, and answers the message boxes. The settings it leaves go.
   /// </summary>
   public class Harness : IDisposable
   {
      /// <summary>
      /// Each message box text, in the order shown, including those answered with the default OK.
      /// </summary>
      public List<string> Messages = new List<string>();
      /// <summary>
      /// One answer is taken per message box; when the queue is empty the hook answers OK.
      /// </summary>
      public Queue<DialogResult> Answers = new Queue<DialogResult>();
      /// <summary>
      /// A fresh folder per harness, named with a GUID without dashes, so copies from one harness
      /// never meet another's.
      /// </summary>
      public string Dir = Path.Combine(Path.GetTempPath(), "gvek-" + Guid.NewGuid().ToString("N"));

      public Harness()
      {
         // Removes settings left by any earlier run; false avoids an exception when the key does
         // not exist.
         Microsoft.Win32.Registry.CurrentUser.DeleteSubKeyTree("Software\\GridViewEditor", false);
         Directory.CreateDirectory(Dir);
         // Every message box goes through this hook, which ignores the buttons, so a test must
         // queue answers that fit the box, such as Yes, No or Cancel for a save question.
         UserAssistent.Answer = (text, buttons) => {
            Messages.Add(text);
            return Answers.Count > 0 ? Answers.Dequeue() : DialogResult.OK;
         };
         // .xml files open in ItemsEditor, and the main window is shown so editors open as its
         // children and its menus and tool strip can be read.
         TELTATRO.AppKit.Application.Shared.RegisterEditor(".xml", typeof(ItemsEditor.ItemsEditor));
         TELTATRO.AppKit.Application.Shared.PrimaryMdiEditor.Show();
      }

      public string Copy(string name)
      {
         string path = Path.Combine(Dir, name);
         // Copies from the test assembly's folder and overwrites, so copying the same name again
         // resets the file.
         File.Copy(Path.Combine(Path.GetDirectoryName(typeof(Harness).Assembly.Location), name), path, true);
         return path;
      }

      public ItemsEditor.ItemsEditor Open(string path, object tag = null)
      {
         // The tag becomes the Url's Tag, which is how DatabaseTests hand in a wrapper the editor
         // does not own; Pump runs queued messages before the test reads the grid.
         Editor e = TELTATRO.AppKit.Application.Shared.Open(new Url(path, tag), typeof(ItemsEditor.ItemsEditor));
         Pump();
         return (ItemsEditor.ItemsEditor)e;
      }

      public ItemsEditor.ItemsEditor OpenWithDatabase(string path, IDatabaseWrapper db)
      {
         // The wrapper and its ownership are set before Open, so this editor disposes the wrapper
         // when it closes.
         ItemsEditor.ItemsEditor e = new ItemsEditor.ItemsEditor();
         e.DatabaseWrapper = db;
         e.OwnsDatabaseWrapper = true;
         TELTATRO.AppKit.Application.Shared.Open(new Url(path), e);
         Pump();
         return e;
      }

      /// <summary>
      /// Clicks a menu item of the main window as a user does, after the menu updates itself.
      /// </summary>
      public static bool Click(string menu, string item)
      {
         PrimaryMdiEditor main = TELTATRO.AppKit.Application.Shared.PrimaryMdiEditor;
         // Menu texts carry & for mnemonics, which is removed before comparing; First throws when
         // no menu has the name.
         ToolStripMenuItem m = main.MainMenuStrip.Items.OfType<ToolStripMenuItem>().First(i => i.Text != null && i.Text.Replace("&", "") == menu);
         // The update runs before Enabled is read, so the check below sees the state for the
         // active editor.
         Command.UpdateItems(main.ActiveEditor, m.DropDownItems);
         // Matches the first item whose text starts with item, in menu order.
         ToolStripItem mi = m.DropDownItems.Cast<ToolStripItem>().First(i => i.Text.Replace("&", "").StartsWith(item));
         // A disabled item is not clicked; the return value tells the test which case happened.
         if(mi.Enabled) {
            mi.PerformClick();
         }
         Pump();
         return mi.Enabled;
      }

      /// <summary>
      /// The main tool strip's filter and count items, updated from the active editor.
      /// </summary>
      public static ToolStripItemCollection ToolStrip()
      {
         PrimaryMdiEditor main = TELTATRO.AppKit.Application.Shared.PrimaryMdiEditor;
         // UpdateUI refreshes the strip from the active editor before the items are returned.
         main.UpdateUI();
         return main.ToolStrip.Items;
      }

      /// <summary>
      /// Runs answer on the next modal dialog of type T, while the command opens it.
      /// </summary>
      public static void OnDialog<T>(Action<T> answer) where T : Form
      {
         // A WinForms Timer ticks on the UI thread, so it still runs inside the modal loop of the
         // dialog the command opens, checking every 50 ms for a visible form of type T.
         Timer timer = new Timer();
         timer.Interval = 50;
         timer.Tick += delegate {
            T dialog = System.Windows.Forms.Application.OpenForms.OfType<T>().FirstOrDefault(d => d.Visible);
            if(dialog != null) {
               // The timer is disposed before answering so the answer runs only once.
               timer.Dispose();
               answer(dialog);
            }
         };
         timer.Start();
      }

      public static void Pump()
      {
         // DoEvents runs the window messages queued by the last step, so the grid and menus show
         // its results before the test checks them.
         System.Windows.Forms.Application.DoEvents();
      }

      public static bool Run(Editor editor, Command command, object argument = null)
      {
         // Routed as the menus route commands; false means the command did not complete, as when a
         // save question is cancelled.
         bool done = CommandRouter.Invoke(editor, command, argument, null);
         Pump();
         return done;
      }

      public static string[] Column(GridViewEditor editor, string column)
      {
         // Convert.ToString turns a null cell value into an empty string, so every row gives an
         // entry.
         return editor.GridView.Rows.Cast<DataGridViewRow>().Select(r => Convert.ToString(r.Cells[column].Value)).ToArray();
      }

      public static string[] Selected(GridViewEditor editor)
      {
         // Selection.Rows holds the XML nodes behind the rows; the names are sorted so the result
         // does not depend on selection order.
         return editor.GridView.Selection.Rows.Select(n => ((System.Xml.XmlNode)n).Attributes["Name"].Value).OrderBy(s => s).ToArray();
      }

      /// <summary>
      /// Types text into a cell as a user does: edit, type, commit.
      /// </summary>
      public static bool Type(GridViewEditor editor, int row, string column, string text)
      {
         GridViewPaneView g = editor.GridView;
         g.CurrentCell = g.Rows[row].Cells[column];
         // BeginEdit(true) selects the cell's whole text, and setting EditingControl.Text replaces
         // it.
         g.BeginEdit(true);
         g.EditingControl.Text = text;
         // When EndEdit refuses the value, the edit is cancelled and ended so the grid does not
         // stay in edit mode for the next step, and false is returned.
         bool done = g.EndEdit();
         if(!done) {
            g.CancelEdit();
            g.EndEdit();
         }
         Pump();
         return done;
      }

      public static void SelectRows(GridViewEditor editor, params int[] rows)
      {
         GridViewPaneView g = editor.GridView;
         // Setting CurrentCell can select that cell, so the selection is cleared before the listed
         // rows are selected; rows needs at least one index.
         g.CurrentCell = g.Rows[rows[0]].Cells["Name"];
         g.ClearSelection();
         foreach(int row in rows) {
            g.Rows[row].Selected = true;
         }
         Pump();
      }

      public void Dispose()
      {
         // Each editor's Modified is zeroed before Close so no save question appears, which would
         // take a queued answer and add to Messages.
         foreach(Form child in TELTATRO.AppKit.Application.Shared.PrimaryMdiEditor.MdiChildren) {
            ((Editor)child).Modified = 0;
            child.Close();
         }
         TELTATRO.AppKit.Application.Shared.PrimaryMdiEditor.Dispose();
         Pump();
         UserAssistent.Answer = null;
         // The pasteboard is shared, so rows copied in one test are cleared before the next.
         Pasteboard.Shared.Clear();
         Directory.Delete(Dir, true);
         // Deleted again so settings written during the test do not reach the next harness.
         Microsoft.Win32.Registry.CurrentUser.DeleteSubKeyTree("Software\\GridViewEditor", false);
      }
   }
}

// Stand-in for the host framework TELTATRO.AppKit (the application): the main window, editors
// registered by file extension, and opening a url in an editor.
namespace TELTATRO.AppKit
{
   using System;
   using System.Collections.Generic;
   using System.IO;
   using System.Reflection;
   using System.Windows.Forms;

   using TELTATRO.CoreKit;

   public class Application
   {
      private static Application mShared;

      private PrimaryMdiEditor mPrimaryMdiEditor;
      private Dictionary<string, Type> mEditorTypes = new Dictionary<string, Type>(StringComparer.OrdinalIgnoreCase);

      public static Application Shared
      {
         get {
            if(mShared == null) {
               mShared = new Application();
            }
            return mShared;
         }
      }

      public string Title { get { return "Editor"; } }

      public bool HasPrimaryMdiEditor { get { return mPrimaryMdiEditor != null && !mPrimaryMdiEditor.IsDisposed; } }

      public PrimaryMdiEditor PrimaryMdiEditor
      {
         get {
            if(mPrimaryMdiEditor == null || mPrimaryMdiEditor.IsDisposed) {
               mPrimaryMdiEditor = new PrimaryMdiEditor();
            }
            return mPrimaryMdiEditor;
         }
      }

      public void RegisterEditor(string extension, Type editorType)
      {
         mEditorTypes[extension] = editorType;
      }

      public Type GetEditorType(string path)
      {
         Type type;
         return mEditorTypes.TryGetValue(Path.GetExtension(path), out type) ? type : null;
      }

      /// <summary>
      /// Opens url in an editor of editorType, or of the type registered for its extension, inside
      /// the main window. An editor that has the path open already is reopened with the url.
      /// </summary>
      public Editor Open(IUrl url, Type editorType)
      {
         Editor open = FindOpenEditor(url);
         if(open != null) {
            open.Activate();
            open.Reopen(url);
            return open;
         }
         return Open(url, (Editor)Activator.CreateInstance(editorType ?? GetEditorType(url.Path)));
      }

      private Editor FindOpenEditor(IUrl url)
      {
         string path = Path.GetFullPath(url.Path);
         foreach(Form child in PrimaryMdiEditor.MdiChildren) {
            Editor open = child as Editor;
            if(open != null && open.CurrentUrl != null && Path.GetFullPath(open.CurrentUrl.Path) == path) {
               return open;
            }
         }
         return null;
      }

      /// <summary>
      /// Opens url in the editor given, set up by its caller, inside the main window.
      /// </summary>
      public Editor Open(IUrl url, Editor editor)
      {
         try {
            editor.MdiParent = PrimaryMdiEditor;
            editor.Init();
            // The editor has the size it is shown with while it opens.
            editor.Size = PrimaryMdiEditor.MdiClientSize;
            editor.Open(url);
         } catch(Exception ex) {
            editor.Dispose();
            UserAssistent ua = new UserAssistent();
            ua.Format("Can't open {0}: {1}", url.Path, ex.Message);
            ua.ReportException();
            return null;
         }
         editor.WindowState = FormWindowState.Maximized;
         editor.Show();
         // Under mono, showing the editor moves its grid's current cell to the first row; a url
         // with a place in it goes there again.
         if(url.Tag != null) {
            editor.Reopen(url);
         }
         CommandRouter.UpdateUI(editor);
         return editor;
      }

      public void Run()
      {
         System.Windows.Forms.Application.Run(PrimaryMdiEditor);
      }
   }

   /// <summary>
   /// The main window: an MDI parent with the File, Edit and View menus, and a tool strip with
   /// the search filter and the result count. Every entry runs in the active editor.
   /// </summary>
   public class PrimaryMdiEditor : Form, IMessageFilter
   {
      private MenuStrip mMenu = new MenuStrip();
      private ToolStrip mToolStrip = new ToolStrip();
      private FindReplaceInFilesController mFindReplaceInFilesController = new FindReplaceInFilesController();
      private IntPtr mSwallowKeyUp;

      public PrimaryMdiEditor()
      {
         Text = Application.Shared.Title;
         IsMdiContainer = true;
         ClientSize = new System.Drawing.Size(800, 500);

         ToolStripMenuItem file = AddMenu("&File");
         new FileSaveCommand().AddTo(null, file.DropDown);
         foreach(Assembly assembly in AppDomain.CurrentDomain.GetAssemblies()) {
            foreach(Type type in assembly.GetExportedTypes()) {
               if(typeof(Command).IsAssignableFrom(type) && type.IsDefined(typeof(FileCommandGroupAttribute), false)) {
                  ((Command)Activator.CreateInstance(type)).AddTo(null, file.DropDown);
               }
            }
         }
         file.DropDownItems.Add(new ToolStripSeparator());
         file.DropDownItems.Add("&Close", null, delegate { if(ActiveMdiChild != null) { ActiveMdiChild.Close(); } });
         file.DropDownItems.Add("E&xit", null, delegate { Close(); });

         ToolStripMenuItem edit = AddMenu("&Edit");
         foreach(Command command in new Command[] { new EditUndoCommand(), new EditRedoCommand(), null, new EditCutCommand(), new EditCopyCommand(), new EditPasteCommand(), new EditDeleteCommand(), new EditSelectAllCommand(), null, new EditNewCommand(), new EditRenameCommand(), new EditPropertiesCommand() }) {
            if(command == null) {
               edit.DropDownItems.Add(new ToolStripSeparator());
            } else {
               command.AddTo(null, edit.DropDown);
            }
         }
         ToolStripMenuItem findItem = new ToolStripMenuItem("&Find...", null, delegate { ShowFind(); });
         findItem.ShortcutKeys = Keys.Control | Keys.F;
         edit.DropDownItems.Add(findItem);

         ToolStripMenuItem view = AddMenu("&View");
         new ViewToggleShowInfoBarCommand().AddTo(null, view.DropDown);
         mMenu.MdiWindowListItem = AddMenu("&Window");

         new ViewSearchFilterCommand().AddTo(null, mToolStrip);
         new ViewSearchViewCountCommand().AddTo(null, mToolStrip);

         Controls.Add(mToolStrip);
         Controls.Add(mMenu);
         MainMenuStrip = mMenu;
         mFindReplaceInFilesController.Owner = this;
         MdiChildActivate += delegate { UpdateUI(); };
         System.Windows.Forms.Application.AddMessageFilter(this);
         Disposed += delegate { System.Windows.Forms.Application.RemoveMessageFilter(this); };
      }

      private ToolStripMenuItem AddMenu(string title)
      {
         ToolStripMenuItem menu = new ToolStripMenuItem(title);
         menu.DropDownOpening += delegate { Command.UpdateItems(ActiveEditor, menu.DropDownItems); };
         mMenu.Items.Add(menu);
         return menu;
      }

      public Editor ActiveEditor { get { return ActiveMdiChild as Editor; } }

      public FindReplaceInFilesController FindReplaceInFilesController
      {
         get { return mFindReplaceInFilesController; }
      }

      public ToolStrip ToolStrip { get { return mToolStrip; } }

      public System.Drawing.Size MdiClientSize
      {
         get {
            foreach(Control c in Controls) {
               if(c is MdiClient) {
                  return c.ClientSize;
               }
            }
            return ClientSize;
         }
      }

      public void ShowFind()
      {
         mFindReplaceInFilesController.Show();
         mFindReplaceInFilesController.Activate();
      }

      /// <summary>
      /// Updates the menus and the tool strip from the active editor.
      /// </summary>
      public void UpdateUI()
      {
         Command.UpdateItems(ActiveEditor, mToolStrip.Items);
         foreach(ToolStripMenuItem menu in mMenu.Items) {
            Command.UpdateItems(ActiveEditor, menu.DropDownItems);
         }
      }

      /// <summary>
      /// Keys in the active editor: Enter in a key router opens the selection; outside a text box
      /// that edits, the menus' shortcut keys run their commands.
      /// </summary>
      public bool PreFilterMessage(ref Message m)
      {
         const int WM_KEYDOWN = 0x100;
         const int WM_SYSKEYDOWN = 0x104;
         const int WM_KEYUP = 0x101;
         // The key's release goes too: mono's grid starts an edit on it.
         if(m.Msg == WM_KEYUP && m.WParam == mSwallowKeyUp) {
            mSwallowKeyUp = IntPtr.Zero;
            return true;
         }
         if((m.Msg != WM_KEYDOWN && m.Msg != WM_SYSKEYDOWN) || ActiveEditor == null) {
            return false;
         }
         Keys keyData = (Keys)(int)m.WParam | Control.ModifierKeys;
         // A key whose window is not a control of ours (mono's, after an edit) is the editor's.
         Control focused = Control.FromChildHandle(m.HWnd) ?? ActiveEditor;
         if(CommandRouter.FindEditor(focused) != ActiveEditor) {
            return false;
         }
         mSwallowKeyUp = IntPtr.Zero;
         if(keyData == Keys.Enter) {
            for(Control c = focused; c != null; c = c.Parent) {
               if(c is IKeyRouter) {
                  if(CommandRouter.Invoke(ActiveEditor, new ViewOpenSelectionCommand(), null, c)) {
                     mSwallowKeyUp = m.WParam;
                     return true;
                  }
                  return false;
               }
            }
         }
         if(focused is TextBoxBase) {
            return false;
         }
         foreach(ToolStripMenuItem menu in mMenu.Items) {
            foreach(ToolStripItem item in menu.DropDownItems) {
               ToolStripMenuItem mi = item as ToolStripMenuItem;
               if(mi != null && mi.ShortcutKeys == keyData) {
                  Command.UpdateItems(ActiveEditor, menu.DropDownItems);
                  if(mi.Enabled) {
                     mi.PerformClick();
                  }
                  mSwallowKeyUp = m.WParam;
                  return true;
               }
            }
         }
         return false;
      }
   }
}

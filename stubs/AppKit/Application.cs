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

      public bool HasPrimaryMdiEditor { get { return mPrimaryMdiEditor != null; } }

      public PrimaryMdiEditor PrimaryMdiEditor
      {
         get {
            if(mPrimaryMdiEditor == null) {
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

         new ViewSearchFilterCommand().AddTo(null, mToolStrip);
         new ViewSearchViewCountCommand().AddTo(null, mToolStrip);

         Controls.Add(mToolStrip);
         Controls.Add(mMenu);
         MainMenuStrip = mMenu;
         mFindReplaceInFilesController.Owner = this;
         MdiChildActivate += delegate { UpdateUI(); };
         System.Windows.Forms.Application.AddMessageFilter(this);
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
      /// Enter in a key router (outside a modal dialog) opens the selection.
      /// </summary>
      public bool PreFilterMessage(ref Message m)
      {
         const int WM_KEYDOWN = 0x100;
         if(m.Msg == WM_KEYDOWN && (Keys)(int)m.WParam == Keys.Enter && Control.ModifierKeys == Keys.None && ActiveEditor != null && Form.ActiveForm == this) {
            Control focused = Control.FromChildHandle(m.HWnd);
            while(focused != null && !(focused is IKeyRouter)) {
               focused = focused.Parent;
            }
            if(focused != null) {
               return CommandRouter.Invoke(ActiveEditor, new ViewOpenSelectionCommand(), null, focused);
            }
         }
         return false;
      }
   }
}

// Stand-in for the host framework TELTATRO.AppKit (the editor window): a plain form with the flow
// that calls the members an editor overrides: Init, Open, Save, closing, operations, commands.
namespace TELTATRO.AppKit
{
   using System;
   using System.IO;
   using System.Windows.Forms;
   using System.Xml;

   using TELTATRO.CoreKit;

   public enum SaveLinkedDocumentAction
   {
      Save,
      Cancel
   }

   public interface IPaneView
   {
      string Name { get; set; }

      bool Visible { get; set; }

      bool ContainsFocus { get; }

      bool Focus();
   }

   public class Pane
   {
      private string mName;
      private IPaneView mView;

      public string Name { get { return mName; } set { mName = value; } }

      public IPaneView View { get { return mView; } set { mView = value; } }

      public bool PerformClose()
      {
         return true;
      }
   }

   public class Editor : Form, IOperationOriginator, IResponder, IResponderController, IPropertyHolder
   {
      private Registry mRegistry;
      private OperationManager mOperationManager;
      private UserAssistent mUA = new UserAssistent();
      private Panel mEditorBody = new Panel();
      private ToolStrip mToolStrip = new ToolStrip();
      private Label mInfoBar = new Label();
      private IUrl mCurrentUrl;
      private int mModified;
      private bool mEnableInfoBar;
      private bool mShowInfoBar = true;
      private bool mReadOnly;
      private string mEmptyNote;

      public Editor()
      {
         mRegistry = new Registry(RegistryRoot);
         mOperationManager = new OperationManager(this);
         mEditorBody.Dock = DockStyle.Fill;
         mInfoBar.Dock = DockStyle.Top;
         mInfoBar.Height = 20;
         mInfoBar.BackColor = System.Drawing.SystemColors.Info;
         mInfoBar.Visible = false;
         Controls.Add(mEditorBody);
         Controls.Add(mInfoBar);
         Controls.Add(mToolStrip);
      }

      public virtual string RegistryRoot { get { return GetType().Name; } }

      public Registry Registry { get { return mRegistry; } }

      public UserAssistent UA { get { return mUA; } }

      public OperationManager OperationManager { get { return mOperationManager; } }

      public Control EditorBody { get { return mEditorBody; } }

      public IUrl CurrentUrl { get { return mCurrentUrl; } }

      public virtual string TypeLabel { get { return null; } }

      public bool CanUseMenuStrip { get { return MdiParent != null; } }

      public bool CanUsePanes { get { return false; } }

      public bool ReadOnly { get { return mReadOnly; } set { mReadOnly = value; } }

      public bool EnableInfoBar { get { return mEnableInfoBar; } set { mEnableInfoBar = value; } }

      public bool ShowInfoBar
      {
         get { return mShowInfoBar; }
         set { mShowInfoBar = value; UpdateInfoBar(); }
      }

      public string InfoBarText { get { return mInfoBar.Text; } }

      public bool InfoBarVisible { get { return EnableInfoBar && ShowInfoBar; } }

      /// <summary>
      /// The number of changes since the last save; the title shows a mark while it is not zero.
      /// </summary>
      public int Modified
      {
         get { return mModified; }
         set { mModified = value; UpdateTitle(); }
      }

      public virtual bool SupportsFind { get { return GetFindAndReplaceable() != null; } }

      public virtual bool SupportsFindInFiles { get { return false; } }

      public virtual IPropertyHolder SelectionAsPropertyHolder { get { return null; } }

      public virtual void Init()
      {
         BuildStandardToolStripItems(mToolStrip);
         mToolStrip.Visible = mToolStrip.Items.Count > 0;
      }

      protected virtual void BuildStandardToolStripItems(ToolStrip strip)
      {
      }

      public void Open(IUrl url)
      {
         Open1(url);
         mCurrentUrl = url;
         LoadSettings();
         OnOpened();
         UpdateTitle();
      }

      protected virtual void Open1(IUrl url)
      {
      }

      protected virtual void OnOpened()
      {
      }

      internal void Reopen(IUrl url)
      {
         OnReopened(url);
      }

      protected virtual void OnReopened(IUrl url)
      {
      }

      public virtual bool Opens(string openAs)
      {
         return false;
      }

      public virtual void FindInFile(Url url, FindAndReplaceContext context)
      {
      }

      public virtual IFindAndReplaceable GetFindAndReplaceable()
      {
         return null;
      }

      protected virtual void LoadSettings()
      {
      }

      protected virtual void SaveSettings()
      {
      }

      public bool Save()
      {
         if(!ValidateInput() || !SaveTo(CurrentUrl)) {
            return false;
         }
         Modified = 0;
         OnSaved();
         return true;
      }

      protected virtual bool ValidateInput()
      {
         return true;
      }

      /// <summary>
      /// Writes the document to the url's file; a linked document may cancel the save.
      /// </summary>
      public virtual bool SaveTo(IUrl url)
      {
         if(IsLinkedDocument() && CheckSaveLinkedDocument() == SaveLinkedDocumentAction.Cancel) {
            return false;
         }
         using(MemoryStream stream = SaveToMemory(url)) {
            File.WriteAllBytes(url.Path, stream.ToArray());
         }
         return true;
      }

      public virtual MemoryStream SaveToMemory(IUrl url)
      {
         return new MemoryStream();
      }

      protected virtual void OnSaved()
      {
      }

      protected virtual bool IsLinkedDocument()
      {
         return false;
      }

      /// <summary>
      /// This host keeps no links between documents, so no document is linked.
      /// </summary>
      protected bool IsLinkedDocument(XmlNode root)
      {
         return false;
      }

      protected virtual SaveLinkedDocumentAction CheckSaveLinkedDocument()
      {
         return SaveLinkedDocumentAction.Save;
      }

      protected SaveLinkedDocumentAction CheckSaveLinkedDocument(XmlNode root)
      {
         return SaveLinkedDocumentAction.Save;
      }

      public virtual void EndEditing()
      {
      }

      public virtual void ClearUI()
      {
      }

      public virtual void SelectPrimary()
      {
      }

      protected virtual IPaneView NewPaneView(Pane pane)
      {
         return null;
      }

      public void LoadEmptyNote()
      {
         mEmptyNote = "No document is open.";
         UpdateInfoBar();
      }

      public void ResetEmptyNote()
      {
         mEmptyNote = null;
         UpdateInfoBar();
      }

      private void UpdateInfoBar()
      {
         mInfoBar.Text = mEmptyNote ?? (CurrentUrl != null ? CurrentUrl.ToString() : "");
         mInfoBar.Visible = InfoBarVisible;
      }

      private void UpdateTitle()
      {
         string name = CurrentUrl != null ? Path.GetFileName(CurrentUrl.Path) : GetType().Name;
         Text = mModified != 0 ? name + " *" : name;
         UpdateInfoBar();
      }

      //
      // Operations
      //

      public virtual Operation StartOperation(string name)
      {
         return new Operation(name, this, mOperationManager);
      }

      public virtual void AddPropertyBagChanges(Operation op, PropertyBag bag)
      {
         op.AddChange(new PropertyChange(this, bag));
      }

      public virtual void OnAfterDoOperation(Operation op)
      {
         Modified++;
      }

      public virtual void OnAfterUndoOperation(Operation op)
      {
         Modified--;
      }

      public virtual void SetProperty(PropertyPath path, object value)
      {
         throw new ArgumentException("Unsupported property path " + path);
      }

      public virtual object TryGetProperty(PropertyPath path, object defValue)
      {
         return defValue;
      }

      //
      // Commands
      //

      public virtual IResponder GetFirstResponder()
      {
         return this;
      }

      public IResponder GetNextResponder()
      {
         return null;
      }

      /// <summary>
      /// Undo, Redo, Save and Show Info Bar.
      /// </summary>
      public virtual bool OnCommand(CommandContext cc)
      {
         if(cc.Command is EditUndoCommand) {
            Operation op = mOperationManager.NextUndo;
            if(cc.InUpdate) {
               cc.Enabled = op != null;
               cc.Caption = op != null ? "Undo " + op.Name : "Undo";
            } else {
               EndEditing();
               mOperationManager.Undo();
            }
            return true;
         }
         if(cc.Command is EditRedoCommand) {
            Operation op = mOperationManager.NextRedo;
            if(cc.InUpdate) {
               cc.Enabled = op != null;
               cc.Caption = op != null ? "Redo " + op.Name : "Redo";
            } else {
               EndEditing();
               mOperationManager.Redo();
            }
            return true;
         }
         if(cc.Command is FileSaveCommand) {
            if(cc.InUpdate) {
               cc.Enabled = CurrentUrl != null;
            } else {
               cc.Aborted = !Save();
            }
            return true;
         }
         if(cc.Command is ViewToggleShowInfoBarCommand) {
            if(cc.InUpdate) {
               cc.Enabled = EnableInfoBar;
               cc.Checked = InfoBarVisible;
            } else {
               ShowInfoBar = !ShowInfoBar;
            }
            return true;
         }
         return false;
      }

      //
      // Closing
      //

      /// <summary>
      /// A modified editor asks to save: Yes saves, No discards, Cancel keeps it open.
      /// </summary>
      protected override void OnFormClosing(FormClosingEventArgs e)
      {
         if(Modified != 0) {
            EndEditing();
            UA.Format("Save changes to {0}?", Text.TrimEnd(' ', '*'));
            DialogResult result = UA.ConfirmYesNoCancel();
            if(result == DialogResult.Cancel || (result == DialogResult.Yes && !Save())) {
               e.Cancel = true;
            }
         }
         if(!e.Cancel) {
            SaveSettings();
         }
         base.OnFormClosing(e);
      }

      protected override void OnFormClosed(FormClosedEventArgs e)
      {
         NotifyClosed(this);
         base.OnFormClosed(e);
      }

      private void NotifyClosed(Control control)
      {
         foreach(Control child in control.Controls) {
            if(child is IEditorClosedEventSink) {
               ((IEditorClosedEventSink)child).OnEditorClosed(this);
            }
            NotifyClosed(child);
         }
      }
   }
}

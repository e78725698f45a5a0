/*
 * A grid pane view that edits the XML rows of its owning GridViewEditor. The Selection of nodes
 * mirrors the selected grid rows. The Edit commands, dispatched by OnCommand, become operations
 * started on the editor: copy declares this view on the shared pasteboard; cut marks rows, which
 * are removed only when someone pastes this view's clipboard format; paste, new and delete insert
 * or remove rows. Cell edits become property-set operations through RunSetOperation, and SetPath
 * writes property changes back into cells. Counters such as mInSetSelection, mInOperation and
 * DisableOperations stop these paths from re-entering each other.
 */
namespace TELTATRO.GridViewEditorKit
{
   using System;
   using System.Collections.Generic;
   using System.Drawing;
   using System.Text;
   using System.Windows.Forms;
   using System.Xml;

   using TELTATRO.AppKit;
   using TELTATRO.XmlKit;
   using TELTATRO.CoreKit;

   public class GridViewPaneView : CustomDataGridView, IPaneView, IKeyRouter, IResponder, IResponderController, IPasteboardOwner, IPasteboardNotificationSink, IEditorClosedEventSink
   { 
      /// <summary>
      /// Non-zero while SetSelection runs, so OnSelectionChanged ignores the row events it causes
      /// and keeps the Selection object that was passed in.
      /// </summary>
      private int mInSetSelection;
      private Selection mSelection;
      /// <summary>
      /// While non-zero, OnCellValueChanged does not turn cell changes into operations.
      /// </summary>
      private int mDisableOperations;
      /// <summary>
      /// Raised around RunSetOperation in OnCellValueChanged. SetPath returns while it is non-zero,
      /// so the property change does not write back into the cell that started it.
      /// </summary>
      private int mInOperation;
      /// <summary>
      /// Name of a read-only column that was double-clicked just before EditPropertiesCommand is
      /// invoked. Every single click clears it.
      /// </summary>
      private string mDoubleClickedColumn;
      /// <summary>
      /// Rows marked by Cut. They stay in the grid until a paste of this view's format arrives, and
      /// setting this to null cancels the cut.
      /// </summary>
      private Selection mCutSelection;
      Timer mCutNodeTimer;
      /// <summary>
      /// The blink timer flips mUseAltState only while this is non-null.
      /// </summary>
      Selection mCutNodeTimerSelection;
      bool mUseAltState;
      Image mCutNodeAltImage;
      Image mCutNodeImage;
      /// <summary>
      /// Columns whose values must be unique across rows. The first entry also chooses the current
      /// cell in SelectDefaultCurrentCell.
      /// </summary>
      CoreKit.StringList mUniqueKeyColumns = new CoreKit.StringList();
      Dictionary<string, char[]> mRestrictedChars = new Dictionary<string, char[]>();
      Pane mPane;

      /// <summary>
      /// Completes a pending cut when a paste of this view's format is reported. The cut rows are
      /// removed in one "Cut" operation built from a duplicate taken before the field is cleared.
      /// Clearing it also resets the cut look before the rows go away.
      /// </summary>
      public virtual void OnSomebodyPasted(Pasteboard pb, string format)
      {
         if(format == ClipboardFormat && CutSelection != null) {
            Selection cut = CutSelection.Duplicate();
            CutSelection = null;

            TELTATRO.CoreKit.Operation op = OperationOriginator.StartOperation(S.Get(1, "Cut"));
            op.AddChange(new RemoveGridViewEditorChange(cut));
            op.Run();
         }
      }

      public int InSetSelection
      {
         get { return mInSetSelection; }
         set { mInSetSelection = value; }
      }

      public Selection Selection
      {
         get { return mSelection; }

         set { SetSelection(value); }
      }

      /// <summary>
      /// Sets the current selection marker
      /// </summary>
      protected void SelectDefaultCurrentCell()
      {
         // Does nothing when no unique key column is defined, when no row is selected, or when
         // that cell is hidden.
         if(UniqueKeyColumns.Count > 0 && SelectedRows.Count > 0) {
            DataGridViewCell cell = SelectedRows[0].Cells[UniqueKeyColumns[0]];

            if(cell.Visible) {
               CurrentCell = cell;
            }
         }
      }

      /// <summary>
      /// Sets the row selection as defined by <see cref="Selection"/>
      /// </summary>
      public void SetSelection(Selection sel)
      {
         // The counter is restored in finally, so one failed call cannot leave OnSelectionChanged
         // muted for good.
         try {
            mInSetSelection++;

            ClearSelection();
            mSelection = sel;

            // Display rows are recomputed from the selection's nodes before use. Each row is
            // scrolled to in turn, so with cached rows 3 and 7, row 7 ends up as the first
            // displayed row.
            sel.CacheDisplayRows();
            foreach(int row in sel.CachedDisplayRows) {
               SetSelectedRowCore(row, true);
               FirstDisplayedScrollingRowIndex = row;
            }

            SelectDefaultCurrentCell();
         } finally {
            mInSetSelection--;
         }
      }

      /// <summary>
      /// Sets the row selection as defined by <see cref="Selection"/> to the row defined by <see cref="XmlNode"/>
      /// </summary>
      public void SetSelection(System.Xml.XmlNode node)
      {
         // Wraps a single node in a new Selection bound to this view.
         SetSelection(new Selection(this, node));
      }

      /// <summary>
      /// Gets the restricted character table used by OnCellValidating.
      /// The ColumnName is used as key and an array of unwanted chars is expected as value
      /// </summary>
      public Dictionary<string, char[]> RestrictedChars
      {
         get { return this.mRestrictedChars; }
      }

      public string DoubleClickedColumn
      {
         get { return mDoubleClickedColumn; }
         set { mDoubleClickedColumn = value; }
      }

      public int DisableOperations
      {
         get { return mDisableOperations; }
         set { mDisableOperations = value; }
      }

      /// <summary>
      /// The underlying owning editor or <c>null</c> when undefined
      /// </summary>
      public GridViewEditor Editor { get { return CommandRouter.FindEditor(this) as GridViewEditor; } }

      public IOperationOriginator OperationOriginator { get { return Editor; } }

      public IPropertyHolder PropertyHolder { get { return Editor; } }

      public StringList UniqueKeyColumns
      {
         get { return mUniqueKeyColumns; }
         set { mUniqueKeyColumns = value; }
      }

      protected int InOperation
      {
         get { return mInOperation; }
         set { mInOperation = value; }
      }

      //
      // GridViewPaneView base methods
      //

      public GridViewPaneView()
      {
         // Layout is suspended while styles are set. ResumeLayout(false) at the end does not force
         // an immediate layout pass.
         SuspendLayout();

         // Gives Selection a value before any row is chosen, so commands can read Selection.Count
         // straight away.
         mSelection = new Selection(this);

         this.BorderStyle = System.Windows.Forms.BorderStyle.None;

         this.DefaultCellStyle = new DataGridViewCellStyle();
         this.DefaultCellStyle.Alignment = DataGridViewContentAlignment.MiddleLeft;
         this.DefaultCellStyle.BackColor = Color.DarkGray;
         this.DefaultCellStyle.Font = new System.Drawing.Font("Microsoft Sans Serif", 8.25F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
         this.DefaultCellStyle.ForeColor = Color.Black;
         this.DefaultCellStyle.SelectionBackColor = System.Drawing.SystemColors.Highlight;
         this.DefaultCellStyle.SelectionForeColor = System.Drawing.SystemColors.HighlightText;
         this.DefaultCellStyle.WrapMode = DataGridViewTriState.True;

         this.ColumnHeadersHeightSizeMode = System.Windows.Forms.DataGridViewColumnHeadersHeightSizeMode.DisableResizing;
         this.ColumnHeadersDefaultCellStyle = new DataGridViewCellStyle();
         this.ColumnHeadersDefaultCellStyle.BackColor = System.Drawing.Color.Silver;
         this.ColumnHeadersDefaultCellStyle.Font = new System.Drawing.Font("Microsoft Sans Serif", 8.25F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
         this.ColumnHeadersDefaultCellStyle.ForeColor = Color.Black;
         this.GridColor = Color.DarkGray;
         this.BackgroundColor = SystemColors.Window;

         // Selection works on whole rows, which matches Selection holding row nodes.
         this.SelectionMode = System.Windows.Forms.DataGridViewSelectionMode.FullRowSelect;
         this.RowHeadersWidthSizeMode = System.Windows.Forms.DataGridViewRowHeadersWidthSizeMode.DisableResizing;
         this.AllowUserToResizeRows = false;
         // Users cannot add rows through the grid's new-row line; rows arrive through insert
         // operations.
         this.AllowUserToAddRows = false;
         this.AllowUserToOrderColumns = true;
         // Not AutoSize: the grid is docked, and under mono an AutoSize grid loops in layout.

         SupportsFind = true;

         ResumeLayout(false);
      }

      protected override void Dispose(bool disposing)
      {
         // Releases pasteboard ownership and the blink timer. OnEditorClosed does the same, and
         // Detach nulls the timer, so a second call skips it.
         if(disposing) {
            Detach();
         }
         base.Dispose(disposing);
      }

      protected void ClearUI()
      {
         // Relays to the editor; each Edit command calls it before it runs.
         Editor.ClearUI();
      }

      /// <summary>
      /// Used to translate <see cref="SourceIndex2DisplayIndex"/>
      /// </summary>
      /// <param name="displayrow"><see cref="Selection.DisplayRow"/></param>
      /// <returns><see cref="Selection.SourceRow"/></returns>
      public virtual int DisplayIndex2SrcIndex(int displayrow)
      {
         XmlNode node = Rows[displayrow].Tag as XmlNode;
         if(node == null) {
            return displayrow;
         }

         return Editor.GetRowIndex(node);
      }

      /// <summary>
      /// Linear scan that returns the first row's cell in column col whose Value Equals value, or
      /// null when there is none or the grid is empty. Equals needs matching types, so a string "5"
      /// never matches an int 5.
      /// </summary>
      public DataGridViewCell FindCellWithValue(int col, Object value)
      {
         int rowCount = RowCount;
         for(int index = 0; index < rowCount; ++index) {
            DataGridViewCell cell = Rows[index].Cells[col];
            if(cell.Value != null && cell.Value.Equals(value)) {
               return cell;
            }
         }

         return null;
      }

      /// <summary>
      /// Applies a model property change to the grid. Only paths shaped row/n/attribute/prop are
      /// handled, and anything else is ignored. For example, ("row","3","attribute","Name") maps
      /// source row 3 to its display row and Name to a column through the editor; nothing is
      /// written when that column does not exist. A non-numeric row segment makes int.Parse throw.
      /// </summary>
      public virtual void SetPath(PropertyPath path, Object val)
      {
         if(mInOperation > 0) {
            return;
         }

         if(path.TryGetAt(0) == "row") {
            int srcrow = int.Parse(path.TryGetAt(1));
            int drow = SourceIndex2DisplayIndex(srcrow);

            if(path.TryGetAt(2) == "attribute") {
               // <row n="1">
               //    <attribute p0="v0"/>
               // </row>

               string prop = path.TryGetAt(3);
               string colname = Editor.MapPropertyToColumn(prop);
               if(Columns.Contains(colname)) {
                  Rows[drow].Cells[colname].Value = val;
               }
            }
         }
      }

      /// <summary>
      /// Used to translate <see cref="DisplayIndex2SrcIndex"/>
      /// </summary>
      /// <param name="srcrow"><see cref="Selection.SourceRow"/></param>
      /// <returns><see cref="Selection.DisplayRow"/></returns>
      public virtual int SourceIndex2DisplayIndex(int srcrow)
      {
         int rows = RowCount;
         if(rows == 0) {
            return srcrow;
         }

         if(srcrow >= rows) {
            return rows - 1;
         }

         for(int index = 0; index < rows; index++) {
            XmlNode node = Rows[index].Cells[0].Value as XmlNode;
            if(node == null) {
               return srcrow;
            }

            if(Editor.GetRowIndex(node) == srcrow) {
               return index;
            }
         }

         throw new ArgumentException(S.Get(5, "Bad source row index"));
      }

      /// <summary>
      /// Has no body; OnSizeChanged calls it on every resize.
      /// </summary>
      public void StretchColumns()
      {
      }

      /// <summary>
      /// See <see cref="IEditorClosedEventSink"/>.
      /// <a href="http://msdn.microsoft.com/en-us/library/system.windows.forms.control.removebindings.aspx">Control.RemoveBindings</a>
      /// in MSDN states that (for custom controls in .NET 2.0):
      /// 
      /// Generally, the RemoveBindings method is not called directly. It is 
      /// called by Dispose. If the base implementation of Dispose is not called, 
      /// then controls can leak memory. For more information, see XIP: Dispose 
      /// Design Pattern for Closing Resources.
      /// 
      /// The Editor base class doesn't signal Dispose, it only signals it's
      /// OnClosed. So we register ourselves for the OnEditorClosed event and
      /// do some "extra" cleanup, although we are unsure if this is the fix to the memory leak.
      /// </summary>
      public void OnEditorClosed(TELTATRO.AppKit.Editor e)
      {
         Detach();
      }

      public void Detach()
      {
         // Tells the shared pasteboard this owner is about to change, then stops and disposes the
         // blink timer. mCutSelection itself is left as it is.
         Pasteboard.Shared.PasteboardOwnerWillChange(this);

         if(this.mCutNodeTimer != null)
         {
            this.mCutNodeTimer.Stop();
            this.mCutNodeTimer.Dispose();
            this.mCutNodeTimer = null;
         }
      }
      //
      // Selection commands
      //

      /// <summary>
      /// Gets the clipboard format that this instance serializes into.
      /// Simply relays to the owning editor.
      /// </summary>
      public string ClipboardFormat { get { return Editor.ClipboardFormat; } }

      public Selection CutSelection
      {
         get { return mCutSelection; }

         // Assigning the same reference does nothing. The old cut look is reset, which stops the
         // timer and repaints its rows, before the new selection's display rows are cached.
         // SetCutLook reads those cached rows.
         set
         {
            if(mCutSelection == value) {
               return;
            }

            if(mCutSelection != null) {
               ResetCutLook(mCutSelection);
            }

            mCutSelection = value;

            if(mCutSelection != null) {
               mCutSelection.CacheDisplayRows();
               SetCutLook(mCutSelection);
            }
         }
      }

      public virtual void BroadcastWillChange()
      {
         Pasteboard.Shared.PasteboardOwnerWillChange(this);
      }

      /// <summary>
      /// No data is written here. This view is declared as the owner of "text" and of the clipboard
      /// format, and the content comes from ProvideData.
      /// </summary>
      protected virtual void CopyTo(Pasteboard pboard)
      {
         pboard.Clear();
         pboard.Declare(this, "text");
         pboard.Declare(this, ClipboardFormat);
      }

      /// <summary>
      /// Cutting the same selection again does nothing. Otherwise the rows are copied and a
      /// duplicate is marked as cut; they are removed only when OnSomebodyPasted sees this format
      /// pasted.
      /// </summary>
      protected virtual void Cut()
      {
         if(Selection.EqualTo(CutSelection)) {
            return;
         }

         CopyTo(Pasteboard.Shared);
         CutSelection = mSelection.Duplicate();
      }

      /// <summary>
      /// With MarkDeleted set, each selected row is flagged by setting its "Deleted" attribute to
      /// true through its own RunSetOperation call, and nothing is removed. Otherwise a duplicate
      /// of the selection is removed as one change of the "Delete" operation.
      /// </summary>
      protected virtual void Delete()
      {
         Operation op = OperationOriginator.StartOperation(S.Get(6, "Delete"));

         if(Editor.MarkDeleted) {
            foreach(DataGridViewRow row in SelectedRows) {
               int srow = DisplayIndex2SrcIndex(row.Index);
               RunSetOperation(srow, "Deleted", true);
            }
         } else {
            op.AddChange(new RemoveGridViewEditorChange(Selection.Duplicate()));
         }

         op.Run();
      }

      protected virtual void Paste(InsertWhere where)
      {
         PasteFromPasteboard(where);
      }

      /// <summary>
      /// Throws OperationAppKitException when the pasteboard holds nothing in this view's format.
      /// The fragment is inserted before NotifyPasted is sent, so an owner finishing a cut removes
      /// its rows only after the pasted ones exist.
      /// </summary>
      protected void PasteFromPasteboard(InsertWhere where)
      {
         String str = (String)Pasteboard.Shared.GetData(ClipboardFormat);
         if(str == null) {
            throw new OperationAppKitException(S.Get(7, "No paste data in clipboard"));
         }

         XmlDocumentFragment frag = Editor.Parse(str);
         RunInsertGridViewEditorChangeOperation(S.Get(8, "Paste"), frag);

         Pasteboard.Shared.NotifyPasted(ClipboardFormat);
      }

      protected override bool OnEditCopyCommand(CommandContext cc)
      {
         if(cc.InUpdate) {
            // During the update pass the command is enabled only when at least one row is
            // selected. Executing it copies and cancels any pending cut.
            cc.Enabled = Selection.Count > 0;
            return true;
         }

         ClearUI();

         CopyTo(Pasteboard.Shared);
         CutSelection = null;

         return true;
      }

      protected override bool OnEditCutCommand(CommandContext cc)
      {
         if(cc.InUpdate) {
            // Needs both CanDelete and CanPaste, because a cut later removes rows through a paste.
            cc.Enabled = Selection.Count > 0 && Editor.CanDelete && Editor.CanPaste;
            return true;
         }

         ClearUI();

         Cut();

         return true;
      }

      protected override bool OnEditDeleteCommand(CommandContext cc)
      {
         // Reports the command as not handled, in the update pass as well, when the editor forbids
         // deletion.
         if(!Editor.CanDelete) {
            return false;
         }

         if(cc.InUpdate) {
            cc.Enabled = Selection.Count > 0 && Editor.CanDelete;
            return true;
         }

         ClearUI();

         CutSelection = null;
         Delete();

         return true;
      }

      protected override bool OnEditPasteCommand(CommandContext cc)
      {
         if(cc.InUpdate) {
            // Enabled only when the editor allows adding and pasting and the shared pasteboard
            // holds this view's format.
            cc.Enabled = Editor.CanAdd && Editor.CanPaste;

            if(cc.Enabled) {
               cc.Enabled = Pasteboard.Shared.Contains(ClipboardFormat);
            }

            return true;
         }

         // Refuses to paste while this view still has its own rows marked as cut, shows a message
         // and aborts the command.
         if(CutSelection != null) {
            Editor.UA.Format(S.Get(9, "Can't paste into source view"));
            Editor.UA.ConfirmOK();
            cc.Aborted = true;
            return true;
         }

         ClearUI();

         Paste(InsertWhere.Last);
         CutSelection = null;

         return true;
      }

      /// <summary>
      /// Used to provide an alternative <see cref="Bitmap"/> during "cutout" of <see cref="Selection"/>.
      /// Used together with <see cref="UseAltState"/> and updated during <see cref="OnCutNodeTimer"/>.
      /// </summary>
      public Image CutNodeAltImage
      {
         get { return mCutNodeAltImage; }
         set { mCutNodeAltImage = value; }
      }

      /// <summary>
      /// Used to provide the defualt <see cref="Bitmap"/> during "cutout" of <see cref="Selection"/>
      /// </summary>
      public Image CutNodeImage
      {
         get { return mCutNodeImage; }
         set { mCutNodeImage = value; }
      }

      /// <summary>
      /// Used to determine which "alt" <see cref="Bitmap"/> to use during "cutout" of <see cref="Selection"/>.
      /// See <see cref="CutNodeAltImage"/>
      /// </summary>
      public bool UseAltState
      {
         get { return mUseAltState; }
      }

      protected List<int> SaveRowIndeces()
      {
         List<int> rowIndeces = new List<int>();
         foreach(DataGridViewRow item in SelectedRows) {
            rowIndeces.Add(item.Index);
         }
         return rowIndeces;
      }

      protected void OnCutNodeTimer(Object sender, EventArgs e)
      {
         // Each tick flips mUseAltState and invalidates only the row-header strip of each cut row,
         // so Paint alternates between the two images. At the 1000 ms interval set in SetCutLook,
         // the image changes once a second.
         if(this.mCutNodeTimerSelection != null) {
            mUseAltState = !mUseAltState;
            foreach(int row in mCutSelection.CachedDisplayRows) {
               Rectangle rc = GetRowDisplayRectangle(row, true);
               rc.Width = RowHeadersWidth;
               this.Invalidate(rc);
            }
         }
      }

      protected void ResetCutLook(Selection sel)
      {
         // The timer is stopped first. Whole rows of the old selection are then repaired to erase
         // the marker, and a null sel only stops the timer.
         if(this.mCutNodeTimer != null)
         {
            this.mCutNodeTimer.Stop();
            this.mCutNodeTimer.Dispose();
            this.mCutNodeTimer = null;
         }

         if(sel == null) {
            return;
         }

         foreach(int row in sel.CachedDisplayRows) {
            Rectangle rc = GetRowDisplayRectangle(row, true);
            this.Invalidate(rc);
         }
      }

      protected void SetCutLook(Selection sel)
      {
         // Reads mCutSelection, which the CutSelection setter assigns before calling, and keeps
         // sel as the timer's selection.
         if(mCutSelection == null) {
            return;
         }

         foreach(int row in mCutSelection.CachedDisplayRows) {
            Rectangle rc = GetRowDisplayRectangle(row, true);
            this.Invalidate(rc);
         }

         // Blinking starts only when the two images differ. It starts in the normal state, so the
         // first repaint shows CutNodeImage.
         if(mCutNodeAltImage != mCutNodeImage) {
            this.mUseAltState = false;
            this.mCutNodeTimerSelection = sel;
            this.mCutNodeTimer = new Timer();
            this.mCutNodeTimer.Interval = 1000;
            this.mCutNodeTimer.Tick += OnCutNodeTimer;
            this.mCutNodeTimer.Start();
         }
      }

      /// <summary>
      /// Overrides the standard "Edit.New" command to insert defaults got from the owning <see cref="Editor"/>.
      /// </summary>
      protected virtual bool OnEditNewCommand(CommandContext cc)
      {
         if(cc.InUpdate) {
            cc.Enabled = Editor.CanAdd;
            return true;
         }

         // The editor builds the new item's XML from the command argument. A null result aborts
         // the command. The parsed fragment is inserted under the command's operation name, then
         // the editor is told and the grid takes focus.
         String src = Editor.CreateNewItemSource(cc.Argument);
         if(src == null) {
            cc.Aborted = true;
            return true;
         }

         CutSelection = null;

         XmlDocumentFragment frag = Editor.Parse(src);
         RunInsertGridViewEditorChangeOperation(cc.Command.OperationName, frag);

         Editor.OnAfterNewAdded(cc);

         Editor.GridView.Focus(); // set initial focus to the grid view

         return true;
      }

      protected bool OnEditRenameCommand(CommandContext cc)
      {
         // Any call that carries an argument is left unhandled.
         if(cc.Argument != null) {
            return false;
         }

         if(cc.InUpdate) {
            cc.Enabled = CurrentCell != null && !Editor.ReadOnly;
            return true;
         }

         CutSelection = null;


         // Checking that the edit control really is in edit mode
         // so we can safely call EndEdit.

         if(IsCurrentCellInEditMode) {
            // After a successful commit, editing moves to the next row, so repeated renames walk
            // down the grid. For example, editing row 4 of 10 selects row 5, makes its first
            // unique key cell current, and reopens the editor. On the last row the edit is only
            // committed, and a failed commit stays put.
            if(EndEdit(DataGridViewDataErrorContexts.Commit)) {
               // Move to next row and restart edit control

               int next = CurrentCell.RowIndex + 1;
               if(next < Rows.Count) {
                  ClearSelection();
                  SetSelectedRowCore(next, true);
                  SelectDefaultCurrentCell();
                  BeginEdit(true);
               }
            }
         } else {
            BeginEdit(true);
         }

         return true;
      }

      protected virtual bool OnEditSelectAllCommand(CommandContext cc)
      {
         if(cc.InUpdate) {
            // Always enabled.
            cc.Enabled = true;
            return true;
         }

         CutSelection = null;

         SelectAll();

         return true;
      }

      public virtual void RunSetOperation(int row, string prop, Object value)
      {
         // The operation title uses the column's header text when a column named prop exists, and
         // otherwise prop itself. A "Name" column headed "Item name" gives "Set Item name".
         // SetPath handles the same row/attribute path shape.
         DialogPropertyPath path = new DialogPropertyPath("row", row, "attribute", prop);

         String colname = prop;
         if(Columns.Contains(prop)) {
            colname = Columns[prop].HeaderText;
         }

         Operation op = OperationOriginator.StartOperation(S.Get(10, "Set ") + colname);
         PropertyBag pb = new PropertyBag();

         pb[path] = value;

         PropertyChange change = new PropertyChange(PropertyHolder, pb);
         op.AddChange(change);

         op.TryRunWithUI();
      }

      protected virtual void RunInsertGridViewEditorChangeOperation(string opName, XmlDocumentFragment frag)
      {
         Operation op = OperationOriginator.StartOperation(opName);
         // Every insert from this view passes -1 as the position.
         op.AddChange(new InsertGridViewEditorChange(frag, -1));
         op.Run();
      }

      public void RunSetSelectedRowOperation(string prop, Object value)
      {
         // Uses only the first entry of SelectedRows; with no selected row that index lookup
         // throws.
         int srow = DisplayIndex2SrcIndex(SelectedRows[0].Index);
         RunSetOperation(srow, prop, value);
      }

      /// <summary>
      /// Overrides generic Responder handle of Command, with specific Cut/Copy/Paste operations
      /// </summary>
      public override bool OnCommand(CommandContext cc)
      {
         // While a cell editor is active, undo and redo are shown disabled and reported handled,
         // and rename or open commits and advances. Cut, copy, paste and delete go to base and are
         // not handled here; ProcessCmdKey covers the editor's own clipboard keys.
         if(EditingControl != null) {
            if((cc.Command is EditUndoCommand || cc.Command is EditRedoCommand)) {
               cc.Enabled = false;
               return true;
            }

            if(cc.Command is EditRenameCommand || cc.Command is ViewOpenSelectionCommand) {
               return OnEditRenameCommand(cc);
            }

            return base.OnCommand(cc);
         }

         if(cc.Command is EditCopyCommand) {
            return OnEditCopyCommand(cc);
         }

         if(cc.Command is EditCutCommand) {
            return OnEditCutCommand(cc);
         }

         if(cc.Command is EditDeleteCommand) {
            return OnEditDeleteCommand(cc);
         }

         if(cc.Command is EditRenameCommand || cc.Command is ViewOpenSelectionCommand) { // open = rename for us
            return OnEditRenameCommand(cc);
         }

         if(cc.Command is EditNewCommand) { // "Insert node" command
            return OnEditNewCommand(cc);
         }

         if(cc.Command is EditPasteCommand) {
            return OnEditPasteCommand(cc);
         }

         if(cc.Command is EditSelectAllCommand) {
            return OnEditSelectAllCommand(cc);
         }

         return base.OnCommand(cc);
      }

      //
      // DataGridView event handlers
      //

      protected void HackCommit()
      {
         // Calling this (asynchron) makes checkbox changes commited at once.

         EndEdit(DataGridViewDataErrorContexts.Commit);
      }

      private delegate void HackDelegate();

      /// <summary>
      /// Every click clears the double-clicked column. Clicks on headers, where an index is
      /// negative, stop after the base handler.
      /// </summary>
      protected override void OnCellClick(DataGridViewCellEventArgs e)
      {
         mDoubleClickedColumn = null;

         base.OnCellClick(e);

         if(e.RowIndex < 0) {
            return;
         }

         if(e.ColumnIndex < 0) {
            return;
         }

         // Makes CheckBox changes happen at once (isn't needed for ComboBox...)

         DataGridViewCell cell = this.Rows[e.RowIndex].Cells[e.ColumnIndex];
         if(cell is DataGridViewCheckBoxCell) {
            // The commit is posted with BeginInvoke, so it runs after the click has toggled the
            // checkbox and the new value is committed at once.
            BeginInvoke(new HackDelegate(HackCommit));
         }

      }

      /// <summary>
      /// Overrides the builtin double click cell behaviour with custom reactions
      /// </summary>
      protected override void OnCellMouseDoubleClick(DataGridViewCellMouseEventArgs e)
      {
         base.OnCellMouseDoubleClick(e);

         if(e.RowIndex < 0) {
            return;
         }

         if(e.ColumnIndex < 0) {
            return;
         }

         // Only read-only columns, and only when the editor can run properties, open the
         // properties command. Double-clicking an editable column keeps the default editing.
         if(Columns[e.ColumnIndex].ReadOnly && Editor.CanRunProperties) {
            mDoubleClickedColumn = Columns[e.ColumnIndex].Name;
            CommandRouter.TryInvoke(this, this, new EditPropertiesCommand());
         }
      }

      protected override void OnCellFormatting(DataGridViewCellFormattingEventArgs e)
      {
         base.OnCellFormatting(e);

         // Cell formatting is handed on to the editor.
         if (Editor != null) // AppDesigner is not initialized during construction
         {
            Editor.OnCellFormatting(e);
         }
      }

      protected override void OnDataError(bool displayErrorDialogIfNoHandler, DataGridViewDataErrorEventArgs e)
      {
         // Editor types like a UserControl are not supported to edit from gridviews, causing the exception: 
         // System.InvalidOperationException: ExceptionThrownWhenCommittingCellValueChange
         //   at System.Windows.Forms.DataGridView.CommitEdit(DataGridViewDataErrorContexts context1)
         //   at System.Windows.Forms.DataGridView.EndEdit(DataGridViewDataErrorContexts context)
         //   at TELTATRO.GridViewEditorKit.CustomDataGridView.EndEdit()
         //   at TELTATRO.GridViewEditorKit.GridViewPaneView.OnEditRenameCommand(CommandContext cc)
         base.OnDataError(false, e);// Hides the standard "ExceptionThrownWhenCommittingCellValueChange" dialog
      }

      protected override void OnCellBeginEdit(DataGridViewCellCancelEventArgs e)
      {
         // Starting a cell edit cancels any pending cut.
         this.CutSelection = null;
         base.OnCellBeginEdit(e);
      }

      protected override void OnCellValidating(DataGridViewCellValidatingEventArgs e)
      {
         DataGridViewCell cell = this.Rows[e.RowIndex].Cells[e.ColumnIndex];
         DataGridViewColumn column = this.Columns[e.ColumnIndex];

         // Checks run only when the typed value differs from the current one. Restricted
         // characters are tested in array order and the first one found is reported: with {'/',
         // ':'} on a column, "a:b/c" reports '/'. Focus is saved and restored around each message,
         // and cancelling keeps the cell in edit mode.
         if(!e.FormattedValue.Equals(cell.FormattedValue)) {

            if(RestrictedChars.ContainsKey(column.Name)) {
               foreach(Char c in RestrictedChars[column.Name]) {
                  if(e.FormattedValue.ToString().IndexOf(c) > -1) {
                     //Alert the user
                     CommandRouter.SaveFocus();
                     UserAssistent ua = new UserAssistent();
                     ua.Format(S.Get(24, "The {0} \"{1}\" contains an invalid character ( {2} )"), column.HeaderText, e.FormattedValue, c);
                     ua.ReportException();
                     CommandRouter.RestoreFocus();
                     e.Cancel = true;

                     return;
                  }
               }
            }

            // Compares the typed formatted value with every row's stored Value through
            // FindCellWithValue, so a duplicate is found only when the types match, as in text
            // columns.
            if(UniqueKeyColumns.Contains(column.Name) && FindCellWithValue(e.ColumnIndex, e.FormattedValue) != null) {
               //Alert the user
               CommandRouter.SaveFocus();
               UserAssistent ua = new UserAssistent();
               ua.Format(S.Get(13, "The {0} {1} is not unique"), column.HeaderText, "\"" + e.FormattedValue + "\"");
               ua.ReportException();
               CommandRouter.RestoreFocus();
               e.Cancel = true;

               return;
            }
         }

         base.OnCellValidating(e);
      }

      protected override void OnCellValueChanged(DataGridViewCellEventArgs e)
      {
         // Checking OperationManager.RunningOperation != null might seem strange first, but
         // Setting nodes (DOM or otherwise) often triggers such changes, so I guess this is
         // not entirely uninspected. FirstDisplayedScrollingRowIndex is such an example.

         if(DisableOperations == 0 && Editor.OperationManager.RunningOperation == null && mInOperation == 0 && e.RowIndex >= 0 && e.ColumnIndex > 0) {

            CutSelection = null;

            int srow = DisplayIndex2SrcIndex(e.RowIndex);
            DataGridViewCell cell = this.Rows[e.RowIndex].Cells[e.ColumnIndex];
            DataGridViewColumn col = this.Columns[e.ColumnIndex];

            mInOperation++;
            RunSetOperation(srow, col.Name, cell.Value);
            mInOperation--;
         }

         base.OnCellValueChanged(e);
      }

      protected override void OnCurrentCellChanged(EventArgs e)
      {
         if(Editor == null) { // AppDesigner is not initialized during construction
            return;
         }

         // Not too elegant, but somehow the currentcell no longer mixes the
         // caret editing and row selecting anymore, when updated back here.
         // This force a default refocus pattern when commands leaks their focus
         // into the View, like when DatePicker's are used. All this with AppKit 3.5.0.

         CommandRouter.UpdateUI(this);

         base.OnCurrentCellChanged(e);
      }

      protected override void OnSelectionChanged(EventArgs e)
      {
         if(Editor == null) { // AppDesigner is not initialized during construction
            return;
         }

         // While the editor is loading or SetSelection runs, mSelection is left alone. These early
         // returns also skip the base call, so SelectionChanged subscribers are not notified.
         if(Editor.Loading > 0) {
            return;
         }

         if(mInSetSelection > 0) {
            return;
         }

         CommandRouter.UpdateUI(this);

         // Rebuilds the selection from the grid rows, mapping each display row to its source index
         // and then to the editor's node.
         List<Object> nodes = new List<Object>();

         foreach(DataGridViewRow r in SelectedRows) {
            int index = DisplayIndex2SrcIndex(r.Index);
            nodes.Add(Editor.GetNodeAt(index));
         }

         mSelection = new Selection(this, nodes);

         base.OnSelectionChanged(e);
      }

      protected override void OnSizeChanged(EventArgs e)
      {
         StretchColumns();
         base.OnSizeChanged(e);
      }

      protected override void OnSorted(EventArgs e)
      {
         // Sorting moves rows, so the cached display rows of both selections are recomputed. The
         // cut marker and timer repaint use them.
         if(Selection != null) {
            Selection.CacheDisplayRows();
         }

         if(CutSelection != null) {
            CutSelection.CacheDisplayRows();
         }

         base.OnSorted(e);
      }

      protected override bool ProcessCmdKey(ref Message msg, Keys keyData)
      {
         // While a visible editor is shown, Ctrl+C and Ctrl+V move the text box's selected text
         // through the shared pasteboard as "text". They return true even for other editor types,
         // which swallows the key. Shift+Space and Ctrl+Shift+Minus insert a non-breaking space or
         // hyphen in text boxes only. Returning false hands any other key back to normal
         // processing, skipping the grid's own command keys.
         if(EditingControl != null && EditingControl.Visible) {

            if(keyData == (Keys.C | Keys.Control)) {
               DataGridViewTextBoxEditingControl tb = EditingControl as DataGridViewTextBoxEditingControl;
               if(tb != null) {
                  Pasteboard.Shared.Clear();
                  Pasteboard.Shared.Declare(null, "text");
                  Pasteboard.Shared.SetData("text", tb.SelectedText);
               }

               return true;
            }

            if(keyData == (Keys.V | Keys.Control)) {
               DataGridViewTextBoxEditingControl tb = EditingControl as DataGridViewTextBoxEditingControl;
               if(tb != null) {
                  tb.SelectedText = (String)Pasteboard.Shared.GetData("text");
               }

               return true;
            }

            if(keyData == (Keys.Space | Keys.Shift)) {
               DataGridViewTextBoxEditingControl tb = EditingControl as DataGridViewTextBoxEditingControl;
               if(tb != null) {
                  tb.SelectedText = '\u00A0'.ToString(); // non-breaking space
                  return true;
               }
            }

            if(keyData == (Keys.OemMinus | Keys.Shift | Keys.Control)) {
               DataGridViewTextBoxEditingControl tb = EditingControl as DataGridViewTextBoxEditingControl;
               if(tb != null) {
                  tb.SelectedText = '\u2011'.ToString(); // non-breaking hyphen
                  return true;
               }
            }

            return false;
         }

         return base.ProcessCmdKey(ref msg, keyData);
      }

      public Pane Pane
      {
         get { return mPane; }
         set { mPane = value; }
      }

      /// <summary>
      /// Detaches this view from its pane before closing it. Without a pane, closing succeeds at
      /// once.
      /// </summary>
      public bool PerformClose()
      {
         Pane pane = Pane;
         if(pane != null) {
            pane.View = null;
            return pane.PerformClose();
         }

         return true;
      }

      public virtual void SelectPrimary()
      {
         Focus();
         Select();
      }

      /// <summary>
      /// Once another owner takes the pasteboard, the pending cut is cancelled, so a later paste no
      /// longer removes these rows.
      /// </summary>
      public virtual void OnLostPasteboard(Pasteboard pb)
      {
         CutSelection = null;
      }

      /// <summary>
      /// The format argument is ignored. It returns the OuterXml of each node in the selection at
      /// request time, one per line, so two nodes give "&lt;a/&gt;" and "&lt;b/&gt;", each followed
      /// by Environment.NewLine.
      /// </summary>
      public virtual object ProvideData(string format)
      {
         StringBuilder bld = new StringBuilder();
         foreach(XmlNode node in Selection.Rows) {
            bld.AppendLine(node.OuterXml);
         }

         return bld.ToString();
      }

      #region IResponder
      public IResponder GetFirstResponder()
      {
         return this;
      }

      /// <summary>
      /// The responder chain continues with the responder found for the parent control and ends at
      /// null when there is no parent.
      /// </summary>
      public IResponder GetNextResponder()
      {
         if(Parent == null) {
            return null;
         }

         return CommandRouter.FindResponder(Parent);
      }
      #endregion

      public void UpdateUI()
      {
      }

      /// <summary>
      /// The explicit IPaneView members relay to the matching Control members.
      /// </summary>
      string IPaneView.Name
      {
         get { return Name; }
         set { Name = value; }
      }

      bool IPaneView.Visible
      {
         get { return Visible; }
         set { Visible = value; }
      }

      bool IPaneView.ContainsFocus
      {
         get { return ContainsFocus; }
      }

      bool IPaneView.Focus()
      {
         return Focus();
      }
   }
}

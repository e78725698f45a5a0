/*
 * Shows the element children of an XML document as rows of a data grid, with each column mapped to
 * an attribute, a child element's text or the element's InnerText. The rows come either from a
 * document loaded from a URL or from the result document of a database wrapper's search, which
 * takes precedence when present. OnOpened connects the wrapper, rebuilds the columns and calls
 * SearchAndLoad, which runs Search and then fills rows through LoadData, AddRow, LoadNode and
 * GetDisplayColumn. Edits arrive as property paths in SetProperty, are written to the nodes by
 * SetColumn, and the grid cell is updated with the value read back. Saving either writes the
 * document as UTF-8 or uploads the search document on a background worker, and the command
 * handlers are reached through OnCommand.
 */
using System;
using System.Xml;
using System.ComponentModel;
using System.Windows.Forms;
using System.Drawing;

using TELTATRO.CoreKit;
using TELTATRO.AppKit;
using TELTATRO.XmlKit;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Text.RegularExpressions;

namespace TELTATRO.GridViewEditorKit
   {
   /// <summary>
   /// Row lookups have two modes chosen by UseRowNodes: either mRows, which AddRow fills in load
   /// order, or the non-whitespace children of RootDataElement addressed by position.
   /// </summary>
   public class GridViewEditor : Editor, IPropertyHolder
      {
      // structure

      private XmlDocument mDocument;
      /// <summary>
      /// The search result from the wrapper. While it is non-null, RootDataElement reads rows from
      /// it instead of mDocument, and SaveTo uploads it instead of writing a file.
      /// </summary>
      private XmlDocument mDatabaseDocument;

	   private IDatabaseWrapper mDatabaseWrapper;
	   /// <summary>
	   /// Decides whether Dispose disposes the wrapper; Open1 clears it when the wrapper arrives as
	   /// a URL tag.
	   /// </summary>
	   private bool mOwnsDatabaseWrapper;

      private List<Object> mRows=new List<Object>();

	   private String mSearchResultMessage;
	   /// <summary>
	   /// Read from the FullCount and Count attributes of the search root; when FullCount exceeds
	   /// Count, the view-count command reports only part as shown and colours its caption red.
	   /// </summary>
	   private Int32 mSearchResultFullCount;
	   private Int32 mSearchResultCount;

      private GridViewPaneView mPaneView;
      
      /// <summary>
      /// A counter rather than a flag so that nested loads, such as OnOpened calling LoadData, keep
      /// it nonzero until the outermost one finishes.
      /// </summary>
      private Int32 mLoading = 0;

	   private Boolean mMarkDeleted = false;
	   /// <summary>
	   /// Created on first use in LoadRowStyles, shared by every deleted row and disposed in
	   /// Dispose.
	   /// </summary>
	   private Font mDeletedFont;
      
      /// <summary>
      /// Regex built from the wildcard stored under the registry key "Filter"; "*" is used when
      /// nothing is stored.
      /// </summary>
      public  Regex mFilter;
      /// When true, one needs to bypass the notification reloads
      private Boolean mWithinUpload = false;

	   /// <summary>
	   /// CanDelete gates Cut and Delete and CanPaste gates both Copy and Paste; CanAdd is checked
	   /// only by BuildContextMenu. The context menu is built once in Init, so later changes do not
	   /// reach it.
	   /// </summary>
	   private Boolean mCanDelete=true;
	   private Boolean mCanAdd=true;
	   private Boolean mCanPaste=true;

      public GridViewEditor()
         {
	      // Restores the last filter chosen through OnViewSearchFilterCommand, which writes the
	      // same key.
	      String filter=Registry.GetString("Filter", "*");
         Filter=StringHelpers.GetRegexFromWildcard(filter);
         }

	   /// <summary>
	   /// The font is released only on an explicit dispose, while an owned wrapper is disposed
	   /// whatever the value of disposing.
	   /// </summary>
	   protected override void Dispose(Boolean disposing)
		   {
		   base.Dispose(disposing);

		   if (disposing)
			   {
			   mRows=null;
			   if (mDeletedFont != null) mDeletedFont.Dispose();
			   }

		   if (DatabaseWrapper != null && OwnsDatabaseWrapper)
			   {
			   DatabaseWrapper.Dispose();
			   }
		   }

	   /// <summary>
	   /// During the update pass this only enables the command when there is both a wrapper and a
	   /// document. When it runs, two ConfirmOKCancel calls must both return true; either refusal
	   /// sets Aborted and leaves the database untouched.
	   /// </summary>
	   protected virtual Boolean OnFileEmptyDatabaseCommand(CommandContext cc)
		   {
		   if (cc.InUpdate)
			   {
			   cc.Enabled=DatabaseWrapper != null && Document != null;
			   return true;
			   }

		   UA.Format(S.Get("Do you really want to empty the database?"));

		   if (!UA.ConfirmOKCancel())
			   {
			   cc.Aborted=true;
			   return true;
			   }

		   UA.Format(S.Get("Are you really sure you want to empty the database?"));

		   if (!UA.ConfirmOKCancel())
			   {
			   cc.Aborted=true;
			   return true;
			   }

		   DatabaseWrapper.Empty();
		   // Reloads so the grid and the counts reflect the emptied database.
		   SearchAndLoad();

		   return true;
		   }

	   /// <summary>
	   /// Order matters: LoadData reads RootDataElement, which Search replaces with the new result
	   /// document.
	   /// </summary>
	   protected virtual void SearchAndLoad()
		   {
		   Search();
		   LoadData();
		   }

	   protected virtual void Search()
		   {
		   // Resetting first means that without a wrapper, or with a null result, the view count
		   // reports zero.
		   SearchResultFullCount=0;
		   SearchResultCount=0;

		   if (DatabaseWrapper != null)
			   {
			   // The search is given the raw wildcard string from the registry, not the compiled
			   // Filter regex.
			   String filter=Registry.GetString("Filter", "*");

			   DatabaseDocument=DatabaseWrapper.Search(filter);

			   if (DatabaseDocument != null)
				   {
				   SearchResultFullCount=DatabaseDocument.DocumentElement.GetAttributeInt("FullCount");
				   SearchResultCount=DatabaseDocument.DocumentElement.GetAttributeInt("Count");
				   }
			   }
		   }



	   public override void FindInFile(Url url, FindAndReplaceContext context)
		   {
		   // Opening first ensures the grid rows exist before FindAll walks them.
		   Open(url);
		   GridView.FindAll(url, context);
		   }

      protected override void LoadSettings()
	      {
	      base.LoadSettings();
	      }

	   protected override void SaveSettings()
		   {
		   base.SaveSettings();
		   // Persists the column layout under "Columns"; OnOpened reads it back with
		   // GridView.LoadSettings.
		   GridView.SaveSettings(Registry, "Columns");
		   }

	   //   Properties

      public Boolean OwnsDatabaseWrapper
	      {
	      set { mOwnsDatabaseWrapper=value; }
	      get { return mOwnsDatabaseWrapper; }
	      }

	   public IDatabaseWrapper DatabaseWrapper
		   {
		   set { mDatabaseWrapper=value; }
		   get { return mDatabaseWrapper; }
		   }

	   public XmlDocument DatabaseDocument
		   {
		   get { return mDatabaseDocument; }
		   set { mDatabaseDocument=value; }
		   }

	   public String SearchResultMessage
		   {
		   get { return mSearchResultMessage; }
		   set { mSearchResultMessage=value; }
			}

	   public Int32 SearchResultFullCount
		   {
		   get { return mSearchResultFullCount; }
		   set { mSearchResultFullCount=value; }
			}

	   public Int32 SearchResultCount
		   {
		   get { return mSearchResultCount; }
		   set { mSearchResultCount=value; }
			}

	   public Boolean MarkDeleted
		   {
		   get { return mMarkDeleted; }
		   set { mMarkDeleted=value; }
		   }

	   public Boolean CanPaste
		   {
		   get { return mCanPaste; }
		   set { mCanPaste=value; }
			}
	   public Boolean CanDelete
		   {
		   get { return mCanDelete; }
		   set { mCanDelete=value; }
			}
	   public Boolean CanAdd
		   {
		   get { return mCanAdd; }
		   set { mCanAdd=value; }
			}
      
	   public XmlDocument Document
		   {
		   set { mDocument=value; }
		   get { return mDocument; }
		   }

      public virtual XmlNode RootElement
	      {
	      get { return mDocument == null ? null : mDocument.DocumentElement; }
	      }

	   /// <summary>
	   /// Prefers the database search result and falls back to the loaded document; it is null when
	   /// neither exists.
	   /// </summary>
	   public virtual XmlNode RootDataElement
		   {
		   get 
			   {
			   return DatabaseDocument != null ? DatabaseDocument.DocumentElement : RootElement;
			   }
		   }

      public GridViewPaneView GridView
	      {
	      get { return mPaneView; }
	      protected set { mPaneView=value; }
	      }

      public Int32 Loading
	      {
	      get { return mLoading; }
	      protected set { mLoading=value; }
	      }

      public List<Object> Rows
	      {
	      get { return mRows; }
	      }

      public Regex Filter
	      {
	      get { return mFilter; }
	      protected set { mFilter=value; }
	      }

      public virtual Boolean CanRunProperties
	      {
	      get { return false; }
	      }

      /// <summary>
      /// When true, row indexes refer to positions in mRows; when false, to the positions of
      /// non-whitespace children under RootDataElement.
      /// </summary>
      public virtual Boolean UseRowNodes
	      {
	      get { return false; }
	      }

      public override String RegistryRoot
	      {
	      get { return "GridViewEditor"; }
	      }

      public override void EndEditing()
	      {
	      // Commits a pending cell edit so its value reaches the node before a save; ValidateInput
	      // relies on this.
	      GridView.EndEdit(DataGridViewDataErrorContexts.Commit);
	      }

      public override IFindAndReplaceable GetFindAndReplaceable()
	      {
	      return GridView;
	      }
      /// <summary>
      /// Creates the single grid instance. When panes are unavailable it is added straight to the
      /// editor body at child index 0, the front of the z-order. Otherwise NewPaneView returns this
      /// same instance for the pane named "_MainView".
      /// </summary>
      public override void Init()
	      {
         base.Init();

         mPaneView=CreateGridView();
         mPaneView.Dock=DockStyle.Fill;
	      mPaneView.Visible = true;
         mPaneView.CutNodeImage=ExternalImageManager.Shared.GetImage(new Url("resources:Images/CutNode.bmp"));
         mPaneView.CutNodeAltImage=ExternalImageManager.Shared.GetImage(new Url("resources:Images/CutNodeAlt.bmp"));

         if (!CanUsePanes)
            {
	         EditorBody.Controls.Add(mPaneView);
	         EditorBody.Controls.SetChildIndex(mPaneView, 0);
            }

	      mPaneView.ContextMenuStrip=Command.NewContextMenuStrip(this);
	      BuildContextMenu(mPaneView.ContextMenuStrip);
	      }

      protected override IPaneView NewPaneView(Pane pane)
	      {
	      if (pane.Name == "_MainView")
		      {
		      return mPaneView;
		      }
	      else
		      {
	         return base.NewPaneView(pane);
		      }
	      }

      public override void SelectPrimary()
	      {
	      mPaneView.SelectPrimary();
	      }

      public override IResponder GetFirstResponder()
	      {
	      return CommandRouter.GetCurrentResponder(this, mPaneView);
	      }

	   protected override SaveLinkedDocumentAction CheckSaveLinkedDocument()
		   {
		   return CheckSaveLinkedDocument(Document.DocumentElement);
		   }

	   protected override Boolean IsLinkedDocument()
		   {
		   return IsLinkedDocument(Document.DocumentElement);
		   }

      public override IPropertyHolder SelectionAsPropertyHolder
	      {
	      get { return GridView.Selection; }
	      }

      /// <summary>
      /// The selection at the start of an operation is stored as the one to restore after undo, so
      /// undoing returns the user to where the edit began.
      /// </summary>
      public override Operation StartOperation(String name)
	      {
	      Operation op=base.StartOperation(name);
	      op.SelectionAfterUndo=GridView.Selection.Duplicate();
	      return op;
	      }

      public override void OnAfterDoOperation(Operation op)
	      {
	      base.OnAfterDoOperation(op);

	      if (op.SelectionAfterDo != null)
		      {
		      GridView.Selection=(op.SelectionAfterDo as Selection).Duplicate();
		      }

         // Row styles are reapplied because the operation may have changed a row's Deleted
         // attribute.
         LoadRowStyles();
	      }

      public override void OnAfterUndoOperation(Operation op)
	      {
	      base.OnAfterUndoOperation(op);
	      
	      if (op.SelectionAfterUndo != null)
		      {
		      GridView.Selection=(op.SelectionAfterUndo as Selection).Duplicate();
		      }

         LoadRowStyles();
	      }

      /// <summary>
      /// Adds one PropertyChange per selected row, each with a selection of just that row, so the
      /// bag is applied to each row separately.
      /// </summary>
      public override void AddPropertyBagChanges(Operation op, PropertyBag bag)
	      {
	      foreach (XmlNode node in GridView.Selection.Rows)
		      {
		      Selection sel=new Selection(GridView, node);
		      op.AddChange(new PropertyChange(sel, bag));
		      }
	      }

	   /// <summary>
	   /// Accepts two path forms: "attribute/…/name" addresses a node under RootDataElement, and
	   /// "row/index/attribute/…/name" addresses a node inside a row. The segments between the
	   /// prefix and the last one form the element path. For example, "row/3/attribute/Info/Name"
	   /// gives index 3, root path "Info" and attribute "Name".
	   /// </summary>
	   public override void SetProperty(PropertyPath path, Object value)
		   {
		   if (path.TryGetAt(0) == "attribute")
			   {
			   String attribute=path.Last;
			   PropertyPath subpath=path.Subpath(1, path.Count-2);
			   // CreateSimplePath is used rather than a lookup so that missing intermediate
			   // elements exist before the value is written.
			   XmlNode root=RootDataElement.CreateSimplePath(subpath);
			   SetColumn(root, attribute, value.ToString());
			   GridView.SetPath(path, value);
			   }
		   else if (path.TryGetAt(0) == "row")
			   {
			   // Int32.Parse throws a FormatException when the segment after "row" is not a
			   // number.
			   Int32 index=Int32.Parse(path.TryGetAt(1));
			   PropertyPath subpath=path.Subpath(2, path.Count-2);
			   if (subpath.TryGetAt(0) == "attribute")
				   {
               if (value is String)
                  {
                  // String values are trimmed before storing; other value types pass through
                  // unchanged.
                  value = value.ToString().Trim();
                  }
				   String attribute=subpath.Last;
				   PropertyPath rootpath=subpath.Subpath(1, subpath.Count-2);
				   Object result=SetRowColumn(index, attribute, rootpath, value);
				   // The grid receives the display value that SetRowColumn reads back, not the raw
				   // input.
				   GridView.SetPath(path, result);
				   return;
				   }
			   }
		   // Reached for any other first segment, and for row paths whose remainder does not start
		   // with "attribute".
		   throw new ArgumentException(S.Get("SetProperty:Unsupported property path type ")+path);
		   }

	   /// <summary>
	   /// With UseRowNodes the row node is used directly and rootpath is ignored. Otherwise the
	   /// indexed child is taken and the path under it is created if missing. A null value is
	   /// passed on as null, which makes SetColumn remove a child-node column.
	   /// </summary>
	   protected virtual Object SetRowColumn(Int32 index, String attribute, PropertyPath rootpath, Object value)
		   {
         XmlNode root=null;

         if (UseRowNodes)
            {
            root=(XmlNode)GetNodeAt(index);
            }
         else
            {
            root=RootDataElement.GetNonWhiteChildAt(index);
            root=root.CreateSimplePath(rootpath);
            }

		   if (value != null)
			   {
			   SetColumn(root, attribute, value.ToString());
			   }
		   else
			   {
			   SetColumn(root, attribute, null);
			   }

		   return GetDisplayColumn(root, attribute);
		   }

	   /// <summary>
	   /// The read-only twin of SetProperty: LookupSimplePath creates nothing, and a missing node
	   /// or a null value gives defValue. Unrecognised paths go to the base class instead of
	   /// throwing.
	   /// </summary>
	   public override Object TryGetProperty(PropertyPath path, Object defValue)
		   {
		   if (path.TryGetAt(0) == "attribute")
			   {
			   String attribute=path.Last;
			   PropertyPath subpath=path.Subpath(1, path.Count-2);
			   XmlNode root=RootDataElement.LookupSimplePath(subpath);
			   if (root == null) return defValue;
			   Object ret=GetColumn(root, attribute);
			   return ret != null ? ret : defValue;
			   }
		   else if (path.TryGetAt(0) == "row")
			   {
			   Int32 index=Int32.Parse(path.TryGetAt(1));
			   PropertyPath subpath=path.Subpath(2, path.Count-2);
			   if (subpath.TryGetAt(0) == "attribute")
				   {
				   String attribute=subpath.Last;
				   PropertyPath rootpath=subpath.Subpath(1, subpath.Count-2);
				   Object result=GetRowColumn(index, attribute, rootpath);
				   return result != null ? result : defValue;
				   }
			   }
		   return base.TryGetProperty(path, defValue);
		   }

	   protected virtual Object GetRowColumn(Int32 index, String attribute, PropertyPath rootpath)
		   {
         XmlNode node=null;

         if (UseRowNodes)
            {
            node=(XmlNode)GetNodeAt(index);
            }
			else
			   {
			   // Each null check returns null, which TryGetProperty turns into its default value.
			   node=RootDataElement.GetNonWhiteChildAt(index);
			   if (node == null) return null;
			   node=node.LookupSimplePath(rootpath);
			   if (node == null) return null;
			   }

		   return GetColumn(node, attribute);
		   }

      /// <summary>
      /// Both grid counters are raised while the row is created and filled so the grid can tell
      /// these cell writes apart from user edits. The finally block keeps them balanced if loading
      /// a node throws. An index of -1 appends.
      /// </summary>
      public virtual void AddRow(XmlNode node, Int32 index=-1)
	      {
	      GridView.DisableOperations++;
         GridView.InSetSelection++;
	      try
		      {
            DataGridViewRow row=SpawnNewRow(index);

            row.HeaderCell=CreateHeaderCell();
		      row.Tag=node;
            // The node is held both in Tag, which ReloadColumn and LoadRowStyles read, and in the
            // hidden SourceNode column, which must already exist from LoadSystemColumns or this
            // lookup throws.
            row.Cells["SourceNode"].Value=node;

            mRows.Add(node);

		      LoadNode(node, row);
			   }
		   finally
			   {
		      GridView.DisableOperations--;
            GridView.InSetSelection--;
			   }
	      }

      public virtual void RemoveRow(Int32 displayIndex)
	      {
         GridView.Rows.RemoveAt(displayIndex);
	      }
	      
      /// <summary>
      /// Rows.Insert returns nothing, so the requested index is used as given, while Rows.Add
      /// returns the index of the appended row.
      /// </summary>
      protected virtual DataGridViewRow SpawnNewRow(Int32 index)
         {
         Int32 rowIndex = index;

         if (index > -1)
            {
            GridView.Rows.Insert(index, 1);
            }
         else
            {
            rowIndex = GridView.Rows.Add();
            }

         return GridView.Rows[rowIndex];
         }

      // loading

      protected virtual void LoadData()
	      {
	      try
		      {
		      mLoading++;

            mRows.Clear();
		      GridView.Rows.Clear();

            if (RootDataElement != null)
               {
               this.LoadData(RootDataElement);
               }

            if (Document == null)
               {
               LoadEmptyNote();
               }
            else
               {
               ResetEmptyNote();
               }
		      }
	      finally
		      {
		      mLoading--;
		      }
	      }

      /// <summary>
      /// Only direct element children accepted by IsRow become rows; text, whitespace and comments
      /// are skipped, and nothing deeper is visited.
      /// </summary>
      protected virtual void LoadData(XmlNode root)
	      {
	      foreach (XmlNode node in root.ChildNodes)
		      {
		      if (node.NodeType == XmlNodeType.Element)
			      {
			      if (IsRow(node))
				      {
                  this.AddRow(node);
				      }
			      }
		      }
	      }

      protected virtual void LoadNode(XmlNode node, DataGridViewRow row)
	      {
	      foreach (DataGridViewColumn column in GridView.Columns)
		      {
		      // Index 0 is the hidden SourceNode column, which OnOpened adds first and AddRow
		      // fills with the node itself.
		      if (column.Index != 0)
			      {
               Object value=GetDisplayColumn(node, column.Name);
               row.Cells[column.Name].Value=value;
			      }
		      }  
	      }

	   /// <summary>
	   /// Refreshes one column from each row's node, for example after a change that affects how
	   /// that column is displayed. EndLoad runs in finally so a failing row cannot leave the grid
	   /// in load mode.
	   /// </summary>
	   public virtual void ReloadColumn(String name)
			{
         try
            {
				GridView.BeginLoad();

            foreach (DataGridViewRow row in GridView.Rows)
               {
               XmlNode node=row.Tag as XmlNode;
				   Object value=GetDisplayColumn(node, name);
               row.Cells[name].Value=value;
               }
            }
			finally
			   {
				GridView.EndLoad();
				}
			}

	   protected void LoadSystemColumns(GridViewPaneView view)
		   {           
		   DataGridViewTextBoxColumn c=new DataGridViewTextBoxColumn();

		   c.Name="SourceNode";
		   c.Visible=false;

		   c.CellTemplate=new DataGridViewTextBoxCell();
		   // Typing the cell as XmlNode lets the hidden column hold the row's node object.
		   c.CellTemplate.ValueType=typeof(System.Xml.XmlNode);

			view.Columns.Add(c);
		   }

	   protected void LoadFillerColumn(GridViewPaneView view)
		   {           
		   view.AddFillerColumn();
		   }

      /// <summary>
      /// For each unique-key column, renames the node until no element under RootDataElement
      /// already has that value. For example, if Name="Item" exists, the loop tries "Copy of Item",
      /// then "Copy (1) of Item", "Copy (2) of Item" and so on. A missing or empty value uses the
      /// prefix "New" and always enters the loop, giving "Copy of New" first. The attribute is
      /// written only when the loop ran.
      /// </summary>
      protected virtual void MakeUnique(XmlNode node)
	      {
	      foreach (String col in GridView.UniqueKeyColumns)
		      {
		      String unique=node.GetAttributeString(col, null);
		      String prefix=!String.IsNullOrEmpty(unique) ? unique : "New";
		      Int32 copyIndex=0;

    		   while (String.IsNullOrEmpty(unique) || RootDataElement.LookupChildWithAttribute("*", col, unique) != null)
			      {
		         if (copyIndex == 0)
			         {
			         unique=String.Format(S.Get("Copy of {0}"), prefix);
			         }
		         else
			         {
			         unique=String.Format(S.Get("Copy ({0}) of {1}"), copyIndex, prefix);
			         }
		         copyIndex++;
			      }

            if (copyIndex > 0)
               {
               node.SetAttribute(col, unique);
               }
		      }
		   }

	   protected override void OnClosed(EventArgs e)
		   {
		   // Clears the find-in-files controller's reference when it points at this grid, so it
		   // does not keep targeting a closed editor.
		   if (GridView == TELTATRO.AppKit.Application.Shared.PrimaryMdiEditor.FindReplaceInFilesController.CurrentFindAndReplaceable)
			   {
			   TELTATRO.AppKit.Application.Shared.PrimaryMdiEditor.FindReplaceInFilesController.CurrentFindAndReplaceable=null;
			   }
		   base.OnClosed(e);
		   }
				    	  
	   public override Boolean Opens(String openAs)
		   {
			// A "find-replace" open is accepted when either kind of find is supported.
			if (openAs != null && openAs.Equals("find-replace"))
			   {
				return SupportsFind || SupportsFindInFiles;
				}
			return base.Opens(openAs);
			}

      /// <summary>
      /// Runs in a fixed order: connect the wrapper, rebuild the columns with the system column
      /// first so it gets index 0, load the rows, sort by the first unique key, then apply saved
      /// column settings, which may override that layout. The counters are restored in finally, and
      /// the initial selection is made only after they drop back.
      /// </summary>
      protected override void OnOpened()
	      {
	      base.OnOpened();

	      if (DatabaseWrapper != null)
		      {
		      DatabaseWrapper.Connect();
		      }

		   try
			   {
            mLoading++;
            GridView.DisableOperations++;
			   GridView.Rows.Clear();
		      GridView.Columns.Clear();
			   mRows.Clear();

			   GridView.SuspendLayout();

		      LoadSystemColumns(GridView);
		      LoadColumns(GridView);

			   SearchAndLoad();

			   GridView.ResumeLayout();

		      if (GridView.UniqueKeyColumns.Count > 0)
			      {
			      String key=GridView.UniqueKeyColumns[0];
			      DataGridViewColumn column=GridView.Columns[key];

				   GridView.Sort(column, ListSortDirection.Ascending);
			      }

			   GridView.LoadSettings(Registry, "Columns");
			   GridView.StretchColumns();

			   LoadRowStyles();
			   SortOnOpened();

			   CommandRouter.HookupControls(this);
			   }
		   finally
			   {
			   GridView.DisableOperations--;
            mLoading--;
			   }

		   if (GridView.Rows.Count > 0)
			   {
			   // A non-string URL tag carries a find result to highlight; otherwise the first row
			   // is selected.
			   if (CurrentUrl != null && CurrentUrl.Tag != null && !(CurrentUrl.Tag is String))
				   {
					SelectFromUrl(CurrentUrl);
					}
				else
				   {
               GridView.Selection=new Selection(GridView);
					GridView.Rows[0].Selected=true;
					}
				}
	      }

		protected override void OnReopened(IUrl url)
			{
			base.OnReopened(url);

			if (GridView.Rows.Count > 0)
				{
				// Without a usable tag, a reopen keeps whatever selection the grid already has.
				if (url != null && url.Tag != null && !(url.Tag is String))
					{
					SelectFromUrl(url);
					}
				}
		   }

	   protected virtual void SelectFromUrl(IUrl url)
		   {
		   // Only FindSelection tags are handled; any other tag leaves the selection unchanged.
		   if (url.Tag is FindSelection)
			   {
			   FindSelection sel=url.Tag as FindSelection;

			   DataGridViewCell cell=GridView.CellFromSelection(sel);

			   GridView.HighlightFindSelection(cell, sel);
			   return;
			   }
			}

	   /// <summary>
	   /// Does nothing unless MarkDeleted is set. Otherwise each row gets a fresh style, which also
	   /// clears earlier marking, and rows whose node has Deleted="true" are shown red in italic
	   /// strikeout.
	   /// </summary>
	   protected virtual void LoadRowStyles()
		   {
		   if (!MarkDeleted) return;
		   foreach (DataGridViewRow row in GridView.Rows)
			   {
			   row.DefaultCellStyle=new DataGridViewCellStyle();
			   if ((row.Tag as XmlNode).GetAttributeBool("Deleted", false))
				   {
				   row.DefaultCellStyle.ForeColor=Color.Red;
			      row.DefaultCellStyle.Font=mDeletedFont ?? (mDeletedFont=new Font(Font, FontStyle.Italic | FontStyle.Strikeout));
				   }
				}
		   }

	   protected virtual void SortOnOpened()
		   {
		   }

      protected override void Open1(IUrl url)
	      {
	      // A wrapper passed as the URL tag is borrowed rather than owned, and no file is read.
	      if (url.Tag is IDatabaseWrapper)
		      {
		      DatabaseWrapper=url.Tag as IDatabaseWrapper;
		      OwnsDatabaseWrapper=false;
		      }
	      else
		      {
	         XmlDocument d=new XmlDocument();
            // With no resolver, external resources referenced by the file are not fetched during
            // Load.
            d.XmlResolver=null;
            d.Load(url);
		      mDocument=d;
		      }
	      }

      /// <summary>
      /// The fragment is created from the document that owns the rows so its nodes can be inserted
      /// there. InnerXml throws an XmlException on malformed source. Only top-level elements go
      /// through MakeUnique.
      /// </summary>
      public XmlDocumentFragment Parse(String src)
	      {
		   XmlDocumentFragment fragment=RootDataElement.OwnerDocument.CreateDocumentFragment();
		   fragment.InnerXml=src;
   		
	      foreach (XmlNode child in fragment.ChildNodes)
		      {
		      if (child.NodeType == XmlNodeType.Element)
			      {
			      MakeUnique(child);
			      }
		      }                

		   return fragment;
		   }

      public override MemoryStream SaveToMemory(IUrl url)
	      {
	      // Always writes mDocument as UTF-8; a database result document is saved through SaveTo's
	      // upload path instead.
	      return XmlDocumentWrapper.SaveToMemory(mDocument, Encoding.UTF8);
	      }

	   protected override void OnSaved()
	      {
			base.OnSaved();
			// After a save to the database, the search is rerun so the grid shows the stored
			// state.
			if (DatabaseWrapper != null)
				{
				SearchAndLoad();
				}
	      }

	   /// <summary>
	   /// With a wrapper and a search result, uploads on a background worker under a progress
	   /// dialog and ignores url. The flag makes a save started during the upload return false, and
	   /// finally resets it even if Run throws. The operation history is then cleared whatever the
	   /// dialog result, and only a Cancel reports failure.
	   /// </summary>
	   public override Boolean SaveTo(IUrl url)
		   {
		   if (DatabaseWrapper != null && DatabaseDocument != null)
			   {
            if (mWithinUpload) return false;

			   using (ThreadProgressDialog tpd=new ThreadProgressDialog())
				   {
				   using (UploadBackgroundWorker bw=new UploadBackgroundWorker(tpd.ExecContext, DatabaseWrapper, DatabaseDocument))
					   {
					   tpd.BackgroundWorker=bw;

                  mWithinUpload = true;

                  DialogResult result;

                  try
                     {
                     result = tpd.Run(this);
                     }
                  finally
                     {
                     mWithinUpload = false;
                     }

				      OperationManager.Clear();

				      return result != DialogResult.Cancel;
					   }
				   }
			   }
		   else
			   {
				return base.SaveTo(url);
				}
		   }

      protected override Boolean ValidateInput()
	      {
	      EndEditing();
	      return true;
	      }

      protected virtual CustomDataGridViewRowHeaderCell CreateHeaderCell()
	      {
	      return new CustomDataGridViewRowHeaderCell();
	      }

      protected override void BuildStandardToolStripItems(ToolStrip strip)
	      {
	      // The type label and the edit commands are placed on the toolbar only when no menu strip
	      // is used.
	      if (!CanUseMenuStrip && TypeLabel != null)
		      {
		      Command.AddLabelTo(strip, TypeLabel);
		      }

         if (EnableInfoBar)
            {
            (new ViewToggleShowInfoBarCommand()).AddTo(this, strip);
            }

	      if (!CanUseMenuStrip)
		      {
            if (EnableInfoBar)
               {
               Command.AddSeparatorTo(strip);
               }

		      (new EditNewCommand()).AddTo(this, strip);
		      Command.AddSeparatorTo(strip);
		      if (CanDelete)
			      {
			      (new EditCutCommand()).AddTo(this, strip);
			      }
		      if (CanPaste)
			      {
			      (new EditCopyCommand()).AddTo(this, strip);
			      }
		      if (CanPaste)
			      {
			      (new EditPasteCommand()).AddTo(this, strip);
			      }
		      if (CanDelete)
			      {
			      (new EditDeleteCommand()).AddTo(this, strip);
			      }
		      }
	      }

      /// <summary>
      /// Called once from Init on the grid's context menu; the Can* flags decide which edit
      /// commands appear.
      /// </summary>
      protected virtual void BuildContextMenu(ToolStrip strip)    
	      {
         if (EnableInfoBar)
            {
            (new ViewToggleShowInfoBarCommand()).AddTo(this, strip);
            Command.AddSeparatorTo(strip);
            }

	      if (CanAdd)
		      {
		      (new EditNewCommand()).AddTo(this, strip);
		      Command.AddSeparatorTo(strip);
		      }
	      if (CanDelete)
		      {
		      (new EditCutCommand()).AddTo(this, strip);
		      }
	      if (CanPaste)
		      {
		      (new EditCopyCommand()).AddTo(this, strip);
		      }
	      if (CanPaste)
		      {
		      (new EditPasteCommand()).AddTo(this, strip);
		      }
	      if (CanDelete)
		      {
		      (new EditDeleteCommand()).AddTo(this, strip);
		      }
	      if (CanRunProperties)
		      {
		      Command.AddSeparatorTo(strip);
		      (new EditPropertiesCommand()).AddTo(this, strip);
		      }
	      }

	   public virtual String ClipboardFormat
		   {
		   // Uses the runtime type's full name, so each subclass gets its own clipboard format.
		   get { return GetType().ToString(); }
		   }

      protected virtual GridViewPaneView CreateGridView()
	      {
	      return new GridViewPaneView();
	      }

	   public virtual String CreateNewItemSource()
		   {
		   return "<item Name='NewItem' Comment='' Type='a' Color='' />";
		   }

	   public virtual String CreateNewItemSource(Object param)
		   {
		   return CreateNewItemSource();
		   }

	   public virtual Object GetDisplayColumn(XmlNode root, String attribute)
		   {
		   return GetColumn(root, attribute);
		   }

	   public virtual Boolean IsChildNodeAttribute(XmlNode root, String attribute)
		   {
		   return false;
		   }

	   /// <summary>
	   /// Checks in this order: the name "InnerText", then a child element for which
	   /// IsChildNodeAttribute returns true, then a plain attribute. A missing child or attribute
	   /// yields null.
	   /// </summary>
	   public virtual Object GetColumn(XmlNode root, String attribute)
		   {
		   if (attribute == "InnerText")
			   {
			   return root.InnerText;
			   }
		   if (IsChildNodeAttribute(root, attribute))
			   {
			   XmlNode node=root.LookupChild(attribute);
			   if (node == null) return null;
			   return node.InnerText;
			   }
		   else
			   {
			   return root.GetAttributeString(attribute, null);
			   }
		   }

	   /// <summary>
	   /// A column's Tag holds the property name it shows. The first column whose tag matches wins,
	   /// and an unmatched name is returned unchanged.
	   /// </summary>
	   public virtual String MapPropertyToColumn(String prop)
		   {
		   foreach (DataGridViewColumn c in GridView.Columns)
			   {
			   if (c.Tag is String && Value.EqualStringValue(prop, c.Tag as String))
				   {
				   return c.Name;
				   }
			   }
		   return prop;
		   }

	   public virtual String MapColumnToProperty(String col)
		   {
		   DataGridViewColumn c=GridView.Columns[col];
		   if (c.Tag is String)
			   {
			   return c.Tag as String;
			   }
		   return col;
		   }

	   public virtual Int32 GetRowIndex(XmlNode node)
		   {
         // The two modes must agree with GetNodeAt so that an index read from one resolves to the
         // same node in the other.
         if (UseRowNodes)
            {
            return mRows.IndexOf(node);
            }
         else
            {
            return node.GetChildIndex();
            }
		   }

	   public virtual Object GetNodeAt(Int32 index)
		   {
         if (UseRowNodes)
            {
            return mRows[index];
            }
         else
            {
			   return RootDataElement.GetNonWhiteChildAt(index);
			   }
		   }

	   public virtual Boolean IsRow(XmlNode root)
		   {
		   return true;
		   }

      protected virtual void LoadColumns(GridViewPaneView view)
	      {
	      }

	   /// <summary>
	   /// For child-node columns, a null value removes the child if present, while any other value
	   /// creates the child when missing and sets its text. Otherwise "InnerText" replaces the
	   /// element's content and any other name is set as an attribute.
	   /// </summary>
	   public virtual void SetColumn(XmlNode root, String attribute, String value)
		   {
		   if (IsChildNodeAttribute(root, attribute))
			   {
			   if (value == null)
				   {
				   XmlNode node=root.LookupChild(attribute);
				   if (node == null) return;
				   node.ParentNode.RemoveChild(node);
				   return;
				   }
			   root.AcquireChild(attribute).InnerText=value;
			   }
		   else
			   {
			   if (attribute == "InnerText")
				   {
				   root.InnerText=value;
				   return;
				   }
			   root.SetAttribute(attribute, value);
			   }
		   }
   
	   public virtual Dialog CreatePropertiesDialog()
		   {
		   return null;
		   }

	   public virtual void OnAfterNewAdded(CommandContext cc)
		   {
		   }    

      protected virtual void LoadFilters(DialogItemList filters)
	      {
	      DialogItem all=new DialogItem("*", S.Get("All (*)"));
	      filters.Add(all);
	      }
  
      public virtual void OnCellFormatting(DataGridViewCellFormattingEventArgs e)
	      {
	      }

	   /// <summary>
	   /// The properties dialog is built over a LazyPropertyBag of the current selection. If a
	   /// column was double-clicked and the dialog has a page with that name, the dialog opens on
	   /// it. The column is cleared afterwards so the next open starts on the default page, and the
	   /// using block disposes the dialog after Run.
	   /// </summary>
	   protected virtual Boolean OnEditPropertiesCommand(CommandContext cc)
		   {
		   if (cc.InUpdate)
			   {
			   cc.Enabled=CanRunProperties;
			   return true;
			   }
			Dialog dlg=CreatePropertiesDialog();
			PropertiesDialog pd=dlg as PropertiesDialog;
			dlg.PropertyBag=new LazyPropertyBag(GridView.Selection);
			dlg.Caller=GridView;
			dlg.OnAcceptOperationOriginator=this;
			if (pd != null)
				{
				if (GridView.DoubleClickedColumn != null)
					{
					if (pd.FindPage(GridView.DoubleClickedColumn) != null)
						{
						pd.SelectPage(GridView.DoubleClickedColumn);
						}
					}
				GridView.DoubleClickedColumn=null;
				}
			using (dlg)
				{
				dlg.Run(GridView);
				}
			return true;
		   }

	   /// <summary>
	   /// The update pass lists the built-in filters from LoadFilters, followed by the recently
	   /// used ones. Running it asks about unsaved changes first: Yes saves and aborts if the save
	   /// fails, No discards by zeroing Modified, and Cancel aborts.
	   /// </summary>
	   protected virtual Boolean OnViewSearchFilterCommand(CommandContext cc)
		   {
		   if (cc.InUpdate)
			   {
				cc.Enabled=DatabaseDocument != null;
				if (cc.LoadNewItems)
					{
					DialogItemList lst=new DialogItemList();
					LoadFilters(lst);
					cc.Items=lst;

					using (Registry r = new Registry(Registry, "SearchFilters"))
						{
						foreach (String filter in r.GetStringList())
							{
							lst.Add(new DialogItem(filter));
							}
						}
					}
				cc.Value=Registry.GetString("Filter", "*");
				if (cc.Value == null) cc.Value="*";
			   return true;
			   }
		   else
			   {
				String filter=cc.Argument as String;
				if (((Editor)OperationManager.Owner).Modified != 0)
					{
					StringBuilder b=new StringBuilder();
					b.AppendLine(S.Get("You need to save or discard changes before changing the filter."));
					b.AppendLine(S.Get("Select 'Yes' to save changes to database and reload with the new filter."));
					b.AppendLine(S.Get("Select 'No' to discard changes and reload with the new filter"));
	               UA.Format(b.ToString());
	               DialogResult result=UA.ConfirmYesNoCancel();
					if (result == DialogResult.Cancel)
						{
						cc.Aborted=true;
						return true;
						}
					else if (result == DialogResult.Yes)
						{
						if (!Save())
							{
							cc.Aborted=true;
							return true;
							}
						}
					else if (result == DialogResult.No)
						{
						Modified=0;
					    }
					}
				Registry.Set("Filter", filter);
				Filter=StringHelpers.GetRegexFromWildcard(filter);

			   DialogItemList lst=new DialogItemList();
			   LoadFilters(lst);
				// Only custom filters go into the recent list, which puts the choice first and
				// keeps at most ten. For example, recent [a, b, c] with b chosen becomes [b, a,
				// c].
				if (lst.FindItemWithValue(filter) == null)
					{
					using (Registry r = new Registry(Registry, "SearchFilters"))
						{
						StringList filters = r.GetStringList();

						filters.Remove(filter);
						filters.Insert(0, filter);
						filters.TrimToCount(10);

						r.SetList(filters);
						}
					}

				SearchAndLoad();
				SelectPrimary();
			   return true;
				}
		   }

	   /// <summary>
	   /// FullCount 250 and Count 100 give the caption "Found 250 results. Showing 100." in red,
	   /// while equal counts give black. Running the command does nothing.
	   /// </summary>
	   protected virtual Boolean OnViewSearchViewCountCommand(CommandContext cc)
		   {
		   if (cc.InUpdate)
			   {
				cc.Enabled=DatabaseDocument != null;
				if (SearchResultFullCount <= SearchResultCount)
					{
					SearchResultMessage=String.Format(S.Get("Found {0} results."), SearchResultFullCount);
					}
				else
					{
					SearchResultMessage=String.Format(S.Get("Found {0} results. Showing {1}."), SearchResultFullCount, SearchResultCount);
					}

				cc.Caption=SearchResultMessage;

				if (cc.Enabled)
					{
					ToolStripItem c=cc.Sender as ToolStripItem;
					if (c != null)
						{
						if (SearchResultFullCount > SearchResultCount)
							{
							c.ForeColor=Color.Red;
							}
						else
							{
							c.ForeColor=Color.Black;
							}
						}
					}

			   return true;
				}
		   else
			   {
			   return true;
			   }
		   }

      /// <summary>
      /// Commands are dispatched by type; anything not matched goes to the base editor.
      /// </summary>
      public override Boolean OnCommand(CommandContext cc)
	      {
		   if (cc.Command is ViewSearchFilterCommand)
			   {
			   return OnViewSearchFilterCommand(cc);
				}
		   else if (cc.Command is ViewSearchViewCountCommand)
			   {
			   return OnViewSearchViewCountCommand(cc);
				}
	      else if (cc.Command is EditPropertiesCommand)
		      {
		      return OnEditPropertiesCommand(cc);
		      }
		   else if (cc.Command is TELTATRO.SqlKit.FileEmptyDatabaseCommand)
			   {
			   return OnFileEmptyDatabaseCommand(cc);
			   }
	      return base.OnCommand(cc);
	      }
      }
   }

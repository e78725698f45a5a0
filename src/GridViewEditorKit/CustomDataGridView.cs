namespace TELTATRO.GridViewEditorKit
{
   using System;
   using System.Collections.Generic;
   using System.ComponentModel;
   using System.Windows.Forms;

   using TELTATRO.AppKit;
   using TELTATRO.CoreKit;

   /// <summary>
   /// The grid under GridViewPaneView: hands the Copy, Cut, Delete and Paste commands to their
   /// handlers, finds text in its cells, and keeps its column layout in the registry.
   /// </summary>
   public class CustomDataGridView : DataGridView, IFindAndReplaceable
   {
      private bool mSupportsFind;

      public bool SupportsFind
      {
         get { return mSupportsFind; }
         set { mSupportsFind = value; }
      }

      /// <summary>
      /// Setting the current cell keeps the selected rows, as the kit expects; mono's grid would
      /// select the current row alone.
      /// </summary>
      public new DataGridViewCell CurrentCell
      {
         get { return base.CurrentCell; }
         set
         {
            List<int> selected = new List<int>();
            foreach(DataGridViewRow row in SelectedRows) {
               selected.Add(row.Index);
            }
            base.CurrentCell = value;
            foreach(int row in selected) {
               SetSelectedRowCore(row, true);
            }
         }
      }

      /// <summary>
      /// Any command other than the four is left unhandled.
      /// </summary>
      public virtual bool OnCommand(CommandContext cc)
      {
         if(cc.Command is EditCopyCommand) {
            return OnEditCopyCommand(cc);
         }

         if(cc.Command is EditCutCommand) {
            return OnEditCutCommand(cc);
         }

         if(cc.Command is EditDeleteCommand) {
            return OnEditDeleteCommand(cc);
         }

         if(cc.Command is EditPasteCommand) {
            return OnEditPasteCommand(cc);
         }

         return false;
      }

      protected virtual bool OnEditCopyCommand(CommandContext cc)
      {
         return false;
      }

      protected virtual bool OnEditCutCommand(CommandContext cc)
      {
         return false;
      }

      protected virtual bool OnEditDeleteCommand(CommandContext cc)
      {
         return false;
      }

      protected virtual bool OnEditPasteCommand(CommandContext cc)
      {
         return false;
      }

      /// <summary>
      /// Every visible cell whose text holds the find text adds a hit to the context.
      /// </summary>
      public void FindAll(Url url, FindAndReplaceContext context)
      {
         foreach(DataGridViewRow row in Rows) {
            foreach(DataGridViewCell cell in row.Cells) {
               if(cell.Visible && context.Matches(Convert.ToString(cell.Value))) {
                  context.Add(new FindSelection(url, row.Index, cell.OwningColumn.Name, Convert.ToString(cell.Value)));
               }
            }
         }
      }

      public DataGridViewCell CellFromSelection(FindSelection sel)
      {
         if(sel.Row < 0 || sel.Row >= Rows.Count || !Columns.Contains(sel.Column)) {
            return null;
         }
         return Rows[sel.Row].Cells[sel.Column];
      }

      /// <summary>
      /// Makes the cell the current, selected and visible one.
      /// </summary>
      public void HighlightFindSelection(DataGridViewCell cell, FindSelection sel)
      {
         if(cell == null) {
            return;
         }
         ClearSelection();
         CurrentCell = cell;
         FirstDisplayedScrollingRowIndex = cell.RowIndex;
      }

      /// <summary>
      /// A read-only last column that fills the width.
      /// </summary>
      public void AddFillerColumn()
      {
         DataGridViewTextBoxColumn c = new DataGridViewTextBoxColumn();
         c.Name = "Filler";
         c.HeaderText = "";
         c.ReadOnly = true;
         c.SortMode = DataGridViewColumnSortMode.NotSortable;
         c.AutoSizeMode = DataGridViewAutoSizeColumnMode.Fill;
         Columns.Add(c);
      }

      public void BeginLoad()
      {
         SuspendLayout();
      }

      public void EndLoad()
      {
         ResumeLayout();
      }

      /// <summary>
      /// Each column's order, width and visibility, under key.
      /// </summary>
      public void SaveSettings(Registry registry, string key)
      {
         using(Registry r = new Registry(registry, key)) {
            foreach(DataGridViewColumn c in Columns) {
               r.Set(c.Name, c.DisplayIndex + "," + c.Width + "," + c.Visible);
            }
         }
      }

      public void LoadSettings(Registry registry, string key)
      {
         using(Registry r = new Registry(registry, key)) {
            DataGridViewColumn[] byDisplayIndex = new DataGridViewColumn[Columns.Count];
            foreach(DataGridViewColumn c in Columns) {
               string[] parts = r.GetString(c.Name, "").Split(',');
               int displayIndex;
               if(parts.Length != 3 || !int.TryParse(parts[0], out displayIndex) || displayIndex >= Columns.Count) {
                  continue;
               }
               if(c.AutoSizeMode != DataGridViewAutoSizeColumnMode.Fill) {
                  c.Width = int.Parse(parts[1]);
               }
               c.Visible = bool.Parse(parts[2]);
               byDisplayIndex[displayIndex] = c;
            }
            for(int i = 0; i < byDisplayIndex.Length; i++) {
               DataGridViewColumn c = byDisplayIndex[i];
               if(c != null) {
                  c.DisplayIndex = i;
                  // Mono's grid stops a column one place short of a lower index.
                  if(c.DisplayIndex > i && i > 0) {
                     c.DisplayIndex = i - 1;
                  }
               }
            }
         }
      }

      /// <summary>
      /// Sorts again by the sorted column, if any.
      /// </summary>
      public void Resort()
      {
         if(SortedColumn != null) {
            Sort(SortedColumn, SortOrder == SortOrder.Descending ? ListSortDirection.Descending : ListSortDirection.Ascending);
         }
      }
   }
}

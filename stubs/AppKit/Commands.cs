// Stand-in for the host framework TELTATRO.AppKit (commands): a command goes down the responder
// chain until one handles it; menu and tool strip items ask the same chain to update themselves.
namespace TELTATRO.AppKit
{
   using System;
   using System.Windows.Forms;

   public interface IResponder
   {
      bool OnCommand(CommandContext cc);

      IResponder GetNextResponder();
   }

   public interface IResponderController
   {
      IResponder GetFirstResponder();
   }

   /// <summary>
   /// A control whose keys the host routes to commands (Enter opens the selection).
   /// </summary>
   public interface IKeyRouter
   {
   }

   /// <summary>
   /// The command appears in the File menu.
   /// </summary>
   [AttributeUsage(AttributeTargets.Class)]
   public class FileCommandGroupAttribute : Attribute
   {
   }

   public class CommandContext
   {
      private Command mCommand;
      private bool mInUpdate;
      private bool mEnabled = true;
      private bool mChecked;
      private bool mAborted;
      private bool mLoadNewItems;
      private string mCaption;
      private object mArgument;
      private object mValue;
      private object mSender;
      private DialogItemList mItems;

      public CommandContext(Command command, bool inUpdate, object sender)
      {
         mCommand = command;
         mInUpdate = inUpdate;
         mSender = sender;
      }

      public Command Command { get { return mCommand; } }
      public bool InUpdate { get { return mInUpdate; } }
      public object Sender { get { return mSender; } }
      public bool Enabled { get { return mEnabled; } set { mEnabled = value; } }
      public bool Checked { get { return mChecked; } set { mChecked = value; } }
      public bool Aborted { get { return mAborted; } set { mAborted = value; } }
      public bool LoadNewItems { get { return mLoadNewItems; } set { mLoadNewItems = value; } }
      public string Caption { get { return mCaption; } set { mCaption = value; } }
      public object Argument { get { return mArgument; } set { mArgument = value; } }
      public object Value { get { return mValue; } set { mValue = value; } }
      public DialogItemList Items { get { return mItems; } set { mItems = value; } }
   }

   public abstract class Command
   {
      public virtual string MenuTitle { get { return GetType().Name; } }

      public virtual string ToolTipText { get { return MenuTitle; } }

      public virtual bool AutoWaitCursor { get { return false; } }

      public virtual Keys ShortcutKeys { get { return Keys.None; } }

      public virtual string OperationName { get { return MenuTitle.Replace("&", "").TrimEnd('.'); } }

      /// <summary>
      /// A menu item on a menu, a button on a tool strip; a click runs the command in the editor.
      /// </summary>
      public virtual ToolStripItem AddTo(Editor editor, ToolStrip strip)
      {
         ToolStripItem item;
         if(strip is ToolStripDropDown) {
            ToolStripMenuItem mi = new ToolStripMenuItem(MenuTitle);
            mi.ShortcutKeys = ShortcutKeys;
            item = mi;
         } else {
            item = new ToolStripButton(MenuTitle);
         }
         item.ToolTipText = ToolTipText;
         item.Tag = this;
         item.Click += delegate { CommandRouter.Invoke(EditorOrActive(editor), this, null, item); };
         strip.Items.Add(item);
         return item;
      }

      /// <summary>
      /// An item of the main window, made with no editor, runs in the active one.
      /// </summary>
      protected static Editor EditorOrActive(Editor editor)
      {
         return editor ?? Application.Shared.PrimaryMdiEditor.ActiveEditor;
      }

      public static ContextMenuStrip NewContextMenuStrip(Editor editor)
      {
         ContextMenuStrip strip = new ContextMenuStrip();
         strip.Opening += delegate { UpdateItems(editor, strip.Items); };
         return strip;
      }

      public static void AddLabelTo(ToolStrip strip, string label)
      {
         strip.Items.Add(new ToolStripLabel(label));
      }

      public static void AddSeparatorTo(ToolStrip strip)
      {
         strip.Items.Add(new ToolStripSeparator());
      }

      /// <summary>
      /// Each item asks its command's responders whether it is enabled, checked and how it reads.
      /// </summary>
      public static void UpdateItems(Editor editor, ToolStripItemCollection items)
      {
         foreach(ToolStripItem item in items) {
            Command command = item.Tag as Command;
            if(command == null) {
               continue;
            }
            if(editor == null) {
               item.Enabled = false;
               continue;
            }
            CommandContext cc = new CommandContext(command, true, item);
            cc.Enabled = false;
            cc.Caption = command.MenuTitle;
            ToolStripComboBox combo = item as ToolStripComboBox;
            cc.LoadNewItems = combo != null && !combo.DroppedDown;
            CommandRouter.Send(editor, cc);
            item.Enabled = cc.Enabled;
            if(item is ToolStripMenuItem) {
               ((ToolStripMenuItem)item).Checked = cc.Checked;
            }
            if(combo != null) {
               if(cc.Items != null) {
                  combo.Items.Clear();
                  combo.Items.AddRange(cc.Items.ToArray());
               }
               if(!combo.Focused) {
                  DialogItem shown = cc.Items == null ? null : cc.Items.FindItemWithValue(cc.Value as string);
                  combo.Text = shown != null ? shown.Text : Convert.ToString(cc.Value);
               }
            } else {
               item.Text = cc.Caption;
            }
         }
      }
   }

   public class EditUndoCommand : Command
   {
      public override string MenuTitle { get { return "&Undo"; } }
      public override Keys ShortcutKeys { get { return Keys.Control | Keys.Z; } }
   }

   public class EditRedoCommand : Command
   {
      public override string MenuTitle { get { return "&Redo"; } }
      public override Keys ShortcutKeys { get { return Keys.Control | Keys.Y; } }
   }

   public class EditCutCommand : Command
   {
      public override string MenuTitle { get { return "Cu&t"; } }
      public override Keys ShortcutKeys { get { return Keys.Control | Keys.X; } }
   }

   public class EditCopyCommand : Command
   {
      public override string MenuTitle { get { return "&Copy"; } }
      public override Keys ShortcutKeys { get { return Keys.Control | Keys.C; } }
   }

   public class EditPasteCommand : Command
   {
      public override string MenuTitle { get { return "&Paste"; } }
      public override Keys ShortcutKeys { get { return Keys.Control | Keys.V; } }
   }

   public class EditDeleteCommand : Command
   {
      public override string MenuTitle { get { return "&Delete"; } }
      public override Keys ShortcutKeys { get { return Keys.Delete; } }
   }

   public class EditSelectAllCommand : Command
   {
      public override string MenuTitle { get { return "Select &All"; } }
      public override Keys ShortcutKeys { get { return Keys.Control | Keys.A; } }
   }

   public class EditNewCommand : Command
   {
      public override string MenuTitle { get { return "&New"; } }
      public override Keys ShortcutKeys { get { return Keys.Control | Keys.N; } }
   }

   public class EditRenameCommand : Command
   {
      public override string MenuTitle { get { return "Re&name"; } }
      public override Keys ShortcutKeys { get { return Keys.F2; } }
   }

   public class EditPropertiesCommand : Command
   {
      public override string MenuTitle { get { return "P&roperties..."; } }
      public override Keys ShortcutKeys { get { return Keys.Alt | Keys.Enter; } }
   }

   public class ViewOpenSelectionCommand : Command
   {
      public override string MenuTitle { get { return "&Open Selection"; } }
   }

   public class ViewToggleShowInfoBarCommand : Command
   {
      public override string MenuTitle { get { return "Show &Info Bar"; } }
   }

   /// <summary>
   /// A combo box on the tool strip: Items to choose from, Value shown, Argument chosen.
   /// </summary>
   public class ViewSearchFilterCommand : Command
   {
      public override string MenuTitle { get { return "Filter"; } }

      public override ToolStripItem AddTo(Editor editor, ToolStrip strip)
      {
         ToolStripComboBox combo = new ToolStripComboBox();
         combo.Tag = this;
         combo.Width = 160;
         // The user's choice from the list runs with its value; filling the box in UpdateItems runs nothing.
         combo.ComboBox.SelectionChangeCommitted += delegate {
            DialogItem item = combo.SelectedItem as DialogItem;
            if(item != null) {
               CommandRouter.Invoke(EditorOrActive(editor), this, item.Value, combo);
            }
         };
         // Enter, also after a choice with the arrow keys, sends the value of the listed entry whose
         // text is typed, else the typed text.
         combo.KeyDown += delegate(object sender, KeyEventArgs e) {
            if(e.KeyCode == Keys.Enter) {
               object value = combo.Text;
               foreach(DialogItem item in combo.Items) {
                  if(item.Text == combo.Text) {
                     value = item.Value;
                     break;
                  }
               }
               CommandRouter.Invoke(EditorOrActive(editor), this, value, combo);
            }
         };
         strip.Items.Add(combo);
         return combo;
      }
   }

   /// <summary>
   /// A label on the tool strip: its Caption.
   /// </summary>
   public class ViewSearchViewCountCommand : Command
   {
      public override string MenuTitle { get { return ""; } }

      public override ToolStripItem AddTo(Editor editor, ToolStrip strip)
      {
         ToolStripLabel label = new ToolStripLabel();
         label.Tag = this;
         strip.Items.Add(label);
         return label;
      }
   }

   internal class FileSaveCommand : Command
   {
      public override string MenuTitle { get { return "&Save"; } }
      public override Keys ShortcutKeys { get { return Keys.Control | Keys.S; } }
   }
}

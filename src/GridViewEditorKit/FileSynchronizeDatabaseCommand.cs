/*
 * Declares a command in the file command group whose menu title and tooltip come from S.Get. It
 * asks for an automatic wait cursor and holds no behaviour of its own.
 */
namespace TELTATRO.GridViewEditorKit
{
   using System.Windows.Forms;

   using TELTATRO.AppKit;
   using TELTATRO.CoreKit;

   [FileCommandGroup]
   public class FileSynchronizeDatabaseCommand : Command
   {
      public override string MenuTitle { get { return S.Get(14, "Syncronize Database"); } }

      public override bool AutoWaitCursor { get { return true; } }

      public override string ToolTipText { get { return S.Get(15, "Syncronize the database with the local cache"); } }
   }
}

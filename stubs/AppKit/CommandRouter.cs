// Stand-in for the host framework TELTATRO.AppKit (command routing): a command goes from the
// editor's first responder down each next responder until one handles it.
namespace TELTATRO.AppKit
{
   using System;
   using System.Windows.Forms;

   public static class CommandRouter
   {
      private static Control mSavedFocus;

      public static Editor FindEditor(Control control)
      {
         while(control != null && !(control is Editor)) {
            control = control.Parent;
         }
         return control as Editor;
      }

      public static IResponder FindResponder(Control control)
      {
         while(control != null && !(control is IResponder)) {
            control = control.Parent;
         }
         return control as IResponder;
      }

      /// <summary>
      /// The responder that holds the focus inside the editor, else the default view.
      /// </summary>
      public static IResponder GetCurrentResponder(Editor editor, Control defaultView)
      {
         IResponder responder = FindResponder(editor.ActiveControl);
         if(responder == null || responder == editor) {
            responder = defaultView as IResponder;
         }
         return responder ?? editor;
      }

      /// <summary>
      /// Asks the chain; true when a responder handled the command.
      /// </summary>
      public static bool Send(Editor editor, CommandContext cc)
      {
         for(IResponder r = editor.GetFirstResponder(); r != null; r = r.GetNextResponder()) {
            if(r.OnCommand(cc)) {
               return true;
            }
         }
         return false;
      }

      public static bool Invoke(Editor editor, Command command, object argument, object sender)
      {
         if(editor == null) {
            return false;
         }
         CommandContext update = new CommandContext(command, true, sender);
         update.Enabled = false;
         if(!Send(editor, update) || !update.Enabled) {
            return false;
         }
         CommandContext cc = new CommandContext(command, false, sender);
         cc.Argument = argument;
         Cursor cursor = Cursor.Current;
         if(command.AutoWaitCursor) {
            Cursor.Current = Cursors.WaitCursor;
         }
         try {
            return Send(editor, cc) && !cc.Aborted;
         } catch(OperationAppKitException ex) {
            UserAssistent ua = new UserAssistent();
            ua.Format("{0}", ex.Message);
            ua.ReportException();
            return false;
         } finally {
            Cursor.Current = cursor;
            UpdateUI(editor);
         }
      }

      public static bool TryInvoke(Control source, IResponder responder, Command command)
      {
         return Invoke(FindEditor(source), command, null, source);
      }

      public static void UpdateUI(Control control)
      {
         if(Application.Shared.HasPrimaryMdiEditor) {
            Application.Shared.PrimaryMdiEditor.UpdateUI();
         }
      }

      public static void SaveFocus()
      {
         mSavedFocus = null;
         Form form = Form.ActiveForm;
         if(form != null) {
            mSavedFocus = form.ActiveMdiChild != null ? form.ActiveMdiChild.ActiveControl : form.ActiveControl;
         }
      }

      public static void RestoreFocus()
      {
         if(mSavedFocus != null && !mSavedFocus.IsDisposed) {
            mSavedFocus.Focus();
         }
         mSavedFocus = null;
      }

      /// <summary>
      /// A control of the editor that gets the focus updates the host's menus and tool strip.
      /// </summary>
      public static void HookupControls(Editor editor)
      {
         Hookup(editor);
      }

      private static void Hookup(Control control)
      {
         foreach(Control child in control.Controls) {
            child.GotFocus -= OnGotFocus;
            child.GotFocus += OnGotFocus;
            Hookup(child);
         }
      }

      private static void OnGotFocus(object sender, EventArgs e)
      {
         UpdateUI(sender as Control);
      }
   }
}

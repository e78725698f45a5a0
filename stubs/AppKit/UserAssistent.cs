// Stand-in for the host framework TELTATRO.AppKit (messages to the user): message boxes, and one
// hook that a test sets to answer them.
namespace TELTATRO.AppKit
{
   using System;
   using System.Windows.Forms;

   public class UserAssistent
   {
      /// <summary>
      /// When set, answers each message (text, buttons) in place of a message box.
      /// </summary>
      public static Func<string, MessageBoxButtons, DialogResult> Answer;

      private string mMessage = "";

      public void Format(string format, params object[] args)
      {
         mMessage = args.Length == 0 ? format : string.Format(format, args);
      }

      private DialogResult Show(MessageBoxButtons buttons, MessageBoxIcon icon)
      {
         if(Answer != null) {
            return Answer(mMessage, buttons);
         }
         return MessageBox.Show(mMessage, Application.Shared.Title, buttons, icon);
      }

      public void ConfirmOK()
      {
         Show(MessageBoxButtons.OK, MessageBoxIcon.Information);
      }

      public bool ConfirmOKCancel()
      {
         return Show(MessageBoxButtons.OKCancel, MessageBoxIcon.Question) == DialogResult.OK;
      }

      public DialogResult ConfirmYesNoCancel()
      {
         return Show(MessageBoxButtons.YesNoCancel, MessageBoxIcon.Question);
      }

      public void ReportException()
      {
         Show(MessageBoxButtons.OK, MessageBoxIcon.Error);
      }
   }

   public class OperationAppKitException : Exception
   {
      public OperationAppKitException(string message)
         : base(message)
      {
      }
   }
}

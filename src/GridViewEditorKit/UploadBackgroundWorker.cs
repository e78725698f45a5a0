/*
 * Runs one upload through IDatabaseWrapper on the worker's thread, first reporting a status text.
 * An exception from Upload ends OnDoWork, and BackgroundWorker hands it to RunWorkerCompleted as
 * Error.
 */
namespace TELTATRO.GridViewEditorKit
{
   using System;
   using System.ComponentModel;
   using System.Xml;

   /// <summary>
   /// Uploads the document through the wrapper, telling the progress dialog what it does.
   /// </summary>
   public class UploadBackgroundWorker : BackgroundWorker
   {
      private IProgress<string> mExecContext;
      private IDatabaseWrapper mWrapper;
      private XmlDocument mDocument;

      public UploadBackgroundWorker(IProgress<string> execContext, IDatabaseWrapper wrapper, XmlDocument document)
      {
         mExecContext = execContext;
         mWrapper = wrapper;
         mDocument = document;
      }

      protected override void OnDoWork(DoWorkEventArgs e)
      {
         mExecContext.Report(S.Get(25, "Uploading to the database..."));
         mWrapper.Upload(mDocument);
         // DoWork handlers run only after Upload has returned without an exception.
         base.OnDoWork(e);
      }
   }
}

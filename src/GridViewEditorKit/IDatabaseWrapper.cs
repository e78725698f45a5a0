namespace TELTATRO.GridViewEditorKit
{
   using System;
   using System.Xml;

   /// <summary>
   /// The database that a caller hands the editor.
   /// </summary>
   public interface IDatabaseWrapper : IDisposable
   {
      void Connect();

      /// <summary>
      /// The rows whose key matches the wildcard filter, under a root that holds the attributes
      /// FullCount (all matches) and Count (rows returned).
      /// </summary>
      XmlDocument Search(string filter);

      /// <summary>
      /// Writes the edited rows of a search result back.
      /// </summary>
      void Upload(XmlDocument document);

      void Empty();
   }
}

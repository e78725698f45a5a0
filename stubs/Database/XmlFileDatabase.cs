// Stand-in for the database that a caller hands the editor: an IDatabaseWrapper that keeps its
// rows, each with an Id, in an XML file.
namespace ItemsEditor
{
   using System.Collections.Generic;
   using System.Text.RegularExpressions;
   using System.Xml;

   using TELTATRO.CoreKit;
   using TELTATRO.GridViewEditorKit;
   using TELTATRO.XmlKit;

   public class XmlFileDatabase : IDatabaseWrapper
   {
      private string mPath;
      private int mPageSize = 100;

      public XmlFileDatabase(string path)
      {
         mPath = path;
      }

      public int PageSize
      {
         get { return mPageSize; }
         set { mPageSize = value; }
      }

      private XmlDocument Read()
      {
         XmlDocument d = new XmlDocument();
         d.Load(mPath);
         return d;
      }

      private List<XmlElement> Rows(XmlDocument d)
      {
         List<XmlElement> rows = new List<XmlElement>();
         foreach(XmlNode node in d.DocumentElement.ChildNodes) {
            if(node is XmlElement) {
               rows.Add((XmlElement)node);
            }
         }
         return rows;
      }

      public void Connect()
      {
         Read();
      }

      /// <summary>
      /// Copies of the rows whose Name matches the wildcard, at most a page of them.
      /// </summary>
      public XmlDocument Search(string filter)
      {
         XmlDocument d = Read();
         Regex regex = StringHelpers.GetRegexFromWildcard(filter);
         XmlDocument result = new XmlDocument();
         XmlElement root = result.CreateElement(d.DocumentElement.Name);
         result.AppendChild(root);
         int fullCount = 0;
         foreach(XmlElement row in Rows(d)) {
            if(regex.IsMatch(row.GetAttribute("Name"))) {
               if(fullCount++ < mPageSize) {
                  root.AppendChild(result.ImportNode(row, true));
               }
            }
         }
         root.SetAttribute("FullCount", fullCount.ToString());
         root.SetAttribute("Count", root.ChildNodes.Count.ToString());
         return result;
      }

      /// <summary>
      /// Replaces rows by Id, adds rows that have none (or an Id met before in the upload), and
      /// removes rows marked Deleted="True".
      /// </summary>
      public void Upload(XmlDocument document)
      {
         XmlDocument d = Read();
         Dictionary<string, XmlElement> byId = new Dictionary<string, XmlElement>();
         int nextId = 1;
         foreach(XmlElement row in Rows(d)) {
            byId[row.GetAttribute("Id")] = row;
            int id;
            if(int.TryParse(row.GetAttribute("Id"), out id) && id >= nextId) {
               nextId = id + 1;
            }
         }
         HashSet<string> seen = new HashSet<string>();
         foreach(XmlNode node in document.DocumentElement.ChildNodes) {
            XmlElement row = node as XmlElement;
            if(row == null) {
               continue;
            }
            string id = row.GetAttribute("Id");
            XmlElement old = id.Length > 0 && seen.Add(id) && byId.ContainsKey(id) ? byId[id] : null;
            bool deleted = row.GetAttributeBool("Deleted", false);
            if(deleted) {
               if(old != null) {
                  d.DocumentElement.RemoveChild(old);
               }
               continue;
            }
            XmlElement copy = (XmlElement)d.ImportNode(row, true);
            if(old != null) {
               d.DocumentElement.ReplaceChild(copy, old);
            } else {
               copy.SetAttribute("Id", (nextId++).ToString());
               d.DocumentElement.AppendChild(copy);
            }
         }
         d.Save(mPath);
      }

      public void Empty()
      {
         XmlDocument d = Read();
         foreach(XmlElement row in Rows(d)) {
            d.DocumentElement.RemoveChild(row);
         }
         d.Save(mPath);
      }

      public void Dispose()
      {
      }
   }
}

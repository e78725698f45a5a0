// Stand-in for the maker's library TELTATRO.XmlKit. Child indices count the non-whitespace
// children, the same way in every member.
namespace TELTATRO.XmlKit
{
   using System;
   using System.Xml;

   using TELTATRO.CoreKit;

   public enum InsertWhere
   {
      Beneath,
      Last
   }

   public static class XmlNodeWrapper
   {
      private static bool IsWhite(XmlNode node)
      {
         return node.NodeType == XmlNodeType.Whitespace || node.NodeType == XmlNodeType.SignificantWhitespace;
      }

      public static int GetChildIndex(this XmlNode node)
      {
         int index = 0;
         for(XmlNode n = node.PreviousSibling; n != null; n = n.PreviousSibling) {
            if(!IsWhite(n)) {
               index++;
            }
         }
         return index;
      }

      public static XmlNode GetNonWhiteChildAt(this XmlNode parent, int index)
      {
         foreach(XmlNode child in parent.ChildNodes) {
            if(!IsWhite(child) && index-- == 0) {
               return child;
            }
         }
         return null;
      }

      /// <summary>
      /// Both places put the node as the last child of parent.
      /// </summary>
      public static void Insert(XmlNode parent, InsertWhere where, XmlNode node)
      {
         parent.AppendChild(node);
      }

      public static void InsertChildAt(XmlNode parent, int index, XmlNode node)
      {
         XmlNode before = parent.GetNonWhiteChildAt(index);
         if(before != null) {
            parent.InsertBefore(node, before);
         } else {
            parent.AppendChild(node);
         }
      }

      public static string GetAttributeString(this XmlNode node, string name, string defValue)
      {
         XmlAttribute att = node.Attributes == null ? null : node.Attributes[name];
         return att != null ? att.Value : defValue;
      }

      public static int GetAttributeInt(this XmlNode node, string name, int defValue = 0)
      {
         int value;
         return int.TryParse(node.GetAttributeString(name, null), out value) ? value : defValue;
      }

      public static bool GetAttributeBool(this XmlNode node, string name, bool defValue)
      {
         bool value;
         return bool.TryParse(node.GetAttributeString(name, null), out value) ? value : defValue;
      }

      /// <summary>
      /// A null value removes the attribute.
      /// </summary>
      public static void SetAttribute(this XmlNode node, string name, string value)
      {
         XmlElement element = (XmlElement)node;
         if(value == null) {
            element.RemoveAttribute(name);
         } else {
            element.SetAttribute(name, value);
         }
      }

      public static XmlNode LookupChild(this XmlNode node, string name)
      {
         foreach(XmlNode child in node.ChildNodes) {
            if(child.NodeType == XmlNodeType.Element && child.Name == name) {
               return child;
            }
         }
         return null;
      }

      public static XmlNode AcquireChild(this XmlNode node, string name)
      {
         XmlNode child = node.LookupChild(name);
         if(child == null) {
            child = node.AppendChild(node.OwnerDocument.CreateElement(name));
         }
         return child;
      }

      /// <summary>
      /// The element name "*" matches any element.
      /// </summary>
      public static XmlNode LookupChildWithAttribute(this XmlNode node, string element, string name, string value)
      {
         foreach(XmlNode child in node.ChildNodes) {
            if(child.NodeType == XmlNodeType.Element && (element == "*" || child.Name == element) && child.GetAttributeString(name, null) == value) {
               return child;
            }
         }
         return null;
      }

      public static XmlNode LookupSimplePath(this XmlNode node, PropertyPath path)
      {
         for(int i = 0; i < path.Count && node != null; i++) {
            node = node.LookupChild(path[i]);
         }
         return node;
      }

      public static XmlNode CreateSimplePath(this XmlNode node, PropertyPath path)
      {
         for(int i = 0; i < path.Count; i++) {
            node = node.AcquireChild(path[i]);
         }
         return node;
      }
   }

   public static class XmlDocumentWrapper
   {
      public static System.IO.MemoryStream SaveToMemory(XmlDocument document, System.Text.Encoding encoding)
      {
         System.IO.MemoryStream stream = new System.IO.MemoryStream();
         XmlWriterSettings settings = new XmlWriterSettings();
         settings.Encoding = encoding;
         settings.Indent = true;
         using(XmlWriter writer = XmlWriter.Create(stream, settings)) {
            document.Save(writer);
         }
         stream.Position = 0;
         return stream;
      }

      public static void Load(this XmlDocument document, IUrl url)
      {
         document.Load(url.Path);
      }
   }
}

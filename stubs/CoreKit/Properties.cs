// Stand-in for the maker's library TELTATRO.CoreKit (property paths and bags).
namespace TELTATRO.CoreKit
{
   using System;
   using System.Collections;
   using System.Collections.Generic;

   public interface IPropertyHolder
   {
      void SetProperty(PropertyPath path, object value);

      object TryGetProperty(PropertyPath path, object defValue);
   }

   /// <summary>
   /// A path of strings; two paths with the same parts are equal.
   /// </summary>
   public class PropertyPath
   {
      private List<string> mParts = new List<string>();

      public PropertyPath(params string[] parts)
      {
         mParts.AddRange(parts);
      }

      public string this[int index] { get { return mParts[index]; } }

      public int Count { get { return mParts.Count; } }

      public string Last { get { return mParts[mParts.Count - 1]; } }

      public void Add(string part)
      {
         mParts.Add(part);
      }

      public PropertyPath Subpath(int start, int count)
      {
         return new PropertyPath(mParts.GetRange(start, Math.Max(count, 0)).ToArray());
      }

      public string TryGetAt(int index)
      {
         return index >= 0 && index < mParts.Count ? mParts[index] : null;
      }

      public override string ToString()
      {
         return string.Join("/", mParts);
      }

      public override bool Equals(object obj)
      {
         return obj is PropertyPath && obj.ToString() == ToString();
      }

      public override int GetHashCode()
      {
         return ToString().GetHashCode();
      }
   }

   public class DialogPropertyPath : PropertyPath
   {
      public DialogPropertyPath(params object[] parts)
         : base(Array.ConvertAll(parts, p => Convert.ToString(p)))
      {
      }
   }

   /// <summary>
   /// Values by path; enumerating it gives the values set.
   /// </summary>
   public class PropertyBag : IEnumerable<KeyValuePair<PropertyPath, object>>
   {
      private Dictionary<PropertyPath, object> mValues = new Dictionary<PropertyPath, object>();

      public virtual object this[PropertyPath path]
      {
         get { object value; return mValues.TryGetValue(path, out value) ? value : null; }
         set { mValues[path] = value; }
      }

      public int Count { get { return mValues.Count; } }

      public bool Contains(PropertyPath path)
      {
         return mValues.ContainsKey(path);
      }

      public IEnumerator<KeyValuePair<PropertyPath, object>> GetEnumerator()
      {
         return mValues.GetEnumerator();
      }

      IEnumerator IEnumerable.GetEnumerator()
      {
         return GetEnumerator();
      }
   }

   /// <summary>
   /// Reads fall back to the holder; only the values set are changes.
   /// </summary>
   public class LazyPropertyBag : PropertyBag
   {
      private IPropertyHolder mHolder;

      public LazyPropertyBag(IPropertyHolder holder)
      {
         mHolder = holder;
      }

      public override object this[PropertyPath path]
      {
         get { return Contains(path) ? base[path] : mHolder.TryGetProperty(path, null); }
         set { base[path] = value; }
      }
   }

   /// <summary>
   /// The value of several rows that differ.
   /// </summary>
   public class MultiplePropertyValue
   {
      public static readonly MultiplePropertyValue Shared = new MultiplePropertyValue();

      public static bool IsAsIsValue(object value)
      {
         return value is MultiplePropertyValue;
      }

      public override string ToString()
      {
         return "";
      }
   }
}

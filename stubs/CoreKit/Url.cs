// Stand-in for the maker's library TELTATRO.CoreKit (urls): a path or "scheme:path", with a Tag.
namespace TELTATRO.CoreKit
{
   public interface IUrl
   {
      string Scheme { get; }

      string Path { get; }

      object Tag { get; set; }
   }

   public class Url : IUrl
   {
      private string mScheme;
      private string mPath;
      private object mTag;

      public Url(string url)
      {
         // A one-letter scheme is a drive letter, part of the path.
         int colon = url.IndexOf(':');
         if(colon > 1) {
            mScheme = url.Substring(0, colon);
            mPath = url.Substring(colon + 1);
         } else {
            mPath = url;
         }
      }

      public Url(string url, object tag)
         : this(url)
      {
         mTag = tag;
      }

      public string Scheme { get { return mScheme; } }

      public string Path { get { return mPath; } }

      public object Tag
      {
         get { return mTag; }
         set { mTag = value; }
      }

      public override string ToString()
      {
         return mScheme != null ? mScheme + ":" + mPath : mPath;
      }
   }
}

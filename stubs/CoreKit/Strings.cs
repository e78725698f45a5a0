// Stand-in for the maker's library TELTATRO.CoreKit (strings and values): no string tables ship,
// so each Get answers the given text.
namespace TELTATRO.CoreKit
{
   using System;
   using System.Collections.Generic;
   using System.Text.RegularExpressions;

   public abstract class StringManager
   {
      public static string Get(Type type, int id, string text)
      {
         return text;
      }

      public static string Get(StringList langs, Type type, int id, string text)
      {
         return text;
      }

      public static string GetSL(Type type, int id, string text)
      {
         return text;
      }

      public static string Get(string text)
      {
         return text;
      }
   }

   public class StringList : List<string>
   {
      public void TrimToCount(int count)
      {
         if(Count > count) {
            RemoveRange(count, Count - count);
         }
      }
   }

   public static class StringHelpers
   {
      /// <summary>
      /// "*" matches any run of characters and "?" any one character; case is ignored.
      /// </summary>
      public static Regex GetRegexFromWildcard(string wildcard)
      {
         string pattern = Regex.Escape(wildcard ?? "*").Replace("\\*", ".*").Replace("\\?", ".");
         return new Regex("^" + pattern + "$", RegexOptions.IgnoreCase);
      }
   }

   public static class Value
   {
      public static bool EqualStringValue(string a, string b)
      {
         return string.Equals(a, b, StringComparison.Ordinal);
      }
   }
}

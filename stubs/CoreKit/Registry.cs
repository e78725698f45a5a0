// Stand-in for the maker's library TELTATRO.CoreKit (settings): keys under the current user's
// Software key, kept over Microsoft.Win32.Registry (which mono stores in the user's home).
namespace TELTATRO.CoreKit
{
   using System;
   using Microsoft.Win32;

   public class Registry : IDisposable
   {
      private RegistryKey mKey;

      public Registry(string root)
      {
         mKey = Microsoft.Win32.Registry.CurrentUser.CreateSubKey("Software\\" + root);
      }

      public Registry(Registry parent, string name)
      {
         mKey = parent.mKey.CreateSubKey(name);
      }

      public string GetString(string name, string defValue)
      {
         object value = mKey.GetValue(name);
         return value != null ? value.ToString() : defValue;
      }

      public void Set(string name, string value)
      {
         mKey.SetValue(name, value);
      }

      public StringList GetStringList()
      {
         StringList list = new StringList();
         string[] values = mKey.GetValue("List") as string[];
         if(values != null) {
            list.AddRange(values);
         }
         return list;
      }

      public void SetList(StringList list)
      {
         mKey.SetValue("List", list.ToArray(), RegistryValueKind.MultiString);
      }

      public void Dispose()
      {
         mKey.Close();
      }
   }
}

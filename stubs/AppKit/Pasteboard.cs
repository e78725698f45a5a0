// Stand-in for the host framework TELTATRO.AppKit (the pasteboard shared by all editors). An
// owner's data is taken from it when it declares a format.
namespace TELTATRO.AppKit
{
   using System.Collections.Generic;

   public interface IPasteboardOwner
   {
      void OnLostPasteboard(Pasteboard pb);

      object ProvideData(string format);
   }

   public interface IPasteboardNotificationSink
   {
      void OnSomebodyPasted(Pasteboard pb, string format);
   }

   public interface IEditorClosedEventSink
   {
      void OnEditorClosed(Editor e);
   }

   public class Pasteboard
   {
      public static readonly Pasteboard Shared = new Pasteboard();

      private Dictionary<string, IPasteboardOwner> mOwners = new Dictionary<string, IPasteboardOwner>();
      private Dictionary<string, object> mData = new Dictionary<string, object>();

      /// <summary>
      /// The owners lose the pasteboard, and all its data goes.
      /// </summary>
      public void Clear()
      {
         List<IPasteboardOwner> owners = new List<IPasteboardOwner>(mOwners.Values);
         mOwners.Clear();
         mData.Clear();
         foreach(IPasteboardOwner owner in owners) {
            if(owner != null) {
               owner.OnLostPasteboard(this);
            }
         }
      }

      public void Declare(IPasteboardOwner owner, string format)
      {
         IPasteboardOwner previous;
         mOwners.TryGetValue(format, out previous);
         mOwners[format] = owner;
         mData.Remove(format);
         if(owner != null) {
            mData[format] = owner.ProvideData(format);
         }
         if(previous != null && previous != owner && !mOwners.ContainsValue(previous)) {
            previous.OnLostPasteboard(this);
         }
      }

      public void SetData(string format, object data)
      {
         mData[format] = data;
      }

      public object GetData(string format)
      {
         object data;
         return mData.TryGetValue(format, out data) ? data : null;
      }

      public bool Contains(string format)
      {
         return mData.ContainsKey(format);
      }

      /// <summary>
      /// Tells the owner of the format that its data was pasted.
      /// </summary>
      public void NotifyPasted(string format)
      {
         IPasteboardOwner owner;
         if(mOwners.TryGetValue(format, out owner) && owner is IPasteboardNotificationSink) {
            ((IPasteboardNotificationSink)owner).OnSomebodyPasted(this, format);
         }
      }

      /// <summary>
      /// The owner goes away; the data it declared stays.
      /// </summary>
      public void PasteboardOwnerWillChange(IPasteboardOwner owner)
      {
         foreach(string format in new List<string>(mOwners.Keys)) {
            if(mOwners[format] == owner) {
               mOwners[format] = null;
            }
         }
      }
   }
}

// Stand-in for the maker's library TELTATRO.CoreKit (undoable operations).
namespace TELTATRO.CoreKit
{
   using System;
   using System.Collections.Generic;

   public interface IOperationOriginator
   {
      Operation StartOperation(string name);

      void AddPropertyBagChanges(Operation op, PropertyBag bag);

      void OnAfterDoOperation(Operation op);

      void OnAfterUndoOperation(Operation op);
   }

   public class Change
   {
      private Operation mOperation;

      public Operation Operation
      {
         get { return mOperation; }
         set { mOperation = value; }
      }

      public virtual void Do()
      {
      }

      public virtual void Undo()
      {
      }
   }

   /// <summary>
   /// Sets each value of the bag on the holder; undo puts the old values back, last first.
   /// </summary>
   public class PropertyChange : Change
   {
      private IPropertyHolder mHolder;
      private PropertyBag mBag;
      private List<KeyValuePair<PropertyPath, object>> mOldValues = new List<KeyValuePair<PropertyPath, object>>();

      public PropertyChange(IPropertyHolder holder, PropertyBag bag)
      {
         mHolder = holder;
         mBag = bag;
      }

      public override void Do()
      {
         mOldValues.Clear();
         foreach(KeyValuePair<PropertyPath, object> entry in mBag) {
            mOldValues.Add(new KeyValuePair<PropertyPath, object>(entry.Key, mHolder.TryGetProperty(entry.Key, null)));
            mHolder.SetProperty(entry.Key, entry.Value);
         }
      }

      public override void Undo()
      {
         for(int i = mOldValues.Count - 1; i >= 0; i--) {
            mHolder.SetProperty(mOldValues[i].Key, mOldValues[i].Value);
         }
      }
   }

   public class Operation
   {
      private string mName;
      private IOperationOriginator mOriginator;
      private OperationManager mManager;
      private List<Change> mChanges = new List<Change>();
      private object mSelectionAfterDo;
      private object mSelectionAfterUndo;

      public Operation(string name, IOperationOriginator originator, OperationManager manager)
      {
         mName = name;
         mOriginator = originator;
         mManager = manager;
      }

      public string Name { get { return mName; } }

      public IOperationOriginator Originator { get { return mOriginator; } }

      public List<Change> Changes { get { return mChanges; } }

      public object SelectionAfterDo
      {
         get { return mSelectionAfterDo; }
         set { mSelectionAfterDo = value; }
      }

      public object SelectionAfterUndo
      {
         get { return mSelectionAfterUndo; }
         set { mSelectionAfterUndo = value; }
      }

      public void AddChange(Change change)
      {
         change.Operation = this;
         mChanges.Add(change);
      }

      public void Run()
      {
         mManager.Run(this);
      }

      /// <summary>
      /// A failing change is reported to the user, and what was done is undone.
      /// </summary>
      public bool TryRunWithUI()
      {
         try {
            Run();
            return true;
         } catch(Exception ex) {
            TELTATRO.AppKit.UserAssistent ua = new TELTATRO.AppKit.UserAssistent();
            ua.Format("{0}", ex.Message);
            ua.ReportException();
            return false;
         }
      }
   }

   /// <summary>
   /// Runs operations and keeps them for undo and redo. RunningOperation is set while an operation
   /// does, undoes or redoes its changes.
   /// </summary>
   public class OperationManager
   {
      private object mOwner;
      private Operation mRunningOperation;
      private Stack<Operation> mUndo = new Stack<Operation>();
      private Stack<Operation> mRedo = new Stack<Operation>();

      public OperationManager(object owner)
      {
         mOwner = owner;
      }

      public object Owner { get { return mOwner; } }

      public Operation RunningOperation { get { return mRunningOperation; } }

      public Operation NextUndo { get { return mUndo.Count > 0 ? mUndo.Peek() : null; } }

      public Operation NextRedo { get { return mRedo.Count > 0 ? mRedo.Peek() : null; } }

      public void Clear()
      {
         mUndo.Clear();
         mRedo.Clear();
      }

      internal void Run(Operation op)
      {
         if(op.Changes.Count == 0) {
            return;
         }

         DoChanges(op);
         mUndo.Push(op);
         mRedo.Clear();
         op.Originator.OnAfterDoOperation(op);
      }

      public void Undo()
      {
         Operation op = mUndo.Pop();
         mRunningOperation = op;
         try {
            for(int i = op.Changes.Count - 1; i >= 0; i--) {
               op.Changes[i].Undo();
            }
         } finally {
            mRunningOperation = null;
         }
         mRedo.Push(op);
         op.Originator.OnAfterUndoOperation(op);
      }

      public void Redo()
      {
         Operation op = mRedo.Pop();
         DoChanges(op);
         mUndo.Push(op);
         op.Originator.OnAfterDoOperation(op);
      }

      /// <summary>
      /// When a change throws, the changes done before it are undone.
      /// </summary>
      private void DoChanges(Operation op)
      {
         mRunningOperation = op;
         int done = 0;
         try {
            for(; done < op.Changes.Count; done++) {
               op.Changes[done].Do();
            }
         } catch {
            for(int i = done - 1; i >= 0; i--) {
               op.Changes[i].Undo();
            }
            throw;
         } finally {
            mRunningOperation = null;
         }
      }
   }
}

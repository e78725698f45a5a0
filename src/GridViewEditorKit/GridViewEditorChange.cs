/*
 * Undoable edits for a grid editor over XML rows: insertion moves element nodes from a fragment
 * under the editor's root data element and adds a grid row for each, while removal detaches
 * selected rows from both the XML and the grid. Each change finds its editor through
 * Operation.Originator, so it must run inside an operation whose originator is a GridViewEditor.
 * Do records what Undo needs: insertion keeps the moved nodes, and removal keeps the nodes with
 * their source indices in descending order. Undo then replays that record backwards.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using TELTATRO.CoreKit;
using System.Xml;
using TELTATRO.XmlKit;
using TELTATRO.AppKit;

namespace TELTATRO.GridViewEditorKit
{
    public class GridViewEditorChange : Change
    {
        public GridViewEditorChange()
        {
        }
    }

    public class InsertGridViewEditorChange : GridViewEditorChange
    {
        private XmlDocumentFragment mFragment;
        /// <summary>
        /// Element children moved by the last Do, in fragment order. Undo reverses this list in
        /// place.
        /// </summary>
        private List<object> mInsertedNodes = new List<object>();

        /// <summary>
        /// Row position handed to AddRow for every inserted node. The default of -1 gives no
        /// position, and Do then resorts the grid.
        /// </summary>
        private int mIndex;

        public InsertGridViewEditorChange(XmlDocumentFragment fragment, int index = -1)
        {
            mFragment = fragment;
            mIndex = index;
        }

        public override void Do()
        {
            GridViewEditor e = Operation.Originator as GridViewEditor;

            mInsertedNodes.Clear();
            // Elements are collected before any is moved, because removing nodes from the fragment
            // while walking its live ChildNodes would change the list being walked. Non-element
            // children stay in the fragment.
            foreach (XmlNode node in mFragment.ChildNodes)
            {
                if (node.NodeType == XmlNodeType.Element)
                {
                    mInsertedNodes.Add(node);
                }
            }
            foreach (XmlNode node in mInsertedNodes)
            {
                node.ParentNode.RemoveChild(node);
                // The node has just been detached from the fragment, so it is moved under the root
                // rather than shared between the two.
                XmlNodeWrapper.Insert(e.RootDataElement, InsertWhere.Beneath, node);
                e.AddRow(node, mIndex);
            }

            // If we're adding without specifying an index, it means what it says, we
            // don't care where it goes. So resort to be kind.
            if (mIndex < 0)
            {
                e.GridView.Resort();
            }

            // The new selection holds exactly the moved nodes.
            Operation.SelectionAfterDo = new Selection(e.GridView, mInsertedNodes);
        }

        public override void Undo()
        {
            GridViewEditor e = Operation.Originator as GridViewEditor;
            // With A, B, C inserted, Undo walks C, B, A. Prepending each in turn rebuilds the
            // fragment as A, B, C.
            mInsertedNodes.Reverse();
            foreach (XmlNode node in mInsertedNodes)
            {
                // A cut selection holding a row about to be removed is dropped as a whole, not
                // just trimmed of that row.
                if (e.GridView.CutSelection != null && e.GridView.CutSelection.Rows.Contains(node))
                {
                    e.GridView.CutSelection = null;
                }              
                // The source index depends on the node's place under its parent, so both indices
                // are read before RemoveChild detaches it.
                int sourceIndex = XmlNodeWrapper.GetChildIndex(node);
                int displayIndex = e.GridView.SourceIndex2DisplayIndex(sourceIndex);
                node.ParentNode.RemoveChild(node);
                e.RemoveRow(displayIndex);
                // Returning the node to the front of the fragment, in reverse, keeps the rows in
                // their first order for a later Do.
                mFragment.PrependChild(node);
            }
        }
    }

    public class RemoveGridViewEditorChange : GridViewEditorChange
    {
        private Selection mSelection;
        /// <summary>
        /// Parallel to mUndoNodes and sorted descending, so mUndoIndeces[i] is the old source
        /// position of mUndoNodes[i].
        /// </summary>
        private List<int> mUndoIndeces;
        private List<XmlNode> mUndoNodes;

        public RemoveGridViewEditorChange(Selection sel)
        {
            mSelection = sel;
        }

        public override void Do()
        {
            GridViewEditor e = Operation.Originator as GridViewEditor;

            // We remove the rows bottom up to prevent trouble for the
            // RemoveRow function. Sort the indices here ourselves, revert to bottom-up.
            List<int> indicesToRemove = new List<int>();
            // Source and display indices are sorted separately, so the two lists are not paired
            // entry by entry. Each ends up descending.
            List<int> displayIndicesToRemove = new List<int>();
            foreach (XmlNode node in mSelection.Rows)
            {
                int sourceIndex = XmlNodeWrapper.GetChildIndex(node);
                int displayIndex = e.GridView.SourceIndex2DisplayIndex(sourceIndex);
                indicesToRemove.Add(sourceIndex);
                displayIndicesToRemove.Add(displayIndex);
            }
            indicesToRemove.Sort();
            displayIndicesToRemove.Sort();
            indicesToRemove.Reverse();
            displayIndicesToRemove.Reverse();

            mUndoIndeces = indicesToRemove;
            mUndoNodes = new List<XmlNode>();

            // The order in which we remove is important
            foreach (int sourceIndex in indicesToRemove)
            {                
                // Removing from the highest index first keeps lower indices valid. With source
                // indices 5 and 2, removing 5 leaves index 2 on the same node, while removing 2
                // first would shift the node at 5 to 4.
                XmlNode nodeToRemove = e.RootDataElement.ChildNodes[sourceIndex];
                e.RootDataElement.RemoveChild(nodeToRemove);
                mUndoNodes.Add(nodeToRemove);
            }
            foreach (int displayIndex in displayIndicesToRemove)
            {
                e.RemoveRow(displayIndex);
            }

            e.GridView.PerformLayout();
        }

        public override void Undo()
        {
            GridViewEditor e = Operation.Originator as GridViewEditor;
            // Walking backwards reinserts the lowest index first. With recorded indices 5 and 2,
            // index 2 goes back before 5, so each node returns to its original position.
            for (int i = mUndoNodes.Count - 1; i >= 0; i--)
            {
                XmlNode node = mUndoNodes[i];
                int index = mUndoIndeces[i];
                XmlNodeWrapper.InsertChildAt(e.RootDataElement, index, node);
                e.AddRow(node, -1);
            }

            mUndoNodes.Clear();
            mUndoNodes = null;
        }
    }

}

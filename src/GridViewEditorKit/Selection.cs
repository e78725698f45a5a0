/*
 * Holds a list of grid rows, normally XML nodes, for one GridViewPaneView and acts as a single
 * property holder over them. Setting a property writes it to each row through the view's editor.
 * Reading one returns the common value, or a marker when rows differ. CacheDisplayRows takes a
 * snapshot of where the rows sit on screen.
 */
using TELTATRO.AppKit;
using TELTATRO.CoreKit;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml;

namespace TELTATRO.GridViewEditorKit
{
    public class Selection : IPropertyHolder
    {
        /// <summary>
        /// Null until CacheDisplayRows runs, and not refreshed when rows move afterwards.
        /// </summary>
        public List<int> CachedDisplayRows { get { return mCachedDisplayRows; } }
        private List<int> mCachedDisplayRows;

        private bool mComputed;

        public List<object> Rows { get { return mRows; } }
        private List<object> mRows = new List<object>();

        private GridViewPaneView mView;
        public GridViewPaneView View { get { return mView; } set { mView = value; } }

        public int Count { get { return mRows.Count; } }

        /// <summary>
        /// The first row, or null for an empty selection.
        /// </summary>
        public object PrimaryNode { get { return mRows.Count == 0 ? null : mRows[0]; } }

        public Selection(GridViewPaneView view)
        {
            mView = view;
            Compute();
        }

        public Selection(GridViewPaneView view, List<object> list)
        {
            mView = view;
            mRows.AddRange(list);
            Compute();
        }

        public Selection(GridViewPaneView view, XmlNode node)
        {
            mView = view;
            mRows.Add(node);
            Compute();
        }

        public Selection(Selection other)
        {
            mView = other.View;
            mRows.AddRange(other.Rows);
            Compute();
        }

        public Selection Duplicate()
        {
            return new Selection(this);
        }

        public void CacheDisplayRows()
        {
            mCachedDisplayRows = new List<int>();
            foreach (object o in mRows)
            {
                XmlNode xn = o as XmlNode;
                if (xn != null)
                {
                    int i = XmlKit.XmlNodeWrapper.GetChildIndex(xn);
                    // The node's position under its parent is a source index, which the view maps
                    // to the row's display position.
                    mCachedDisplayRows.Add(mView.SourceIndex2DisplayIndex(i));
                    continue;
                }
                // Entries that are not XmlNodes get 0, which keeps this list aligned with Rows by
                // position.
                mCachedDisplayRows.Add(0);
            }
        }

        /// <summary>
        /// Only sets the flag on the first call and does no other work.
        /// </summary>
        public void Compute()
        {
            if (mComputed)
            {
                return;
            }

            mComputed = true;
        }

        public bool EqualTo(Selection sel)
        {

            if (sel == null)
            {
                return false;
            }

            int newcount = sel.Rows.Count;
            
            if (newcount != Rows.Count)
            {
                return false;
            }

            for (int i = 0; i < newcount; i++)
            {
                // Rows are compared by reference and by position, so the same nodes in a different
                // order make the selections unequal.
                if (Rows[i] != sel.Rows[i])
                {
                    return false;
                }
            }

            return true;
        }

        public void SetProperty(PropertyPath path, object value)
        {

            // The as-is marker leaves every row unchanged.
            if (MultiplePropertyValue.IsAsIsValue(value))
            {
                return;
            }

            foreach (XmlNode node in mRows)
            {
                int i = mView.Editor.GetRowIndex(node);


                string attribute;
                object rowValue = value;

                // The condition tag is special and includes both the subtag name and its value
                if (path[0] == "conditionTag")
                {
                    attribute = path[0];
                    PropertyPath ppath = path.Subpath(1, path.Count - 1);
                    // The row receives a path built from the part after conditionTag with the
                    // value appended, instead of the plain value.
                    ppath.Add(value.ToString());
                    // Each row gets its own path, built from the value given.
                    rowValue = ppath;

                }
                else
                {
                    // Other paths name the attribute in their second element, so they need at
                    // least two elements here.
                    attribute = path[1];
                }
                
                DialogPropertyPath p = new DialogPropertyPath("row", i, "attribute", attribute);
                mView.Editor.SetProperty(p, rowValue);
            }
        }

        public object TryGetProperty(PropertyPath path, object defaultValue)
        {

            object value = null;
            int count = 0;

            foreach (XmlNode node in mRows)
            {
                int i = mView.Editor.GetRowIndex(node);

                // A one-element path names the attribute directly. A condition tag instead uses
                // the whole path as a string.
                string attribute = path.Count <= 1 ? path[0] : path[1];
                if (path[0] == "conditionTag")
                {
                    attribute = path.ToString();
                }

                DialogPropertyPath p = new DialogPropertyPath("row", i, "attribute", attribute);
                object rowValue = mView.Editor.TryGetProperty(p, defaultValue);
                // Values are compared by value, so rows with equal values share them.
                if (count > 0 && !Equals(value, rowValue))
                {
                    // For rows holding "a" and "a" the result is "a". For "a" and "b" the loop
                    // stops at the second row and returns Shared.
                    return MultiplePropertyValue.Shared;
                }
                value = rowValue;
                ++count;
            }
            
            // An empty selection, or rows that all returned null, yields defaultValue.
            if (value == null)
            {
                return defaultValue;
            }
            return value;
        }
    }
}

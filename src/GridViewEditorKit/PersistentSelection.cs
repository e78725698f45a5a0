using System.Collections.Generic;

namespace TELTATRO.GridViewEditorKit
{
    // A PersistentSelection stores data but does not cache pointers to XmlNodes. That would just be trouble.
    // A Selection instance is for your immediate consumption and can contain live data.
    public class PersistentSelection
    {
        public IList<int> Rows { get { return mRows; } }
        private List<int> mRows = new List<int>();

        public PersistentSelection()
        {
        }

        /// <summary>
        /// Copies only the row indices, so the two selections can change independently.
        /// </summary>
        public PersistentSelection(PersistentSelection other)
        {
            mRows.AddRange(other.Rows);
        }

        /// <summary>
        /// Starts a selection that holds one row.
        /// </summary>
        public PersistentSelection(int row)
        {
            mRows.Add(row);
        }

        public PersistentSelection Duplicate()
        {
            return new PersistentSelection(this);
        }
    }
}

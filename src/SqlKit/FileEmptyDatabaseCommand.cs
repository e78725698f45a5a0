/*
 * Defines a file-group menu command whose title and tooltip come from the grid editor kit's string
 * table, using ids 2 and 3 with English fallbacks. It overrides only these texts and the automatic
 * wait-cursor flag.
 */
using System.Windows.Forms;

using TELTATRO.AppKit;
using TELTATRO.CoreKit;
using TELTATRO.XmlKit;

namespace TELTATRO.SqlKit
{
    [FileCommandGroup]
    public class FileEmptyDatabaseCommand : Command
    {
        public override string MenuTitle
        {
            get { return GridViewEditorKit.S.Get(2, "Empty Database..."); }
        }

        #region • Class properties and overrides

        public override bool AutoWaitCursor
        {
            get { return true; }
        }

        public override string ToolTipText
        {
            get { return GridViewEditorKit.S.Get(3, "Empty the database"); }
        }

        #endregion
    }
}

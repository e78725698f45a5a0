/*
 * Looks up localised strings for this kit: each method passes typeof(S) to StringManager along
 * with a numeric id and a fallback text.
 */
namespace TELTATRO.GridViewEditorKit
{
    using TELTATRO.CoreKit;


    internal abstract class S : StringManager
    {
        public static string Get(int id, string s)
        {
            return StringManager.Get(typeof(S), id, s);
        }

        public static string Get(StringList langs, int id, string s)
        {
            return StringManager.Get(langs, typeof(S), id, s);
        }

        public static string GetSL(int id, string s)
        {
            return StringManager.GetSL(typeof(S), id, s);
        }
    }
}

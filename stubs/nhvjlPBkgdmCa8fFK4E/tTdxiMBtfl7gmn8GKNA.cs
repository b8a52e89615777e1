// Stand-in for the obfuscator's string table that CalreMex.cs reads its strings from. The real
// table is not part of the sources; this one decodes nothing and returns string.Empty for every
// number, so the jobs that depend on such strings go only as far as an empty string lets them.
namespace nhvjlPBkgdmCa8fFK4E
{
    public static class tTdxiMBtfl7gmn8GKNA
    {
        public static string NEKBIUHKHJ(int id)
        {
            return string.Empty;
        }
    }
}

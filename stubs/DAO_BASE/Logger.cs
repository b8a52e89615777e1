// Stand-in for the host's DAO_BASE.Logger, which selects the host's log page; it records the page
// chosen and logs nothing itself.
namespace DAO_BASE
{
    public static class Logger
    {
        public enum _geters
        {
            PAGE_LC
        }

        public static _geters Page { get; private set; }

        public static void init(_geters page, bool append)
        {
            Page = page;
        }
    }
}

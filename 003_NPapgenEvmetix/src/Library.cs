/*
 * Holds one shared lock object that Utils takes around its native calls.
 */
namespace NPapgen.Evmetix
{
    internal class Library
    {
        private static object _lock = new object();

        internal static object Lock
        {
            get { return _lock; }
        }
    }
}

/*
 * Holds RealmListAddress as one static string, shared across the process.
 */
namespace QuateRix.Library
{
    internal class Cache
    {
        public static string RealmListAddress;
    }
}

/*
 * Holds fixed identifiers; the "Global\" mutex prefix places the mutex in the machine-wide Windows
 * namespace, across user sessions.
 */
namespace NorveRio.Pos.Desktop
{
    public static class ProductIdentity
    {
        public const string Slug = "norverio-pos-desktop";
        public const string SingleInstanceMutexName = "Global\\norverio-pos-desktop-single-instance";
        public const string SingleInstancePipeName = "norverio-pos-desktop-protocol-callback";
        public const string UserDataFolderName = Slug;
        public const string ProductName = "NorveRio POS";
    }
}

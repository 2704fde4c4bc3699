// Stand-in for Windows' certificate dialog (X509Certificate2UI), which Mono doesn't implement; compiled in
// only where the OS is not Windows. It answers as a user who accepts the first certificate offered.
using System.Security.Cryptography.X509Certificates;

namespace NativeHost.Signer
{
    static class X509Certificate2UI
    {
        public static X509Certificate2Collection SelectFromCollection(X509Certificate2Collection certificates,
            string title, string message, X509SelectionFlag selectionFlag)
        {
            var selected = new X509Certificate2Collection();
            if (certificates.Count > 0) selected.Add(certificates[0]);
            return selected;
        }
    }
}

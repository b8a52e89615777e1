// Stand-in for a device: Millennium.Security.SmartcardLibrary is one virtual reader holding one
// virtual card. The card's certificate is card.pfx (embedded beside this file), protected by the
// card's PIN. Picking it puts it into the CurrentUser My store, as card middleware does; a wrong
// PIN makes SetPinForPrivateKey throw. A test may take the card out (CardInserted = false).
using System.Collections.Generic;
using System.IO;
using System.Security.Cryptography.X509Certificates;

namespace Millennium.Security.SmartcardLibrary
{
    public class SmartcardManager
    {
        private static readonly SmartcardManager manager = new SmartcardManager();

        public static SmartcardManager GetManager()
        {
            return manager;
        }

        public bool CardInserted { get; set; } = true;

        public List<string> ListReaders()
        {
            return new List<string> { "Virtual Smartcard Reader 0" };
        }

        public bool isAnySmartCardInserted()
        {
            return CardInserted;
        }

        internal static byte[] CardPfx()
        {
            using (Stream s = typeof(SmartcardManager).Assembly.GetManifestResourceStream("Stubs.card.pfx"))
            using (MemoryStream m = new MemoryStream())
            {
                s.CopyTo(m);
                return m.ToArray();
            }
        }
    }

    public static class CertificateManager
    {
        /// <summary>The card's PIN; the certificate file is protected by it.</summary>
        public const string CardPin = "12345678";

        public static X509Certificate2 GetCertificateWithGui()
        {
            if (!SmartcardManager.GetManager().isAnySmartCardInserted())
                return null;
            X509Certificate2 cert = new X509Certificate2(SmartcardManager.CardPfx(), CardPin, X509KeyStorageFlags.Exportable | X509KeyStorageFlags.PersistKeySet);
            X509Store store = new X509Store(StoreName.My, StoreLocation.CurrentUser);
            store.Open(OpenFlags.ReadWrite);
            store.Add(cert);
            store.Close();
            return cert;
        }
    }

    public static class X509Certificate2Extension
    {
        public static void SetPinForPrivateKey(X509Certificate2 cert, string pin)
        {
            // Opening the card's key file with the PIN is the check: a wrong one throws.
            new X509Certificate2(SmartcardManager.CardPfx(), pin);
        }
    }
}

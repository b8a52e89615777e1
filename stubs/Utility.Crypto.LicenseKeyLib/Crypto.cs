// Stand-in for the host's Utility.Crypto.LicenseKeyLib as the queue plug-in uses it: its Crypto
// encrypts log text, handing on to Eu.Dedalus.MilleCommons.Utility.Crypto. No licence key is made
// or checked here.
namespace Utility.Crypto.LicenseKeyLib
{
    public static class Crypto
    {
        public static string EncryptText(string text)
        {
            return Eu.Dedalus.MilleCommons.Utility.Crypto.EncryptText(text);
        }
    }
}

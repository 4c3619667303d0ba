using UnityEngine;

namespace Custom.Diagnostics
{
    /// <summary>
    /// Start-up check that the running assembly carries its strong-name signature, the public key
    /// token that IntegrityCheck and ResourceStrings key the hidden strings on. A build without one
    /// is not the released launcher: it logs an error and asks the application to quit.
    /// </summary>
    internal static class Bootstrap
    {
        internal static void CheckSignature()
        {
            byte[] publicKeyToken = typeof(Bootstrap).Assembly.GetName().GetPublicKeyToken();
            if (publicKeyToken == null || publicKeyToken.Length == 0)
            {
                Debug.LogError("Signature check failed: this build carries no strong-name signature.");
                Application.Quit();
            }
        }
    }
}

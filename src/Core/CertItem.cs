/*
 * Row model pairing one certificate with its chain status and conflict-root flag. Callers fill in
 * State and StateText. The read-only properties derive from Certificate and fall back to empty
 * text or DateTime.MinValue when it is null, so list binding never dereferences null.
 */
using System;
using System.Security.Cryptography.X509Certificates;

namespace SslChain.Core
{
    /// <summary>
    /// 列表行：一张证书 + 链状态。
    /// </summary>
    public class CertItem
    {
        public X509Certificate2 Certificate { get; set; }
        public string Source { get; set; }
        public ChainState State { get; set; }
        public string StateText { get; set; }
        public bool HasConflictRoot { get; set; }
        public string ConflictRootName { get; set; }

        public string Subject { get { return Certificate != null ? Certificate.Subject : ""; } }
        public string Issuer { get { return Certificate != null ? Certificate.Issuer : ""; } }
        public string Thumbprint { get { return Certificate != null ? Certificate.Thumbprint : ""; } }
        public DateTime NotAfter { get { return Certificate != null ? Certificate.NotAfter : DateTime.MinValue; } }
        public string DisplayName { get { return CertNaming.GetDisplayName(Certificate); } }
    }
}

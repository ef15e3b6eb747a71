/*
 * Looks for the shortest-chain conflict in the local-machine stores. It first collects every
 * non-self-signed certificate from the intermediate CA store. It then walks the self-signed
 * certificates in the Root store and searches those candidates for one with the same subject, a
 * different thumbprint and identical public-key bytes. Each hit becomes a ConflictRoot holding
 * both certificates and their display names.
 */
using System.Collections.Generic;
using System.Security.Cryptography.X509Certificates;

namespace SslChain.Core
{
    /// <summary>检测到的冲突根 + 交叉链上级。</summary>
    public class ConflictRoot
    {
        /// <summary>
        /// The self-signed root found in the Root store; CrossCert is the matching non-self-signed
        /// certificate from the CA store.
        /// </summary>
        public X509Certificate2 Root;
        public X509Certificate2 CrossCert;
        public string RootName;
        public string CrossIssuerName;
    }

    /// <summary>
    /// 冲突根检测（最短链）：Root Store 有自签名根 R 且 CA Store 有同名同公钥的非自签名交叉证 X，
    /// 则 Schannel 选最短链常取 R，缺 X → 验证失败。
    /// </summary>
    public static class ConflictRootDetector
    {
        public static List<ConflictRoot> Detect()
        {
            List<ConflictRoot> results = new List<ConflictRoot>();

            List<X509Certificate2> crossCandidates = new List<X509Certificate2>();
            CollectNonSelfSigned(StoreName.CertificateAuthority, crossCandidates);

            X509Store rootStore = new X509Store(StoreName.Root, StoreLocation.LocalMachine);
            rootStore.Open(OpenFlags.OpenExistingOnly);
            try
            {
                foreach (X509Certificate2 root in rootStore.Certificates)
                {
                    if (root.Subject != root.Issuer) continue;
                    X509Certificate2 cross = FindCross(crossCandidates, root);
                    if (cross != null)
                    {
                        ConflictRoot cr = new ConflictRoot();
                        cr.Root = root;
                        cr.CrossCert = cross;
                        cr.RootName = CertNaming.GetDisplayName(root);
                        // The cross certificate's issuer CN names the upper CA. When the issuer
                        // has no CN, the full issuer DN is used instead.
                        cr.CrossIssuerName = CertNaming.GetNameComponent(cross.Issuer, "CN");
                        if (string.IsNullOrEmpty(cr.CrossIssuerName)) cr.CrossIssuerName = cross.Issuer;
                        results.Add(cr);
                    }
                }
            }
            finally { rootStore.Close(); }
            return results;
        }

        private static void CollectNonSelfSigned(StoreName storeName, List<X509Certificate2> into)
        {
            X509Store store = new X509Store(storeName, StoreLocation.LocalMachine);
            store.Open(OpenFlags.OpenExistingOnly);
            try
            {
                foreach (X509Certificate2 c in store.Certificates)
                {
                    if (c.Subject != c.Issuer) into.Add(c);
                }
            }
            finally { store.Close(); }
        }

        private static X509Certificate2 FindCross(List<X509Certificate2> candidates, X509Certificate2 root)
        {
            foreach (X509Certificate2 c in candidates)
            {
                if (!string.Equals(c.Subject, root.Subject)) continue;
                // Skips a candidate that is the very same certificate as the root. Only the first
                // qualifying candidate is returned, so each root yields at most one result.
                if (string.Equals(c.Thumbprint, root.Thumbprint)) continue;
                if (SamePublicKey(c, root)) return c;
            }
            return null;
        }

        /// <summary>
        /// Compares the raw public-key bytes from GetPublicKey one by one. Different lengths
        /// short-circuit to false; for example, a 270-byte key never matches a 526-byte one.
        /// </summary>
        private static bool SamePublicKey(X509Certificate2 a, X509Certificate2 b)
        {
            byte[] pa = a.GetPublicKey();
            byte[] pb = b.GetPublicKey();
            if (pa == null || pb == null) return false;
            if (pa.Length != pb.Length) return false;
            for (int i = 0; i < pa.Length; i++) if (pa[i] != pb[i]) return false;
            return true;
        }
    }
}

/*
 * Implements IChainPlatform for the local machine by passing each operation to the store,
 * download, verifier and auto-update helpers. ActualChain and WithRoots never request revocation
 * checking; only Validate passes the caller's choice on.
 */
using System.Collections.Generic;
using System.Security.Cryptography.X509Certificates;

namespace SslChain.Core
{
    public sealed class WindowsChainPlatform : IChainPlatform
    {
        /// <summary>
        /// Opens the LocalMachine store without creating it, so a missing store throws; the
        /// certificates are copied into a list before the store is closed.
        /// </summary>
        public List<X509Certificate2> ReadStore(StoreName name)
        {
            var store = new X509Store(name, StoreLocation.LocalMachine);
            var output = new List<X509Certificate2>();
            store.Open(OpenFlags.OpenExistingOnly);
            try
            {
                foreach (X509Certificate2 certificate in store.Certificates) output.Add(certificate);
            }
            finally
            {
                store.Close();
            }
            return output;
        }

        public bool Add(X509Certificate2 cert, StoreName store)
        {
            return CertStore.AddToStore(cert, store);
        }

        public bool Remove(X509Certificate2 cert, StoreName store)
        {
            return CertStore.RemoveFromStore(cert, store);
        }

        public List<X509Certificate2> Download(string url)
        {
            return AiaDownloader.Download(url, 10000);
        }

        /// <summary>
        /// Uses the default engine with no custom roots or candidates, giving the chain the system
        /// picks on its own.
        /// </summary>
        public ChainSnapshot ActualChain(X509Certificate2 leaf)
        {
            return CertificateVerifier.Build(leaf, null, null, false);
        }

        public ChainSnapshot Validate(IList<X509Certificate2> path, bool revocation)
        {
            return CertificateVerifier.VerifyPath(path, revocation);
        }

        /// <summary>
        /// Trusts only the given roots and offers the candidates as extra certificates for the
        /// search, without revocation checking.
        /// </summary>
        public ChainSnapshot WithRoots(X509Certificate2 leaf, IList<X509Certificate2> roots, IList<X509Certificate2> candidates)
        {
            return CertificateVerifier.Build(leaf, roots, candidates, false);
        }

        public bool AutoUpdateDisabled()
        {
            return RootAutoUpdate.IsDisabled();
        }

        public void DisableAutoUpdate()
        {
            RootAutoUpdate.Disable();
        }
    }
}

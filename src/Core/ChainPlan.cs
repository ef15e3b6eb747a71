/*
 * Holds the planned and observed state for one leaf certificate: the target path, the certificates
 * still missing, the chosen rule, the engine's actual chain, and flags that record how the plan
 * ended.
 */
using System.Collections.Generic;
using System.Security.Cryptography.X509Certificates;

namespace SslChain.Core
{
    public sealed class ChainPlan
    {
        public readonly List<X509Certificate2> Path = new List<X509Certificate2>();
        public readonly List<X509Certificate2> Missing = new List<X509Certificate2>();
        public X509Certificate2 Leaf;
        public ChainRule Rule;
        public ChainSnapshot Actual;
        public X509Certificate2 BlockingRoot;
        public string Error;
        public string RemovalBlocked;
        public bool Skipped;
        public bool Fallback;
        public bool UserProvided;
        public bool RevocationVerified;
        /// <summary>
        /// Needs a path of at least the leaf plus one issuer, no error text, and no skip.
        /// </summary>
        public bool Ready
        {
            get { return !Skipped && string.IsNullOrEmpty(Error) && Path.Count > 1; }
        }
        /// <summary>
        /// Returns the last element of Path, which the verifier requires to be the self-signed
        /// root, or null while Path is empty.
        /// </summary>
        public X509Certificate2 TargetRoot
        {
            get { return Path.Count == 0 ? null : Path[Path.Count - 1]; }
        }
        public string Label
        {
            get { return CertificateVerifier.Describe(Leaf); }
        }
    }
}

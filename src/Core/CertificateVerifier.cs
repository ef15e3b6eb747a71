/*
 * Checks X.509 issuer links and builds chains through the native CryptoAPI chain engine. Helper
 * methods identify a certificate in two ways: Hash is a SHA-256 of its raw bytes, and Identity is
 * a hash of its subject plus public key. IsIssuer tests CA status, key usage and the signature.
 * VerifyPath first checks every link of a proposed path locally. It then asks Build for a chain
 * that trusts only the path's own root, and it rejects the result if the engine took another
 * route. Build allocates memory stores, an engine, a usage array and a chain, copies the chain's
 * certificates into a ChainSnapshot, and releases everything in its finally block.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;

namespace SslChain.Core
{
    /// <summary>
    /// Holds the result of one Build call: the certificates of the first simple chain, leaf first,
    /// and the raw error bits of the whole chain.
    /// </summary>
    public sealed class ChainSnapshot
    {
        public readonly List<X509Certificate2> Certificates = new List<X509Certificate2>();
        public uint Errors;
        /// <summary>
        /// True only when no error bit is set and at least one certificate was read, so an empty
        /// chain with zero errors still counts as invalid.
        /// </summary>
        public bool Valid { get { return Errors == 0 && Certificates.Count > 0; } }
        /// <summary>
        /// Reads the bits as X509ChainStatusFlags, so several set bits render as a comma-separated
        /// list and zero renders as NoError.
        /// </summary>
        public string ErrorText { get { return ((X509ChainStatusFlags)Errors).ToString(); } }
    }

    public static class CertificateVerifier
    {
        /// <summary>
        /// Passed by ref to the engine constructor with cbSize taken from Marshal.SizeOf, so the
        /// field order and count must match the native layout exactly.
        /// </summary>
        private struct ChainEngineConfig
        {
            public uint cbSize;
            public IntPtr hRestrictedRoot;
            public IntPtr hRestrictedTrust;
            public IntPtr hRestrictedOther;
            public uint cAdditionalStore;
            public IntPtr rghAdditionalStore;
            public uint dwFlags;
            public uint dwUrlRetrievalTimeout;
            public uint MaximumCachedCertificates;
            public uint CycleDetectionModulus;
            public IntPtr hExclusiveRoot;
            public IntPtr hExclusiveTrustedPeople;
        }
        /// <summary>
        /// Covers the shared prefix of the native chain context and of each simple chain: size,
        /// error and info status, a count, and a pointer to an array of pointers (to simple chains
        /// at the top level, to elements inside a simple chain). Build reads both levels through
        /// this one struct.
        /// </summary>
        private struct ChainHead
        {
            public uint cbSize;
            public uint ErrorStatus;
            public uint InfoStatus;
            public uint Count;
            public IntPtr Items;
        }
        /// <summary>
        /// Only the first two fields of a chain element are read, and Build copies the certificate
        /// pointer.
        /// </summary>
        private struct ElementHead
        {
            public uint cbSize;
            public IntPtr Certificate;
        }
        private struct Usage
        {
            public uint cUsageIdentifier;
            public IntPtr rgpszUsageIdentifier;
        }
        /// <summary>
        /// Nested by value inside ChainParameters; Build leaves dwType at zero and fills only the
        /// usage list.
        /// </summary>
        private struct UsageMatch
        {
            public uint dwType;
            public Usage Usage;
        }
        private struct ChainParameters
        {
            public uint cbSize;
            public UsageMatch RequestedUsage;
            public UsageMatch RequestedIssuancePolicy;
            public uint dwUrlRetrievalTimeout;
            public int fCheckRevocationFreshnessTime;
            public uint dwRevocationFreshnessTime;
            public IntPtr pftCacheResync;
        }
        [DllImport("crypt32.dll", SetLastError = true)]
        private static extern bool CryptVerifyCertificateSignatureEx(
            IntPtr provider,
            uint encoding,
            uint subjectType,
            IntPtr subject,
            uint issuerType,
            IntPtr issuer,
            uint flags,
            IntPtr extra);
        [DllImport("crypt32.dll", SetLastError = true)]
        private static extern IntPtr CertOpenStore(
            IntPtr provider,
            uint encoding,
            IntPtr cryptProvider,
            uint flags,
            IntPtr parameter);
        [DllImport("crypt32.dll", SetLastError = true)]
        private static extern bool CertAddCertificateContextToStore(IntPtr store, IntPtr cert, uint disposition, IntPtr output);
        [DllImport("crypt32.dll")]
        private static extern bool CertCloseStore(IntPtr store, uint flags);
        [DllImport("crypt32.dll", SetLastError = true)]
        private static extern bool CertCreateCertificateChainEngine(ref ChainEngineConfig config, out IntPtr engine);
        [DllImport("crypt32.dll")]
        private static extern void CertFreeCertificateChainEngine(IntPtr engine);
        [DllImport("crypt32.dll", SetLastError = true)]
        private static extern bool CertGetCertificateChain(
            IntPtr engine,
            IntPtr cert,
            IntPtr time,
            IntPtr store,
            ref ChainParameters parameters,
            uint flags,
            IntPtr reserved,
            out IntPtr chain);
        [DllImport("crypt32.dll")]
        private static extern void CertFreeCertificateChain(IntPtr chain);
        /// <summary>
        /// Returns the SHA-256 over the DER bytes as 64 uppercase hex characters; SamePath and the
        /// catalog's digest check compare this exact form.
        /// </summary>
        public static string Hash(X509Certificate2 certificate)
        {
            using (SHA256 sha = SHA256.Create())
            {
                return Hex(sha.ComputeHash(certificate.RawData));
            }
        }
        public static string Hex(byte[] bytes)
        {
            return BitConverter.ToString(bytes).Replace("-", string.Empty);
        }
        /// <summary>
        /// Joins subject name, key algorithm, key parameters and key bytes with '|' and hashes the
        /// result. Issuer, serial and validity are ignored, so a re-issued or cross-signed
        /// certificate with the same subject and key gives the same value.
        /// </summary>
        public static string Identity(X509Certificate2 certificate)
        {
            string value = Convert.ToBase64String(certificate.SubjectName.RawData)
                + "|" + certificate.PublicKey.Oid.Value
                + "|" + Convert.ToBase64String(certificate.PublicKey.EncodedParameters.RawData)
                + "|" + Convert.ToBase64String(certificate.GetPublicKey());
            using (SHA256 sha = SHA256.Create())
            {
                return Hex(sha.ComputeHash(Encoding.UTF8.GetBytes(value)));
            }
        }
        public static bool SameIdentity(X509Certificate2 a, X509Certificate2 b)
        {
            return Identity(a) == Identity(b);
        }
        /// <summary>
        /// Reads the basic constraints extension; a certificate without that extension is treated
        /// as not a CA.
        /// </summary>
        public static bool IsCa(X509Certificate2 cert)
        {
            foreach (X509Extension item in cert.Extensions)
            {
                if (item.Oid.Value == "2.5.29.19")
                {
                    return new X509BasicConstraintsExtension(item, item.Critical).CertificateAuthority;
                }
            }
            return false;
        }
        /// <summary>
        /// Accepts only when all of these hold: the issuer is a CA, its subject string equals the
        /// child's issuer string ignoring case, any key usage extension includes KeyCertSign, and
        /// the native call verifies the child's signature. Names are compared as formatted strings,
        /// not as encoded bytes.
        /// </summary>
        public static bool IsIssuer(X509Certificate2 child, X509Certificate2 issuer)
        {
            if (!IsCa(issuer) || !string.Equals(child.Issuer, issuer.Subject, StringComparison.OrdinalIgnoreCase))
            {
                return false;
            }
            foreach (X509Extension item in issuer.Extensions)
            {
                if (item.Oid.Value == "2.5.29.15")
                {
                    X509KeyUsageFlags usage = new X509KeyUsageExtension(item, item.Critical).KeyUsages;
                    if ((usage & X509KeyUsageFlags.KeyCertSign) == 0) return false;
                }
            }
            // Both certificates are passed as native context handles, and a false return covers a
            // bad signature as well as a failed call.
            return CryptVerifyCertificateSignatureEx(
                IntPtr.Zero,
                1,
                2,
                child.Handle,
                2,
                issuer.Handle,
                0,
                IntPtr.Zero);
        }
        /// <summary>
        /// Returns false for a self-signed certificate that lacks the CA flag or whose key usage
        /// omits KeyCertSign.
        /// </summary>
        public static bool IsSelfSigned(X509Certificate2 cert)
        {
            return IsIssuer(cert, cert);
        }
        /// <summary>
        /// Compares position by position by raw-byte digest, so the same certificates in another
        /// order, or a cross-signed twin with the same Identity, count as different.
        /// </summary>
        public static bool SamePath(IList<X509Certificate2> a, IList<X509Certificate2> b)
        {
            if (a.Count != b.Count) return false;
            for (int i = 0; i < a.Count; i++)
                if (Hash(a[i]) != Hash(b[i])) return false;
            return true;
        }
        public static string Describe(X509Certificate2 cert)
        {
            return CertNaming.GetDisplayName(cert) + " [SHA256=" + Hash(cert) + "]";
        }
        public static string DescribePath(IList<X509Certificate2> path)
        {
            var lines = new List<string>();
            foreach (X509Certificate2 item in path) lines.Add(Describe(item));
            return string.Join(" -> ", lines.ToArray());
        }
        /// <summary>
        /// Expects path[0] to be the leaf and the last element to be the root; a one-element path
        /// is rejected before any native work.
        /// </summary>
        public static ChainSnapshot VerifyPath(IList<X509Certificate2> path, bool revocation)
        {
            if (path.Count < 2 || !IsSelfSigned(path[path.Count - 1]))
                throw new InvalidOperationException("目标链必须以自签名 CA 根结束。");
            // Each certificate must be issued by the next one, and the message names the child
            // whose link failed.
            for (int i = 0; i < path.Count - 1; i++)
            {
                if (!IsIssuer(path[i], path[i + 1]))
                    throw new InvalidOperationException("上下级签名或 CA 用途不匹配: " + Describe(path[i]));
            }
            // Only the path's root is trusted and the whole path is offered as candidates, so the
            // engine can only end at that root. For example, leaf, intermediate, root gives roots
            // {root} and candidates {leaf, intermediate, root}.
            ChainSnapshot built = Build(path[0], new List<X509Certificate2> { path[path.Count - 1] }, path, revocation);
            // An invalid snapshot is returned as is for the caller to inspect; only a valid chain
            // that differs from the proposed path throws.
            if (built.Valid && !SamePath(path, built.Certificates))
                throw new InvalidOperationException("内存验证选择了不同路径，拒绝使用该推荐链。");
            return built;
        }
        /// <summary>
        /// With roots null, the default engine runs with no extra store and candidates are ignored.
        /// Otherwise roots becomes the engine's exclusive root store and candidates becomes a
        /// memory store offered to the chain search. The revocation switch adds one of two flag
        /// bits to a fixed set.
        /// </summary>
        public static ChainSnapshot Build(
            X509Certificate2 leaf,
            IList<X509Certificate2> roots,
            IList<X509Certificate2> candidates,
            bool revocation)
        {
            // Handles start at zero so the finally block frees only what was actually created,
            // whichever step fails.
            IntPtr rootStore = IntPtr.Zero;
            IntPtr extraStore = IntPtr.Zero;
            IntPtr engine = IntPtr.Zero;
            IntPtr chainHandle = IntPtr.Zero;
            IntPtr oidPointer = IntPtr.Zero;
            IntPtr usagePointer = IntPtr.Zero;
            try
            {
                var config = new ChainEngineConfig();
                config.cbSize = (uint)Marshal.SizeOf(typeof(ChainEngineConfig));
                config.dwFlags = 0x00000008;
                config.dwUrlRetrievalTimeout = 10000;
                // Both memory stores are created only here, so extraStore stays zero whenever
                // roots is null.
                if (roots != null)
                {
                    rootStore = MemoryStore(roots);
                    extraStore = MemoryStore(candidates);
                    config.hExclusiveRoot = rootStore;
                }
                if (!CertCreateCertificateChainEngine(ref config, out engine))
                {
                    throw new Win32Exception(Marshal.GetLastWin32Error(), "CertCreateCertificateChainEngine size=" + config.cbSize);
                }
                // Builds a one-entry array of ANSI string pointers for the requested usage; the
                // string and the array are separate allocations, and both are freed in finally.
                oidPointer = Marshal.StringToHGlobalAnsi("1.3.6.1.5.5.7.3.1");
                usagePointer = Marshal.AllocHGlobal(IntPtr.Size);
                Marshal.WriteIntPtr(usagePointer, oidPointer);
                var parameters = new ChainParameters();
                parameters.cbSize = (uint)Marshal.SizeOf(typeof(ChainParameters));
                parameters.RequestedUsage.Usage.cUsageIdentifier = 1;
                parameters.RequestedUsage.Usage.rgpszUsageIdentifier = usagePointer;
                parameters.dwUrlRetrievalTimeout = 10000;
                uint flags = 0x00002100;
                if (revocation)
                {
                    flags |= 0x40000000;
                }
                else
                {
                    flags |= 0x00000004;
                }
                if (!CertGetCertificateChain(
                    engine,
                    leaf.Handle,
                    IntPtr.Zero,
                    extraStore,
                    ref parameters,
                    flags,
                    IntPtr.Zero,
                    out chainHandle))
                {
                    throw new Win32Exception(Marshal.GetLastWin32Error(), "CertGetCertificateChain size=" + parameters.cbSize);
                }
                // The chain pointer first holds the chain context, and ErrorStatus here covers the
                // whole chain, not only the first simple chain.
                var head = (ChainHead)Marshal.PtrToStructure(chainHandle, typeof(ChainHead));
                var snapshot = new ChainSnapshot();
                snapshot.Errors = head.ErrorStatus;
                // Only the first simple chain is read; any further simple chains in the context
                // are not copied.
                if (head.Count > 0)
                {
                    // head.Items points at an array of simple-chain pointers; its first entry is
                    // dereferenced and read with the same prefix layout.
                    var first = (ChainHead)Marshal.PtrToStructure(Marshal.ReadIntPtr(head.Items), typeof(ChainHead));
                    for (int i = 0; i < first.Count; i++)
                    {
                        // Element i is the pointer at offset i times the pointer size: index 0 is
                        // the leaf and the last index is the chain's end.
                        var element = (ElementHead)Marshal.PtrToStructure(Marshal.ReadIntPtr(first.Items, i * IntPtr.Size), typeof(ElementHead));
                        // The certificate objects are made while the chain is still alive, before
                        // the finally block frees it.
                        snapshot.Certificates.Add(new X509Certificate2(element.Certificate));
                    }
                }
                return snapshot;
            }
            finally
            {
                // Releases the chain before the engine that built it, then the stores, then the
                // usage buffers.
                if (chainHandle != IntPtr.Zero) CertFreeCertificateChain(chainHandle);
                if (engine != IntPtr.Zero) CertFreeCertificateChainEngine(engine);
                if (extraStore != IntPtr.Zero) CertCloseStore(extraStore, 0);
                if (rootStore != IntPtr.Zero) CertCloseStore(rootStore, 0);
                if (usagePointer != IntPtr.Zero) Marshal.FreeHGlobal(usagePointer);
                if (oidPointer != IntPtr.Zero) Marshal.FreeHGlobal(oidPointer);
            }
        }
        /// <summary>
        /// Opens an empty in-memory store and adds each certificate; a null list gives an empty
        /// store. The caller owns the returned handle and must close it.
        /// </summary>
        private static IntPtr MemoryStore(IList<X509Certificate2> certificates)
        {
            const uint certStoreCreateNewFlag = 0x00002000;
            IntPtr store = CertOpenStore(
                new IntPtr(2),
                0,
                IntPtr.Zero,
                certStoreCreateNewFlag,
                IntPtr.Zero);
            if (store == IntPtr.Zero) throw new Win32Exception(Marshal.GetLastWin32Error());
            try
            {
                const uint addNew = 4;
                if (certificates != null)
                {
                    foreach (X509Certificate2 certificate in certificates)
                    {
                        if (!CertAddCertificateContextToStore(store, certificate.Handle, addNew, IntPtr.Zero))
                            throw new Win32Exception(Marshal.GetLastWin32Error());
                    }
                }
                return store;
            }
            catch
            {
                // On any add failure the half-filled store is closed before the exception is
                // rethrown, so no handle escapes.
                CertCloseStore(store, 0);
                throw;
            }
        }
    }
}

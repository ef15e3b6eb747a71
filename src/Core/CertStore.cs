/*
 * Wraps the local-machine certificate stores. Each method opens a store, does one lookup or
 * change, and closes it in a finally block, so no store handle outlives a call. Reads use
 * OpenExistingOnly, while add and remove open for read-write. ExistsInMachineStores, used by
 * ChainChecker, searches the intermediate CA, root and personal stores in that order.
 */
using System;
using System.Collections.Generic;
using System.Security.Cryptography.X509Certificates;

namespace SslChain.Core
{
    /// <summary>
    /// 本机证书库读写：枚举、添加、删除、按指纹查找。
    /// </summary>
    public static class CertStore
    {
        public static List<CertItem> EnumerateMyStore()
        {
            List<CertItem> list = new List<CertItem>();
            X509Store store = new X509Store(StoreName.My, StoreLocation.LocalMachine);
            store.Open(OpenFlags.OpenExistingOnly);
            try
            {
                foreach (X509Certificate2 cert in store.Certificates)
                {
                    // Source records where the row came from; only the personal store is
                    // enumerated here.
                    list.Add(new CertItem { Certificate = cert, Source = "LocalMachine\\My" });
                }
            }
            finally { store.Close(); }
            return list;
        }

        /// <summary>把证书写入本机指定证书库；已存在时返回 false。</summary>
        public static bool AddToStore(X509Certificate2 cert, StoreName storeName)
        {
            X509Store store = new X509Store(storeName, StoreLocation.LocalMachine);
            store.Open(OpenFlags.ReadWrite);
            try
            {
                if (store.Certificates.Contains(cert)) return false;
                store.Add(cert);
                return true;
            }
            finally { store.Close(); }
        }

        /// <summary>
        /// Mirror of AddToStore: returns false without changing the store when the certificate is
        /// not present.
        /// </summary>
        public static bool RemoveFromStore(X509Certificate2 cert, StoreName storeName)
        {
            X509Store store = new X509Store(storeName, StoreLocation.LocalMachine);
            store.Open(OpenFlags.ReadWrite);
            try
            {
                if (!store.Certificates.Contains(cert)) return false;
                store.Remove(cert);
                return true;
            }
            finally { store.Close(); }
        }

        public static X509Certificate2 FindByThumbprint(string thumbprint, StoreName storeName)
        {
            X509Store store = new X509Store(storeName, StoreLocation.LocalMachine);
            store.Open(OpenFlags.OpenExistingOnly);
            try
            {
                // validOnly is false, so expired or otherwise invalid certificates are still
                // found. When there are several matches, the first one is returned.
                X509Certificate2Collection found = store.Certificates.Find(X509FindType.FindByThumbprint, thumbprint, false);
                return found.Count > 0 ? found[0] : null;
            }
            finally { store.Close(); }
        }

        public static bool ExistsInMachineStores(X509Certificate2 cert)
        {
            return FindByThumbprintAny(cert.Thumbprint) != null;
        }

        public static X509Certificate2 FindByThumbprintAny(string thumbprint)
        {
            // The order decides only which copy is returned. The first store holding the
            // thumbprint wins, and null means none of the three stores has it.
            StoreName[] names = new StoreName[] { StoreName.CertificateAuthority, StoreName.Root, StoreName.My };
            foreach (StoreName n in names)
            {
                X509Certificate2 c = FindByThumbprint(thumbprint, n);
                if (c != null) return c;
            }
            return null;
        }
    }
}

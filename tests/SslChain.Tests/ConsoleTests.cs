/*
 * Runs the sslchain console commands end to end through TestPki.RunSslChain and checks both the
 * printed text and the stores the commands leave behind. Each test builds its certificates inside
 * a using block, so TestPki's disposal ends every scenario. Totals in the output are compared
 * against live CertStore and ConflictRootDetector calls instead of fixed numbers, because the
 * machine stores may hold certificates other than the test's own.
 */
using System.Security.Cryptography.X509Certificates;
using SslChain.Core;
using Xunit;

namespace SslChain.Tests
{
    public class ConsoleTests
    {
        [Fact]
        public void CheckListsMyCertificatesThenConflictRoots()
        {
            using (var pki = new TestPki())
            {
                CertStore.AddToStore(pki.Make("root"), StoreName.Root);
                var chained = pki.Make("chained", issuer: "root", leaf: true);
                var selfSigned = pki.Make("self", leaf: true);
                CertStore.AddToStore(chained, StoreName.My);
                CertStore.AddToStore(selfSigned, StoreName.My);
                // Only the conflict section of the listing is about this root, and the expected
                // line below pairs it with a cross-chain issuer named conflict-old.
                pki.AddConflictRoot("conflict");

                string output = TestPki.RunSslChain("check");

                Assert.Contains(chained.Thumbprint + "  完整  chained " + pki.Tag + "\n", output);
                Assert.Contains(selfSigned.Thumbprint + "  自签名  self " + pki.Tag + "\n", output);
                // Both counts are computed at assert time, so certificates already on the machine
                // do not break the match.
                Assert.Contains("共 " + CertStore.EnumerateMyStore().Count + " 张。", output);
                Assert.Contains("冲突根（最短链问题）: " + ConflictRootDetector.Detect().Count + " 个", output);
                Assert.Contains("  conflict " + pki.Tag + "  ->  交叉链上级: conflict-old " + pki.Tag + "\n", output);
            }
        }

        [Fact]
        public void FixInstallsMissingIssuersFromAiaAndCountsUnreachableAsFailed()
        {
            using (var pki = new TestPki())
            {
                var root = pki.Make("root");
                var interA = pki.Make("interA", issuer: "root", aia: pki.Url("root.cer"));
                var interB = pki.Make("interB", issuer: "root", aia: pki.Url("root.cer"));
                CertStore.AddToStore(pki.Make("leafA", issuer: "interA", leaf: true, aia: pki.Url("interA.cer")), StoreName.My);
                CertStore.AddToStore(pki.Make("leafB", issuer: "interB", leaf: true, aia: pki.Url("interB.cer")), StoreName.My);
                pki.Make("lost");
                CertStore.AddToStore(pki.Make("orphan", issuer: "lost", leaf: true, aia: pki.Url("gone.cer")), StoreName.My);
                CertStore.AddToStore(pki.Make("self", leaf: true), StoreName.My);
                // Roots under the issuer's name but with another key: one served by AIA, one already in CA.
                pki.Make("rootC");
                var servedRoot = pki.Make("servedRoot", subject: "/CN=rootC " + pki.Tag);
                pki.Make("interC", issuer: "rootC", aia: pki.Url("servedRoot.cer"));
                CertStore.AddToStore(pki.Make("leafC", issuer: "interC", leaf: true, aia: pki.Url("interC.cer")), StoreName.My);
                pki.Make("rootD");
                var caRoot = pki.Make("caRoot", subject: "/CN=rootD " + pki.Tag);
                CertStore.AddToStore(caRoot, StoreName.CertificateAuthority);
                CertStore.AddToStore(pki.Make("leafD", issuer: "rootD", leaf: true), StoreName.My);

                string output = TestPki.RunSslChain("fix");

                // Six certificates sit in My but only five are counted, so the self-signed one is
                // left out. leafA and leafB are repaired. orphan (dead AIA link) fails, and so do
                // leafC and leafD, whose only reachable roots share the issuer's name but not its
                // key.
                Assert.Contains("结果：检查 5，修复 2，失败 3。", output);
                // Neither wrong-key root may be promoted to Root just because its name matches the
                // issuer.
                Assert.False(TestPki.InStore(servedRoot, StoreName.Root));
                Assert.False(TestPki.InStore(caRoot, StoreName.Root));
                Assert.Contains("iisreset", output);
                // interA and interB are fetched from their AIA URLs, and both of those point on to
                // root.cer for the top of the chain.
                Assert.True(TestPki.InStore(interA, StoreName.CertificateAuthority));
                Assert.True(TestPki.InStore(interB, StoreName.CertificateAuthority));
                Assert.True(TestPki.InStore(root, StoreName.Root));
            }
        }

        [Fact]
        public void UnknownCommandPrintsUsage()
        {
            // Any command other than check or fix gets the usage text first.
            Assert.StartsWith("用法: sslchain check | sslchain fix", TestPki.RunSslChain("status"));
        }
    }
}

/*
 * Checks individual Core rules with TestPki certificates and direct Core calls. Some tests change
 * the stores between calls so that one certificate passes through several states. Logged messages
 * are collected through the delegate given to ChainFixer, which lets the tests read both counts
 * and wording.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using SslChain.Core;
using Xunit;

namespace SslChain.Tests
{
    /// <summary>The rules, branches and error paths the jobs rest on.</summary>
    public class CoreRuleTests
    {
        [Fact]
        public void ChainCheckerTellsEachState()
        {
            using (var pki = new TestPki())
            {
                var root = pki.Make("root");
                var inter = pki.Make("inter", issuer: "root");
                var leaf = pki.Make("leaf", issuer: "inter", leaf: true);

                // Null is reported as an error state rather than throwing.
                Assert.Equal(ChainState.Error, ChainChecker.Check(null));
                Assert.Equal(ChainState.SelfSigned, ChainChecker.Check(root));
                // Nothing is in a store yet, so the leaf's issuer inter cannot be found.
                Assert.Equal(ChainState.MissingIntermediate, ChainChecker.Check(leaf));
                CertStore.AddToStore(inter, StoreName.CertificateAuthority);
                // With the whole chain present but the root only in CA, the state becomes
                // untrusted root; copying the root into Root then makes it Ok.
                CertStore.AddToStore(root, StoreName.CertificateAuthority);
                Assert.Equal(ChainState.UntrustedRoot, ChainChecker.Check(leaf));
                CertStore.AddToStore(root, StoreName.Root);
                Assert.Equal(ChainState.Ok, ChainChecker.Check(leaf));
            }
        }

        [Fact]
        public void FixGenericTrustsAnUntrustedRootAndFailsWithoutAReachableIssuer()
        {
            using (var pki = new TestPki())
            {
                var root = pki.Make("root");
                CertStore.AddToStore(root, StoreName.CertificateAuthority);
                pki.Make("lost");
                var certs = new[]
                {
                    pki.Make("untrusted", issuer: "root", leaf: true),
                    pki.Make("downloadFails", issuer: "lost", leaf: true, aia: pki.Url("gone.cer")),
                    pki.Make("noAia", issuer: "lost", leaf: true),
                    pki.Make("self", leaf: true)
                };
                var log = new List<string>();

                FixResult r = new ChainFixer(log.Add).FixGeneric(certs);

                // Three are checked because the self-signed certificate is skipped. untrusted is
                // fixed by trusting the CA copy of root. downloadFails and noAia both fail for
                // lack of a reachable issuer.
                Assert.Equal(new[] { 3, 1, 2 }, new[] { r.Checked, r.Fixed, r.Failed });
                Assert.True(TestPki.InStore(root, StoreName.Root));
                Assert.Contains(log, m => m.StartsWith("下载失败: " + pki.Url("gone.cer")));
                // The message for a top certificate without AIA must end with that certificate's
                // display name.
                Assert.Contains(log, m => m.StartsWith("链顶端证书无 AIA") && m.EndsWith("noAia " + pki.Tag));
            }
        }

        [Fact]
        public void AiaKeepsHttpCaIssuersAndDropsLdap()
        {
            using (var pki = new TestPki())
            {
                // Two AIA entries are given, and only the http CA-issuers URL should come back.
                var cert = pki.Make("leaf", leaf: true, aia: "ldap://ldap.test/cn=ca " + pki.Url("ca.cer"));
                Assert.Equal(new[] { pki.Url("ca.cer") }, AiaDownloader.ExtractCaIssuerUrls(cert));
            }
        }

        [Fact]
        public void PemUtilSkipsBadBlocksAndTellsPemFromDer()
        {
            using (var pki = new TestPki())
            {
                var a = pki.Make("a", leaf: true);
                var b = pki.Make("b", leaf: true);
                // A malformed block sits between two good ones to show that parsing carries on
                // past it.
                string pem = File.ReadAllText(pki.PathOf("a.pem")) + "-----BEGIN CERTIFICATE-----\n@@@@\n-----END CERTIFICATE-----\n" + File.ReadAllText(pki.PathOf("b.pem"));

                Assert.Equal(new[] { a.Thumbprint, b.Thumbprint }, PemUtil.ParsePem(pem).Select(c => c.Thumbprint));
                Assert.Equal(new[] { a.Thumbprint, b.Thumbprint }, PemUtil.ParseAnyCertBytes(Encoding.ASCII.GetBytes(pem)).Select(c => c.Thumbprint));
                // Raw DER bytes give exactly one certificate, so ParseAnyCertBytes tells DER from
                // PEM text by itself.
                Assert.Equal(a.Thumbprint, PemUtil.ParseAnyCertBytes(a.RawData).Single().Thumbprint);
                // A truncated PEM header yields an empty list, not an exception.
                Assert.Empty(PemUtil.ParseAnyCertBytes(Encoding.ASCII.GetBytes("-----BEGIN junk")));
            }
        }

        [Fact]
        public void ConflictNeedsTheSameKeyAndNamesACnLessIssuerByItsDn()
        {
            using (var pki = new TestPki())
            {
                var otherKey = pki.AddConflictRoot("otherKey", sameKey: false);
                var cnLess = pki.AddConflictRoot("cnLess", oldSubject: "/O=Old Org " + pki.Tag);

                var found = ConflictRootDetector.Detect();

                // A root whose cross issuer uses another key is not counted as a conflict.
                Assert.DoesNotContain(found, c => c.Root.Thumbprint == otherKey.Thumbprint);
                // With no CN in the old subject, the issuer is named by its DN, written without
                // the leading slash.
                Assert.Equal("O=Old Org " + pki.Tag, found.Single(c => c.Root.Thumbprint == cnLess.Thumbprint).CrossIssuerName);
            }
        }

        [Fact]
        public void CertNamingFallsBackFromCnToSubjectToThumbprint()
        {
            using (var pki = new TestPki())
            {
                var noCn = pki.Make("noCn", subject: "/O=Org " + pki.Tag + "/OU=Unit");
                // Subject "/" leaves the subject empty, so naming has to fall back to the
                // thumbprint.
                var empty = pki.Make("empty", subject: "/");

                Assert.Equal("leaf " + pki.Tag, CertNaming.GetDisplayName(pki.Make("leaf")));
                Assert.Equal(noCn.Subject, CertNaming.GetDisplayName(noCn));
                Assert.Equal(empty.Thumbprint, CertNaming.GetDisplayName(empty));
                Assert.Equal("", CertNaming.GetDisplayName(null));
                // Key matching ignores case but needs the whole key, so CNX is not taken for CN.
                Assert.Equal("Name", CertNaming.GetNameComponent("CNX=Other, cn=Name", "CN"));
                Assert.Equal("", CertNaming.GetNameComponent("O=Org", "CN"));
            }
        }
    }
}

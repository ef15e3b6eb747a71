/*
 * Exercises the work behind the main window through MainForm's own controls where possible and
 * through direct Core calls otherwise. Private controls and a private static method of MainForm
 * are reached through reflection, so renaming those members breaks these tests at run time rather
 * than at compile time. Every test builds its certificates with TestPki inside a using block and
 * checks the results against the machine stores and backup files.
 */
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Windows.Forms;
using SslChain.Core;
using SslChain.UI;
using Xunit;

namespace SslChain.Tests
{
    /// <summary>
    /// The window's jobs: MainForm itself where its code runs without a dialog, otherwise the Core
    /// calls its handlers make, in their order.
    /// </summary>
    public class WindowTests
    {
        /// <summary>
        /// Reads a private instance field of MainForm by name; a misspelt name gives null from
        /// GetField, so the following GetValue call throws.
        /// </summary>
        private static T Field<T>(MainForm form, string name)
        {
            return (T)typeof(MainForm).GetField(name, BindingFlags.NonPublic | BindingFlags.Instance).GetValue(form);
        }

        /// <summary>
        /// Finds the one grid row whose name cell equals name and returns its cell values followed
        /// by the row's background colour; Single fails the test when no row or several rows match,
        /// such as two certificates with the same display name.
        /// </summary>
        private static object[] Row(DataGridView grid, string name)
        {
            return grid.Rows.Cast<DataGridViewRow>().Where(r => (string)r.Cells["name"].Value == name)
                .Select(r => r.Cells.Cast<DataGridViewCell>().Select(c => c.Value).Concat(new object[] { r.DefaultCellStyle.BackColor }).ToArray())
                .Single();
        }

        [Fact]
        public void StartAndRefreshFillTheGridWithColouredMyCertificates()
        {
            using (var pki = new TestPki())
            {
                CertStore.AddToStore(pki.Make("root"), StoreName.Root);
                var chained = pki.Make("chained", issuer: "root", leaf: true);
                pki.Make("lost");
                var orphan = pki.Make("orphan", issuer: "lost", leaf: true);
                CertStore.AddToStore(chained, StoreName.My);
                // orphan is added only after the form exists, so the grid can show it only if a
                // later load reads the store again.
                using (var form = new MainForm())
                {
                    CertStore.AddToStore(orphan, StoreName.My);
                    form.Show();
                    Field<Button>(form, "_btnRefresh").PerformClick();

                    var grid = Field<DataGridView>(form, "_grid");
                    // Each row reads name, issuer, expiry as yyyy-MM-dd, state label and store,
                    // then the colour: light green for a complete chain and light red for a
                    // missing intermediate.
                    Assert.Equal(new object[] { "chained " + pki.Tag, "root " + pki.Tag, chained.NotAfter.ToString("yyyy-MM-dd"), "完整", "LocalMachine\\My", Color.FromArgb(223, 245, 223) },
                        Row(grid, "chained " + pki.Tag));
                    Assert.Equal(new object[] { "orphan " + pki.Tag, "lost " + pki.Tag, orphan.NotAfter.ToString("yyyy-MM-dd"), "缺少中间证书", "LocalMachine\\My", Color.FromArgb(255, 230, 230) },
                        Row(grid, "orphan " + pki.Tag));
                    // Carriage returns are stripped so the check does not depend on how lines are
                    // ended; the last log line must report the grid's row count.
                    Assert.EndsWith("已加载本机 LocalMachine\\My 证书 " + grid.Rows.Count + " 张。\n", Field<TextBox>(form, "_logBox").Text.Replace("\r", ""));
                }
            }
        }

        [Fact]
        public void OpenFileReadsPemBlocksDerAndPfxAndRefusesAWrongPassword()
        {
            using (var pki = new TestPki())
            {
                var a = pki.Make("a", leaf: true);
                var b = pki.Make("b", leaf: true);
                // Two PEM blocks in one file must both be read, in order.
                File.WriteAllText(pki.PathOf("two.pem"), File.ReadAllText(pki.PathOf("a.pem")) + File.ReadAllText(pki.PathOf("b.pem")));
                // Packs a.pem and its key into a.pfx under the password secret, using SHA1 and
                // 3DES for the encryption and the MAC.
                pki.OpenSsl("pkcs12 -export -in a.pem -inkey a.key -out a.pfx -passout pass:secret -keypbe PBE-SHA1-3DES -certpbe PBE-SHA1-3DES -macalg sha1");

                Assert.Equal(new[] { a.Thumbprint, b.Thumbprint }, PemUtil.LoadCertFile(pki.PathOf("two.pem")).Select(c => c.Thumbprint));
                // The .cer file written for b loads as a single certificate.
                Assert.Equal(b.Thumbprint, PemUtil.LoadCertFile(pki.PathOf("b.cer")).Single().Thumbprint);
                var pfx = PemUtil.LoadPfx(pki.PathOf("a.pfx"), "secret");
                Assert.True(pfx.HasPrivateKey);
                // The certificate from the PFX keeps its private key and is still judged
                // self-signed.
                Assert.Equal(ChainState.SelfSigned, ChainChecker.Check(pfx));
                // A wrong password throws CryptographicException instead of returning an empty
                // certificate.
                Assert.Throws<CryptographicException>(() => PemUtil.LoadPfx(pki.PathOf("a.pfx"), "wrong"));
            }
        }

        [Fact]
        public void ImportSendsRootsToRootAndOthersToCaSkippingPresentAndFailingUnreadable()
        {
            using (var pki = new TestPki())
            {
                var root = pki.Make("root");
                var inter = pki.Make("inter", issuer: "root");
                CertStore.AddToStore(pki.Make("present", issuer: "root"), StoreName.CertificateAuthority);
                File.WriteAllText(pki.PathOf("junk.crt"), "not a certificate");

                // Repeats the import steps: each file is loaded, an unreadable one counts as a
                // failure and is skipped, and every certificate found goes to a store.
                int failed = 0;
                var added = new List<bool>();
                foreach (string file in new[] { "root.cer", "inter.pem", "present.cer", "junk.crt" })
                {
                    List<X509Certificate2> certs;
                    try { certs = PemUtil.LoadCertFile(pki.PathOf(file)); }
                    catch { failed++; continue; }
                    foreach (var c in certs)
                        added.Add(CertStore.AddToStore(c, c.Subject == c.Issuer ? StoreName.Root : StoreName.CertificateAuthority));
                }

                // AddToStore returns false for present because it is already in CA, and junk.crt
                // adds nothing because its load throws.
                Assert.Equal(new[] { true, true, false }, added);
                Assert.Equal(1, failed);
                Assert.True(TestPki.InStore(root, StoreName.Root));
                Assert.True(TestPki.InStore(inter, StoreName.CertificateAuthority));
            }
        }

        [Fact]
        public void FixThenRemoveConflictRootsBacksThemUpAndDisablesAutoUpdate()
        {
            using (var pki = new TestPki())
            {
                CertStore.AddToStore(pki.Make("root"), StoreName.Root);
                var complete = pki.Make("complete", issuer: "root", leaf: true);
                var roots = new[] { pki.AddConflictRoot("conflictA"), pki.AddConflictRoot("conflictB") };
                var log = new List<string>();
                var fixer = new ChainFixer(log.Add);
                string backup = pki.PathOf("backup");

                // A certificate whose chain is already complete is checked but needs no repair.
                FixResult fix = fixer.FixGeneric(new[] { complete });
                Assert.Equal(new[] { 1, 0, 0 }, new[] { fix.Checked, fix.Fixed, fix.Failed });
                // Only roots carrying this test's tag are kept, so conflict roots already on the
                // machine do not disturb the comparison.
                var found = ConflictRootDetector.Detect().Select(c => c.Root).Where(r => r.Subject.EndsWith(pki.Tag)).ToList();
                Assert.Equal(roots.Select(r => r.Thumbprint).OrderBy(t => t), found.Select(r => r.Thumbprint).OrderBy(t => t));

                // An empty selection checks nothing, logs a message and leaves the auto-update
                // setting as it was before the test.
                Assert.Equal(0, fixer.RemoveConflictRoots(new List<X509Certificate2>(), backup).Checked);
                Assert.Contains("未选择要删除的冲突根。", log);
                Assert.Equal(pki.AutoUpdateBefore, TestPki.ReadAutoUpdate());

                // Both roots are removed. Each is first written to backup as root_<thumbprint>.cer
                // with its raw bytes, and afterwards the auto-update value reads 1.
                Assert.Equal(2, fixer.RemoveConflictRoots(found, backup).Fixed);
                foreach (var r in roots)
                {
                    Assert.Equal(r.RawData, File.ReadAllBytes(Path.Combine(backup, "root_" + r.Thumbprint + ".cer")));
                    Assert.False(TestPki.InStore(r, StoreName.Root));
                }
                Assert.Equal(1, TestPki.ReadAutoUpdate());
            }
        }

        [Fact]
        public void RollbackRestoresEveryBackedUpRootAndNeedsTheBackupFolder()
        {
            using (var pki = new TestPki())
            {
                var log = new List<string>();
                var fixer = new ChainFixer(log.Add);
                string backup = pki.PathOf("backup");
                // Without the backup folder nothing is restored, and a message is logged instead.
                Assert.Equal(0, fixer.RestoreRoots(backup).Checked);
                Assert.Contains("无备份目录，无可回滚内容。", log);

                Directory.CreateDirectory(backup);
                var roots = new[] { pki.Make("rootA"), pki.Make("rootB") };
                // The files follow the root_<thumbprint>.cer layout that RemoveConflictRoots
                // writes, which is what RestoreRoots reads back.
                foreach (var r in roots) File.WriteAllBytes(Path.Combine(backup, "root_" + r.Thumbprint + ".cer"), r.RawData);

                Assert.Equal(2, fixer.RestoreRoots(backup).Fixed);
                Assert.All(roots, r => Assert.True(TestPki.InStore(r, StoreName.Root)));
            }
        }

        [Fact]
        public void ExportPemRunsFromLeafToRoot()
        {
            using (var pki = new TestPki())
            {
                var root = pki.Make("root");
                var inter = pki.Make("inter", issuer: "root");
                var leaf = pki.Make("leaf", issuer: "inter", leaf: true);
                CertStore.AddToStore(root, StoreName.Root);
                CertStore.AddToStore(inter, StoreName.CertificateAuthority);

                // BuildFullChainPem is private and static, so it is called through reflection with
                // null as the instance.
                var pem = (string)typeof(MainForm).GetMethod("BuildFullChainPem", BindingFlags.NonPublic | BindingFlags.Static).Invoke(null, new object[] { leaf });

                // The PEM lists the leaf, then inter from CA, then root from Root.
                Assert.Equal(new[] { leaf.Thumbprint, inter.Thumbprint, root.Thumbprint }, PemUtil.ParsePem(pem).Select(c => c.Thumbprint));
            }
        }
    }
}

/*
 * Checks three helpers on their own: the reporter's log export, the parity bit being added and
 * checked, and RSA keys with an encrypt and decrypt round trip.
 */
using System;
using System.IO;
using System.IO.Ports;
using System.Linq;
using CyraZo.Reporter;
using CyraZo.Tools;
using Xunit;
using Rsa = CyraZo.Encryption.Asymmetric.RSA;

namespace CyraZo.Tests
{
    public class ToolsTests
    {
        [Fact]
        public void SaveReportsTo_WritesWhatWasLogged()
        {
            // A fresh GUID cannot already be in the log, so finding it in the file proves that
            // this call's entry was exported.
            var record = Guid.NewGuid().ToString();
            ReporterLogger.Info(record);

            var file = ReporterLogger.SaveReportsTo(Directory.CreateDirectory(Path.Combine(TestEnvironment.Folder, "export")).FullName);

            Assert.Contains(record, File.ReadAllText(file));
        }

        [Theory]
        [InlineData(Parity.Odd)]
        [InlineData(Parity.Even)]
        public void Parity_AppendedBitPassesTheCheck_AFlippedOneFails(Parity parity)
        {
            var ascii = Enumerable.Range(0, 128).Select(i => (byte) i).ToArray();
            // Bytes 0 to 127 all have bit 7 clear, which leaves room for the parity bit, and
            // received is a copy, so sent keeps its parity bits for the flip below.
            var sent = (byte[]) ascii.Clone();
            new ParityTools().AppendParityAndMask(ref sent, sent.Length, parity);
            var received = (byte[]) sent.Clone();

            Assert.All(sent, b => Assert.Equal(parity == Parity.Even, ParityTools.IsEven(b)));
            Assert.True(new ParityTools().ParityCheckAndMask(ref received, received.Length, parity));
            Assert.Equal(ascii, received);
            // Flipping bit 7 of a byte changes its count of one bits by one, so that byte's parity
            // no longer matches and the check must fail.
            sent[5] ^= 0x80;
            Assert.False(new ParityTools().ParityCheckAndMask(ref sent, sent.Length, parity));
        }

        [Fact]
        public void Rsa_ThePrivateKeyDecryptsWhatThePublicKeyEncrypted()
        {
            Rsa.CreateKeys(out var publicKey, out var privateKey, 1024);

            Assert.DoesNotContain("<D>", publicKey);
            Assert.Equal("O1234 (PART)", Rsa.Decrypt(Rsa.Encrypt("O1234 (PART)", publicKey), privateKey));
        }
    }
}

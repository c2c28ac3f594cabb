/*
 * Checks PackageOperations.Read against the packed fixture and against copies whose trailer is
 * rewritten. Each copy keeps the payload bytes, then adds the metadata JSON, an 8-byte length, 16
 * bytes of magic and optional zero padding. Each broken trailer must fail with its own
 * InvalidDataException message. The magic must still be found behind padding or in front of a PE
 * certificate table.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Web.Script.Serialization;
using Xunit;

namespace Syvonex.Setup.Tests
{
    public class PackageReadTests : IClassFixture<PackageFixture>
    {
        private readonly PackageFixture _pkg;
        private readonly byte[] _bytes;

        public PackageReadTests(PackageFixture pkg)
        {
            _pkg = pkg;
            _bytes = File.ReadAllBytes(pkg.Path);
        }

        private long PayloadEnd { get { return _pkg.Info.PayloadOffset + _pkg.Info.PayloadLength; } }

        // The package up to its payload's end, then the given metadata, length field, magic and padding.
        private string Write(Action<Dictionary<string, object>> change, long? length = null, int padding = 0, bool magic = true)
        {
            // Copying Raw lets each case change one field without touching the fixture's shared
            // metadata.
            var meta = new Dictionary<string, object>(_pkg.Info.Raw);
            if (change != null) change(meta);
            byte[] json = Encoding.UTF8.GetBytes(new JavaScriptSerializer().Serialize(meta));
            string path = Path.Combine(_pkg.Dir, Guid.NewGuid().ToString("N") + ".exe");
            using (FileStream f = File.Create(path))
            {
                f.Write(_bytes, 0, (int)PayloadEnd);
                f.Write(json, 0, json.Length);
                // When no length is given, the field holds the true JSON length; BitConverter
                // writes it in the machine's byte order.
                f.Write(BitConverter.GetBytes(length ?? json.Length), 0, 8);
                if (magic) f.Write(Encoding.ASCII.GetBytes(PackageOperations.MagicText), 0, 16);
                f.Write(new byte[padding], 0, padding);
            }
            return path;
        }

        [Fact]
        public void InspectGivesTheFieldsAndTheWholeMetadata()
        {
            PackageInfo p = PackageOperations.Read(_pkg.Path);
            Assert.Equal("Syvonex", p.AppId);
            Assert.Equal(PackageFixture.Version, p.AppVersion);
            // The payload starts right where the setup assembly's bytes end.
            Assert.Equal(new FileInfo(_pkg.SetupExe).Length, p.PayloadOffset);
            Assert.Equal(PackageOperations.ShippedExes.Length, p.ExpectedFileCount);
            Assert.Equal(new[] { "zh", "en", "ko" }, p.Languages);
            Assert.True(p.TestVariant);
            // The metadata runs from the payload end up to the last 24 bytes, which hold the
            // 8-byte length and 16-byte magic; serializing Raw again must reproduce it exactly.
            string json = Encoding.UTF8.GetString(_bytes, (int)PayloadEnd, _bytes.Length - 24 - (int)PayloadEnd);
            Assert.Equal(json, new JavaScriptSerializer().Serialize(p.Raw));
        }

        [Fact]
        public void ReadRefusesBrokenTrailers()
        {
            // Each case pairs a rewritten file with the exact message Read must throw. Lengths of
            // both 0 and 65537 are rejected as bad.
            var cases = new List<Tuple<string, string>>
            {
                Tuple.Create(Write(null, magic: false), "package magic not found"),
                Tuple.Create(Write(null, 0), "bad metadata length"),
                Tuple.Create(Write(null, 65537), "bad metadata length"),
                Tuple.Create(Write(m => m["formatVersion"] = 2), "unsupported package format 2"),
                Tuple.Create(Write(m => m["payloadLength"] = _pkg.Info.PayloadLength + 1), "payload range outside the file"),
                Tuple.Create(Write(m => m["payloadSha256"] = "abc"), "bad payload hash"),
                Tuple.Create(Write(m => m["appId"] = ""), "missing app identity"),
            };
            foreach (var c in cases)
                Assert.Equal(c.Item2, Assert.Throws<InvalidDataException>(() => PackageOperations.Read(c.Item1)).Message);
        }

        [Fact]
        public void ReadFindsTheMagicBehindPaddingAndBeforeACertificateTable()
        {
            for (int padding = 1; padding <= 7; padding++)
                Assert.Equal("Syvonex", PackageOperations.Read(Write(null, padding: padding)).AppId);

            // Thirty-two filler bytes are appended and recorded as the PE certificate table.
            // Offset 60 holds the PE header position, and the optional header begins 24 bytes
            // after it. Its data directories start 112 bytes in for PE32+ (magic 0x20B) or 96
            // otherwise. The certificate entry is the fifth one, 32 bytes in, and holds the
            // table's offset and size.
            byte[] signed = _bytes.Concat(Enumerable.Repeat((byte)0xA5, 32)).ToArray();
            int peHeader = BitConverter.ToInt32(signed, 60);
            int directories = peHeader + 24 + (BitConverter.ToUInt16(signed, peHeader + 24) == 0x20B ? 112 : 96);
            BitConverter.GetBytes(_bytes.Length).CopyTo(signed, directories + 32);
            BitConverter.GetBytes(32).CopyTo(signed, directories + 36);
            string path = Path.Combine(_pkg.Dir, "signed.exe");
            File.WriteAllBytes(path, signed);
            Assert.Equal("Syvonex", PackageOperations.Read(path).AppId);
        }
    }
}

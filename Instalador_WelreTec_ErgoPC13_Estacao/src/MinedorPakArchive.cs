/*
 * Reads a single-file package embedded in the assembly. ReadManifestFromStream walks the header
 * once and records where each entry's compressed bytes start; ExtractEntryBytes later seeks to one
 * entry, gunzips it and checks its length and SHA-256 against the manifest. Both work on the same
 * seekable stream, normally from OpenEmbeddedPakStream, and extraction relies on offsets taken
 * from a manifest read of that stream.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;

namespace Minedor.WelreTec.ErgoPC13
{
    /// <summary>Metadado lido do cabecalho do pacote embarcado.</summary>
    public class PakEntryMeta
    {
        /// <summary>
        /// Backslash-separated, with no leading backslash and no '..' anywhere.
        /// </summary>
        public string RelativePath;
        public int OriginalSize;
        public int CompressedSize;
        /// <summary>
        /// Expected 32-byte digest of the decompressed bytes.
        /// </summary>
        public byte[] Sha256;
        /// <summary>
        /// Absolute stream position of the entry's compressed data, just after its header fields.
        /// </summary>
        public long DataOffset;
    }

    /// <summary>Extrator do pacote embarcado ERGP13PK.</summary>
    public static class MinedorPakArchive
    {
        private static readonly byte[] MagicBytes = Encoding.ASCII.GetBytes("ERGP13PK");

        /// <summary>
        /// Layout, read little-endian by BinaryReader: 8 magic bytes, an entry count, then per
        /// entry a name length, the UTF-8 name, original size, compressed size, a 32-byte hash and
        /// the compressed data itself, which is skipped by seeking.
        /// </summary>
        public static List<PakEntryMeta> ReadManifestFromStream(Stream stream)
        {
            if (stream == null) throw new InvalidDataException("Fluxo do pacote embarcado ErgoPC nulo.");
            // Rewinds first, so the stream must be seekable and any earlier position is discarded.
            stream.Position = 0;
            BinaryReader r = new BinaryReader(stream, Encoding.UTF8);

            byte[] sig = r.ReadBytes(8);
            if (sig.Length != 8)
                throw new InvalidDataException("Cabecalho do pacote ErgoPC incompleto.");
            for (int i = 0; i < 8; i++)
            {
                if (sig[i] != MagicBytes[i])
                    throw new InvalidDataException("Assinatura ERGP13PK invalida no pacote.");
            }

            int count = r.ReadInt32();
            // Counts outside 0..2000 are rejected before the list is allocated.
            if (count < 0 || count > 2000)
                throw new InvalidDataException("Contagem de entradas invalida no pacote: " + count);

            List<PakEntryMeta> entries = new List<PakEntryMeta>(count);
            for (int i = 0; i < count; i++)
            {
                int nLen = r.ReadInt32();
                byte[] nameBytes = r.ReadBytes(nLen);
                // Forward slashes become backslashes and leading ones are dropped, so 'a/b.dll'
                // and '/a/b.dll' both give 'a\b.dll'; any name containing '..', even inside a file
                // name, is refused.
                string relPath = Encoding.UTF8.GetString(nameBytes).Replace('/', '\\').TrimStart('\\');
                if (relPath.Contains(".."))
                    throw new InvalidDataException("Caminho relativo inseguro no pacote: " + relPath);
                int orig = r.ReadInt32();
                int comp = r.ReadInt32();
                byte[] shaRaw = r.ReadBytes(32);
                // Data starts right after the hash; seeking past comp bytes lands on the next
                // entry's header.
                long offset = stream.Position;
                stream.Seek(comp, SeekOrigin.Current);

                PakEntryMeta meta = new PakEntryMeta();
                meta.RelativePath = relPath;
                meta.OriginalSize = orig;
                meta.CompressedSize = comp;
                meta.Sha256 = shaRaw;
                meta.DataOffset = offset;
                entries.Add(meta);
            }
            return entries;
        }

        /// <summary>
        /// Reads exactly CompressedSize bytes from DataOffset in a loop, since Read may return
        /// fewer bytes than asked; a short read raises EndOfStreamException.
        /// </summary>
        public static byte[] ExtractEntryBytes(Stream stream, PakEntryMeta meta)
        {
            stream.Position = meta.DataOffset;
            byte[] comp = new byte[meta.CompressedSize];
            int read = 0;
            while (read < meta.CompressedSize)
            {
                int n = stream.Read(comp, read, meta.CompressedSize - read);
                if (n <= 0) break;
                read += n;
            }
            if (read != meta.CompressedSize)
                throw new EndOfStreamException("Leitura truncada do recurso " + meta.RelativePath);

            byte[] decompressed;
            using (MemoryStream ms = new MemoryStream(comp))
            using (GZipStream gz = new GZipStream(ms, CompressionMode.Decompress))
            using (MemoryStream outMs = new MemoryStream(meta.OriginalSize > 0 ? meta.OriginalSize : 4096))
            {
                byte[] buf = new byte[16384];
                int n;
                while ((n = gz.Read(buf, 0, buf.Length)) > 0)
                    outMs.Write(buf, 0, n);
                decompressed = outMs.ToArray();
            }

            if (decompressed.Length != meta.OriginalSize)
                throw new InvalidDataException(string.Format("Tamanho divergente em {0}: esperado {1}, obtido {2}",
                    meta.RelativePath, meta.OriginalSize, decompressed.Length));

            // Length and hash are both checked on the decompressed bytes, and the hash comparison
            // throws at the first differing byte.
            using (SHA256CryptoServiceProvider sha = new SHA256CryptoServiceProvider())
            {
                byte[] actual = sha.ComputeHash(decompressed);
                for (int i = 0; i < 32; i++)
                {
                    if (actual[i] != meta.Sha256[i])
                        throw new InvalidDataException("Falha SHA-256 ao validar " + meta.RelativePath);
                }
            }
            return decompressed;
        }

        /// <summary>
        /// Yields null when no resource with that name exists, which ReadManifestFromStream turns
        /// into InvalidDataException.
        /// </summary>
        public static Stream OpenEmbeddedPakStream()
        {
            Assembly asm = Assembly.GetExecutingAssembly();
            return asm.GetManifestResourceStream(ErgoPCConstants.ResourcePakName);
        }

        /// <summary>
        /// Lowercase, two digits per byte, so 0x0A, 0xFF gives 0aff; null gives an empty string.
        /// </summary>
        public static string BytesToHex(byte[] data)
        {
            if (data == null) return "";
            StringBuilder sb = new StringBuilder(data.Length * 2);
            for (int i = 0; i < data.Length; i++) sb.AppendFormat("{0:x2}", data[i]);
            return sb.ToString();
        }
    }
}

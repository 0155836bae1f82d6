using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Security.Cryptography;
using System.Text;

namespace M2Pack
{
    /// <summary>A piece of a file: its SHA-256, length and place in the file.</summary>
    public sealed class ChunkRef
    {
        public string Hash;
        public long Size;
        public long Offset;
    }

    /// <summary>
    /// Contenido por bloques: los archivos se cortan en bloques fijos de 1 MiB (el último más
    /// corto), cada uno con su SHA-256; en el servidor cada bloque es un blob gzip.
    /// </summary>
    public static class Pack
    {
        public const int ChunkSize = 1 << 20;

        /// <summary>
        /// Hashes the whole file and appends its chunks to refs; sink, when given, gets each
        /// chunk's bytes, and progress the bytes read so far after each read.
        /// </summary>
        public static string ScanFile(string path, List<ChunkRef> refs, Action<ChunkRef, byte[]> sink, Action<long> progress)
        {
            using (FileStream fs = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read, 1 << 16))
            using (SHA256 whole = NewSha256())
            using (SHA256 one = NewSha256())
            {
                byte[] buf = new byte[ChunkSize];
                long offset = 0;
                while (true)
                {
                    int got = 0;
                    while (got < buf.Length)
                    {
                        int n = fs.Read(buf, got, buf.Length - got);
                        if (n == 0) break;
                        got += n;
                        if (progress != null) progress(offset + got);
                    }
                    if (got == 0) break;
                    whole.TransformBlock(buf, 0, got, null, 0);
                    ChunkRef r = new ChunkRef { Hash = Hex(one.ComputeHash(buf, 0, got)), Size = got, Offset = offset };
                    refs.Add(r);
                    if (sink != null)
                    {
                        byte[] data = new byte[got];
                        Buffer.BlockCopy(buf, 0, data, 0, got);
                        sink(r, data);
                    }
                    offset += got;
                    if (got < buf.Length) break;
                }
                whole.TransformFinalBlock(new byte[0], 0, 0);
                return Hex(whole.Hash);
            }
        }

        /// <summary>Where a chunk's blob is on the server: blobs/ab/abcdef….</summary>
        public static string BlobPath(string hash)
        {
            return "blobs/" + hash.Substring(0, 2) + "/" + hash;
        }

        /// <summary>The chunk's bytes, or null when the blob is not that chunk.</summary>
        public static byte[] Decompress(byte[] gz, int length, long size, string hash)
        {
            try
            {
                using (GZipStream z = new GZipStream(new MemoryStream(gz, 0, length), CompressionMode.Decompress))
                {
                    // One byte more than expected is enough to tell a blob that is too long.
                    byte[] plain = new byte[size + 1];
                    int got = 0;
                    while (got < plain.Length)
                    {
                        int n = z.Read(plain, got, plain.Length - got);
                        if (n == 0) break;
                        got += n;
                    }
                    if (got != size) return null;
                    Array.Resize(ref plain, got);
                    using (SHA256 sha = NewSha256())
                        return Hex(sha.ComputeHash(plain)) == hash ? plain : null;
                }
            }
            catch (InvalidDataException) { return null; }
            catch (IOException) { return null; }
        }

        public static SHA256 NewSha256()
        {
            return SHA256.Create();
        }

        public static string Hex(byte[] bytes)
        {
            StringBuilder sb = new StringBuilder(bytes.Length * 2);
            foreach (byte b in bytes) sb.Append(b.ToString("x2"));
            return sb.ToString();
        }
    }
}

using System;
using System.IO;
using System.IO.Compression;

namespace M2Pack
{
    /// <summary>
    /// Parche binario (.m2delta) de un archivo a su versión nueva. Formato: la firma "M2DELTA1"
    /// (8 bytes ASCII) y después registros, cada uno un byte de tipo seguido de enteros de 64
    /// bits little-endian:
    ///   1 COPY(offset, length): length bytes del archivo base desde offset;
    ///   2 DATA(length) y length bytes: bytes nuevos tal cual;
    ///   0 END: fin del parche.
    /// </summary>
    public static class Delta
    {
        private static readonly byte[] Magic = { (byte)'M', (byte)'2', (byte)'D', (byte)'E', (byte)'L', (byte)'T', (byte)'A', (byte)'1' };
        private const byte End = 0, Copy = 1, Data = 2;

        /// <summary>
        /// Writes outPath from basePath and the patch; compressed says the patch file is gzip.
        /// A bad magic, a truncated patch or a copy past the base's end throws InvalidDataException.
        /// </summary>
        public static void Apply(string basePath, string patchPath, string outPath, bool compressed, Action<long> progress)
        {
            using (FileStream patchFile = File.OpenRead(patchPath))
            using (Stream patch = compressed ? (Stream)new GZipStream(patchFile, CompressionMode.Decompress) : patchFile)
            using (FileStream baseFs = new FileStream(basePath, FileMode.Open, FileAccess.Read, FileShare.Read | FileShare.Write | FileShare.Delete))
            using (FileStream outFs = new FileStream(outPath, FileMode.Create, FileAccess.Write, FileShare.None, 1 << 20))
            {
                try
                {
                    BinaryReader r = new BinaryReader(patch);
                    byte[] magic = r.ReadBytes(Magic.Length);
                    for (int i = 0; i < Magic.Length; i++)
                        if (magic.Length != Magic.Length || magic[i] != Magic[i])
                            throw new InvalidDataException("no es un parche .m2delta");
                    byte[] buf = new byte[1 << 20];
                    long written = 0;
                    while (true)
                    {
                        byte op = r.ReadByte();
                        if (op == End) break;
                        if (op == Copy)
                        {
                            long offset = r.ReadInt64(), length = r.ReadInt64();
                            if (offset < 0 || length < 0 || offset + length > baseFs.Length)
                                throw new InvalidDataException("el parche copia fuera del archivo base");
                            baseFs.Position = offset;
                            CopyBytes(baseFs, outFs, length, buf);
                        }
                        else if (op == Data)
                        {
                            long length = r.ReadInt64();
                            if (length < 0) throw new InvalidDataException("largo negativo en el parche");
                            CopyBytes(patch, outFs, length, buf);
                        }
                        else throw new InvalidDataException("registro desconocido en el parche: " + op);
                        written = outFs.Position;
                        if (progress != null) progress(written);
                    }
                }
                catch (EndOfStreamException e)
                {
                    throw new InvalidDataException("el parche está cortado", e);
                }
            }
        }

        /// <summary>
        /// Writes a patch from basePath to newPath: the shared beginning and end are copied from
        /// the base, the middle goes as data.
        /// </summary>
        public static void Create(string basePath, string newPath, Stream output)
        {
            byte[] a = File.ReadAllBytes(basePath), b = File.ReadAllBytes(newPath);
            int head = 0;
            while (head < a.Length && head < b.Length && a[head] == b[head]) head++;
            int tail = 0;
            while (tail < a.Length - head && tail < b.Length - head && a[a.Length - 1 - tail] == b[b.Length - 1 - tail]) tail++;
            BinaryWriter w = new BinaryWriter(output);
            w.Write(Magic);
            if (head > 0) { w.Write(Copy); w.Write(0L); w.Write((long)head); }
            int middle = b.Length - head - tail;
            if (middle > 0) { w.Write(Data); w.Write((long)middle); w.Write(b, head, middle); }
            if (tail > 0) { w.Write(Copy); w.Write((long)(a.Length - tail)); w.Write((long)tail); }
            w.Write(End);
            w.Flush();
        }

        private static void CopyBytes(Stream from, Stream to, long length, byte[] buf)
        {
            while (length > 0)
            {
                int n = from.Read(buf, 0, (int)Math.Min(buf.Length, length));
                if (n == 0) throw new EndOfStreamException();
                to.Write(buf, 0, n);
                length -= n;
            }
        }
    }
}

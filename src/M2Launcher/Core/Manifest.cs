/*
 * Holds a game version's manifest as typed objects, plus the update plan and progress records
 * built around it. FromJson reads the parsed document through the defensive Json helpers, so
 * missing fields become empty strings or zero instead of errors. ToJson writes the same keys back
 * for a round trip. UpdatePlan, FilePlan and ChunkSource record, per file, whether each chunk
 * comes from a local file or must be downloaded, along with counts and byte totals.
 */
using System.Collections.Generic;
using System.Linq;

namespace M2Launcher.Core
{
    /// <summary>
    /// Lo que trae una versión del juego: {"version","exe","files":[{"path","size","sha256",
    /// "chunks":[{"hash","size","zsize"}],"patches":[{"from","fromVersion","path","size","sha256"}]}]}.
    /// </summary>
    public sealed class Manifest
    {
        public string Version;
        /// <summary>El ejecutable del juego, relativo a la carpeta del juego.</summary>
        public string Exe;
        public List<RemoteFile> Files = new List<RemoteFile>();

        /// <summary>
        /// The sum of the declared file sizes, recomputed on each read; chunk and patch sizes are
        /// not counted.
        /// </summary>
        public long Total { get { return Files.Sum(f => f.Size); } }

        public static Manifest FromJson(object doc)
        {
            // A missing version or exe gives an empty string, and a missing or non-list "files"
            // gives no files.
            Manifest m = new Manifest { Version = Json.Str(doc, "version", ""), Exe = Json.Str(doc, "exe", "") };
            foreach (object f in Json.List(Json.Field(doc, "files")))
            {
                RemoteFile rf = new RemoteFile
                {
                    Path = Json.Str(f, "path", ""),
                    Size = Json.Long(f, "size", 0),
                    Sha256 = Json.Str(f, "sha256", "")
                };
                // Chunks keep the order in which they are listed, which the offset rule on Chunks
                // depends on.
                foreach (object c in Json.List(Json.Field(f, "chunks")))
                    rf.Chunks.Add(new RemoteChunk { Hash = Json.Str(c, "hash", ""), Size = Json.Long(c, "size", 0), ZSize = Json.Long(c, "zsize", 0) });
                foreach (object p in Json.List(Json.Field(f, "patches")))
                    rf.Patches.Add(new RemotePatch
                    {
                        From = Json.Str(p, "from", ""),
                        FromVersion = Json.Str(p, "fromVersion", ""),
                        Path = Json.Str(p, "path", ""),
                        Size = Json.Long(p, "size", 0),
                        Sha256 = Json.Str(p, "sha256", "")
                    });
                m.Files.Add(rf);
            }
            return m;
        }

        public Dictionary<string, object> ToJson()
        {
            // Keys and nesting match what FromJson reads, so writing and reading back gives equal
            // values. Sizes are longs and are written as plain integers.
            return new Dictionary<string, object>
            {
                {"version", Version},
                {"exe", Exe},
                {"files", Files.Select(f => (object)new Dictionary<string, object>
                {
                    {"path", f.Path}, {"size", f.Size}, {"sha256", f.Sha256},
                    {"chunks", f.Chunks.Select(c => (object)new Dictionary<string, object>
                        { {"hash", c.Hash}, {"size", c.Size}, {"zsize", c.ZSize} }).ToList()},
                    {"patches", f.Patches.Select(p => (object)new Dictionary<string, object>
                        { {"from", p.From}, {"fromVersion", p.FromVersion}, {"path", p.Path}, {"size", p.Size}, {"sha256", p.Sha256} }).ToList()},
                }).ToList()},
            };
        }
    }

    /// <summary>
    /// One game file with its relative path, expected size and hash. Its chunks laid end to end
    /// rebuild it, e.g. chunk sizes 4, 6 and 5 start at offsets 0, 4 and 10.
    /// </summary>
    public sealed class RemoteFile
    {
        public string Path;
        /// <summary>
        /// The file's total byte length; Manifest.Total adds these up.
        /// </summary>
        public long Size;
        public string Sha256;
        /// <summary>En orden: el offset de cada bloque es la suma de los anteriores.</summary>
        public List<RemoteChunk> Chunks = new List<RemoteChunk>();
        public List<RemotePatch> Patches = new List<RemotePatch>();
    }

    public sealed class RemoteChunk
    {
        public string Hash;
        /// <summary>
        /// The uncompressed byte count, which decides where the next chunk starts in the file.
        /// </summary>
        public long Size;
        /// <summary>Tamaño del blob gzip tal como se sirve.</summary>
        public long ZSize;
    }

    public sealed class RemotePatch
    {
        /// <summary>SHA-256 del archivo al que se aplica.</summary>
        public string From;
        public string FromVersion;
        public string Path;
        public long Size;
        public string Sha256;
    }

    public sealed class UpdatePlan
    {
        public Manifest Target;
        public List<FilePlan> Files = new List<FilePlan>();
        public List<RemoteChunk> Downloads = new List<RemoteChunk>();
        public List<string> ToDelete = new List<string>();
        public int UpToDate;
        public int PatchFiles;
        public long RebuildBytes;
        public long DownloadBytes;
        public long PatchBytes;
        public long ReusedBytes;

        /// <summary>
        /// True only when no file needs work and nothing is to be deleted; UpToDate and the byte
        /// totals play no part.
        /// </summary>
        public bool NothingToDo { get { return Files.Count == 0 && ToDelete.Count == 0; } }
    }

    public sealed class FilePlan
    {
        public RemoteFile File;
        public List<ChunkSource> Sources = new List<ChunkSource>();
        /// <summary>El .m2new ya está armado y verificado.</summary>
        public bool ReadyTemp;
        public RemotePatch Patch;
        public string PatchBase;
        public string PatchFile;
        /// <summary>Los bloques que faltan si el parche no sirve.</summary>
        public List<RemoteChunk> Fallback = new List<RemoteChunk>();
    }

    public sealed class ChunkSource
    {
        public RemoteChunk Chunk;
        /// <summary>null: el bloque se baja.</summary>
        public string LocalPath;
        /// <summary>
        /// The byte position where the chunk starts inside LocalPath.
        /// </summary>
        public long LocalOffset;
    }

    public sealed class UpdateProgress
    {
        public UpdatePhase Phase;
        public long Done;
        public long Total;
        public string Detail;
    }
}

/*
 * Brings the game folder to a target manifest in two calls: PlanAsync, then ApplyAsync with the
 * plan it returned. Plan compares files on disk with the installed manifest and the size/time
 * stamps in state.json, and rehashes only what doesn't match. For each target file it then picks
 * one of four outcomes: up to date, resume a finished .m2new, apply a server patch, or rebuild
 * from chunks. Apply downloads patches and then chunks, builds every changed file as a verified
 * .m2new beside the original, and only then lets Commit swap them in. Commit also rewrites
 * installed.json and state.json and clears the download cache.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using M2Pack;

namespace M2Launcher.Core
{
    /// <summary>
    /// Actualizador por contenido.
    ///
    /// Compara lo que hay en disco con el manifiesto de la version objetivo.
    /// Para no rehashear todo usa el tamano y la fecha guardados en el state;
    /// lo que no coincide se vuelve a hashear.
    ///
    /// Los bloques que ya estan en disco en otro archivo se copian del disco;
    /// no se vuelven a bajar. Solo se bajan los bloques que faltan.
    ///
    /// Si el servidor publico el delta desde la version instalada y sale mas
    /// barato que los bloques que faltan, se baja el delta y se arma el
    /// archivo nuevo localmente. Si el delta falla, el archivo se arma con
    /// bloques.
    /// </summary>
    public sealed class Updater
    {
        private readonly LauncherConfig cfg;
        private readonly Net net;
        /// <summary>
        /// Stays null until ApplyAsync creates it, so DownloadedBytes reads 0 before the first
        /// apply.
        /// </summary>
        private Downloader downloader;

        /// <summary>
        /// True only while Commit runs and reset in a finally block; volatile so other threads read
        /// the current value.
        /// </summary>
        public volatile bool Committing;

        public Updater(LauncherConfig cfg, Net net)
        {
            this.cfg = cfg;
            this.net = net;
        }

        /// <summary>
        /// Holds the manifest of the last committed version and is written only at the end of
        /// Commit.
        /// </summary>
        private string InstalledPath { get { return Path.Combine(cfg.StateDir, "installed.json"); } }
        private string StatePath { get { return Path.Combine(cfg.StateDir, "state.json"); } }
        /// <summary>
        /// Handed to the Downloader and deleted whole after a successful commit.
        /// </summary>
        private string CacheDir { get { return Path.Combine(cfg.StateDir, "cache"); } }

        public long DownloadedBytes
        {
            get { return downloader == null ? 0 : downloader.Received; }
        }

        /// <summary>
        /// Both counters are reset at the start of each ApplyAsync.
        /// </summary>
        public int PatchedFiles { get; private set; }
        /// <summary>
        /// Counts patches that failed to download and patches whose result failed the check,
        /// because both go through AddFallback.
        /// </summary>
        public int PatchFallbacks { get; private set; }

        /// <summary>
        /// Returns null both when the file is absent and when it can't be read or parsed. In either
        /// case Plan has no old files, so every file on disk gets rehashed.
        /// </summary>
        public Manifest LoadInstalled()
        {
            try
            {
                if (File.Exists(InstalledPath))
                    return Manifest.FromJson(Json.Parse(File.ReadAllText(InstalledPath, System.Text.Encoding.UTF8)));
            }
            catch (Exception ex) { Log.Write("installed.json ilegible: " + ex.Message); }
            return null;
        }

        /// <summary>
        /// Maps a relative path to its length and last-write UTC ticks, ignoring case. Entries that
        /// aren't a two-element list are dropped. A read failure yields an empty map, which forces
        /// a rehash of everything.
        /// </summary>
        private Dictionary<string, long[]> LoadState()
        {
            var d = new Dictionary<string, long[]>(StringComparer.OrdinalIgnoreCase);
            try
            {
                if (File.Exists(StatePath))
                {
                    var src = Json.Parse(File.ReadAllText(StatePath, System.Text.Encoding.UTF8)) as Dictionary<string, object>;
                    if (src != null)
                        foreach (var kv in src)
                        {
                            var list = kv.Value as List<object>;
                            if (list != null && list.Count == 2)
                                d[kv.Key] = new[] { Convert.ToInt64(list[0]), Convert.ToInt64(list[1]) };
                        }
                }
            }
            catch (Exception ex) { Log.Write("state.json ilegible: " + ex.Message); }
            return d;
        }

        /// <summary>
        /// Writes the entries sorted by key into a .tmp file and then replaces the real one, so an
        /// interrupted write leaves the previous state.json. Exceptions reach the caller.
        /// </summary>
        private void SaveState(Dictionary<string, long[]> s)
        {
            var d = new Dictionary<string, object>();
            foreach (var kv in s.OrderBy(k => k.Key, StringComparer.OrdinalIgnoreCase))
                d[kv.Key] = new List<object> { kv.Value[0], kv.Value[1] };
            Directory.CreateDirectory(cfg.StateDir);
            File.WriteAllText(StatePath + ".tmp", Json.Write(d), new System.Text.UTF8Encoding(false));
            FileOps.ReplaceFile(StatePath + ".tmp", StatePath);
        }

        /// <summary>
        /// Any write to the file changes the ticks even when the length stays the same, so a
        /// mismatch sends the file back to hashing.
        /// </summary>
        private static long[] Stamp(string path)
        {
            var fi = new FileInfo(path);
            return new[] { fi.Length, fi.LastWriteTimeUtc.Ticks };
        }

        // ---------------------------------------------------------------
        // Plan
        // ---------------------------------------------------------------

        public async Task<UpdatePlan> PlanAsync(Manifest target, bool fullVerify,
            IProgress<UpdateProgress> progress, CancellationToken ct)
        {
            // Task.Run keeps the hashing off the caller's thread. The token only stops a task that
            // hasn't started; Plan itself checks it between files and during long reads.
            return await Task.Run(() => Plan(target, fullVerify, progress, ct), ct).ConfigureAwait(false);
        }

        private UpdatePlan Plan(Manifest target, bool fullVerify,
            IProgress<UpdateProgress> progress, CancellationToken ct)
        {
            var installed = LoadInstalled();
            var state = LoadState();

            var oldFiles = new Dictionary<string, RemoteFile>(StringComparer.OrdinalIgnoreCase);
            if (installed != null)
                foreach (var f in installed.Files) oldFiles[f.Path] = f;

            // 1. Lo que hay que mirar: todo lo de la version objetivo y lo
            //    viejo que haya quedado algo afuera.
            var candidates = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            // Old files that the target drops are still scanned so that their chunks can be reused
            // by other files before Commit deletes them.
            foreach (var f in target.Files) candidates.Add(f.Path);
            foreach (var path in oldFiles.Keys) candidates.Add(path);

            // 2. Que hay en disco realmente, usando el timestamp para no
            //    rehashear las cosas que no cambiaron.
            var local = new Dictionary<string, LocalInfo>(StringComparer.OrdinalIgnoreCase);
            var need = new List<string>();
            foreach (var rel in candidates)
            {
                string full = FileOps.SafeCombine(cfg.GameDir, rel);
                // A missing file gets no local entry, so all of its chunks must come from another
                // file or from a download.
                if (!File.Exists(full)) continue;

                RemoteFile expected;
                long[] st;
                // The shortcut needs all of these: no full verify, the path in the old manifest, a
                // saved stamp, a current stamp equal to it, and a length equal to the manifest
                // size. When they hold, the manifest's hash and chunk layout are trusted without
                // reading the file.
                if (!fullVerify && oldFiles.TryGetValue(rel, out expected) && state.TryGetValue(rel, out st))
                {
                    var now = Stamp(full);
                    if (now[0] == st[0] && now[1] == st[1] && now[0] == expected.Size)
                    {
                        local[rel] = FromManifest(expected, full);
                        continue;
                    }
                }
                need.Add(rel);
            }

            // Sum of the sizes of the files to hash, used as the total for Scanning progress.
            long scanTotal = need.Sum(p => new FileInfo(FileOps.SafeCombine(cfg.GameDir, p)).Length);
            long before = 0;
            foreach (var p in need)
            {
                ct.ThrowIfCancellationRequested();
                string full = FileOps.SafeCombine(cfg.GameDir, p);
                // Copied per iteration so the callback adds this file's bytes to the bytes of the
                // files already scanned.
                long fileBefore = before;
                var refs = new List<ChunkRef>();
                long lastReport = 0;
                string sha = Pack.ScanFile(full, refs, null, read =>
                {
                    // Fires only once more than 16 MiB have been read since the last report. With
                    // reads at 10, 20 and 30 MiB it reports at 20 and then waits for more than 36.
                    // Cancellation is checked here too, so a large file can be stopped mid-scan.
                    if (read - lastReport > 16L << 20)
                    {
                        lastReport = read;
                        if (progress != null)
                            progress.Report(new UpdateProgress { Phase = UpdatePhase.Scanning,
                                Done = fileBefore + read, Total = scanTotal, Detail = p });
                        ct.ThrowIfCancellationRequested();
                    }
                });
                before += new FileInfo(full).Length;

                // Offsets come from the scan itself, not from the manifest.
                var info = new LocalInfo { Sha256 = sha };
                foreach (var r in refs)
                    info.Chunks.Add(new ChunkSource { Chunk = new RemoteChunk { Hash = r.Hash, Size = r.Size },
                                                      LocalPath = full, LocalOffset = r.Offset });
                local[p] = info;

                RemoteFile expected;
                // A re-stamp happens only when the scanned hash equals the old manifest's hash.
                // Otherwise the stamp is removed so the file isn't trusted next time. Files that
                // aren't in the old manifest never get a stamp here.
                if (oldFiles.TryGetValue(p, out expected) && expected.Sha256 == sha)
                    state[p] = Stamp(full);
                else
                    state.Remove(p);
            }
            // Closing report with Done equal to Total.
            if (progress != null)
                progress.Report(new UpdateProgress { Phase = UpdatePhase.Scanning, Done = scanTotal, Total = scanTotal });

            // Todos los bloques que existen en disco, indexados por hash.
            var onDisk = new Dictionary<string, ChunkSource>();
            // Keeps one source per hash, the first one enumerated. Keys use the default
            // case-sensitive comparer.
            foreach (var info in local.Values)
                foreach (var s in info.Chunks)
                    if (!onDisk.ContainsKey(s.Chunk.Hash)) onDisk[s.Chunk.Hash] = s;

            // 3. Que le falta a cada archivo de la version objetivo.
            var plan = new UpdatePlan { Target = target };
            var downloadSet = new Dictionary<string, RemoteChunk>();

            foreach (var f in target.Files)
            {
                LocalInfo mine;
                // A file with a matching hash gets no FilePlan, so Apply and Commit leave it
                // untouched.
                if (local.TryGetValue(f.Path, out mine) && mine.Sha256 == f.Sha256)
                {
                    plan.UpToDate++;
                    continue;
                }

                var fp = new FilePlan { File = f };

                // Quedo a medio armar de un intento anterior: se retoma.
                string tmp = FileOps.SafeCombine(cfg.GameDir, f.Path) + ".m2new";
                // A .m2new left by an earlier run is reused only if its length and full SHA-256
                // both match. Its size still counts in RebuildBytes for progress, but nothing is
                // downloaded for it.
                if (File.Exists(tmp) && new FileInfo(tmp).Length == f.Size && Hashing.Sha256File(tmp) == f.Sha256)
                {
                    fp.ReadyTemp = true;
                    plan.RebuildBytes += f.Size;
                    plan.Files.Add(fp);
                    continue;
                }

                var missing = new List<RemoteChunk>();
                var missingSet = new HashSet<string>();
                long reused = 0;
                // Sources keep the manifest's chunk order, and BuildFileAsync writes them in that
                // order. A chunk goes into missing only when no earlier chunk-built file already
                // scheduled it and this file hasn't listed it yet.
                foreach (var c in f.Chunks)
                {
                    ChunkSource src;
                    if (onDisk.TryGetValue(c.Hash, out src))
                    {
                        fp.Sources.Add(new ChunkSource { Chunk = c, LocalPath = src.LocalPath, LocalOffset = src.LocalOffset });
                        reused += c.Size;
                    }
                    else
                    {
                        fp.Sources.Add(new ChunkSource { Chunk = c });
                        if (!downloadSet.ContainsKey(c.Hash) && missingSet.Add(c.Hash))
                            missing.Add(c);
                    }
                }

                // Si el servidor publico el cambio entre la version instalada
                // y esta misma, se baja el archivo del cambio y no se arman
                // bloques. El precio de los bloques es su tamano comprimido
                // como esta servido, asi que se comparan cosas con el mismo
                // unidades que lo que se va a descargar de verdad.
                var cur = local.TryGetValue(f.Path, out var found) ? found : null;
                // Since chunks already scheduled by earlier files are left out of missing,
                // blockCost is only this file's extra download, in served (compressed) bytes.
                long blockCost = missing.Sum(c => c.ZSize);
                // A patch qualifies when the file exists, its current hash equals the patch's
                // From, and the patch is strictly smaller than blockCost; the smallest one wins.
                // With blockCost 40 MB and patches of 12 and 30 MB, the 12 MB one is chosen. With
                // blockCost 0, no patch of size 0 or more qualifies.
                var chosen = cur == null || f.Patches.Count == 0
                    ? null
                    : f.Patches.Where(p => p.From == cur.Sha256 && p.Size < blockCost)
                               .OrderBy(p => p.Size).FirstOrDefault();

                if (chosen != null)
                {
                    // The patch is applied to the current file in the game folder. Its missing
                    // chunks are kept aside as Fallback rather than added to downloadSet, and its
                    // reused bytes are not counted in ReusedBytes.
                    fp.Patch = chosen;
                    fp.PatchBase = FileOps.SafeCombine(cfg.GameDir, f.Path);
                    fp.Fallback = missing;
                    plan.PatchBytes += chosen.Size;
                    plan.PatchFiles++;
                    Log.Write(string.Format("Parche para {0} desde {1}: {2} en vez de {3} en bloques",
                        f.Path, string.IsNullOrEmpty(chosen.FromVersion) ? chosen.From.Substring(0, 12) : chosen.FromVersion,
                        AppInfo.FormatBytes(chosen.Size), AppInfo.FormatBytes(blockCost)));
                }
                else
                {
                    // The missing chunks join the shared download set, which keeps later files
                    // from listing the same hashes again.
                    foreach (var c in missing) downloadSet[c.Hash] = c;
                    plan.ReusedBytes += reused;
                }
                // Counted for both patched and chunk-built files, because each one ends up as a
                // .m2new of full size.
                plan.RebuildBytes += f.Size;
                plan.Files.Add(fp);
            }

            plan.Downloads = downloadSet.Values.ToList();
            // Compressed chunk bytes plus patch bytes, the same units the Downloading progress
            // uses.
            plan.DownloadBytes = plan.Downloads.Sum(c => c.ZSize) + plan.PatchBytes;

            // Old paths that the target no longer lists and that still exist on disk are deleted
            // by Commit.
            var wanted = new HashSet<string>(target.Files.Select(f => f.Path), StringComparer.OrdinalIgnoreCase);
            foreach (var path in oldFiles.Keys)
                if (!wanted.Contains(path) && File.Exists(FileOps.SafeCombine(cfg.GameDir, path)))
                    plan.ToDelete.Add(path);

            // Saved after the scan and before any change to the game folder.
            SaveStateFiltered(state);

            Log.Write(string.Format("Plan {0}: {1} al dia, {2} a rehacer ({3}), bajar {4} en {5} bloques y {6} parches, reusar {7}, borrar {8}",
                target.Version, plan.UpToDate, plan.Files.Count, AppInfo.FormatBytes(plan.RebuildBytes),
                AppInfo.FormatBytes(plan.DownloadBytes), plan.Downloads.Count, plan.PatchFiles, AppInfo.FormatBytes(plan.ReusedBytes),
                plan.ToDelete.Count));
            return plan;
        }

        // Antes de cambiar nada, el state refleja exactamente lo que hay en
        // disco. Si el proceso se corta en medio, la proxima vez solo se
        // vuelven a mirar los archivos que no coinciden con su version.
        private void SaveStateFiltered(Dictionary<string, long[]> state)
        {
            // Solo quedan los stamps de los archivos de la version instalada.
            var keep = new Dictionary<string, long[]>(StringComparer.OrdinalIgnoreCase);
            // With no installed manifest the method returns before writing, which leaves the
            // existing state.json as it is.
            var cur = LoadInstalled();
            if (cur == null) return;
            foreach (var f in cur.Files)
            {
                long[] st;
                if (state.TryGetValue(f.Path, out st)) keep[f.Path] = st;
            }
            // A failure here is only logged; planning goes on.
            try { SaveState(keep); } catch (Exception ex) { Log.Write("No pude guardar state.json: " + ex.Message); }
        }

        /// <summary>
        /// Offsets are running sums of chunk sizes: chunks of 4, 4 and 2 bytes start at 0, 4 and 8.
        /// This assumes the file on disk is laid out as the manifest says, which the matching stamp
        /// is taken to show.
        /// </summary>
        private static LocalInfo FromManifest(RemoteFile f, string full)
        {
            var li = new LocalInfo { Sha256 = f.Sha256 };
            long off = 0;
            foreach (var c in f.Chunks)
            {
                li.Chunks.Add(new ChunkSource { Chunk = c, LocalPath = full, LocalOffset = off });
                off += c.Size;
            }
            return li;
        }

        private sealed class LocalInfo
        {
            public string Sha256;
            public List<ChunkSource> Chunks = new List<ChunkSource>();
        }

        // ---------------------------------------------------------------
        // Apply
        // ---------------------------------------------------------------

        public bool IsGameRunning()
        {
            return GameRunner.IsRunning(cfg);
        }

        /// <summary>
        /// Needs a plan from PlanAsync and fails fast if the game is running or the disk lacks
        /// space.
        /// </summary>
        public async Task ApplyAsync(UpdatePlan plan, int parallel,
            IProgress<UpdateProgress> progress, CancellationToken ct)
        {
            if (IsGameRunning()) throw new InvalidOperationException(Loc.T("Cierra el juego para poder actualizar."));

            // Espacio para el .m2new de lo que se rehace, los bloques que se
            // bajan y un margen.
            long need = plan.RebuildBytes + plan.Downloads.Sum(c => c.Size) + (256L << 20);
            long free = FileOps.FreeSpace(cfg.GameDir);
            if (free < need)
                throw new IOException(Loc.F("No hay espacio: hacen falta {0} libres en el disco de {1} y hay {2}.",
                    AppInfo.FormatBytes(need), cfg.GameDir, AppInfo.FormatBytes(free)));

            Directory.CreateDirectory(cfg.GameDir);
            // A new Downloader per apply; its Received count drives both DownloadedBytes and the
            // progress reports.
            downloader = new Downloader(net, CacheDir);
            PatchedFiles = 0;
            PatchFallbacks = 0;

            // Los parches se bajan primero y despues el resto de los bloques.
            // Si algun parche no se puede bajar, sus bloques se agregan a la
            // descarga principal.
            var patchFiles = plan.Files.Where(f => f.Patch != null && !f.ReadyTemp).ToList();
            var downloads = new List<RemoteChunk>(plan.Downloads);
            // Adjusted with Interlocked because the timer callback reads it from another thread.
            long downloadTotal = plan.DownloadBytes;

            if (downloads.Count > 0 || patchFiles.Count > 0)
            {
                // Reports right away and then every 200 ms from a thread-pool thread. Disposing
                // the timer at the end of the block stops the Downloading ticks.
                using (var tick = new Timer(_ =>
                {
                    if (progress != null)
                        progress.Report(new UpdateProgress { Phase = UpdatePhase.Downloading,
                            Done = downloader.Received, Total = Interlocked.Read(ref downloadTotal) });
                }, null, 0, 200))
                {
                    // Patches are fetched one at a time before the chunk batch, so that a failed
                    // patch's chunks can join that same batch.
                    foreach (var fp in patchFiles)
                    {
                        try
                        {
                            fp.PatchFile = await downloader.DownloadPatchAsync(fp.Patch, ct).ConfigureAwait(false);
                        }
                        catch (OperationCanceledException) { throw; }
                        catch (Exception ex)
                        {
                            Log.Write("El parche de " + fp.File.Path + " no bajo, se arma con bloques: " + ex.Message);
                            long extra = AddFallback(fp, downloads);
                            // The total is corrected by the chunks added minus the patch dropped.
                            // A 12 MB patch replaced by 30 MB of new chunks raises it by 18 MB.
                            Interlocked.Add(ref downloadTotal, extra - fp.Patch.Size);
                        }
                    }
                    if (downloads.Count > 0)
                        await downloader.DownloadAllAsync(downloads, parallel, ct).ConfigureAwait(false);
                }
                if (progress != null)
                    progress.Report(new UpdateProgress { Phase = UpdatePhase.Downloading,
                        Done = downloader.Received, Total = Math.Max(downloader.Received, Interlocked.Read(ref downloadTotal)) });
            }

            long built = 0;
            // Every FilePlan must leave a .m2new behind, because Commit replaces each one.
            foreach (var fp in plan.Files)
            {
                ct.ThrowIfCancellationRequested();
                // Captured per file so the callback reports overall progress rather than progress
                // within this file.
                long builtBefore = built;
                Action<long> report = done =>
                {
                    if (progress != null)
                        progress.Report(new UpdateProgress { Phase = UpdatePhase.Installing,
                            Done = builtBefore + done, Total = plan.RebuildBytes, Detail = fp.File.Path });
                };

                // Primero el camino barato: diff del servidor. Si no dan las
                // cuentas o el hash, se sigue con los bloques del mismo
                // archivo, que ya estan bajados o en disco.
                if (!fp.ReadyTemp && fp.PatchFile != null)
                {
                    string tmp = FileOps.SafeCombine(cfg.GameDir, fp.File.Path) + ".m2new";
                    try
                    {
                        // On success the .m2new is marked ready, which skips the chunk build
                        // below.
                        await Task.Run(() => Delta.Apply(fp.PatchBase, fp.PatchFile, tmp, true, report), ct).ConfigureAwait(false);
                        if (new FileInfo(tmp).Length != fp.File.Size || Hashing.Sha256File(tmp) != fp.File.Sha256)
                            throw new InvalidDataException("el resultado no es el archivo del manifiesto");
                        fp.ReadyTemp = true;
                        PatchedFiles++;
                        Log.Write("Parche aplicado: " + fp.File.Path + " (" + AppInfo.FormatBytes(fp.Patch.Size) + ")");
                    }
                    catch (OperationCanceledException) { throw; }
                    catch (Exception ex)
                    {
                        // The partial output is removed and the fallback chunks are downloaded
                        // right away. BuildFileAsync then builds the file from its sources, which
                        // still hold the local chunk locations.
                        try { File.Delete(tmp); } catch { }
                        Log.Write("El parche de " + fp.File.Path + " fallo, se arma con bloques: " + ex.Message);
                        var extra = new List<RemoteChunk>();
                        AddFallback(fp, extra);
                        if (extra.Count > 0)
                            await downloader.DownloadAllAsync(extra, parallel, ct).ConfigureAwait(false);
                    }
                }

                if (!fp.ReadyTemp)
                    await BuildFileAsync(fp, report, ct).ConfigureAwait(false);
                // Advanced by the manifest size whichever path produced the file.
                built += fp.File.Size;
            }

            // El juego pudo haberse abierto mientras se descargaba o reparaba.
            if (IsGameRunning()) throw new InvalidOperationException(Loc.T("Cierra el juego para poder actualizar."));

            // Commit runs even if progress reporting throws, and the flag is cleared either way.
            Committing = true;
            try
            {
                if (progress != null)
                    progress.Report(new UpdateProgress { Phase = UpdatePhase.Finishing, Done = 0, Total = 1 });
                Commit(plan);
            }
            finally
            {
                Committing = false;
            }
        }

        /// <summary>
        /// Clears PatchFile so the chunk build takes over, and appends fallback chunks whose hashes
        /// aren't already in the list given. Returns their compressed bytes. Duplicates are checked
        /// only against that one list.
        /// </summary>
        private long AddFallback(FilePlan fp, List<RemoteChunk> downloads)
        {
            PatchFallbacks++;
            fp.PatchFile = null;
            var have = new HashSet<string>(downloads.Select(c => c.Hash));
            long extra = 0;
            foreach (var c in fp.Fallback)
                if (have.Add(c.Hash))
                {
                    downloads.Add(c);
                    extra += c.ZSize;
                }
            return extra;
        }

        /// <summary>
        /// Works from the state that Plan saved. At this point every target file has either passed
        /// the hash check in Plan or is about to be replaced, so the size check further down is
        /// enough to stamp it.
        /// </summary>
        private void Commit(UpdatePlan plan)
        {
            var state = LoadState();
            foreach (var fp in plan.Files)
            {
                string full = FileOps.SafeCombine(cfg.GameDir, fp.File.Path);
                Directory.CreateDirectory(Path.GetDirectoryName(full));
                FileOps.ReplaceFile(full + ".m2new", full);
                state[fp.File.Path] = Stamp(full);
            }
            foreach (var rel in plan.ToDelete)
            {
                string full = FileOps.SafeCombine(cfg.GameDir, rel);
                // A stamp is removed only when the delete succeeds; a failed delete is logged and
                // the commit goes on.
                try { File.Delete(full); state.Remove(rel); PruneEmptyDirs(Path.GetDirectoryName(full)); }
                catch (Exception ex) { Log.Write("No pude borrar " + rel + ": " + ex.Message); }
            }

            // Lo que quedo sin stamp y tiene el tamano esperado lo recibe ahora.
            foreach (var f in plan.Target.Files)
            {
                string full = FileOps.SafeCombine(cfg.GameDir, f.Path);
                if (!state.ContainsKey(f.Path) && File.Exists(full) && new FileInfo(full).Length == f.Size)
                    state[f.Path] = Stamp(full);
            }

            Directory.CreateDirectory(cfg.StateDir);
            // Written only after every .m2new is in place, so installed.json names a version only
            // once all of its files have been swapped in.
            File.WriteAllText(InstalledPath + ".tmp", Json.Write(plan.Target.ToJson()), new System.Text.UTF8Encoding(false));
            FileOps.ReplaceFile(InstalledPath + ".tmp", InstalledPath);

            // Stamps are trimmed to the target's files and saved after installed.json, so they
            // match the manifest now installed. Unlike in Plan, a failure here propagates.
            var keep = new Dictionary<string, long[]>(StringComparer.OrdinalIgnoreCase);
            foreach (var f in plan.Target.Files)
            {
                long[] st;
                if (state.TryGetValue(f.Path, out st)) keep[f.Path] = st;
            }
            SaveState(keep);

            // The cache is removed only after a full commit; a failure is only logged.
            try { if (Directory.Exists(CacheDir)) Directory.Delete(CacheDir, true); }
            catch (Exception ex) { Log.Write("No pude limpiar la cache: " + ex.Message); }

            Log.Write("Instalada la version " + plan.Target.Version);
        }

        // Arma el archivo nuevo al lado del original, como .m2new. El cambio
        // lo hace Commit; si algo falla, el .m2new se borra.
        private async Task BuildFileAsync(FilePlan fp, Action<long> progress, CancellationToken ct)
        {
            string full = FileOps.SafeCombine(cfg.GameDir, fp.File.Path);
            string tmp = full + ".m2new";
            Directory.CreateDirectory(Path.GetDirectoryName(full));

            // Streams are shared by all chunks of this file that come from the same source file,
            // and all of them are closed in the finally block.
            var open = new Dictionary<string, FileStream>(StringComparer.OrdinalIgnoreCase);
            try
            {
                // No sharing while writing; 1 MiB buffer.
                using (var outFs = new FileStream(tmp, FileMode.Create, FileAccess.Write, FileShare.None, 1 << 20))
                using (var whole = Pack.NewSha256())
                {
                    long done = 0, lastReport = 0;
                    foreach (var s in fp.Sources)
                    {
                        ct.ThrowIfCancellationRequested();
                        byte[] data = null;
                        // A null path marks a chunk that has to come from the downloader.
                        if (s.LocalPath != null)
                        {
                            data = ReadLocal(open, s);
                            if (data == null)
                                Log.Write("Bloque local danado en " + s.LocalPath + ", se baja");
                        }
                        if (data == null)
                            data = await downloader.DownloadOneAsync(s.Chunk, ct, false).ConfigureAwait(false);

                        outFs.Write(data, 0, data.Length);
                        whole.TransformBlock(data, 0, data.Length, null, 0);
                        done += data.Length;
                        // Reports only once more than 8 MiB have been written since the last
                        // report.
                        if (done - lastReport > 8L << 20)
                        {
                            lastReport = done;
                            progress(done);
                        }
                    }
                    // An empty final block completes the running SHA-256 of the whole output.
                    whole.TransformFinalBlock(new byte[0], 0, 0);
                    // Flushes through to the disk, so the bytes are written before Commit swaps
                    // the file in.
                    outFs.Flush(true);

                    // The check covers the whole file, so a wrong chunk from any source fails the
                    // build. The catch below then deletes the .m2new.
                    if (done != fp.File.Size || Pack.Hex(whole.Hash) != fp.File.Sha256)
                        throw new InvalidDataException("El archivo armado no coincide con el manifiesto: " + fp.File.Path);
                    progress(done);
                }
            }
            catch
            {
                // Runs for any exception, cancellation included, so a failed build never leaves a
                // partial .m2new.
                try { File.Delete(tmp); } catch { }
                throw;
            }
            finally
            {
                foreach (var fs in open.Values) fs.Dispose();
            }
        }

        /// <summary>
        /// Never throws: a short read, a hash mismatch or any exception returns null, and the
        /// caller then downloads the chunk. A stream that fails to open is not cached, so the next
        /// chunk tries again.
        /// </summary>
        private static byte[] ReadLocal(Dictionary<string, FileStream> open, ChunkSource src)
        {
            try
            {
                FileStream fs;
                if (!open.TryGetValue(src.LocalPath, out fs))
                {
                    fs = new FileStream(src.LocalPath, FileMode.Open, FileAccess.Read,
                        FileShare.Read | FileShare.Write | FileShare.Delete, 1 << 20);
                    open[src.LocalPath] = fs;
                }
                var buf = new byte[src.Chunk.Size];
                fs.Position = src.LocalOffset;
                int got = 0;
                while (got < buf.Length)
                {
                    int n = fs.Read(buf, got, buf.Length - got);
                    if (n == 0) return null;
                    got += n;
                }
                // Checking the hash catches files that changed after the scan, so they can't
                // corrupt the output.
                return Hashing.Sha256(buf) == src.Chunk.Hash ? buf : null;
            }
            catch (Exception ex)
            {
                Log.Write("No pude leer " + src.LocalPath + ": " + ex.Message);
                return null;
            }
        }

        /// <summary>
        /// Walks upward deleting empty directories and stops at the first one that is missing or
        /// not empty. It also stops at the game folder itself, whose trimmed length equals stop.
        /// For C:\Game\a\b it deletes b if empty, then a, and stops at C:\Game.
        /// </summary>
        private void PruneEmptyDirs(string dir)
        {
            string stop = Path.GetFullPath(cfg.GameDir).TrimEnd('\\');
            while (!string.IsNullOrEmpty(dir) && Path.GetFullPath(dir).TrimEnd('\\').Length > stop.Length)
            {
                if (!Directory.Exists(dir) || Directory.EnumerateFileSystemEntries(dir).Any()) return;
                Directory.Delete(dir);
                dir = Path.GetDirectoryName(dir);
            }
        }
    }
}

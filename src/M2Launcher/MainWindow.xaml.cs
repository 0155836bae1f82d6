/*
 * Runs the game launcher window from first install through updating and playing. StartAsync either
 * shows the folder chooser or calls OpenInstall to build the config, Net and Updater objects, and
 * then CheckAsync. CheckAsync reads the remote channel, may replace the launcher, fills servers,
 * message, news and changelog, and compares the installed and remote manifest versions to pick a
 * LauncherState. SetState stores that state and drives the main button, the accent colour and the
 * progress bar, and OnMainButton dispatches on it. RunUpdateAsync plans and applies an update
 * under a cancellation source that pausing or closing cancels. Once a commit starts, closing is
 * deferred until the apply ends, and a three-minute poll holds back new games when a newer version
 * appears.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Reflection;
using System.Security;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using M2Launcher.Core;

namespace M2Launcher
{
    /// <summary>Launcher de M2Client.</summary>
    public partial class MainWindow : Window
    {
        /// <summary>
        /// Startup options, which this class also changes: OpenInstall clears UpdateUrl after its
        /// first use, and DoFirstInstall and CaptureAsync set AutoInstall.
        /// </summary>
        private readonly LaunchOptions opts;
        /// <summary>
        /// Null until OpenInstall runs, so handlers that need it return early while the folder
        /// chooser is showing.
        /// </summary>
        private LauncherConfig cfg;
        /// <summary>
        /// Rebuilt on every OpenInstall, which disposes the previous instance; CheckAsync can move
        /// its base URL when the channel says the server moved.
        /// </summary>
        private Net net;
        /// <summary>
        /// Built from cfg and net in OpenInstall; its Committing flag is also checked by the
        /// Closing handler.
        /// </summary>
        private Updater updater;
        /// <summary>
        /// Last channel read by CheckAsync, and the source for servers, the banner message and
        /// registration; PollUpdateAsync reads a fresh channel into a local and never replaces this
        /// one.
        /// </summary>
        private Channel channel;
        /// <summary>
        /// installed stays null while no game is recorded in the folder; update decisions compare
        /// the two Version strings for plain inequality.
        /// </summary>
        private Manifest remote, installed;
        /// <summary>
        /// Plan computed by CheckAsync so the download size can be shown; RunUpdateAsync reuses it
        /// only when its Target is the very same manifest object, and then clears it.
        /// </summary>
        private UpdatePlan pendingPlan;
        /// <summary>
        /// Starts empty so FillChangelog does nothing until the first successful read.
        /// </summary>
        private List<ChangelogEntry> changelog = new List<ChangelogEntry>();
        /// <summary>
        /// Maps each changelog version to its heading paragraph so the index buttons can scroll to
        /// it; FillChangelog rebuilds it.
        /// </summary>
        private readonly Dictionary<string, Block> versionAnchors = new Dictionary<string, Block>();
        /// <summary>
        /// Exists only while RunUpdateAsync runs; the pause button and window closing cancel it,
        /// and the finally block sets it back to null.
        /// </summary>
        private CancellationTokenSource workCts;
        /// <summary>
        /// Read by OnMainButton, OnProgress and polling; written only through SetState.
        /// </summary>
        private LauncherState state;
        /// <summary>
        /// suppressServerEvents mutes combo handlers during programmatic changes, committing marks
        /// the file-replacement phase, and closeWhenDone remembers a close that was refused during
        /// that phase.
        /// </summary>
        private bool suppressServerEvents, committing, closeWhenDone;
        // velocidad de la descarga (suavizada) para el tiempo restante
        private long speedLastBytes;
        /// <summary>
        /// DateTime.MinValue means no baseline sample yet; ResetSpeed sets it before each apply.
        /// </summary>
        private DateTime speedLastTime;
        /// <summary>
        /// Smoothed bytes per second; zero means no estimate yet, which hides the remaining-time
        /// text.
        /// </summary>
        private double speedBps;
        // Cuentas logueadas a la vez en la misma máquina (distinto personaje).
        private const int MaxGames = 2;
        /// <summary>
        /// Created once by StartPolling and never stopped.
        /// </summary>
        private DispatcherTimer pollTimer;
        /// <summary>
        /// updatePending is set when a new version appears while a game is open and blocks Play
        /// until every client has closed; updateNotified makes the dialog appear only once per
        /// launcher run.
        /// </summary>
        private bool updatePending, updateNotified;
        /// <summary>
        /// Set only by CaptureAsync for a real install, and consumed the first time a download
        /// passes 35%.
        /// </summary>
        private string midCapturePath;

        /// <summary>
        /// Only wires events and loads the background; nothing is checked or installed until
        /// StartAsync or CaptureAsync is called.
        /// </summary>
        public MainWindow(LaunchOptions opts)
        {
            this.opts = opts;
            InitializeComponent();
            LoadBackground();

            // DragMove needs the left button held down, so the handler checks the button state
            // first.
            TitleBar.MouseLeftButtonDown += (s, e) => { if (e.ButtonState == MouseButtonState.Pressed) DragMove(); };
            MinButton.Click += (s, e) => WindowState = WindowState.Minimized;
            CloseButton.Click += (s, e) => Close();
            TabHome.Checked += (s, e) => ShowPage(PageHome);
            TabChanges.Checked += (s, e) => ShowPage(PageChanges);
            TabOptions.Checked += (s, e) => ShowPage(PageOptions);
            HeroChangesButton.Click += (s, e) => TabChanges.IsChecked = true;
            HeroReportButton.Click += (s, e) => CreateReport();
            MainButton.Click += OnMainButton;
            OpenLogsButton.Click += (s, e) => OpenFolder(GameRunner.LogsDir);
            ReportButton.Click += (s, e) => CreateReport();
            // Verify always makes a fresh plan that checks the installed files, unlike the main
            // button's update.
            VerifyButton.Click += async (s, e) => await RunUpdateAsync(verify: true);
            OpenInstallButton.Click += (s, e) => { if (cfg != null) OpenFolder(cfg.InstallDir); };
            // SaveOptions rebuilds Net and Updater through OpenInstall, so a new check follows to
            // use the new URL or token.
            SaveOptionsButton.Click += async (s, e) => { SaveOptions(); await CheckAsync(); };
            UninstallButton.Click += OnUninstall;
            BrowseButton.Click += OnBrowse;
            InstallPathBox.TextChanged += (s, e) => UpdateInstallSpace();

            // Both combos share one handler, which copies the choice to the other combo.
            ServerCombo.SelectionChanged += (s, e) => OnServerChanged(ServerCombo);
            OptionsServerCombo.SelectionChanged += (s, e) => OnServerChanged(OptionsServerCombo);

            // While files are being replaced the close is refused and remembered, and
            // RunUpdateAsync's finally block closes the window once the apply ends; otherwise any
            // running download is cancelled and the window closes.
            Closing += (s, e) =>
            {
                if (committing || (updater != null && updater.Committing))
                {
                    e.Cancel = true;
                    closeWhenDone = true;
                    StatusDetail.Text = Loc.T("Termino de reemplazar los archivos y cierro…");
                    return;
                }
                if (workCts != null) workCts.Cancel();
            };

            VersionText.Text = "Launcher " + AppInfo.Version;
            // Index 0 is Spanish and 1 is English; it is set before SelectionChanged is subscribed
            // so this first assignment does not restart the launcher.
            LanguageCombo.SelectedIndex = Loc.English ? 1 : 0;
            LanguageCombo.SelectionChanged += (s, e) => OnLanguageChanged();
            HeroRegisterButton.Click += (s, e) => ShowRegister();
            RegCancelButton.Click += (s, e) => { ShowPage(PageHome); TabHome.IsChecked = true; };
            RegSubmitButton.Click += async (s, e) => await SubmitRegisterAsync();
        }

        // ---- idioma -------------------------------------------

        private void OnLanguageChanged()
        {
            bool en = LanguageCombo.SelectedIndex == 1;
            // Also catches the event fired by the reset below, which selects the current language
            // again.
            if (en == Loc.English) return;
            // A restart would shut the app in the middle of a download or commit, so the change is
            // refused and the combo goes back.
            if (state == LauncherState.Working || committing)
            {
                MessageBox.Show(this, Loc.T("Termina o pausa la descarga antes de cambiar de idioma."),
                    "M2Client", MessageBoxButton.OK, MessageBoxImage.Information);
                LanguageCombo.SelectedIndex = Loc.English ? 1 : 0;
                return;
            }
            // The choice is saved first, so the restarted process starts in the new language.
            Loc.Save(en);
            Log.Write("Idioma: " + Loc.Code + " (reinicio el launcher)");
            // Algunos textos se arman al vuelo, así que cambiarlos suelto deja la mitad
            // en cada idioma. Se reinicia el launcher con los mismos argumentos.
            try
            {
                // The new process gets the same pass-through arguments, so it lands in the same
                // install folder and mode.
                Process.Start(new ProcessStartInfo(AppInfo.ExePath, opts.PassThrough)
                {
                    UseShellExecute = false,
                    WorkingDirectory = AppInfo.ExeDir
                });
                // Shutdown runs only if Process.Start did not throw; on failure this instance
                // keeps running and only logs.
                Application.Current.Shutdown();
            }
            catch (Exception ex) { Log.Write("No pude reiniciar el launcher: " + ex.Message); }
        }

        // ---- registro de cuentas ------------------------------

        private void FillRegister()
        {
            // The register button appears only when the current channel offers registration, so a
            // re-check can hide it again.
            HeroRegisterButton.Visibility = (channel != null && channel.Register != null)
                ? Visibility.Visible : Visibility.Collapsed;
        }

        private void ShowRegister()
        {
            // Also reached from CaptureAsync, so the channel is checked here too.
            if (channel == null || channel.Register == null) return;
            // El pill de Inicio se queda marcado si llegaste por el botón (no hay uno
            // propio para registro): se desmarcan para que no se vean dos a la vez.
            TabHome.IsChecked = false; TabChanges.IsChecked = false; TabOptions.IsChecked = false;
            ShowPage(PageRegister);
            // Clears an old message and re-enables submit, which a previous successful
            // registration left disabled.
            SetRegStatus(null, false);
            RegSubmitButton.IsEnabled = true;
            RegInviteBox.Focus();
        }

        private void SetRegStatus(string text, bool error)
        {
            RegStatus.Visibility = string.IsNullOrEmpty(text) ? Visibility.Collapsed : Visibility.Visible;
            RegStatus.Text = text ?? "";
            RegStatus.Foreground = (Brush)FindResource(error ? "DangerBrush" : "SuccessBrush");
        }

        private async Task SubmitRegisterAsync()
        {
            if (channel == null || channel.Register == null) return;
            // Username, email and invite are trimmed, but passwords are used exactly as typed.
            string user = RegUserBox.Text.Trim(),
                   pass = RegPassBox.Password,
                   email = RegEmailBox.Text.Trim(),
                   invite = RegInviteBox.Text.Trim();
            // Lo que el servidor revisaría igual: se ataja antes de molestar.
            string err = Registro.Validate(invite, user, pass, RegPass2Box.Password, email);
            // The rules checkbox is checked only after the validator passes, so the validator's
            // error is the one shown when both fail.
            if (err == null && RegRulesCheck.IsChecked != true) err = "Tienes que aceptar las reglas.";
            if (err != null) { SetRegStatus(Loc.T(err), true); return; }

            // Both buttons are off during the request; cancel always comes back in finally, but
            // submit comes back only after a failure, so a created account cannot be sent twice.
            RegSubmitButton.IsEnabled = RegCancelButton.IsEnabled = false;
            try
            {
                // Created on the UI thread, so each progress text is posted back to it and can
                // touch the status control.
                var progress = new Progress<string>(t =>
                {
                    RegStatus.Foreground = (Brush)FindResource("MutedBrush");
                    RegStatus.Visibility = Visibility.Visible;
                    RegStatus.Text = Loc.T(t);
                });
                // Called with CancellationToken.None, so a registration cannot be cancelled once
                // sent.
                var r = await Registro.CreateAsync(net, channel.Register, invite, user, pass, email,
                                                   Loc.Code, progress, CancellationToken.None);
                if (r.Ok)
                {
                    Log.Write("Cuenta creada: " + user);
                    SetRegStatus(Loc.F("¡Cuenta creada! Pulsa Jugar y entra con {0} y tu contraseña.", user), false);
                    // Se limpian solo las contraseñas.
                    RegPassBox.Password = RegPass2Box.Password = "";
                    RegCancelButton.Content = Loc.T("Volver");
                }
                else
                {
                    SetRegStatus(Loc.T(Registro.ErrorText(r.Error)), true);
                    RegSubmitButton.IsEnabled = true;
                }
            }
            catch (Exception ex)
            {
                Log.Write("Registro: " + ex);
                SetRegStatus(Loc.F("No pude registrar la cuenta: {0}", Short(ex)), true);
                RegSubmitButton.IsEnabled = true;
            }
            finally { RegCancelButton.IsEnabled = true; }
        }

        // ---- arranque ------------------------------------------

        public async Task StartAsync()
        {
            string dir = opts.InstallDir;
            // An explicit folder from the options wins; otherwise the launcher's own folder is
            // used when it already holds a config.
            if (dir == null && LauncherConfig.ExistsIn(AppInfo.ExeDir))
                dir = AppInfo.ExeDir; // el juego ya es esta carpeta
            // ForceInstallPage shows the chooser even when a folder is known.
            if (dir == null || opts.ForceInstallPage) { ShowChooseFolder(); return; }
            OpenInstall(dir);
            await CheckAsync();
        }

        /// <summary>El juego y su configuración ya están en esta carpeta.</summary>
        private void OpenInstall(string dir)
        {
            cfg = LauncherConfig.Load(dir);
            // An update URL passed on the command line overrides the saved one, and the config is
            // written when it is new or was overridden.
            bool changed = !string.IsNullOrWhiteSpace(opts.UpdateUrl);
            if (changed) cfg.UpdateUrl = opts.UpdateUrl;
            if (!LauncherConfig.ExistsIn(dir) || changed) cfg.Save();
            // Cleared so later OpenInstall calls, such as from SaveOptions, do not overwrite a URL
            // the user has edited.
            opts.UpdateUrl = null; // se aplica una vez (el instalador recién hecho)
            // The state folder must exist before the log file is placed in it.
            Directory.CreateDirectory(cfg.StateDir);
            Log.FilePath = Path.Combine(cfg.StateDir, "launcher.log");
            Log.Write("Launcher " + AppInfo.Version + " en " + dir + ", actualizaciones: " + cfg.UpdateUrl);

            // The old Net is disposed before a new one is built with the current URL and token.
            if (net != null) net.Dispose();
            net = new Net(cfg.UpdateUrl, cfg.Token);
            updater = new Updater(cfg, net);
            // May return null, which the rest of the window treats as not installed.
            installed = updater.LoadInstalled();
            FillOptions();
        }

        private void LoadBackground()
        {
            try
            {
                var bmp = new BitmapImage();
                bmp.BeginInit();
                // The background is an embedded resource; any failure is only logged and the
                // window shows without it.
                bmp.StreamSource = Assembly.GetExecutingAssembly().GetManifestResourceStream("M2Launcher.fondo.jpg");
                // OnLoad reads the stream during EndInit, and Freeze then makes the bitmap
                // read-only.
                bmp.CacheOption = BitmapCacheOption.OnLoad;
                bmp.EndInit(); bmp.Freeze();
                BgImage.Source = bmp;
            }
            catch (Exception ex) { Log.Write("Sin fondo: " + ex.Message); }
        }

        private void ShowPage(Grid page)
        {
            // Exactly one of the five pages is visible; passing any other grid hides them all.
            foreach (Grid p in new Grid[] { PageHome, PageChanges, PageOptions, PageInstall, PageRegister })
                p.Visibility = p == page ? Visibility.Visible : Visibility.Collapsed;
        }

        // ---- comprobar -----------------------------------------

        public async Task CheckAsync()
        {
            // Does nothing before OpenInstall has built the config.
            if (cfg == null) return;
            SetState(LauncherState.Checking, Loc.T("Buscando actualizaciones…"), cfg.UpdateUrl);
            // The check uses no token, so closing the window does not cancel it.
            CancellationToken ct = CancellationToken.None;
            try
            {
                channel = await RemoteReader.ReadChannelAsync(net, ct);
                // URLs are compared after normalization so an equal address does not count as a
                // move; the channel is read once more from the new base, and a second move is not
                // followed in the same check.
                if (!string.IsNullOrWhiteSpace(channel.MovedTo) && Net.NormalizeBase(channel.MovedTo) != net.BaseUrl)
                {
                    Log.Write("El servidor de actualizaciones se mudo a " + channel.MovedTo);
                    cfg.UpdateUrl = Net.NormalizeBase(channel.MovedTo);
                    cfg.Save();
                    net.SetBase(cfg.UpdateUrl);
                    channel = await RemoteReader.ReadChannelAsync(net, ct);
                }
                // Solo el launcher de la carpeta del juego se actualiza a sí mismo.
                if (!opts.NoSelfUpdate && opts.CapturePath == null && SelfUpdate.IsNewer(channel) && IsInstalledLauncher())
                {
                    SetState(LauncherState.Working, Loc.T("Actualizando el launcher…"), Loc.F("Versión {0}", channel.Launcher.Version));
                    try
                    {
                        // True means the update was handed off and this process must exit; false
                        // or an exception keeps the current launcher running.
                        if (await SelfUpdate.ApplyAsync(net, channel, opts.PassThrough, ct))
                        {
                            Application.Current.Shutdown();
                            return;
                        }
                    }
                    catch (Exception ex)
                    {
                        Log.Write("No pude actualizar el launcher: " + ex);
                        // Se sigue con el que está.
                    }
                }

                FillServers();
                // The English message is used only when English is active and the channel has one;
                // otherwise the default message is shown.
                ShowMessage(Loc.English && !string.IsNullOrWhiteSpace(channel.MessageEn) ? channel.MessageEn : channel.Message);
                FillRegister();
                // Texts load before the manifest and catch their own errors, so a broken news or
                // changelog file does not stop the check.
                await LoadTextsAsync(ct);
                remote = await RemoteReader.ReadManifestAsync(net, channel, ct);
                // Reloaded because a previous apply or another launcher may have changed what is
                // recorded on disk.
                installed = updater.LoadInstalled();
                FillAbout();

                // Solo para sacar fotos: no descarga nada ni arranca.
                bool auto = !opts.CaptureOnly;

                if (installed == null)
                {
                    // A first plan is made even when nothing is installed, which finds files
                    // already present in the folder.
                    pendingPlan = await updater.PlanAsync(remote, false, ScanProgress(), ct);
                    // When the plan needs nothing, the apply runs at once instead of showing the
                    // install button.
                    if (pendingPlan.NothingToDo && auto)
                        await RunUpdateAsync(false); // el cliente con datos ya bajados
                    else
                        SetState(LauncherState.NotInstalled, Loc.T("Listo para instalar"), Loc.F("Versión {0} · descarga de {1}", remote.Version, AppInfo.FormatBytes(pendingPlan.DownloadBytes)));
                    // Auto-install runs only if the state is still NotInstalled, so it does not
                    // repeat after the immediate apply above.
                    if (opts.AutoInstall && auto && state == LauncherState.NotInstalled)
                        await RunUpdateAsync(false);
                    return;
                }

                // Any difference counts, so a lower remote version is also offered as an update.
                if (installed.Version != remote.Version)
                {
                    pendingPlan = await updater.PlanAsync(remote, false, ScanProgress(), ct);
                    SetState(LauncherState.UpdateAvailable, Loc.F("Actualización disponible: {0}", remote.Version), Loc.F("Descarga de {0} · tienes la {1}", AppInfo.FormatBytes(pendingPlan.DownloadBytes), installed.Version));
                    if (cfg.AutoUpdate && auto)
                        await RunUpdateAsync(false);
                    return;
                }
                SetReady();
            }
            catch (Exception ex)
            {
                Log.Write("Comprobando: " + ex);
                FillServers();
                if (installed != null)
                {
                    // juega con lo que hay y lo dice como se tiene que decir
                    SetState(LauncherState.Offline, Loc.T("Sin conexión con el servidor de actualizaciones"),
                             Loc.F("{0} · puedes jugar con la {1}", Short(ex), installed.Version));
                }
                else
                    SetState(LauncherState.Error, Loc.T("No pude conectar con el servidor de actualizaciones"), Short(ex));
            }
        }

        private bool IsInstalledLauncher()
        {
            // Both paths are compared case-insensitively without a trailing backslash, so
            // C:\Games\X\ and c:\games\x count as the same folder.
            return cfg != null &&
                   string.Equals(Path.GetFullPath(cfg.InstallDir).TrimEnd('\\'),
                                 AppInfo.ExeDir.TrimEnd('\\'), StringComparison.OrdinalIgnoreCase);
        }

        private IProgress<UpdateProgress> ScanProgress()
        {
            // Only scanning progress is shown, as bytes checked out of the total.
            return new Progress<UpdateProgress>(p =>
            {
                if (p.Phase == UpdatePhase.Scanning && p.Total > 0)
                    SetProgressUi(Loc.T("Revisando archivos…"),
                                  Loc.F("{0} de {1}", AppInfo.FormatBytes(p.Done), AppInfo.FormatBytes(p.Total)),
                                  p.Total > 0 ? (double)p.Done / p.Total : 0);
            });
        }

        private async Task LoadTextsAsync(CancellationToken ct)
        {
            try
            {
                // Changelog and news fail independently; on failure the previous list stays on
                // screen.
                changelog = await RemoteReader.ReadChangelogAsync(net, channel, Loc.English, ct);
                FillChangelog();
            }
            catch (Exception ex) { Log.Write("Changelog: " + ex.Message); }

            try
            {
                var news = await RemoteReader.ReadNewsAsync(net, channel, Loc.English, ct);
                // Only the three first news items are shown, each with a short plain-text summary.
                NewsList.ItemsSource = news.Take(3).Select(n => new NewsView
                {
                    Title = n.Title, Date = n.Date,
                    Summary = Summary(n.Body)
                }).ToList();
            }
            catch (Exception ex) { Log.Write("Noticias: " + ex.Message); }
        }

        private static string Summary(string md)
        {
            // Removes markdown marks and parenthesized http links, collapses whitespace, then cuts
            // long text: a 200-character result becomes its first 167 characters, trimmed, plus an
            // ellipsis.
            string s = System.Text.RegularExpressions.Regex.Replace(md ?? "", @"[#*_`>\[\]]|\(http[^)]*\)", "");
            s = System.Text.RegularExpressions.Regex.Replace(s, @"\s+", " ").Trim();
            return s.Length > 170 ? s.Substring(0, 167).TrimEnd() + "…" : s;
        }

        // ---- instalar / actualizar / reparar --------------------

        private async Task RunUpdateAsync(bool verify)
        {
            // Without a remote manifest only verify can run, and then against the installed
            // manifest, which lets files be repaired while offline.
            var target = remote ?? (verify ? installed : null);
            // Re-entry guard: a second call during a download or while playing does nothing.
            if (target == null || state == LauncherState.Working || state == LauncherState.Playing) return;
            workCts = new CancellationTokenSource();
            CancellationToken ct = workCts.Token;
            // Captured before the apply changes installed, so the verb and error text describe
            // what was attempted.
            bool wasInstalled = installed != null;

            try
            {
                SetState(LauncherState.Working, Loc.T(verify ? "Verificando archivos…" : "Preparando…"), "");
                MainButton.Content = Loc.T("PAUSAR"); MainButton.IsEnabled = true;

                // The stored plan is reused only for a normal update against the same manifest
                // object; verify always builds a new plan.
                var plan = (!verify && pendingPlan != null && ReferenceEquals(pendingPlan.Target, target))
                    ? pendingPlan
                    : await updater.PlanAsync(target, verify, ScanProgress(), ct);
                // Cleared so a paused update plans again when resumed instead of reusing an old
                // plan.
                pendingPlan = null;
                ResetSpeed();

                // Installing when nothing was installed, Repairing for verify, otherwise Updating
                // to the target version.
                string verb = Loc.T(wasInstalled ? (verify ? "Reparando" : "Actualizando a") : "Instalando");
                var progress = new Progress<UpdateProgress>(p => OnProgress(p, verb, plan));
                // cfg.Parallel is passed through to the updater unchanged.
                await updater.ApplyAsync(plan, cfg.Parallel, progress, ct);

                installed = updater.LoadInstalled();
                Log.Write($"Listo: {AppInfo.FormatBytes(updater.DownloadedBytes)} bajados, {AppInfo.FormatBytes(plan.ReusedBytes)} reusados");
                FillAbout();
                FillChangelog();
                // For verify the plan's file count is reported as the number repaired, or that all
                // was in order when it is zero.
                SetReady(verify ? Loc.F("Archivos verificados: {0}", plan.Files.Count == 0 ? Loc.T("todo en orden") : Loc.F("{0} reparados", plan.Files.Count)) : null);
            }
            catch (OperationCanceledException)
            {
                // Pausing and closing both cancel workCts and land here; the main button then
                // shows continue.
                SetState(LauncherState.Paused, Loc.T("Descarga en pausa"), Loc.T("Lo bajado queda guardado: sigue desde donde quedó"));
            }
            catch (Exception ex)
            {
                Log.Write("Actualizando: " + ex);
                SetState(LauncherState.Error, Loc.T(wasInstalled ? "No se pudo actualizar" : "No se pudo instalar"), Short(ex));
            }
            finally
            {
                // Runs on success, pause or error, so a close refused during the commit now goes
                // through the Closing handler.
                workCts = null;
                committing = false;
                if (closeWhenDone) Close();
            }
        }

        private void OnProgress(UpdateProgress p, string verb, UpdatePlan plan)
        {
            // Progress reports posted after a pause or an error arrive with a different state and
            // are ignored.
            if (state != LauncherState.Working) return;
            string ver = plan.Target.Version;
            switch (p.Phase)
            {
                case UpdatePhase.Scanning:
                    SetProgressUi(Loc.T("Revisando archivos…"),
                                  Loc.F("{0} de {1}", AppInfo.FormatBytes(p.Done), AppInfo.FormatBytes(p.Total)),
                                  p.Total > 0 ? (double)p.Done / p.Total : 0);
                    break;
                case UpdatePhase.Downloading:
                    UpdateSpeed(p.Done);
                    // Remaining time is remaining bytes over smoothed speed: 274 MB left at 18
                    // MB/s gives about 15 seconds; it is hidden until the speed is above 1 byte
                    // per second.
                    string eta = speedBps > 1 ? Loc.F(" · quedan {0}", AppInfo.FormatDuration((p.Total - p.Done) / speedBps)) : "";
                    SetProgressUi($"{verb} {ver}", Loc.F("{0} de {1}", AppInfo.FormatBytes(p.Done), AppInfo.FormatBytes(p.Total)) + " · " +
                                  AppInfo.FormatBytes(speedBps) + "/s" + eta,
                                  p.Total > 0 ? (double)p.Done / p.Total : 0);
                    // The mid-download picture is taken once, after 35% of the bytes and a speed
                    // estimate exist; the path is cleared first so it is not taken again.
                    if (midCapturePath != null && speedBps > 0 && p.Total > 0 && p.Done > p.Total * 0.35)
                    {
                        var dest = midCapturePath; midCapturePath = null;
                        RenderToPng(dest);
                    }
                    break;
                case UpdatePhase.Installing:
                    SetProgressUi(Loc.F("Instalando {0}…", ver),
                                  Loc.F("Armando {0} · {1} de {2}", Path.GetFileName(p.Detail ?? ""), AppInfo.FormatBytes(p.Done), AppInfo.FormatBytes(p.Total)),
                                  p.Total > 0 ? (double)p.Done / p.Total : 0);
                    break;
                case UpdatePhase.Finishing:
                    // From here on the apply cannot be paused, and this flag also makes the
                    // Closing handler defer.
                    committing = true;
                    SetProgressUi(Loc.T("Terminando…"), Loc.T("Reemplazando archivos"), 1);
                    MainButton.IsEnabled = false; // no se puede pausar: ahora va el reemplazo
                    break;
            }
        }

        private void ResetSpeed() { speedLastTime = DateTime.MinValue; speedBps = 0; }

        private void UpdateSpeed(long bytes)
        {
            var now = DateTime.UtcNow;
            // The first sample only records a baseline, so no speed is shown until the next one.
            if (speedLastTime == DateTime.MinValue) { speedLastBytes = bytes; speedLastTime = now; return; }
            double dt = (now - speedLastTime).TotalSeconds;
            // Samples less than half a second apart are skipped and the baseline is kept, so later
            // deltas cover a longer span.
            if (dt < 0.5) return;                       // muestra demasiado chica: espera otra
            // A byte count that goes backwards gives zero speed, not a negative one.
            double instant = Math.Max(0, bytes - speedLastBytes) / dt;
            // Blends 70% of the old speed with 30% of the new one: at 10 MB/s with a 20 MB/s
            // sample the shown speed becomes 13 MB/s.
            speedBps = speedBps <= 0 ? instant : speedBps * 0.7 + instant * 0.3; // suaviza
            speedLastBytes = bytes; speedLastTime = now;
        }

        // ---- botón principal -----------------------------------

        private void OnMainButton(object sender, RoutedEventArgs e)
        {
            switch (state)
            {
                // Each state maps to one action: install, start or resume the update, pause, play,
                // or check again after an error.
                case LauncherState.ChooseFolder: DoFirstInstall(); break;
                case LauncherState.NotInstalled:
                case LauncherState.UpdateAvailable:
                case LauncherState.Paused: RunUpdateAsync(false); break;
                case LauncherState.Working: if (workCts != null) workCts.Cancel(); break;
                case LauncherState.Ready:
                case LauncherState.Playing:   // con uno ya abierto el botón es para abrir otro
                case LauncherState.Offline: Play(); break;
                case LauncherState.Error: CheckAsync(); break;
            }
        }

        private void Play()
        {
            if (installed == null || updatePending) return;
            int running = GameRunner.RunningCount(cfg, installed);
            // At the cap the click only refreshes the playing note and does not minimize the
            // window.
            if (running >= MaxGames) { SetPlaying(running); return; } // tope: solo mirar, nada de cambiar de pantalla

            try
            {
                // The host comes from the home combo, with the saved server when nothing is
                // selected.
                var proc = GameRunner.Launch(cfg, installed, CurrentServerHost());
                proc.EnableRaisingEvents = true;
                // Exited fires off the UI thread, so handling is posted to the dispatcher.
                proc.Exited += (s, e) => Dispatcher.BeginInvoke(new Action(OnGameExited));
                // Counts the new process in before GameRunner might see it running.
                SetPlaying(running + 1);
                if (cfg.MinimizeOnPlay) WindowState = WindowState.Minimized;
            }
            catch (Exception ex)
            {
                Log.Write("Jugar: " + ex);
                SetState(LauncherState.Error, Loc.T("No pude abrir el juego"), Short(ex));
            }
        }

        private void OnGameExited()
        {
            // Recounted because two clients can be open and only one may have exited.
            int running = GameRunner.RunningCount(cfg, installed);
            if (running > 0) { SetPlaying(running); return; }     // queda otro abierto
            if (WindowState == WindowState.Minimized) WindowState = WindowState.Normal;
            // The pending flag is cleared and a full check runs, which updates automatically only
            // when the config allows it.
            if (updatePending) { updatePending = false; CheckAsync(); return; } // hay versión nueva: actualizar
            SetReady();
        }

        private void SetPlaying(int running)
        {
            // The pending-update note takes precedence over the count; the count text then says
            // whether the cap is reached.
            string note = updatePending
                ? Loc.T("Hay una actualización pendiente: cierra el juego para actualizar.")
                : (running >= MaxGames ? Loc.F("{0} de {1} abiertos: es el máximo", running, MaxGames)
                                        : Loc.F("{0} de {1} abiertos. Puedes abrir otro (para tu segundo personaje)", running, MaxGames));
            // SetState leaves the button disabled as JUGANDO; it is switched to open another
            // client only below the cap and without a pending update.
            SetState(LauncherState.Playing, Loc.T("Jugando"), note);
            if (running < MaxGames && !updatePending)
            {
                MainButton.Content = Loc.T("ABRIR OTRO"); MainButton.IsEnabled = true;
            }
        }

        // ---- revisar versión nueva mientras jugás --------------

        // Se revisa el canal cada tanto; con una versión nueva se avisa y no se deja abrir
        // otro cliente hasta que se cierre el que hay y se actualice.
        private void StartPolling()
        {
            // Starts once per window and never during captures.
            if (pollTimer != null || opts.CapturePath != null) return;
            pollTimer = new DispatcherTimer { Interval = TimeSpan.FromMinutes(3) };
            pollTimer.Tick += async (s, e) => await PollUpdateAsync();
            pollTimer.Start();
        }

        private async Task PollUpdateAsync()
        {
            if (cfg == null || net == null || installed == null) return;
            // Polling does nothing while checking, downloading, paused or in error states.
            if (state != LauncherState.Ready && state != LauncherState.Playing) return;
            try
            {
                var fresh = await RemoteReader.ReadChannelAsync(net, CancellationToken.None);
                // Only the channel's game version is compared, as a string, with the installed
                // version.
                string version = fresh.Game != null ? fresh.Game.Version : null;
                if (string.IsNullOrEmpty(version) || version == installed.Version) return;

                Log.Write("Version nueva publicada: " + version + " (instalada " + installed.Version + ")");
                // With no game open the normal check runs at once.
                if (state == LauncherState.Ready) { await CheckAsync(); return; } // libre: al día de una
                // Hay juego abierto: se espera a que se cierre.
                updatePending = true;
                string note = Loc.F("Hay una versión nueva ({0}). Cierra el juego y actualiza: la versión vieja ya no podrá entrar.", version);
                ShowMessage(note);
                SetPlaying(GameRunner.RunningCount(cfg, installed));
                // The dialog appears once per launcher run; later polls only refresh the banner
                // and the playing note.
                if (!updateNotified)
                {
                    updateNotified = true;
                    if (WindowState == WindowState.Minimized) WindowState = WindowState.Normal;
                    Activate();
                    MessageBox.Show(this, note, "M2Client", MessageBoxButton.OK, MessageBoxImage.Information);
                }
            }
            catch (Exception ex) { Log.Write("Revisando si hay version nueva: " + ex.Message); }
        }

        // ---- estados visibles -----------------------------------

        private void SetReady(string note = null)
        {
            // Every path to ready starts polling; StartPolling ignores repeat calls.
            StartPolling();
            if (installed == null) { SetState(LauncherState.NotInstalled, Loc.T("Listo para instalar"), ""); return; }
            int running = GameRunner.RunningCount(cfg, installed);
            // If clients are already open, for example after a restart of the launcher, the state
            // becomes Playing instead.
            if (running > 0) { SetPlaying(running); return; }
            string srv = cfg.Offline ? Loc.T("sin conexión (solo Pyungmoo en local)") : Loc.F("servidor {0}", CurrentServerLabel());
            SetState(LauncherState.Ready, Loc.T("Listo para jugar"), note ?? Loc.F("Versión {0} · {1}", installed.Version, srv));
        }

        private void SetState(LauncherState s, string title, string detail)
        {
            // The state is stored first, then every control that depends on it is updated.
            state = s;
            StatusTitle.Text = title;
            StatusDetail.Text = string.IsNullOrEmpty(detail) ? " " : detail;

            Brush accent = (Brush)FindResource("AccentBrush");
            string btn = "JUGAR"; bool btnEnabled = true;
            // Working and Paused keep the current bar value, so pausing does not reset the
            // progress shown.
            double progress = Progress.Value;

            switch (s)
            {
                case LauncherState.Checking: btn = "…"; btnEnabled = false; progress = 0; break;
                case LauncherState.ChooseFolder: btn = "INSTALAR"; progress = 0; break;
                case LauncherState.NotInstalled: btn = "INSTALAR"; progress = 0; break;
                case LauncherState.UpdateAvailable: btn = "ACTUALIZAR"; progress = 0; break;
                case LauncherState.Working: btn = "PAUSAR"; break;
                case LauncherState.Paused: btn = "CONTINUAR"; break;
                case LauncherState.Ready: btn = "JUGAR"; accent = (Brush)FindResource("SuccessBrush"); progress = 1; break;
                case LauncherState.Playing: btn = "JUGANDO…"; btnEnabled = false; accent = (Brush)FindResource("SuccessBrush"); progress = 1; break;
                case LauncherState.Offline: btn = "JUGAR"; accent = (Brush)FindResource("DangerBrush"); progress = 0; break; // local a pesar de todo
                case LauncherState.Error: btn = "REINTENTAR"; accent = (Brush)FindResource("DangerBrush"); progress = 0; break;
            }

            MainButton.Content = Loc.T(btn);
            MainButton.IsEnabled = btnEnabled;
            StatusDot.Fill = accent;
            Progress.Value = progress;
            // The bar is shown only while working or paused; Hidden keeps its space in the layout.
            Progress.Visibility = (s == LauncherState.Working || s == LauncherState.Paused) ? Visibility.Visible : Visibility.Hidden;
            // Verify needs an installed game and is allowed only when idle, offline or after an
            // error.
            VerifyButton.IsEnabled = installed != null && (s == LauncherState.Ready || s == LauncherState.Offline || s == LauncherState.Error);
            UninstallButton.IsEnabled = s != LauncherState.Working && s != LauncherState.Playing;
            // Saving the options rebuilds Net and Updater and runs a check, so it waits until the
            // download or update ends.
            SaveOptionsButton.IsEnabled = s != LauncherState.Working;
            UpdateVersionText();
        }

        private void SetProgressUi(string title, string detail, double value)
        {
            StatusTitle.Text = title;
            StatusDetail.Text = detail;
            Progress.Visibility = Visibility.Visible;
            // Values are clamped to the range 0 to 1.
            Progress.Value = Math.Max(0, Math.Min(1, value));
        }

        private void UpdateVersionText()
        {
            string ins = installed != null ? installed.Version : "—";
            string rem = remote != null ? remote.Version : "—";
            // Latest is claimed only when both versions are known and equal.
            VersionText.Text = (installed != null && remote != null && installed.Version == remote.Version)
                ? Loc.F("Versión {0} (la última)", ins)
                : Loc.F("Instalada {0} · disponible {1}", ins, rem);
        }

        private void ShowMessage(string msg)
        {
            // Null or blank text hides the banner.
            MessageBanner.Visibility = string.IsNullOrWhiteSpace(msg) ? Visibility.Collapsed : Visibility.Visible;
            MessageText.Text = msg ?? "";
        }

        private static string Short(Exception e)
        {
            Exception x = e;
            while (x.InnerException != null && (x is AggregateException || x is HttpRequestException)) x = x.InnerException;
            string m = x.Message.Replace("\r", " ").Replace("\n", " ");
            return m.Length > 160 ? m.Substring(0, 157) + "…" : m;
        }

        // ---- servidores ---------------------------------------

        private void FillServers()
        {
            // Uses English names when English is active and a name exists; with no servers from
            // the channel a single built-in entry is used.
            var items = new List<ServerItem>();
            if (channel != null)
                foreach (var s in channel.Servers)
                    items.Add(new ServerItem { Name = Loc.English && !string.IsNullOrWhiteSpace(s.NameEn) ? s.NameEn : s.Name, Host = s.Host });
            if (items.Count == 0)
                items.Add(new ServerItem { Name = Loc.English ? "North America" : "Norte América", Host = "203.0.113.10" });
            // A custom server is always appended as the last entry.
            if (!string.IsNullOrWhiteSpace(cfg.CustomServer))
                items.Add(new ServerItem { Name = Loc.F("Otro: {0}", cfg.CustomServer.Trim()), Host = cfg.CustomServer.Trim(), Custom = true });

            // Clearing, adding and selecting items all raise SelectionChanged, which must not save
            // the config while the lists are rebuilt.
            suppressServerEvents = true;
            foreach (var combo in new[] { ServerCombo, OptionsServerCombo })
            {
                combo.Items.Clear();
                foreach (var it in items) combo.Items.Add(new ComboBoxItem { Content = it.Name, Tag = it, ToolTip = it.Host });
                // The saved server is selected, a custom server overrides it as the last entry,
                // and the first entry is used when nothing matches.
                int pick = items.FindIndex(i => i.Host == cfg.Server);
                if (!string.IsNullOrWhiteSpace(cfg.CustomServer)) pick = items.Count - 1;
                combo.SelectedIndex = pick >= 0 ? pick : 0;
            }
            suppressServerEvents = false;
            // Only the home combo is disabled in offline mode; the options combo stays usable.
            ServerCombo.IsEnabled = !cfg.Offline;
        }

        private void OnServerChanged(ComboBox source)
        {
            // Ignores changes made by FillServers or by the mirroring below.
            if (suppressServerEvents || cfg == null || source.SelectedItem == null) return;
            var item = (ServerItem)((ComboBoxItem)source.SelectedItem).Tag;
            // Picking a custom entry keeps the custom address and the saved server as they are;
            // any other entry clears the custom one.
            if (!item.Custom)
            {
                cfg.Server = item.Host;
                cfg.CustomServer = "";
                CustomServerBox.Text = "";
            }
            cfg.Save();
            suppressServerEvents = true;
            (source == ServerCombo ? OptionsServerCombo : ServerCombo).SelectedIndex = source.SelectedIndex;
            suppressServerEvents = false;
            // Refreshes the ready text so it names the new server.
            if (state == LauncherState.Ready) SetReady();
        }

        private string CurrentServerHost()
        {
            var item = ServerCombo.SelectedItem as ComboBoxItem;
            // Falls back to the saved server when nothing is selected.
            return item == null ? cfg.Server : ((ServerItem)item.Tag).Host;
        }

        private string CurrentServerLabel()
        {
            var item = ServerCombo.SelectedItem as ComboBoxItem;
            return item == null ? cfg.Server : ((ServerItem)item.Tag).Name + " (" + ((ServerItem)item.Tag).Host + ")";
        }

        // ---- novedades / changelog ------------------------------

        private void FillChangelog()
        {
            // With no entries the previous document stays as it was.
            if (changelog == null || changelog.Count == 0) return;
            string installedVersion = installed != null ? installed.Version : null;
            var index = new List<VersionView>();
            var doc = Markdown.NewDocument(14);
            versionAnchors.Clear();
            foreach (var entry in changelog)
            {
                // The remote version is new unless it is the one installed, the installed version
                // is marked installed, and any version that CompareVersions puts above the
                // installed one is new; with nothing installed only the remote entry gets a badge.
                string badge = remote != null && entry.Version == remote.Version && (installedVersion == null || installedVersion != entry.Version) ? Loc.T("NUEVA")
                    : installedVersion != null && entry.Version == installedVersion ? Loc.T("INSTALADA")
                    : installedVersion != null && AppInfo.CompareVersions(entry.Version, installedVersion) > 0 ? Loc.T("NUEVA")
                    : null;
                index.Add(new VersionView { Version = entry.Version, Title = entry.Title, Badge = badge });

                // The first heading has no top margin; later ones are spaced from the entry above.
                var head = new Paragraph { Margin = new Thickness(0, doc.Blocks.Count == 0 ? 0 : 26, 0, 2) };
                head.Inlines.Add(new Run(entry.Version) { FontSize = 22, FontWeight = FontWeights.Bold, Foreground = Markdown.AccentBrush });
                if (!string.IsNullOrEmpty(entry.Title))
                    head.Inlines.Add(new Run("  " + entry.Title) { FontSize = 18, FontWeight = FontWeights.SemiBold });
                doc.Blocks.Add(head);
                // If two entries share a version, the later heading wins the anchor.
                versionAnchors[entry.Version] = head;
                var sub = new Paragraph(new Run(entry.Date + (badge != null ? "  ·  " + badge.ToLowerInvariant() : "")))
                { Foreground = Markdown.MutedBrush, FontSize = 12, Margin = new Thickness(0, 0, 0, 10) };
                doc.Blocks.Add(sub);
                Markdown.AppendTo(doc.Blocks, entry.Body, 14);
            }
            ChangesDoc.Document = doc;
            VersionIndex.ItemsSource = index;

            // The summary shows the entry for the remote version, or the first entry when none
            // matches.
            ChangelogEntry top = changelog.FirstOrDefault(c => remote != null && c.Version == remote.Version) ?? changelog[0];
            LatestTitle.Text = Loc.F("LO NUEVO EN {0}", top.Version);
            LatestDoc.Document = Markdown.ToDocument(top.Body, 13);
        }

        private void OnVersionIndexClick(object sender, RoutedEventArgs e)
        {
            string version = (string)((Button)sender).Tag;
            Block anchor;
            // An unknown version does nothing.
            if (versionAnchors.TryGetValue(version, out anchor)) anchor.BringIntoView();
        }

        // ---- opciones ------------------------------------------

        private void FillOptions()
        {
            // Copies the config into the option controls; OpenInstall calls it every time the
            // config is reloaded.
            InstallDirBox.Text = cfg.InstallDir;
            CustomServerBox.Text = cfg.CustomServer;
            OfflineCheck.IsChecked = cfg.Offline;
            MinimizeCheck.IsChecked = cfg.MinimizeOnPlay;
            ExtraArgsBox.Text = cfg.ExtraArgs;
            UpdateUrlBox.Text = cfg.UpdateUrl;
            TokenBox.Password = cfg.Token;
            AutoUpdateCheck.IsChecked = cfg.AutoUpdate;
            FillAbout();
        }

        private void FillAbout()
        {
            string firma = Loc.T(Signature.Required ? (channel != null && channel.Signed ? "firmadas y verificadas" : "firmadas") : "sin firma (launcher de desarrollo)");
            // Adds a note when the last signature was checked with the key named "respaldo".
            if (Signature.Required && channel != null && channel.Signed && Signature.LastKey == "respaldo")
                firma += Loc.T(" (clave de respaldo)");
            AboutText.Text =
                Loc.F("Launcher {0} · actualizaciones {1}", AppInfo.Version, firma) + "\n" +
                Loc.F("Juego instalado: {0}", installed != null ? installed.Version + " (" + AppInfo.FormatBytes(installed.Total) + ")" : Loc.T("no")) + "\n" +
                Loc.F("Logs y ajustes del juego: {0}", AppInfo.GameSavedDir);
        }

        private void SaveOptions()
        {
            if (cfg == null) return;
            // The install folder box is not read back, so saving cannot move the install.
            cfg.CustomServer = CustomServerBox.Text.Trim();
            cfg.Offline = OfflineCheck.IsChecked == true;
            cfg.MinimizeOnPlay = MinimizeCheck.IsChecked == true;
            cfg.ExtraArgs = ExtraArgsBox.Text.Trim();
            cfg.AutoUpdate = AutoUpdateCheck.IsChecked == true;
            cfg.Token = TokenBox.Password.Trim();
            string url = Net.NormalizeBase(UpdateUrlBox.Text);
            // An empty URL box keeps the current update URL.
            if (url.Length > 0) cfg.UpdateUrl = url;
            cfg.Save();
            // OpenInstall reloads the config and rebuilds Net and Updater with the new URL and
            // token.
            OpenInstall(cfg.InstallDir);
        }

        private void OpenFolder(string dir)
        {
            try
            {
                // The folder is created first so Explorer always opens an existing folder.
                Directory.CreateDirectory(dir);
                Process.Start(new ProcessStartInfo("explorer.exe", "\"" + dir + "\"") { UseShellExecute = true });
            }
            catch (Exception ex) { Log.Write("Abrir " + dir + ": " + ex.Message); }
        }

        private void CreateReport()
        {
            if (cfg == null) return;
            try
            {
                // Passes null as the version when nothing is installed.
                string file = BugReport.Create(cfg, installed != null ? installed.Version : null, CurrentServerLabel(), null);
                BugReport.Reveal(file);
                MessageBox.Show(this, Loc.F("Dejé el reporte en tu escritorio:\n{0}\n\nMándaselo al administrador y cuéntale qué estabas haciendo, qué esperabas y qué pasó.", Path.GetFileName(file)),
                                Loc.T("Reporte de bug"), MessageBoxButton.OK, MessageBoxImage.Information);
            }
            catch (Exception ex)
            {
                Log.Write("Reporte: " + ex);
                MessageBox.Show(this, Loc.F("No pude crear el reporte: {0}", ex.Message), Loc.T("Reporte de bug"), MessageBoxButton.OK, MessageBoxImage.Warning);
            }
        }

        private void OnUninstall(object sender, RoutedEventArgs e)
        {
            if (cfg == null) return;
            // The uninstall is refused while any client is running.
            if (GameRunner.IsRunning(cfg))
            {
                MessageBox.Show(this, Loc.T("Cierra el juego antes de desinstalar."), Loc.T("Desinstalar"), MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }
            if (MessageBox.Show(this, Loc.F("Se borra el juego de {0} y el launcher.\n¿Seguro?", cfg.InstallDir),
                                Loc.T("Desinstalar M2Client"), MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes) return;
            try
            {
                // The checkbox decides whether user data is removed too; the launcher exits only
                // if the uninstall did not throw.
                Installer.Uninstall(cfg, RemoveUserDataCheck.IsChecked == true);
                Application.Current.Shutdown();
            }
            catch (Exception ex)
            {
                MessageBox.Show(this, Loc.F("No pude desinstalar del todo: {0}", ex.Message), Loc.T("Desinstalar"), MessageBoxButton.OK, MessageBoxImage.Warning);
            }
        }

        // ---- primera instalación --------------------------------

        private void ShowChooseFolder()
        {
            ShowPage(PageInstall);
            // Tabs and the server combo are hidden until an install exists; DoFirstInstall shows
            // them again.
            TabHome.Visibility = TabChanges.Visibility = TabOptions.Visibility = Visibility.Collapsed;
            TabsSeparator.Visibility = Visibility.Collapsed;
            ServerCombo.Visibility = Visibility.Collapsed;
            InstallPathBox.Text = opts.InstallTarget ?? AppInfo.DefaultInstallDir;
            SetState(LauncherState.ChooseFolder, Loc.T("Bienvenido"), Loc.T("Elige la carpeta y pulsa Instalar"));
            VersionText.Text = "Launcher " + AppInfo.Version;
            UpdateInstallSpace();
        }

        private void UpdateInstallSpace()
        {
            try
            {
                string p = InstallPathBox.Text.Trim();
                // An invalid or partial path throws, and the free-space text is then cleared.
                InstallSpace.Text = p.Length == 0 ? "" : Loc.F("Libre en ese disco: {0}", AppInfo.FormatBytes(FileOps.FreeSpace(p)));
            }
            catch { InstallSpace.Text = ""; }
        }

        private void OnBrowse(object sender, RoutedEventArgs e)
        {
            string picked = FolderPicker.Pick(new WindowInteropHelper(this).Handle,
                Loc.T("Carpeta donde instalar M2Client"), InstallPathBox.Text);
            if (picked != null)
            {
                // Lo que se elige rara vez es la carpeta del juego: se le anida "M2Client".
                // Si la carpeta ya tiene el juego, se usa tal cual ("actualizar esta instalación").
                if (Directory.Exists(picked) && Directory.EnumerateFileSystemEntries(picked).Any()
                    && !LauncherConfig.ExistsIn(picked))
                    picked = Path.Combine(picked, "M2Client");
                InstallPathBox.Text = picked;
            }
        }

        private void DoFirstInstall()
        {
            string dir = InstallPathBox.Text.Trim();
            if (dir.Length == 0) return;
            try
            {
                // Install returns the path of the launcher inside the chosen folder.
                string launcher = Installer.Install(dir, opts.UpdateUrl, opts.Token, DesktopCheck.IsChecked == true, StartMenuCheck.IsChecked == true);
                // When that copy is a different exe, it is started with the auto-install argument
                // and this process exits, so the game is managed by the launcher in its own
                // folder.
                if (!string.Equals(Path.GetFullPath(launcher), AppInfo.ExePath, StringComparison.OrdinalIgnoreCase))
                {
                    // El launcher quedó copiado en la carpeta elegida: sigue esa copia.
                    Process.Start(new ProcessStartInfo(launcher, "--auto-instalar") { UseShellExecute = false, WorkingDirectory = Path.GetDirectoryName(launcher) });
                    Application.Current.Shutdown();
                    return;
                }
                TabHome.Visibility = TabChanges.Visibility = TabOptions.Visibility = Visibility.Visible;
                TabsSeparator.Visibility = Visibility.Visible;
                ServerCombo.Visibility = Visibility.Visible;
                ShowPage(PageHome);
                OpenInstall(dir);
                // AutoInstall makes the following check start the download without a second click.
                opts.AutoInstall = true;
                CheckAsync();
            }
            catch (Exception ex)
            {
                Log.Write("Instalar: " + ex);
                SetState(LauncherState.ChooseFolder, Loc.T("No pude instalar ahí"), Loc.F("{0} · prueba con otra carpeta", Short(ex)));
            }
        }

        // ---- capturas ----

        public async Task CaptureAsync(string pngPath, string what)
        {
            // A real install turns on auto-install and sets a second picture path, named after the
            // first one with -medio, for the middle of the download.
            if (what == "real")
            {
                // Instala de verdad y saca otra foto a mitad de la descarga.
                opts.AutoInstall = true;
                midCapturePath = Path.Combine(
                    Path.GetDirectoryName(Path.GetFullPath(pngPath)),
                    Path.GetFileNameWithoutExtension(pngPath) + "-medio.png");
            }
            // The full startup and check flow runs before the page for the picture is chosen.
            await StartAsync();
            switch (what)
            {
                case "novedades": TabChanges.IsChecked = true; break;
                case "opciones": TabOptions.IsChecked = true; break;
                case "instalar": ShowChooseFolder(); break;
                case "registro": ShowRegister(); break;
                // These cases set the status text and bar directly without running any update.
                case "descargando":
                    SetState(LauncherState.Working, "Actualizando a " + (remote != null ? remote.Version : "0.4.11"), "");
                    SetProgressUi("Actualizando a " + (remote != null ? remote.Version : "0.4.11"), "212 MB de 486 MB · 18,4 MB/s · quedan 15 s", 0.436);
                    break;
                case "actualizacion":
                    SetState(LauncherState.UpdateAvailable, "Actualización disponible: " + (remote != null ? remote.Version : "0.4.11"), "Descarga de 34 MB · tienes la " + (installed != null ? installed.Version : "0.4.10"));
                    break;
            }
            // Waiting for ApplicationIdle lets pending layout and rendering finish before the
            // picture is taken.
            await Dispatcher.InvokeAsync(() => { }, DispatcherPriority.ApplicationIdle);
            RenderToPng(pngPath);
        }

        private void RenderToPng(string pngPath)
        {
            // The content is detached so it can be laid out at a fixed size, independent of the
            // window, and it is always put back in finally.
            var root = (FrameworkElement)Content;
            Content = null;
            try
            {
                var size = new Size(1212, 752);
                root.Measure(size);
                root.Arrange(new Rect(size));
                root.UpdateLayout();

                // Twice the layout size at 192 DPI, which is twice the 96 DPI default, so 1212 by
                // 752 becomes 2424 by 1504 pixels.
                var bmp = new RenderTargetBitmap(2424, 1504, 192, 192, PixelFormats.Pbgra32);
                bmp.Render(root);
                var enc = new PngBitmapEncoder();
                enc.Frames.Add(BitmapFrame.Create(bmp));
                Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(pngPath)));
                using (var f = File.Create(pngPath)) enc.Save(f);
            }
            finally { Content = root; }
        }

        /// <summary>
        /// ToString returns Name, so an item shows its name wherever it is displayed as text.
        /// </summary>
        private sealed class ServerItem { public string Name, Host; public bool Custom; public override string ToString() { return Name; } }

        // WPF binds properties, not fields.
        private sealed class NewsView { public string Title { get; set; } public string Date { get; set; } public string Summary { get; set; } }
        /// <summary>
        /// One row of the changelog index; Badge is null when the version has no mark.
        /// </summary>
        private sealed class VersionView { public string Version { get; set; } public string Title { get; set; } public string Badge { get; set; } }
    }
}

/*
 * Chooses the launcher's language at start-up and translates Spanish source strings into English
 * on request. Init sets the English flag from the first of three sources that gives a value: a
 * forced value, a per-user file under local application data, or the UI culture. Save changes the
 * flag and rewrites that file so the next Init reads it back. T and F look up each Spanish string
 * in a fixed Spanish-to-English dictionary. The XAML markup extension at the end calls T once for
 * each use as the markup loads. Init or Save should run before any text is produced, because until
 * then the flag is false and T returns Spanish.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Windows.Markup;

namespace M2Launcher.Core
{
    /// <summary>Localization of the launcher.
    /// The Spanish text stays in the markup (`Loc.T("...")`) and this dictionary translates it to English; in Spanish `T` is the text itself.</summary>
    public static class Loc
    {
        /// <summary>When true, the launcher starts in English.</summary>
        public static bool English { get; private set; }

        /// <summary>Language code that is saved: "es" or "en".</summary>
        public static string Code => English ? "en" : "es";

        /// <summary>
        /// Per-user file that holds only "es" or "en", as Save writes it. Its folder may not exist
        /// yet, so Save creates it before writing. The path is rebuilt on every access instead of
        /// being cached.
        /// </summary>
        private static string FilePath => Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "M2Client", "launcher-idioma.txt");

        /// <summary>Decides the initial language. <paramref name="forced"/> wins; otherwise the user's saved choice; otherwise the system's language.</summary>
        public static void Init(string forced)
        {
            // A forced value that is not blank is used as given, and the saved file is not read at
            // all. Any text other than "en" then selects Spanish, so a forced "fr" gives Spanish,
            // not English.
            string v = forced;
            // Blank counts as "not forced": null, empty and whitespace-only all fall through to
            // the saved choice.
            if (string.IsNullOrWhiteSpace(v))
            {
                // A missing file or any read error leaves v blank, so the culture fallback below
                // decides. The contents are trimmed, so a file edited by hand with a trailing
                // newline still matches.
                try { if (File.Exists(FilePath)) v = File.ReadAllText(FilePath).Trim(); }
                catch { /* no preference yet */ }
            }
            // On a first run only a Spanish UI culture gives Spanish. Every other system language,
            // for example "fr" or "de", gets English rather than the Spanish source text.
            if (string.IsNullOrWhiteSpace(v))
                v = CultureInfo.CurrentUICulture.TwoLetterISOLanguageName == "es" ? "es" : "en";
            // Trimmed here because a forced value has not been trimmed yet. The comparison is
            // ordinal and ignores case, so " EN " turns English on, while "en-US" or "english"
            // leave it off.
            English = v.Trim().Equals("en", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>Saves the user's choice for the next launcher start.</summary>
        public static void Save(bool english)
        {
            // The flag changes before the write. If saving fails, the rest of this session still
            // translates with the new choice. Text already placed by loaded markup is not
            // refreshed, because the markup extension reads it only once.
            English = english;
            // Saving is best effort: an exception from creating the folder or writing the file is
            // caught and logged instead of reaching the caller.
            try
            {
                // Creates the M2Client folder on first save and does nothing if it already exists.
                // The file write below would fail without it.
                Directory.CreateDirectory(Path.GetDirectoryName(FilePath));
                // Writes "en" or "es" with no newline, exactly the values Init compares against. A
                // failed write only loses the choice for the next start.
                File.WriteAllText(FilePath, Code);
            }
            catch (Exception ex) { Log.Write("No pude guardar el idioma: " + ex.Message); }
        }

        /// <summary>The translation of a Spanish text (or the text itself in Spanish / when it has no translation).</summary>
        public static string T(string es)
        {
            // In Spanish the key is the display text, so no lookup is done. Null and empty input
            // come back unchanged in either language, so a null Text from markup yields null.
            if (!English || string.IsNullOrEmpty(es)) return es;
            // The lookup is exact and case-sensitive with the default string comparer. A key must
            // match the source string character for character, including accents, punctuation and
            // spaces such as the leading one in " · quedan {0}". A miss shows the Spanish text.
            // Templates used through F must keep placeholder indices inside the argument count, as
            // when "Versión {0} · descarga de {1}" becomes "Version {0} · {1} download"; an index
            // beyond the arguments makes string.Format throw. Each key may appear only once: a
            // duplicate makes the initializer throw when the class is first used, which breaks
            // every call into Loc.
            return En.TryGetValue(es, out string v) ? v : es;
        }

        /// <summary>`T` with `string.Format` placeholders (`{0}`, `{1}`…): the Spanish template goes through the translation.</summary>
        public static string F(string es, params object[] args) => string.Format(T(es), args);

        /// <summary>Spanish → English. Keys are the source strings, exactly as they are in the markup and in the code.</summary>
        private static readonly Dictionary<string, string> En = new Dictionary<string, string>
        {
            // Shell
            { "Metin2 en Unreal Engine 5 · beta", "Metin2 in Unreal Engine 5 · beta" },
            { "Inicio", "Home" }, { "Novedades", "Patch notes" }, { "Opciones", "Options" },
            { "Minimizar", "Minimize" }, { "Cerrar", "Close" }, { "Idioma", "Language" },
            // Home
            { "PYUNGMOO · REINO JINNO", "PYUNGMOO · JINNO KINGDOM" },
            { "El cliente de Metin2 rehecho en Unreal Engine 5. Estás en las pruebas: cada bug que encuentres nos acerca a la versión final.", "The Metin2 client rebuilt in Unreal Engine 5. You are in the beta: every bug you find gets us closer to the final version." },
            { "Qué probar en esta versión", "What to test in this version" },
            { "Reportar un bug", "Report a bug" }, { "Crear cuenta", "Create account" },
            // Patch notes
            { "NOTICIAS", "NEWS" }, { "LO NUEVO", "WHAT'S NEW" }, { "LO NUEVO EN {0}", "WHAT'S NEW IN {0}" },
            // Options
            { "VERSIONES", "VERSIONS" }, { "NUEVA", "NEW" }, { "INSTALADA", "INSTALLED" },
            { "JUEGO", "GAME" }, { "Carpeta de instalación", "Install folder" }, { "Abrir", "Open" },
            { "Servidor del juego", "Game server" }, { "Otro servidor (IP o nombre; vacío = el de la lista)", "Other server (IP or name; empty = the one in the list)" },
            { "Sin conexión: recorrer Pyungmoo en local", "Offline: explore Pyungmoo locally" },
            { "Minimizar el launcher al jugar", "Minimize the launcher while playing" },
            { "Argumentos extra del juego (avanzado)", "Extra game arguments (advanced)" },
            { "ACTUALIZACIONES", "UPDATES" }, { "Servidor de actualizaciones (URL)", "Update server (URL)" },
            { "Clave de acceso (solo si te la pasó el administrador)", "Access key (only if the admin gave you one)" },
            { "Actualizar solo al abrir el launcher", "Update automatically when the launcher opens" },
            { "Guardar y buscar actualizaciones", "Save and check for updates" },
            { "SOPORTE", "SUPPORT" },
            { "Si algo falla, el reporte junta los logs del juego y del launcher en un .zip en tu escritorio.", "If something breaks, the report collects the game and launcher logs into a .zip on your desktop." },
            { "Crear reporte de bug", "Create bug report" }, { "Abrir carpeta de logs", "Open logs folder" },
            { "Verificar y reparar archivos", "Verify and repair files" },
            { "DESINSTALAR", "UNINSTALL" }, { "Borrar también mis ajustes y logs", "Also delete my settings and logs" },
            { "Desinstalar M2Client", "Uninstall M2Client" },
            { "IDIOMA", "LANGUAGE" },
            { "El launcher se reinicia para cambiar de idioma. El juego usa el mismo.", "The launcher restarts to change the language. The game uses the same one." },
            // Install window
            { "INSTALAR", "INSTALL" }, { "¿Dónde instalo el juego?", "Where should I install the game?" },
            { "Elige una carpeta con espacio (el juego ocupa unos 10 GB). Después el launcher se actualiza solo y baja solo lo que cambia.", "Pick a folder with enough space (the game takes about 10 GB). After that the launcher updates itself and only downloads what changed." },
            { "Elegir…", "Browse…" },
            { "Acceso directo en el escritorio", "Desktop shortcut" }, { "Acceso en el menú Inicio", "Start menu shortcut" },
            { "Libre en ese disco: {0}", "Free on that drive: {0}" },
            { "Carpeta donde instalar M2Client", "Folder to install M2Client in" },
            { "Bienvenido", "Welcome" }, { "Elige la carpeta y pulsa Instalar", "Choose the folder and press Install" },
            { "No pude instalar ahí", "I couldn't install there" }, { "{0} · prueba con otra carpeta", "{0} · try another folder" },
            // State panel
            { "JUGAR", "PLAY" }, { "ACTUALIZAR", "UPDATE" }, { "PAUSAR", "PAUSE" }, { "CONTINUAR", "RESUME" },
            { "JUGANDO…", "PLAYING…" }, { "REINTENTAR", "RETRY" },
            // Main window states
            { "Buscando actualizaciones…", "Checking for updates…" },
            { "Actualizando el launcher…", "Updating the launcher…" },
            { "Versión {0}", "Version {0}" },
            { "Listo para instalar", "Ready to install" },
            { "Versión {0} · descarga de {1}", "Version {0} · {1} download" },
            { "Actualización disponible: {0}", "Update available: {0}" },
            { "Descarga de {0} · tienes la {1}", "{0} download · you have {1}" },
            { "Sin conexión con el servidor de actualizaciones", "Can't reach the update server" },
            { "{0} · puedes jugar con la {1}", "{0} · you can play with {1}" },
            { "No pude conectar con el servidor de actualizaciones", "I couldn't connect to the update server" },
            { "Revisando archivos…", "Checking files…" },
            { "{0} de {1}", "{0} of {1}" }, { "Verificando archivos…", "Verifying files…" }, { "Preparando…", "Preparing…" },
            { "Reparando", "Repairing" }, { "Actualizando a", "Updating to" }, { "Instalando", "Installing" },
            { "Archivos verificados: {0}", "Files verified: {0}" },
            { "todo en orden", "all good" }, { "{0} reparados", "{0} repaired" },
            { "Descarga en pausa", "Download paused" },
            { "Lo bajado queda guardado: sigue desde donde quedó", "What you downloaded is kept: it resumes where it stopped" },
            { "No se pudo actualizar", "The update failed" }, { "No se pudo instalar", "The install failed" },
            { " · quedan {0}", " · {0} left" }, { "Instalando {0}…", "Installing {0}…" },
            { "Armando {0} · {1} de {2}", "Assembling {0} · {1} of {2}" },
            { "Terminando…", "Finishing…" }, { "Reemplazando archivos", "Replacing files" },
            { "Termino de reemplazar los archivos y cierro…", "Finishing replacing files, then closing…" },
            { "Jugando", "Playing" },
            { "Cuando cierres el juego vuelves acá. Si algo falla: Opciones › Crear reporte de bug", "You'll come back here when you close the game. If something breaks: Options › Create bug report" },
            { "No pude abrir el juego", "I couldn't start the game" },
            { "El juego ya está abierto", "The game is already running" },
            { "sin conexión (solo Pyungmoo en local)", "offline (local Pyungmoo only)" },
            { "servidor {0}", "server {0}" },
            { "Listo para jugar", "Ready to play" },
            // Accounts page
            { "Versión {0} · {1}", "Version {0} · {1}" }, { "Versión {0} (la última)", "Version {0} (latest)" },
            { "Instalada {0} · disponible {1}", "Installed {0} · available {1}" }, { "Otro: {0}", "Other: {0}" },
            { "ABRIR OTRO", "OPEN ANOTHER" },
            { "{0} de {1} abiertos: es el máximo", "{0} of {1} open: that's the limit" },
            { "{0} de {1} abiertos. Puedes abrir otro (para tu segundo personaje)", "{0} of {1} open. You can open another one (for your second character)" },
            { "Hay una actualización pendiente: cierra el juego para actualizar.", "An update is pending: close the game to update." },
            { "Hay una versión nueva ({0}). Cierra el juego y actualiza: la versión vieja ya no podrá entrar.", "A new version is out ({0}). Close the game and update: the old version won't be able to log in." },
            { "firmadas y verificadas", "signed and verified" }, { "firmadas", "signed" }, { "sin firma (launcher de desarrollo)", "unsigned (development launcher)" },
            { " (clave de respaldo)", " (backup key)" },
            { "Launcher {0} · actualizaciones {1}", "Launcher {0} · updates {1}" },
            { "Juego instalado: {0}", "Installed game: {0}" }, { "no", "no" },
            { "Logs y ajustes del juego: {0}", "Game logs and settings: {0}" },
            { "Dejé el reporte en tu escritorio:\n{0}\n\nMándaselo al administrador y cuéntale qué estabas haciendo, qué esperabas y qué pasó.", "I left the report on your desktop:\n{0}\n\nSend it to the admin and tell them what you were doing, what you expected and what happened." },
            { "Reporte de bug", "Bug report" }, { "No pude crear el reporte: {0}", "I couldn't create the report: {0}" },
            { "Cierra el juego antes de desinstalar.", "Close the game before uninstalling." },
            { "Desinstalar", "Uninstall" }, { "Se borra el juego de {0} y el launcher.\n¿Seguro?", "This deletes the game in {0} and the launcher.\nAre you sure?" },
            { "No pude desinstalar del todo: {0}", "I couldn't fully uninstall: {0}" },
            { "El launcher ya está abierto.", "The launcher is already open." },
            { "Termina o pausa la descarga antes de cambiar de idioma.", "Finish or pause the download before changing the language." },
            { "Falta el ejecutable del juego: usa Verificar archivos.", "The game executable is missing: use Verify files." },
            { "Cierra el juego para poder actualizar.", "Close the game to update." },
            { "No hay espacio: hacen falta {0} libres en el disco de {1} y hay {2}.", "Not enough space: {0} free is needed on the drive of {1} and there is {2}." },
            { "El servidor no tiene la firma de latest.json: no confío en esta actualización.", "The server doesn't have the signature of latest.json: I don't trust this update." },
            { "La firma de latest.json no coincide: no confío en esta actualización.", "The signature of latest.json doesn't match: I don't trust this update." },
            { "Esta version del juego necesita un launcher mas nuevo.", "This game version needs a newer launcher." },
            { "No pude bajar {0}: {1}", "I couldn't download {0}: {1}" },
            { "No pude bajar un bloque tras varios intentos: {0}", "I couldn't download a block after several attempts: {0}" },
            { "El launcher nuevo no coincide con su SHA-256: no lo instalo.", "The new launcher doesn't match its SHA-256: I won't install it." },
            // Register
            { "CREAR CUENTA", "CREATE ACCOUNT" }, { "Tu cuenta para jugar", "Your game account" },
            { "Con ella entras al juego desde Jugar. Una cuenta por persona; puedes tener varios personajes en ella.", "You log in with it from Play. One account per person; it can hold several characters." },
            { "La beta es cerrada: necesitas el código de invitación que te pasaron. Con la cuenta entras al juego desde Jugar; puedes tener varios personajes en ella.", "The beta is closed: you need the invite code you were given. You log in to the game with the account from Play; it can hold several characters." },
            { "Código de invitación (XXXX-XXXX)", "Invite code (XXXX-XXXX)" },
            { "Escribe tu código de invitación (XXXX-XXXX).", "Enter your invite code (XXXX-XXXX)." },
            { "Ese código de invitación no existe. Revísalo.", "That invite code doesn't exist. Check it." },
            { "Ese código de invitación ya se usó.", "That invite code has already been used." },
            { "Usuario (4 a 16 letras o números)", "Username (4 to 16 letters or numbers)" },
            { "Contraseña (8 a 16 caracteres)", "Password (8 to 16 characters)" },
            { "Repite la contraseña", "Repeat the password" },
            { "Correo (opcional, por si tienes que recuperar la cuenta)", "Email (optional, in case you need to recover the account)" },
            { "Acepto las reglas: nada de trampas, bots ni abusar de errores, y respeto a los demás.", "I accept the rules: no cheats, bots or bug abuse, and respect other players." },
            { "Cancelar", "Cancel" }, { "Volver", "Back" },
            { "El usuario debe tener de 4 a 16 letras o números, sin espacios.", "The username must be 4 to 16 letters or numbers, no spaces." },
            { "La contraseña debe tener de 8 a 16 caracteres, sin espacios ni comillas.", "The password must be 8 to 16 characters, with no spaces or quotes." },
            { "Las contraseñas no coinciden.", "The passwords don't match." },
            { "El correo no parece válido.", "The email doesn't look valid." },
            { "Tienes que aceptar las reglas.", "You need to accept the rules." },
            { "Preparando el registro…", "Preparing the sign-up…" },
            { "Comprobando que no eres un bot (unos segundos)…", "Checking you're not a bot (a few seconds)…" },
            { "Creando la cuenta…", "Creating the account…" },
            { "¡Cuenta creada! Pulsa Jugar y entra con {0} y tu contraseña.", "Account created! Press Play and log in with {0} and your password." },
            { "Ese usuario ya existe: elige otro.", "That username is taken: choose another one." },
            { "Ese usuario no está permitido: elige otro.", "That username isn't allowed: choose another one." },
            { "Ya se crearon varias cuentas desde tu conexión hoy. Prueba mañana.", "Several accounts were already created from your connection today. Try tomorrow." },
            { "Hay demasiados registros ahora mismo. Prueba en un rato.", "There are too many sign-ups right now. Try again in a while." },
            { "La comprobación caducó: vuelve a intentarlo.", "The check expired: try again." },
            { "El registro no está disponible ahora mismo.", "Sign-up isn't available right now." },
            { "No pude registrar la cuenta: {0}", "I couldn't create the account: {0}" },
            { "Datos no válidos.", "Invalid data." }
        };
    }

    /// <summary>Markup extension: `{l:T Text=Cuenta de juego}`. The argument is read at load: the language does not change while the app is open.</summary>
    [MarkupExtensionReturnType(typeof(string))]
    public sealed class TExtension : MarkupExtension
    {
        /// <summary>
        /// The Spanish source text, set either by the named form Text=... or by the positional
        /// constructor.
        /// </summary>
        public string Text { get; set; }
        /// <summary>
        /// Needed by XAML for the named form, where the property is set after construction.
        /// </summary>
        public TExtension() { }
        /// <summary>
        /// Supports the positional form, where the Spanish text is the extension's first argument.
        /// </summary>
        public TExtension(string text) { Text = text; }
        /// <summary>
        /// Returns a plain string, not a binding, so each use is translated once when the markup
        /// loads and keeps that text afterwards.
        /// </summary>
        public override object ProvideValue(IServiceProvider serviceProvider) => Loc.T(Text);
    }
}

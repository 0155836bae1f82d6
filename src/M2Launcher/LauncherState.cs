/*
 * Enumerates the ten states the launcher can be in, from checking to error.
 */
namespace M2Launcher
{
    public enum LauncherState
    {
        Checking,
        ChooseFolder,
        NotInstalled,
        UpdateAvailable,
        Working,
        Paused,
        Ready,
        Playing,
        Offline,
        Error
    }
}

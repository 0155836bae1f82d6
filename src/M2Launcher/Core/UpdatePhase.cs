/*
 * Five update phases; Updater's progress reports use Scanning, Downloading, Installing and
 * Finishing.
 */
using M2Pack;

namespace M2Launcher.Core
{
    public enum UpdatePhase
    {
        Checking,
        Scanning,
        Downloading,
        Installing,
        Finishing
    }
}

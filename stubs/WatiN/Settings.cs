// Stand-in for WatiN (WatiN.Core): the global settings that the player (003) sets.
namespace WatiN.Core
{
    public static class Settings
    {
        static Settings()
        {
            WaitForCompleteTimeOut = 300;
            AutoStartDialogWatcher = true;
        }

        /// <summary>Seconds GoTo waits for the document to be complete.</summary>
        public static int WaitForCompleteTimeOut { get; set; }

        /// <summary>The stand-in has no dialog watcher; dialogs are answered by the browser's own handlers.</summary>
        public static bool AutoStartDialogWatcher { get; set; }
    }
}

/*
 * The offline-inspection switch of partial class App, in a piece of its own beside App.xaml.cs.
 * The preview modes set it; diagnostics flushes, preference saves and animations consult it.
 */
namespace PelleNor
{
    public partial class App
    {
        /// <summary>
        /// Checked on every flush; while it is set, nothing is uploaded.
        /// </summary>
        internal static bool IsOfflineChatInspection { get; set; }
    }
}

/*
 * The offline-inspection switch of partial class App, beside App.xaml.cs so the view model and
 * controls that read it build while the start-up file still waits for the preview classes. The
 * preview modes set it; diagnostics flushes, preference saves and animations consult it.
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

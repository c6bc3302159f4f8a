/*
 * Sorts download tasks into numbered status groups, then uses those groups to filter and order a
 * task list and to split tasks picked for removal into two id lists. Filter and DeletePlan both
 * call Status, so changing its checks also changes status filtering and which tasks count as
 * seeding.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace PelleNor.Models
{
    public sealed record QBDetails(
        DownloadTaskItem Task, QBProperties Properties,
        IReadOnlyList<TorrentFileItem> Files, IReadOnlyList<QBTracker> Trackers,
        IReadOnlyList<QBPeer> Peers, IReadOnlyList<string> Paths,
        IReadOnlyList<string> Categories, IReadOnlyList<string> Tags);
    public sealed record DownloaderSpeedSample(DateTime Time, long Download, long Upload);
    /// <summary>
    /// Status 0 and empty strings turn off filtering on that field. Any Sort value outside 1 to 3
    /// sorts by added time.
    /// </summary>
    public sealed record DownloaderFilters(string Query = "", int Status = 0, int Sort = 0, bool Reversed = false,
        string Category = "", string Tags = "", string Path = "", string Tracker = "");
    public sealed record DownloaderDeleteOptions(bool Reannounce = true, bool NoSeedsFiles = false, bool IncludeSeeding = false, bool DeleteFiles = false);
    public static class DownloaderTaskPolicy
    {
        public static readonly string[] StatusNames =
            { "全部", "做种", "上传中", "下载中", "暂停上传", "暂停下载", "校验状态", "等待状态", "错误", "其他" };
        public static readonly string[] SortNames = { "添加时间", "名称", "大小", "进度" };
        /// <summary>
        /// The groups Status returns, each at the index of its StatusNames entry: 做种, 上传中 (a
        /// task uploading, qBittorrent's uploading and forcedUP), 下载中, 暂停上传 (finished, then
        /// paused), 暂停下载, 校验, 等待 and 错误; 9 (其他) has no name of its own.
        /// </summary>
        public const int Seeding = 1, Uploading = 2, Downloading = 3, Completed = 4, Paused = 5, Checking = 6, Queued = 7, Error = 8;
        /// <summary>
        /// Checks run in priority order and the first match wins, so a task that is both erroring
        /// and paused gives 8. Returns 1 to 9, never 0. A generic paused task at progress 0.9995
        /// gives 4, and at 0.5 gives 5.
        /// </summary>
        public static int Status(DownloadTaskItem task)
        {
            // Lowercased once so raw states such as pausedDL match the lowercase checks below.
            string raw = task.RawStatus.ToLowerInvariant();
            if (task.Status.Contains("错误") || raw.Contains("error") || raw.Contains("missing")) return Error;
            if (task.Status.Contains("校验") || raw.Contains("checking")) return Checking;
            if (task.Status.Contains("等待") || task.Status.Contains("排队") || raw.Contains("queued") || raw.Contains("pending")) return Queued;
            if (raw.Contains("pausedup") || raw.Contains("stoppedup")) return Completed;
            if (raw.Contains("pauseddl") || raw.Contains("stoppeddl")) return Paused;
            if (task.Status.Contains("暂停")) return task.Progress >= 0.999 ? Completed : Paused;
            if (task.Status.Contains("做种") || task.Status == "已完成") return Seeding;
            if (task.Status == "上传中" || raw == "uploading" || raw == "forcedup") return Uploading;
            if (task.Status == "下载中" || raw.Contains("downloading") || raw == "stalleddl" || raw == "metadl" || raw == "forceddl") return Downloading;
            return 9;
        }
        public static DownloadTaskItem[] Filter(IEnumerable<DownloadTaskItem> tasks, DownloaderFilters filters)
        {
            // Only Query is trimmed. It is matched against name, category, tags, save path and
            // tracker, joined by spaces.
            var list = tasks.Where(t => Has($"{t.Name} {t.Category} {t.Tags} {t.SavePath} {t.Tracker}", filters.Query.Trim()) &&
                (filters.Status == 0 || Status(t) == filters.Status) && Has(t.Category, filters.Category) &&
                Has(t.Tags, filters.Tags) && Has(t.SavePath, filters.Path) && Has(t.Tracker, filters.Tracker)).ToList();
            list.Sort((a, b) =>
            {
                int r = filters.Sort switch
                {
                    1 => StringComparer.CurrentCultureIgnoreCase.Compare(a.Name, b.Name),
                    2 => b.Size.CompareTo(a.Size),
                    3 => b.Progress.CompareTo(a.Progress),
                    _ => b.AddedAt.CompareTo(a.AddedAt)
                };
                // Ties fall back to id and ignore Reversed, so the order is stable either way.
                if (r == 0) return StringComparer.Ordinal.Compare(a.Id, b.Id);
                return filters.Reversed ? -r : r;
            });
            return list.ToArray();
        }
        public static (string[] Keep, string[] DeleteFiles) DeletePlan(IEnumerable<DownloadTaskItem> tasks, DownloaderDeleteOptions options)
        {
            // Seeding tasks (status 1) are dropped unless IncludeSeeding is set.
            var visible = tasks.Where(t => options.IncludeSeeding || Status(t) != Seeding).ToArray();
            static bool DeleteFiles(DownloadTaskItem t, DownloaderDeleteOptions o) => o.DeleteFiles || (o.NoSeedsFiles && t.Seeds == 0);
            // Each remaining task goes into exactly one list: first the ids whose files stay, then
            // the ids whose files are deleted. For example, under NoSeedsFiles a task with zero
            // seeds goes to the second list.
            return (visible.Where(t => !DeleteFiles(t, options)).Select(t => t.Id).ToArray(),
                visible.Where(t => DeleteFiles(t, options)).Select(t => t.Id).ToArray());
        }
        /// <summary>
        /// An empty query matches any value.
        /// </summary>
        internal static bool Has(string value, string query) => query.Length == 0 || value.Contains(query, StringComparison.CurrentCultureIgnoreCase);
    }
}

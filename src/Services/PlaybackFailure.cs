/*
 * Turns a playback exception into a readable message by walking its inner-exception chain for HTTP
 * and socket causes, then Record reports it to diagnostics and appends one line to a capped local
 * log.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Net.Sockets;
using System.Text.RegularExpressions;

namespace PelleNor.Services;

internal static class PlaybackFailure
{
    public static string Describe(Exception error)
    {
        var factors = new List<string>();
        // Walks from the outer exception inward, so causes are listed outermost first; Distinct
        // later drops repeats.
        for (Exception? item = error; item != null; item = item.InnerException)
        {
            if (item is HttpRequestException http)
            {
                factors.Add(http.HttpRequestError.ToString());
                if (http.StatusCode is { } status) factors.Add($"HTTP {(int)status}");
            }
            if (item is SocketException socket)
                factors.Add(socket.SocketErrorCode.ToString());
        }
        // Only the outer message is used, with every http or https address up to whitespace
        // replaced by a placeholder.
        var message = Regex.Replace(error.Message, @"https?://\S+", "[媒体地址]");
        return factors.Count == 0 ? message : $"{message}（{string.Join(" / ", factors.Distinct())}）";
    }

    public static void Record(string stage, Exception error)
    {
        // Runs before the file work, so diagnostics still get the error if logging fails.
        ClientDiagnostics.Capture("playback", error, true);
        try
        {
            var root = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "PelleNor");
            Directory.CreateDirectory(root);
            var log = Path.Combine(root, "playback-errors.log");
            // Once the log passes 256,000 bytes it is emptied rather than rotated.
            if (File.Exists(log) && new FileInfo(log).Length > 256_000) File.WriteAllText(log, "");
            var types = new List<string>();
            for (Exception? item = error; item != null; item = item.InnerException) types.Add(item.GetType().Name);
            // File I/O and access errors below are swallowed, so Record never throws for them.
            File.AppendAllText(log, $"{DateTimeOffset.Now:O} stage={stage} types={string.Join("/", types)} error={Describe(error)}\n");
        }
        catch (IOException) { }
        catch (UnauthorizedAccessException) { }
    }
}

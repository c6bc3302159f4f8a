/*
 * Async secretary calls, each returning raw JSON: a snapshot with an optional revision, submitting
 * an operation, and archiving by lifeId.
 */
using System.Text.Json;
using PelleNor.Models;

namespace PelleNor.Services;

public interface ISecretaryService
{
    Task<JsonElement> SecretarySnapshotAsync(long? revision, CancellationToken token);
    Task<JsonElement> SecretarySubmitAsync(SecretaryOperation operation, CancellationToken token);
    Task<JsonElement> SecretaryArchiveAsync(string lifeId, CancellationToken token);
}

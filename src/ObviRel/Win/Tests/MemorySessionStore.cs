/*
 * An ISessionStore kept in memory: the tests' stand-in for the Windows credential store, so a
 * test can see what a client saved and hand a new client the same session.
 */
using PelleNor.Services;

namespace ObviRel.Win.Tests;

public sealed class MemorySessionStore(string? value = null) : ISessionStore
{
    public string? Value { get; set; } = value;
    public string Read() => Value!;
    public void Save(string value) => Value = value;
    public void Clear() => Value = null;
}

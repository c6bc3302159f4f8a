/*
 * The scratch card of the signed-in account: reads its state from the portal and sends the card
 * actions (start, reveal a cell, reveal all, abandon), one at a time, each under a request key kept
 * until the portal answers. Changed is raised whenever Snapshot, Busy or Error change. A failed
 * action leaves its outcome unknown: the card is read again and Reconciled stays false until a read
 * or an answer shows the portal's state.
 */
using PelleNor.Models;

namespace PelleNor.Services;

public sealed class ScratchSession(PortalClient portal)
{
    private readonly GameRequestKeys _keys = new();
    public ScratchSnapshot? Snapshot { get; private set; }
    public bool Busy { get; private set; }
    public string? Error { get; private set; }
    public bool Reconciled { get; private set; }
    public event Action? Changed;

    /// <summary>
    /// A failed read is kept in Error rather than thrown.
    /// </summary>
    public async Task RefreshAsync()
    {
        try { Apply(ScratchSnapshot.Parse(await portal.GameAsync("scratch"))); }
        catch (Exception error) { Error = error.Message; Changed?.Invoke(); }
    }

    /// <summary>
    /// Ignored while another action runs; a failure is rethrown after the card was read again.
    /// </summary>
    public async Task ActAsync(string action, int position)
    {
        if (Busy) return;
        var key = _keys.For(0, $"{Snapshot?.Card?.Id ?? 0}:{action}:{position}");
        Busy = true;
        Changed?.Invoke();
        try
        {
            var state = ScratchSnapshot.Parse(await portal.ScratchActionAsync(action, position, key, CancellationToken.None));
            _keys.Complete(key);
            Apply(state);
        }
        catch (Exception error)
        {
            Reconciled = false;
            await RefreshAsync();
            Error = error.Message;
            throw;
        }
        finally
        {
            Busy = false;
            Changed?.Invoke();
        }
    }

    private void Apply(ScratchSnapshot snapshot)
    {
        Snapshot = snapshot;
        Reconciled = true;
        Error = null;
        Changed?.Invoke();
    }
}

using System;
using System.Text.Json;

namespace Fenvavik.Core;

/// <summary>
/// Values the server owns, cached so they can change without shipping a new
/// binary. Mirrors Fenvavik.Mac's FenvavikCore/ClientConfig.swift ClientConfig.
/// </summary>
public sealed class ClientConfig
{
    private const string StateKey = "client-config";

    private readonly ISecretStore store;
    private readonly object gate = new();
    private State state = new();

    public event Action Changed;

    public ClientConfig(ISecretStore store)
    {
        this.store = store;
        var data = store.Read(StateKey);
        if (data != null)
        {
            try { state = JsonSerializer.Deserialize<State>(data) ?? new State(); }
            catch (JsonException) { /* corrupt cache — fall back to the default */ }
        }
    }

    public int TrialWordLimit
    {
        // Until the server sends a value, the trial is 5000 words.
        get { lock (gate) return state.TrialWords ?? 5000; }
    }

    public void Apply(int? trialWords)
    {
        // Null and negative values are ignored, so a bad server reply cannot wipe the cached
        // limit.
        if (trialWords is not { } n || n < 0) return;
        lock (gate)
        {
            // Unchanged values skip the write and the event, so repeated syncs do not cause
            // redraws.
            if (state.TrialWords == n) return;
            state.TrialWords = n;
        }
        // Saved and raised outside the lock; Save takes the lock again only to snapshot the state.
        Save();
        Changed?.Invoke();
    }

    private void Save()
    {
        byte[] data;
        lock (gate) data = JsonSerializer.SerializeToUtf8Bytes(state);
        store.Write(StateKey, data);
    }

    private sealed class State
    {
        public int? TrialWords { get; set; }
    }
}

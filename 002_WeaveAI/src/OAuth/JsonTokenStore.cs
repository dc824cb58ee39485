/*
 * Keeps each provider's OAuth tokens as one entry in a JSON dictionary file, which is read whole
 * and written whole on every change. A per-instance semaphore serialises loads, saves and deletes,
 * so a save's read-modify-write cannot interleave with another call on the same store. Separate
 * instances that point at one file share no lock. The public methods take the gate themselves and
 * then call the unlocked read and write helpers, which assume the gate is already held.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json;

namespace Weave.AI.OAuth;

/// <summary>
/// Tokens on disk in a single tokens.json under the application data folder.
/// One file, not one per provider: deleting one provider's entry is a read,
/// a remove and a write of the whole dictionary.
/// </summary>
public sealed class JsonTokenStore : ITokenStore
{
    private readonly string _filePath;
    /// <summary>
    /// This gate has a capacity of one and is not reentrant. That is why Save and Delete call
    /// ReadUnlockedAsync rather than ReadAsync: taking the gate a second time would wait forever.
    /// </summary>
    private readonly SemaphoreSlim _gate = new(1, 1);

    public JsonTokenStore(string filePath = null)
    {
        // Only the default location gets its folder created here. A caller-supplied path is used
        // exactly as given.
        if (filePath == null)
        {
            var folder = Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
                "Weave");
            Directory.CreateDirectory(folder);
            filePath = Path.Combine(folder, "tokens.json");
        }

        _filePath = filePath;
    }

    public async Task<OAuthTokens> LoadAsync(string providerKey, CancellationToken cancellationToken = default)
    {
        var all = await ReadAsync(cancellationToken).ConfigureAwait(false);
        // An absent provider, a missing file, a blank file or an unparsable file all come back as
        // null.
        return all.TryGetValue(providerKey, out var tokens) ? tokens : null;
    }

    public async Task SaveAsync(string providerKey, OAuthTokens tokens, CancellationToken cancellationToken = default)
    {
        await _gate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            var all = await ReadUnlockedAsync(cancellationToken).ConfigureAwait(false);
            all[providerKey] = tokens;
            await WriteUnlockedAsync(all, cancellationToken).ConfigureAwait(false);
        }
        finally
        {
            _gate.Release();
        }
    }

    public async Task DeleteAsync(string providerKey, CancellationToken cancellationToken = default)
    {
        await _gate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            var all = await ReadUnlockedAsync(cancellationToken).ConfigureAwait(false);
            // The file is rewritten only when an entry was actually removed. Deleting an unknown
            // provider leaves the file untouched, and no file is created if none exists.
            if (all.Remove(providerKey))
                await WriteUnlockedAsync(all, cancellationToken).ConfigureAwait(false);
        }
        finally
        {
            _gate.Release();
        }
    }

    private async Task<Dictionary<string, OAuthTokens>> ReadAsync(CancellationToken ct)
    {
        await _gate.WaitAsync(ct).ConfigureAwait(false);
        try
        {
            return await ReadUnlockedAsync(ct).ConfigureAwait(false);
        }
        finally
        {
            _gate.Release();
        }
    }

    /// <summary>
    /// The caller must already hold the gate. A file holding the JSON literal null deserialises to
    /// null, which is replaced by an empty dictionary.
    /// </summary>
    private async Task<Dictionary<string, OAuthTokens>> ReadUnlockedAsync(CancellationToken ct)
    {
        if (!File.Exists(_filePath))
            return new Dictionary<string, OAuthTokens>();

        var json = await File.ReadAllTextAsync(_filePath, ct).ConfigureAwait(false);
        if (string.IsNullOrWhiteSpace(json))
            return new Dictionary<string, OAuthTokens>();

        try
        {
            return JsonConvert.DeserializeObject<Dictionary<string, OAuthTokens>>(json)
                ?? new Dictionary<string, OAuthTokens>();
        }
        catch (JsonException)
        {
            // A corrupt file is treated as "not signed in": the sign-in flow can overwrite it.
            return new Dictionary<string, OAuthTokens>();
        }
    }

    private async Task WriteUnlockedAsync(Dictionary<string, OAuthTokens> dict, CancellationToken ct)
    {
        var json = JsonConvert.SerializeObject(dict, Formatting.Indented);
        await File.WriteAllTextAsync(_filePath, json, ct).ConfigureAwait(false);
    }
}

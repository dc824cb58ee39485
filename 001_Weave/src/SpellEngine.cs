/*
 * Checks spelling against a Hunspell dictionary and a user word list kept in user.dic. The
 * dictionary is index.dic and index.aff in the given folder, or an empty word list if either file
 * is missing. _user holds user words compared case-insensitively, while _ok caches words found
 * correct, compared exactly, so repeat checks skip Hunspell. Words are normalized by trimming
 * surrounding quotes and punctuation before lookup. Both sets are guarded by _sync, since the
 * colorizer calls IsCorrect from a thread-pool scan.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using WeCantSpell.Hunspell;
public sealed class SpellEngine
{
    private readonly WordList _dict;
    public event EventHandler UserDictionaryChanged;
    private readonly HashSet<string> _ok   = new(StringComparer.Ordinal);
    private readonly HashSet<string> _user = new(StringComparer.OrdinalIgnoreCase);
    private readonly string _userDicPath;
    private readonly object _sync = new();
    public SpellEngine(string path)
    {
        string dic = Path.Combine(path, "index.dic");
        string aff = Path.Combine(path, "index.aff");

        if (File.Exists(dic) && File.Exists(aff))
        {
            _dict = WordList.CreateFromFiles(dic, aff);
        }
        else
        {
            // Fall back to an empty dictionary so the rest of the app can
            // still start.
            _dict = WordList.CreateFromWords(Array.Empty<string>());
        }
        _userDicPath = Path.Combine(path, "user.dic");
        if (File.Exists(_userDicPath))
        {
            foreach (var line in File.ReadAllLines(_userDicPath))
            {
                string w = Normalize(line);
                if (!string.IsNullOrEmpty(w)) _user.Add(w);
            }

            foreach (var w in _user)
            {
                _ok.Add(w);
            }
        }
    }
    // ---------- core queries ----------
    public bool IsCorrect(string word)
    {
        if (string.IsNullOrWhiteSpace(word)) 
            return true;
        if (word.Length == 1) // skip digits & asterisks
            return true;
        if (word.All(char.IsDigit))
            return true;
        
        // don't check urls
        if (word.StartsWith("http", StringComparison.OrdinalIgnoreCase))
            return true;
        
        // Already fully uppercase?  Skip it entirely
        if (word.ToUpperInvariant() == word)         // covers 🍑, CAPS, NATO
            return true;
        
        string w = Normalize(word);

        lock (_sync)
        {
            if (_user.Contains(w)) 
                return true;

            if (_ok.Contains(w)) 
                return true;
        }

        // Queries Hunspell outside the lock and caches only correct results, so misspellings are
        // rechecked every time.
        bool good = _dict.Check(w);     // ← first call is slow (~1 s)
        if (good) 
            lock (_sync) _ok.Add(w);
            
        return good;
    }

    public IReadOnlyList<string> Suggestions(string word)
        => _dict.Suggest(Normalize(word)).ToList();
    
    // ---------- user dictionary  ----------
    public bool AddUserWord(string word)
    {
        string w = Normalize(word);
        if (string.IsNullOrEmpty(w)) return false;

        lock (_sync)
        {
            if (!_user.Add(w))
                return false;                                    // was already there

            _ok.Add(w);
            File.AppendAllLines(_userDicPath, new[] { w });   // one atomic I/O
        }

        UserDictionaryChanged?.Invoke(this, EventArgs.Empty);
        return true;
    }

    /// <summary>
    /// Drops the word from the cache even when it is not a user word. user.dic is rewritten sorted,
    /// and the event raised, only when a user word was actually removed.
    /// </summary>
    public bool RemoveUserWord(string word)
    {
        var w = Normalize(word);
        bool removed;

        lock (_sync)
        {
            removed = _user.Remove(w);
            _ok.Remove(w);                                     // may be absent – fine

            if (removed)                                       // rewrite the file
                File.WriteAllLines(_userDicPath, _user.OrderBy(s=>s, StringComparer.OrdinalIgnoreCase));
        }

        if (removed)
            UserDictionaryChanged?.Invoke(this, EventArgs.Empty);
        
        return removed;
    }

    public IEnumerable<string> EnumerateUserWords()
    {
        lock (_sync)
            return _user.ToArray();
    }

    private static string Normalize(string w)
        => w.Trim('\'', '’', '“', '”', '"', '.', ',', ';', ':', '!', '?').Trim();
}

using System.Windows.Automation;
using System.Windows.Automation.Text;

namespace Orate;

/// <summary>
/// Watches the text field a dictation was pasted into, reads back what the user changes, diffs it against
/// what we inserted, and hands anything that looks like a transcription mistake to <see cref="CorrectionLearner"/>.
///
/// <para>The field is read through UI Automation, which sees the *whole* field in the apps that expose it.</para>
///
/// <para>That openness is the privacy risk, so this is deliberately narrow:</para>
/// <list type="bullet">
/// <item>password fields are never read;</item>
/// <item>it only follows a focused field of the dictating app that contains the pasted text;</item>
/// <item>it stops once the field can no longer be read, or after two minutes;</item>
/// <item>it raises at most a handful of suggestions per dictation, and only for a short word swap — reformatting
///       or rewriting the rest of the message never qualifies.</item>
/// </list>
/// </summary>
public sealed class FieldWatch
{
    /// <summary>
    /// Twice a second is plenty when every tick reads a full copy of the field.
    /// </summary>
    private static readonly TimeSpan PollInterval = TimeSpan.FromSeconds(0.5);

    /// <summary>
    /// How long the field must sit still before we diff it. This is what makes a *run* of edits one suggestion
    /// each, rather than one per keystroke.
    /// </summary>
    private static readonly TimeSpan SettleTime = TimeSpan.FromSeconds(3);

    /// <summary>Hard stop. A field left alone this long isn't still being corrected.</summary>
    private static readonly TimeSpan MaxDuration = TimeSpan.FromMinutes(2);

    /// <summary>The most suggestions one dictation can generate, however messy the rewrite.</summary>
    private const int MaxSuggestions = 5;

    /// <summary>
    /// Caps what we are prepared to read in a full copy of the field on every poll.
    /// </summary>
    private const int MaxFieldLength = 50_000;

    /// <summary>
    /// Set by Stop and only waited on, so a stop that arrives during attach retries or between
    /// polls ends the watch within one wait.
    /// </summary>
    private readonly ManualResetEventSlim _stop = new();
    private readonly string _pasted;
    private readonly int _pid;
    private readonly Action<List<Correction>> _onCorrections;

    /// <summary>The field and where our text sat in it when watching began.</summary>
    private AutomationElement? _element;
    /// <summary>
    /// Field contents at attach time; every diff is taken against this, not against the previous
    /// poll, so pending always reflects the whole edit so far.
    /// </summary>
    private string _baseline;
    /// <summary>
    /// Offset and length of our text inside the baseline; they are never moved, because each diff
    /// is taken against that same baseline.
    /// </summary>
    private int _spanStart;
    private int _spanLength;
    private string _spanText;
    private string _lastValue;
    private DateTime _lastChangeAt;
    private DateTime _startedAt;
    /// <summary>
    /// Starts true so that a field which is already unfocused on the first poll still counts as a
    /// focus loss and flushes.
    /// </summary>
    private bool _wasFocused = true;
    private List<Correction> _pending;
    private readonly HashSet<Correction> _submitted = [];

    public FieldWatch(string pasted, int pid, Action<List<Correction>> onCorrections)
    {
        // Line endings are normalized here and in every field read, so offsets in the pasted text
        // and in the field agree.
        _pasted = Normalize(pasted);
        _pid = pid;
        _onCorrections = onCorrections;
        _baseline = "";
        _spanText = "";
        _pending = [];
    }

    public void Start()
    {
        new Thread(Run) { IsBackground = true, Name = "Orate field watch" }.Start();
    }

    public void Stop() => _stop.Set();

    // ---- watching ---------------------------------------------------------------------------------------

    private void Run()
    {
        try
        {
            if (!Attach())
            {
                return;
            }
            while (true)
            {
                // On stop or timeout the field is read once more, so an edit made inside the last
                // half second is still diffed before the final flush.
                if (_stop.Wait(PollInterval) || DateTime.UtcNow - _startedAt > MaxDuration)
                {
                    Refresh();
                    Finish();
                    return;
                }
                // A field that can't be read any more ends the watch, but what is already pending
                // is still submitted.
                if (!Refresh())
                {
                    Finish();
                    return;
                }

                var focused = IsFocused();
                if (_wasFocused && !focused)
                {
                    // The user has finished correcting and moved on. Don't wait out the settle timer.
                    Flush();
                }
                _wasFocused = focused;

                // This holds for every poll once the field has been idle long enough; repeated
                // flushes are harmless because already submitted pairs are filtered out.
                if (DateTime.UtcNow - _lastChangeAt >= SettleTime)
                {
                    Flush();
                }
            }
        }
        catch (Exception ex)
        {
            // Any failure ends only this background thread; it is logged and never rethrown to the
            // caller.
            Log.Error("app", $"Correction watch stopped: {ex.Message}");
        }
    }

    /// <summary>
    /// Waits briefly for the paste to show up in the field, retrying a few times before giving up.
    /// </summary>
    private bool Attach()
    {
        var tries = 0;
        for (; ; )
        {
            var reason = TryAttach();
            if (reason is null)
            {
                return true;
            }
            // An empty reason means the field was refused outright (password or too long), so
            // retrying could not help.
            if (reason == "")
            {
                return false;
            }

            // At most eleven attempts about 0.2 s apart, roughly two seconds in all, and a stop
            // ends the wait at once.
            if (tries >= 10 || _stop.Wait(TimeSpan.FromSeconds(0.2)))
            {
                Log.Info("app", $"Correction watch: giving up, {reason}");
                return false;
            }
            tries++;
        }
    }

    /// <returns><c>null</c> on success, <c>""</c> to stop without retrying, or the reason to try again later.</returns>
    private string? TryAttach()
    {
        var element = FocusedElement();
        if (element is null)
        {
            return "no focused element";
        }
        if (IsPassword(element))
        {
            Log.Info("app", "Correction watch: password field, not watching");
            return "";
        }
        var value = Value(element);
        if (value is null)
        {
            return "field has no readable text";
        }
        if (value.Length > MaxFieldLength)
        {
            Log.Info("app", "Correction watch: field too long, not watching");
            return "";
        }
        // The caret helps pick among repeated occurrences of the pasted text in the field.
        if (Locate(_pasted, value, Cursor(element)) is not ({ } spanStart, { } spanLength))
        {
            return "pasted text not found in the field";
        }

        _element = element;
        _baseline = value;
        _spanStart = spanStart;
        _spanLength = spanLength;
        // Our text is copied out of the field itself, not from the paste, so replaced spans are
        // built from exactly what the app shows.
        _spanText = value[spanStart..(spanStart + spanLength)];
        _lastValue = value;
        // The two-minute limit is counted from a successful attach, not from the start of the
        // thread.
        _lastChangeAt = _startedAt = DateTime.UtcNow;
        Log.Info("app", $"Correction watch: following the field ({spanLength} characters pasted)");
        return null;
    }

    /// <summary>Reads the field. Returns false once it is gone.</summary>
    private bool Refresh()
    {
        if (_element is null || Value(_element) is not { } value)
        {
            return false;
        }

        if (value == _lastValue)
        {
            return true;
        }
        _lastValue = value;
        _lastChangeAt = DateTime.UtcNow;

        // A null result (untouched or rewritten) leaves the previous suggestions pending rather
        // than clearing them.
        if (Corrections(_baseline, _spanStart, _spanLength, _spanText, value) is { } corrections)
        {
            _pending = corrections;
        }
        return true;
    }

    private void Flush()
    {
        // The diff is recomputed in full on every change, so the same pair keeps coming back; the
        // submitted set makes sure each one is reported only once.
        var fresh = _pending.Where(correction => !_submitted.Contains(correction)).ToList();
        if (fresh.Count == 0)
        {
            return;
        }
        _submitted.UnionWith(fresh);
        _onCorrections(fresh);
    }

    private void Finish() => Flush();

    // ---- diffing ----------------------------------------------------------------------------------------

    /// <summary>
    /// Works out which words of the pasted text the user changed, as word-for-word corrections.
    ///
    /// <para>We diff tokens rather than characters so that fixing <c>Caroline</c> to <c>Caring</c> is one
    /// correction, not three loosely-related letter changes. A character span is shown back to the user and
    /// to the model, and "Cari" would be rubbish in both places.</para>
    ///
    /// <para>A hunk only counts if it sits inside the text Orate inserted — anything outside that can only be
    /// the rest of the document, which moves around on its own as the user writes.</para>
    ///
    /// <para>Returns <c>null</c> when there is nothing to learn from (the user did not touch Orate's text, or
    /// rewrote it), which is different from the empty list (they edited it, but not into a word swap).</para>
    /// </summary>
    public static List<Correction>? Corrections(
        string baseline, int spanStart, int spanLength, string spanText, string current)
    {
        var old = Tokens(baseline);
        var text = Tokens(current);
        var spanEnd = spanStart + spanLength;

        // Which of our tokens did the pasted text cover? If none, there is nothing of Orate's to diff.
        var cover = Enumerable.Range(0, old.Count)
                              .Where(i => Math.Min(old[i].End, spanEnd) - Math.Max(old[i].Start, spanStart) > 0)
                              .ToList();
        if (cover.Count == 0)
        {
            return null;
        }
        var first = cover[0];
        var last = cover[^1];
        // An index check only, from the first to the last covered token; character bounds are
        // checked again further down.
        bool InOurText(int index) => index >= first && index <= last;

        // Common prefix and suffix first: in a long message almost all of the token stream is unchanged,
        // and we only want to diff the (usually small) middle rather than comparing every word with every
        // other word.
        var common = 0;
        while (common < old.Count && common < text.Count && old[common].Text == text[common].Text)
        {
            common++;
        }
        var trailing = 0;
        // The limit of count minus common stops the suffix from overlapping the prefix, for
        // example when a word is duplicated.
        while (trailing < old.Count - common && trailing < text.Count - common &&
               old[^(trailing + 1)].Text == text[^(trailing + 1)].Text)
        {
            trailing++;
        }

        var oldMiddle = old.GetRange(common, old.Count - trailing - common);
        var textMiddle = text.GetRange(common, text.Count - trailing - common);
        if (oldMiddle.Count > 400 || textMiddle.Count > 400)
        {
            // A rewrite of this size is not a series of word corrections, and the O(n·m) diff below would
            // be too costly on it.
            return null;
        }

        var changed = 0;
        var found = new List<Correction>();
        foreach (var (a, b, c, d) in Diff(oldMiddle, textMiddle))
        {
            // Hunk indices are relative to the middle slices; adding common maps them back to the
            // full token lists, since prefix and suffix share one offset.
            var i = a + common;
            var j = b + common;
            var k = c + common;
            var l = d + common;
            var oldCount = j - i;
            var newCount = l - k;

            // Only worth teaching when someone swaps up to four words for up to four others inside our text.
            // An insertion is reformatting, a removal is a deletion, and a longer hunk is a rewrite that
            // happens to share some words.
            if (oldCount == 0 || newCount == 0 || oldCount > 4 || newCount > 4 || !InOurText(i) || !InOurText(j - 1))
            {
                // Only tokens inside our span count toward the rewrite ratio; pure insertions add
                // nothing because oldCount is 0.
                changed += Enumerable.Range(i, oldCount).Count(InOurText);
                continue;
            }

            var oldStart = old[i].Start;
            var oldEnd = old[j - 1].End;
            var newStart = text[k].Start;
            var newEnd = text[l - 1].End;
            // A token can overlap the span without lying inside it; a partial word must not be cut
            // into the replaced span.
            if (oldStart < spanStart || oldEnd > spanEnd)
            {
                continue;
            }

            var inserted = current[newStart..newEnd];
            // Our span with this one hunk swapped in, so each correction carries its own context
            // whatever the other hunks did.
            var replacedSpan = spanText[..(oldStart - spanStart)] + inserted + spanText[(oldEnd - spanStart)..];
            if (CleanPair(baseline[oldStart..oldEnd], inserted) is ({ } heard, { } corrected))
            {
                found.Add(new Correction(heard, corrected, spanText, replacedSpan));
            }
        }

        // If more than half of our words were changed in ways that don't count as swaps, this is a rewrite.
        if (changed * 2 > last - first + 1)
        {
            return null;
        }
        if (found.Count == 0)
        {
            return [];
        }
        // Capped after the rewrite test, so a long run of valid swaps still yields the first five
        // in document order.
        return found.Take(MaxSuggestions).ToList();
    }

    /// <summary>
    /// A word-for-word pair, trimmed of transcript punctuation, or null if a correction is not really one.
    /// </summary>
    public static (string, string)? CleanPair(string heard, string corrected)
    {
        static string Trim(string s)
        {
            const string punctuation = ",;:!?\"'()[]{}“”‘’«»…";
            var a = 0;
            var b = s.Length;
            while (a < b && (punctuation.Contains(s[a]) || char.IsWhiteSpace(s[a])))
            {
                a++;
            }
            // A trailing period is stripped only at the end, so a leading dot as in ".NET" is
            // kept.
            while (b > a && (punctuation.Contains(s[b - 1]) || s[b - 1] == '.' || char.IsWhiteSpace(s[b - 1])))
            {
                b--;
            }
            return s[a..b];
        }

        heard = Trim(heard);
        corrected = Trim(corrected);
        if (heard.Length == 0 || corrected.Length == 0 || heard == corrected ||
            corrected.Length > 64 || !corrected.Any(char.IsLetter))
        {
            return null;
        }
        static string Letters(string s) => new([.. s.Where(char.IsLetterOrDigit)]);
        // Pairs that differ only in case-insensitive-looking punctuation or spacing, e.g. "dont"
        // versus "don't", give the same letters and are dropped; case still counts.
        return Letters(heard) == Letters(corrected) ? null : (heard, corrected);
    }

    private readonly record struct Token(string Text, int Start, int Length)
    {
        public int End => Start + Length;
    }

    private static List<Token> Tokens(string text)
    {
        // U+FFFC, the object replacement character that apps report for embedded objects, is
        // treated as a separator so it never sticks to a word.
        static bool IsSpace(char c) => char.IsWhiteSpace(c) || c == '\uFFFC';

        var tokens = new List<Token>();
        var i = 0;
        while (i < text.Length)
        {
            while (i < text.Length && IsSpace(text[i]))
            {
                i++;
            }
            var start = i;
            while (i < text.Length && !IsSpace(text[i]))
            {
                i++;
            }
            if (i > start)
            {
                tokens.Add(new Token(text[start..i], start, i - start));
            }
        }
        return tokens;
    }

    /// <summary>
    /// Which tokens of <paramref name="a"/> were replaced by ones from <paramref name="b"/>, as
    /// <c>(aStart, aEnd, bStart, bEnd)</c> hunks. A plain longest-common-subsequence edit script; the inputs
    /// are capped at a few hundred tokens by the caller, so the O(n·m) table is a few hundred kilobytes.
    /// </summary>
    private static List<(int AStart, int AEnd, int BStart, int BEnd)> Diff(List<Token> a, List<Token> b)
    {
        var n = a.Count;
        var m = b.Count;
        // Entry (i, j) holds the LCS length of a[i..] and b[j..]; the extra row and column stay
        // zero as the base case.
        var common = new int[n + 1, m + 1];
        for (var i = n - 1; i >= 0; i--)
        {
            for (var j = m - 1; j >= 0; j--)
            {
                common[i, j] = a[i].Text == b[j].Text
                    ? common[i + 1, j + 1] + 1
                    : Math.Max(common[i + 1, j], common[i, j + 1]);
            }
        }

        var hunks = new List<(int, int, int, int)>();
        int x = 0, y = 0;
        (int X, int Y)? start = null;
        void Close()
        {
            if (start is { } s)
            {
                hunks.Add((s.X, x, s.Y, y));
            }
            start = null;
        }

        while (x < n || y < m)
        {
            // Equal tokens are matched greedily; the table guarantees that this still stays on an
            // optimal path.
            if (x < n && y < m && a[x].Text == b[y].Text)
            {
                Close();
                x++;
                y++;
                continue;
            }
            start ??= (x, y);
            // Where both moves keep the same common length, b is advanced first; either is right: what
            // matters is the hunk they end up in.
            if (y < m && (x == n || common[x, y + 1] >= common[x + 1, y]))
            {
                y++;
            }
            else
            {
                x++;
            }
        }
        Close();
        return hunks;
    }

    /// <summary>
    /// Finds the pasted text inside the field. Besides the whole of it, it also looks for its last line on
    /// its own.
    /// </summary>
    public static (int Start, int Length)? Locate(string pasted, string value, int? cursor)
    {
        var needle = pasted.Trim();
        List<string> needles = [needle];
        if (needle.Split('\n') is { } lines &&
            lines[^1].Trim(' ', '\t') is { } tail && tail != needle &&
            // A tail of fewer than three words is too likely to recur in a message to say where the paste began.
            tail.Split(' ', StringSplitOptions.RemoveEmptyEntries).Length >= 3)
        {
            needles.Add(tail);
        }

        foreach (var match in needles)
        {
            if (match.Length == 0)
            {
                continue;
            }
            List<int> all = [];
            for (var from = 0; from < value.Length;)
            {
                var hit = value.IndexOf(match, from, StringComparison.Ordinal);
                if (hit < 0)
                {
                    break;
                }
                all.Add(hit);
                // Overlapping matches are skipped; Max(1, ...) guarantees progress even though
                // empty needles are filtered out above.
                from = hit + Math.Max(1, match.Length);
            }
            if (all.Count == 0)
            {
                continue;
            }

            if (cursor is not { } at)
            {
                // With no caret the last occurrence is used, on the assumption that the paste went
                // at the end.
                return (all[^1], match.Length);
            }
            // The paste is almost always the last thing typed before the user corrects it.
            return (all.MinBy(start => Math.Abs(start + match.Length - at)), match.Length);
        }
        return null;
    }

    private static string Normalize(string text) => text.Replace("\r\n", "\n").Replace('\r', '\n');

    // ---- UI Automation ----------------------------------------------------------------------------------

    private AutomationElement? FocusedElement()
    {
        try
        {
            // Only elements of the dictating process are accepted, so the watch never follows
            // focus into another app.
            return AutomationElement.FocusedElement is { } element &&
                   element.Current.ProcessId == _pid
                ? element
                : null;
        }
        catch (Exception)
        {
            return null;
        }
    }

    private bool IsFocused()
    {
        try
        {
            return AutomationElement.FocusedElement is { } element &&
                   _element is { } watched &&
                   Automation.Compare(element, watched);
        }
        catch (Exception)
        {
            return false;
        }
    }

    private static bool IsPassword(AutomationElement element)
    {
        try
        {
            return element.Current.IsPassword;
        }
        catch (Exception)
        {
            // If the flag can't be read, the field is treated as a password field and so is not
            // read.
            return true;
        }
    }

    private static string? Value(AutomationElement element)
    {
        try
        {
            if (element.TryGetCurrentPattern(TextPattern.Pattern, out var text))
            {
                // One character beyond the cap is requested so that an over-long field can be
                // recognized by its length.
                return Normalize(((TextPattern)text).DocumentRange.GetText(MaxFieldLength + 1));
            }
            if (element.TryGetCurrentPattern(ValuePattern.Pattern, out var value))
            {
                return Normalize(((ValuePattern)value).Current.Value);
            }
        }
        catch (Exception)
        {
            // The element went away mid-read.
        }
        return null;
    }

    /// <summary>The caret position, as a character offset. Null where the app will not say.</summary>
    private static int? Cursor(AutomationElement element)
    {
        try
        {
            if (!element.TryGetCurrentPattern(TextPattern.Pattern, out var value))
            {
                return null;
            }
            var text = (TextPattern)value;
            if (text.GetSelection() is not { Length: > 0 } selection)
            {
                return null;
            }
            var range = text.DocumentRange.Clone();
            range.MoveEndpointByRange(
                TextPatternRangeEndpoint.End,
                selection[0],
                TextPatternRangeEndpoint.Start);
            // Caret offset = length of the text from the start of the document to the start of the
            // selection, normalized the same way as the field value.
            return Normalize(range.GetText(MaxFieldLength + 1)).Length;
        }
        catch (Exception)
        {
            return null;
        }
    }
}

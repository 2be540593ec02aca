/*
 * Turns filter text into a three-valued predicate over AnalysisFilterItem. The constructor checks
 * limits and root display identifiers and lexes the text into tokens. Parse then runs a recursive
 * descent in which OR binds loosest, adjacent terms are joined by AND, and NOT or parentheses
 * apply to one term or group. Each leaf becomes a closure built by Field or by the bare-name
 * match, so evaluation only runs closures. While building them, the parser records in Needs which
 * item data the terms read and clears NamespaceOnly; both are complete only after Parse returns.
 */
using System.Globalization;

namespace LanteZo.Core.Analysis;

public sealed partial class AnalysisFilter
{
    private sealed class Parser
    {
        /// <summary>
        /// Tokens are filled once by Lex in the constructor; _zone maps date-only values to
        /// instants at local midnight.
        /// </summary>
        private readonly List<Token> _tokens = []; private readonly TimeZoneInfo _zone;
        private readonly StringComparison _case;
        /// <summary>
        /// _comparison enables the delta and change fields; _roots, when given, makes each root
        /// term resolve to one binding at parse time.
        /// </summary>
        private readonly bool _comparison; private readonly IReadOnlyList<RootBinding>? _roots;
        private readonly AnalysisRootScopeIndex? _rootScopes;
        private readonly System.Collections.Immutable.ImmutableDictionary<string, string>? _rootDisplayIds;
        /// <summary>
        /// _at is the index of the next unread token; _terms counts leaf terms across the whole
        /// filter for the 128-term limit.
        /// </summary>
        private readonly bool _allowDateOnly; private int _at, _terms;
        /// <summary>
        /// Needs collects flags from every field term; NamespaceOnly starts true and stays so only
        /// if every term is a root field.
        /// </summary>
        internal AnalysisFilterNeeds Needs; internal bool NamespaceOnly = true;

        public Parser(string text, TimeZoneInfo zone, bool sensitive, bool comparison, IReadOnlyList<RootBinding>? roots, AnalysisRootScopeIndex? rootScopes, bool allowDateOnly, IReadOnlyDictionary<string, string>? rootDisplayIds)
        {
            // The 8 KiB limit counts UTF-8 bytes, not characters, so non-ASCII text reaches it
            // sooner.
            if (System.Text.Encoding.UTF8.GetByteCount(text) > 8192) throw new FormatException("Filter exceeds 8 KiB.");
            _zone = zone;
            _case = sensitive ? StringComparison.Ordinal : StringComparison.OrdinalIgnoreCase;
            _comparison = comparison; _roots = roots;
            _rootScopes = rootScopes;
            if (rootDisplayIds is not null)
            {
                // Display identifiers are accepted only as a complete one-to-one map over at most
                // 32 roots. Each root needs a non-empty, well-formed display of at most 256 UTF-8
                // bytes, and no two roots may share a display.
                if (roots is null || roots.Count > 32 || rootDisplayIds.Count != roots.Count || roots.Any(root =>
                    !rootDisplayIds.TryGetValue(root.Id, out var display) || string.IsNullOrEmpty(display) ||
                    System.Text.Encoding.UTF8.GetByteCount(display) > 256 || !AnalysisPrivateInventoryStore.WellFormedText(display)) ||
                    rootDisplayIds.Values.Distinct(StringComparer.Ordinal).Count() != rootDisplayIds.Count)
                    throw new FormatException("Invalid captured root identifiers.");
                // An ordinal immutable copy is what root terms look up by root Id.
                _rootDisplayIds = System.Collections.Immutable.ImmutableDictionary.ToImmutableDictionary(rootDisplayIds, StringComparer.Ordinal);
            }
            _allowDateOnly = allowDateOnly;
            // Lexing here means quoting and escape errors surface before Parse is called.
            Lex(text);
        }

        public Func<AnalysisFilterItem, AnalysisTruth> Parse()
        {
            // An empty or all-whitespace filter matches every item.
            if (_tokens.Count == 0) return _ => AnalysisTruth.True;
            var result = Expression(0);
            // Leftover tokens, such as a stray closing parenthesis, are rejected rather than
            // ignored.
            if (_at != _tokens.Count) throw new FormatException("Unexpected filter token.");
            return result;
        }

        private void Lex(string value)
        {
            for (var i = 0; i < value.Length;)
            {
                var c = value[i]; if (char.IsWhiteSpace(c)) { i++; continue; }
                if (c == '"')
                {
                    var part = new System.Text.StringBuilder(); i++; var closed = false;
                    while (i < value.Length)
                    {
                        c = value[i++];
                        if (c == '"') { closed = true; break; }
                        if (c == '\\')
                        {
                            // Only a quote or a backslash may follow a backslash; any other
                            // escape, or a backslash at the very end, throws.
                            if (i >= value.Length || value[i] is not ('"' or '\\')) throw new FormatException("Only quote and backslash can be escaped.");
                            c = value[i++];
                        }
                        part.Append(c);
                    }
                    if (!closed) throw new FormatException("Unclosed quoted text.");
                    // Quoted tokens are marked so that quoted words such as OR or = are read as
                    // plain values, never as keywords.
                    _tokens.Add(new(part.ToString(), true)); continue;
                }
                if ("():=<>!".Contains(c))
                {
                    var op = c.ToString(); i++;
                    // !, < and > may take a trailing = to form !=, <= and >=; a colon, an equals
                    // sign or a parenthesis is always a single-character token.
                    if (i < value.Length && value[i] == '=' && c is '!' or '<' or '>') { op += "="; i++; }
                    _tokens.Add(new(op)); continue;
                }
                // A bare word ends at whitespace, a quote or any operator character, so name=foo
                // lexes as three tokens without spaces.
                var start = i++; while (i < value.Length && !char.IsWhiteSpace(value[i]) && !"():=<>!\"".Contains(value[i])) i++;
                _tokens.Add(new(value[start..i]));
            }
        }

        /// <summary>
        /// Only unquoted tokens can match, which is how keywords and operators are told apart from
        /// quoted text.
        /// </summary>
        private bool Is(string t) => _at < _tokens.Count && !_tokens[_at].Quoted && _tokens[_at].Value == t;
        /// <summary>
        /// Running out of tokens where one is required throws, as with a trailing operator in
        /// size&gt;.
        /// </summary>
        private Token Take() => _at < _tokens.Count ? _tokens[_at++] : throw new FormatException("Incomplete filter.");
        private bool Consume(string t) { if (Is(t)) { _at++; return true; } return false; }

        private Func<AnalysisFilterItem, AnalysisTruth> Expression(int depth)
        {
            var left = Conjunction(depth);
            // OR has the lowest precedence, so a OR b c parses as a OR (b AND c).
            while (Consume("OR")) { var a = left; var b = Conjunction(depth); left = i => Or(a(i), b(i)); }
            return left;
        }

        private Func<AnalysisFilterItem, AnalysisTruth> Conjunction(int depth)
        {
            var left = Unary(depth);
            // Adjacent terms are joined by AND, and an explicit AND token is optional; the loop
            // stops at the end, at a closing parenthesis or at OR.
            while (_at < _tokens.Count && !Is(")") && !Is("OR"))
            {
                Consume("AND"); var a = left; var b = Unary(depth); left = i => And(a(i), b(i));
            }
            return left;
        }

        private Func<AnalysisFilterItem, AnalysisTruth> Unary(int depth)
        {
            // depth rises by one for each nested group, so more than 16 nested groups throw.
            if (depth > 16) throw new FormatException("Filter grouping is too deep.");
            // NOT applies only to the next term or group, binding tighter than AND.
            var negate = Consume("NOT"); Func<AnalysisFilterItem, AnalysisTruth> inner;
            if (Consume("("))
            {
                inner = Expression(depth + 1); if (!Consume(")")) throw new FormatException("Unclosed filter group.");
            }
            else
            {
                // Only leaf terms count toward the 128 limit; groups and keywords do not.
                if (++_terms > 128) throw new FormatException("Too many filter terms.");
                // An unquoted keyword or operator cannot start a term.
                var field = Take(); if (!field.Quoted && field is { Value: "AND" or "OR" or "NOT" or ")" or "=" or ":" or "<" or ">" or "!" }) throw new FormatException("Expected a filter term.");
                if (_at < _tokens.Count && !_tokens[_at].Quoted && _tokens[_at].Value is "=" or ":" or "<" or ">" or "<=" or ">=" or "!=")
                {
                    var op = Take().Value; var rawValue = Take();
                    if (!rawValue.Quoted && rawValue is { Value: "AND" or "OR" or "NOT" or "(" or ")" or "=" or ":" or "<" or ">" or "!" }) throw new FormatException("Expected a field value.");
                    var value = rawValue.Value;
                    // The lexer splits an unquoted timestamp at every colon, so for the two date
                    // fields each following colon and its next token are glued back. For example,
                    // the pieces of T10:30:00Z rejoin into one value.
                    if (field.Value is "modified" or "modified-before" && !rawValue.Quoted) while (Consume(":")) value += ":" + Take().Value;
                    inner = Field(field.Value, op, value);
                }
                else
                {
                    // A bare word reads the node name, so the filter is no longer namespace-only.
                    NamespaceOnly = false;
                    // A bare word is a substring test on the node name under the chosen case rule;
                    // it gives Unknown when the name has no lossless text.
                    inner = i => AnalysisRawNames.HasLosslessText(i.Node) ? AnalysisFilter.Truth(i.Node.Name.Contains(field.Value, _case)) : AnalysisTruth.Unknown;
                }
            }
            // NOT keeps Unknown as Unknown.
            return negate ? i => AnalysisFilter.Not(inner(i)) : inner;
        }

        private Func<AnalysisFilterItem, AnalysisTruth> Field(string field, string op, string value)
        {
            // Any field other than root clears NamespaceOnly.
            NamespaceOnly &= field == "root";
            // Fields such as name, ext, type, sparse, change and delta add no need flag.
            Needs |= field switch { "size" or "modified" or "modified-before" => AnalysisFilterNeeds.Object, "allocated" => AnalysisFilterNeeds.Allocation, "state" => AnalysisFilterNeeds.State, "path" => AnalysisFilterNeeds.Path, "root" => AnalysisFilterNeeds.Roots, _ => AnalysisFilterNeeds.None };
            if (field is "size" or "allocated" or "delta")
            {
                // Byte fields take only =, !=, <, <=, > or >=.
                if (op == ":") throw new FormatException("Byte fields require a comparison operator.");
                var negative = value.StartsWith('-');
                if (negative && field != "delta") throw new FormatException("A byte length cannot be negative.");
                // The sign is stripped before ParseBytes, which accepts only unsigned digits; a +
                // prefix is allowed only for delta.
                var bytes = ParseBytes(negative ? value[1..] : value.StartsWith('+') && field == "delta" ? value[1..] : value);
                if (field == "delta")
                {
                    if (!_comparison) throw new FormatException("Delta requires a comparison.");
                    var limit = new AnalysisDelta(negative, bytes);
                    return item =>
                    {
                        // An exact delta is preferred. Otherwise the signed Int128 delta becomes
                        // sign and magnitude, with Int128.MinValue handled apart because it cannot
                        // be negated within Int128; its magnitude becomes Int128.MaxValue + 1.
                        var delta = item.ExactDelta ?? (item.Delta is not { } q ? (AnalysisDelta?)null : q == Int128.MinValue ? new AnalysisDelta(true, (UInt128)Int128.MaxValue + 1) : new AnalysisDelta(q < 0, (UInt128)(q < 0 ? -q : q)));
                        // An item with no delta gives Unknown.
                        return delta is null ? AnalysisTruth.Unknown : AnalysisFilter.Truth(Compare(delta.Value.CompareTo(limit), op));
                    };
                }
                // allocated reads the allocation measurement and size reads the logical length. A
                // missing object falls back to a Missing measurement, and a measurement that is
                // not known yields Unknown rather than False.
                return item => { var measurement = field == "allocated" ? item.Allocation : item.Object?.LogicalLength ?? AnalysisMeasurement.Missing(MeasurementState.Unsupported); return measurement.IsKnown ? AnalysisFilter.Truth(Compare(measurement.Value.Value.CompareTo(bytes), op)) : AnalysisTruth.Unknown; };
            }
            if (field is "modified" or "modified-before")
            {
                if (field == "modified-before")
                {
                    // modified-before D is written with : or = and is rewritten to modified<D.
                    if (op is not (":" or "=")) throw new FormatException("modified-before uses colon or equals.");
                    op = "<";
                }
                // After that rewrite, a colon on modified is still rejected.
                if (op == ":") throw new FormatException("Dates require a comparison operator.");
                // Only the exact yyyy-MM-dd form counts as a date; anything else must be a
                // timestamp.
                bool isDate = DateOnly.TryParseExact(value, "yyyy-MM-dd", CultureInfo.InvariantCulture, DateTimeStyles.None, out var date);
                DateTimeOffset instant; if (isDate)
                {
                    if (!_allowDateOnly) throw new FormatException("The captured timezone is unavailable here. Use a timestamp with an explicit offset.");
                    // A date names a whole local day in _zone. < and >= use that day's midnight,
                    // while > and <= use the next midnight, so modified>D means from the start of
                    // the following day.
                    var zoned = date.ToDateTime(TimeOnly.MinValue); if (op is ">" or "<=") zoned = zoned.AddDays(1);
                    // A midnight skipped or repeated by a clock change cannot be mapped to one
                    // instant, so it is rejected.
                    if (_zone.IsAmbiguousTime(zoned) || _zone.IsInvalidTime(zoned)) throw new FormatException("Date boundary needs an explicit offset.");
                    instant = new(TimeZoneInfo.ConvertTimeToUtc(zoned, _zone));
                }
                else { var split = value.IndexOf('T'); if (split < 0 || (!value.EndsWith('Z') && !value[(split + 1)..].Contains('+') && !value[(split + 1)..].Contains('-')) || !DateTimeOffset.TryParse(value, CultureInfo.InvariantCulture, DateTimeStyles.None, out instant)) throw new FormatException("Use an ISO date or timestamp with an explicit offset."); }
                // Once the boundary has moved to the next midnight, > becomes >= and <= becomes <.
                // So modified<=D keeps items whose time ends before the day after D starts.
                var comparisonOp = isDate ? op switch { ">" => ">=", "<=" => "<", _ => op } : op;
                DateTimeOffset? end = null;
                // = and != on a date test the half-open interval from that day's midnight to the
                // next one.
                if (isDate && op is "=" or "!=")
                {
                    var next = date.AddDays(1).ToDateTime(TimeOnly.MinValue);
                    if (_zone.IsAmbiguousTime(next) || _zone.IsInvalidTime(next)) throw new FormatException("Date boundary needs an explicit offset.");
                    end = new DateTimeOffset(TimeZoneInfo.ConvertTimeToUtc(next, _zone));
                }
                // Thresholds are passed as UTC ticks, so DateInterval compares plain numbers.
                return i => DateInterval(i.Object, comparisonOp, instant.UtcTicks, end?.UtcTicks);
            }
            if (field is "sparse" or "compressed" or "cloud")
            {
                // bool.TryParse accepts true or false in any letter case.
                if (op is not (":" or "=") || !bool.TryParse(value, out var wanted)) throw new FormatException("Boolean fields use :true or :false.");
                // A node that does not report the flag gives Unknown.
                return i => (field == "sparse" ? i.Node.Sparse : field == "compressed" ? i.Node.Compressed : i.Node.Cloud) is { } b ? AnalysisFilter.Truth(b == wanted) : AnalysisTruth.Unknown;
            }
            // change exists only in comparison mode and must be one of the listed kinds.
            if (field == "change" && (!_comparison || value is not ("added" or "moved" or "removed" or "growing" or "unknown" or "shrinking" or "unchanged" or "attribution" or "replaced" or "metadata-changed" or "previously-unknown"))) throw new FormatException("Invalid comparison change.");
            // change:unknown also matches previously-unknown; an item without a change gives
            // Unknown.
            if (field == "change") { EnumOperator(op); return i => i.Change is null ? AnalysisTruth.Unknown : AnalysisFilter.Truth(i.Change == value || (value == "unknown" && i.Change == "previously-unknown")); }
            if (field == "state")
            {
                EnumOperator(op);
                if (value is not ("known" or "stale" or "unknown" or "pending" or "failed" or "excluded" or "unreadable")) throw new FormatException("Unknown measurement state.");
                return i =>
                {
                    // The active state wins, then the object's logical length state; with neither,
                    // the state counts as Unsupported.
                    var state = i.ActiveState ?? i.Object?.LogicalLength.State ?? MeasurementState.Unsupported;
                    // stale and unreadable read their own flags rather than the state. unknown
                    // covers Unsupported and Changed, and the last arm is excluded.
                    var result = value switch { "stale" => i.Stale, "unreadable" => i.Unreadable, "known" => state == MeasurementState.Known, "unknown" => state is MeasurementState.Unsupported or MeasurementState.Changed, "pending" => state == MeasurementState.Pending, "failed" => state == MeasurementState.Failed, _ => state == MeasurementState.Excluded };
                    return AnalysisFilter.Truth(result);
                };
            }
            if (field is not ("name" or "path" or "ext" or "type" or "root")) throw new FormatException("Unknown filter field.");
            if (op is not (":" or "=" or "!=")) throw new FormatException("Text fields use colon, equals or not-equals.");
            // .txt and txt name the same extension.
            if (field == "ext") value = value.StartsWith('.') ? value[1..] : value;
            if (field == "root" && _roots is not null)
            {
                // A root term matches a root's display identifier exactly (or its Id when there is
                // no display map), or its label under the case rule. Take(2) is enough to tell one
                // match from several.
                var matches = _roots.Where(r => (_rootDisplayIds?.GetValueOrDefault(r.Id) ?? r.Id).Equals(value, StringComparison.Ordinal) ||
                    r.Label.Equals(value, _case)).DistinctBy(r => r.Id).Take(2).ToArray();
                // Zero or several matches throw, so each root term binds to exactly one root.
                if (matches.Length != 1) throw new FormatException("Choose an unambiguous root ID or label.");
                value = matches[0].Id; var binding = matches[0]; var rootId = value;
                return item =>
                {
                    // Membership comes from the item's own query first, then the scope index, then
                    // the binding. A scoped root entry compares the node's RootId, an excluded
                    // private state never matches, and anything else is Unknown.
                    AnalysisTruth matched;
                    if (item.RootMembership is { } query) matched = query.IsMember(rootId);
                    else if (_rootScopes is { } scopes) matched = scopes.IsMember(rootId, item.Node);
                    else
                        matched = binding.Disposition == AnalysisRootDisposition.ScopedRootEntry
                            ? AnalysisFilter.Truth(item.Node.RootId == rootId)
                            : binding.Disposition == AnalysisRootDisposition.ExcludedPrivateState
                                ? AnalysisTruth.False
                                : AnalysisTruth.Unknown;
                    // : and = both test membership; != negates it and keeps Unknown.
                    return op == "!=" ? AnalysisFilter.Not(matched) : matched;
                };
            }
            return item =>
            {
                // Text that may not be lossless gives Unknown; for path, the item's own
                // availability flag is used when it is set.
                if (field == "path" && !(item.RelativePathTextAvailable ?? AnalysisRawNames.HasLosslessText(item.Node)) ||
                    field is "name" or "ext" or "type" && !AnalysisRawNames.HasLosslessText(item.Node)) return AnalysisTruth.Unknown;
                var actual = field switch { "name" => item.Node.Name, "path" => item.RelativePath, "root" => item.Node.RootId, "ext" => AnalysisNames.Extension(item.Node.Name), _ => AnalysisClassification.Family(item.Node.Name) };
                // A type value that names no known family is compared against the extension
                // instead, acting like an ext equality.
                if (field == "type" && !AnalysisClassification.Families.Contains(value, StringComparer.OrdinalIgnoreCase)) actual = AnalysisNames.Extension(item.Node.Name);
                // : is a substring test for name, path and ext but equality for type and root; !=
                // is negated equality.
                var matches = op == ":" && field is not ("type" or "root") ? actual.Contains(value, _case) : op == "!=" ? !actual.Equals(value, _case) : actual.Equals(value, _case);
                return AnalysisFilter.Truth(matches);
            };
        }

        private static AnalysisTruth DateInterval(AnalysisObject? obj, string op, long threshold, long? rangeEnd)
        {
            // The modified time is a tick interval starting at ModifiedUtc and lasting
            // ModifiedPrecisionTicks. No time, zero precision or an end past long.MaxValue gives
            // Unknown.
            if (obj?.ModifiedUtc is not { } modified || obj.ModifiedPrecisionTicks == 0 || obj.ModifiedPrecisionTicks > (ulong)(long.MaxValue - modified.UtcTicks)) return AnalysisTruth.Unknown;
            var start = modified.UtcTicks; var end = checked(start + (long)obj.ModifiedPrecisionTicks);
            // For a day range, the result is True when the whole interval lies in [threshold,
            // finish), False when it lies wholly outside, and Unknown otherwise.
            if (rangeEnd is { } finish) { var inside = start >= threshold && end <= finish ? AnalysisTruth.True : end <= threshold || start >= finish ? AnalysisTruth.False : AnalysisTruth.Unknown; return op == "!=" ? AnalysisFilter.Not(inside) : inside; }
            // Each operator is True only when the whole interval satisfies it and False only when
            // none of it does. For example, with a 2-second precision starting 1 second before the
            // threshold, < and >= both give Unknown. = can be True only for one-tick precision.
            return op switch
            {
                "<" => end <= threshold ? AnalysisTruth.True : start >= threshold ? AnalysisTruth.False : AnalysisTruth.Unknown,
                ">=" => start >= threshold ? AnalysisTruth.True : end <= threshold ? AnalysisTruth.False : AnalysisTruth.Unknown,
                ">" => start > threshold ? AnalysisTruth.True : end <= threshold + 1 ? AnalysisTruth.False : AnalysisTruth.Unknown,
                "<=" => end <= threshold + 1 ? AnalysisTruth.True : start > threshold ? AnalysisTruth.False : AnalysisTruth.Unknown,
                "=" => start == threshold && end == start + 1 ? AnalysisTruth.True : threshold < start || threshold >= end ? AnalysisTruth.False : AnalysisTruth.Unknown,
                "!=" => AnalysisFilter.Not(DateInterval(obj, "=", threshold, null)),
                _ => throw new FormatException("Unsupported date comparison."),
            };
        }

        /// <summary>
        /// change and state take : or =, with the same meaning.
        /// </summary>
        private static void EnumOperator(string op)
        { if (op is not (":" or "=")) throw new FormatException("Enum fields use colon or equals."); }

        /// <summary>
        /// order is a CompareTo result, so only its sign matters.
        /// </summary>
        private static bool Compare(int order, string op) => op switch
        { "=" => order == 0, "!=" => order != 0, "<" => order < 0, "<=" => order <= 0, ">" => order > 0, ">=" => order >= 0, _ => throw new FormatException("Unsupported comparison operator.") };

        /// <summary>
        /// Quoted marks tokens from quoted text, which Is never treats as keywords or operators.
        /// </summary>
        private sealed record Token(string Value, bool Quoted = false);
    }
}

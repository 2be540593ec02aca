using LanteZo.Core.State;

namespace LanteZo.App.Controls;

/// <summary>
/// The column profiles the file lists choose from (tabs keep the index of theirs). An
/// administrator session keeps only the columns that read file-system metadata: columns that
/// open files to read their contents are left out there, and named in <see cref="Omitted"/>.
/// </summary>
internal sealed class ColumnProfileSet
{
    /// <summary>Columns whose values come from reading each file's contents.</summary>
    private static readonly HashSet<string> ContentFields = new(StringComparer.Ordinal) { "version", "dimensions", "verified" };

    private readonly List<ColumnProfile> _profiles;

    internal ColumnProfileSet(IEnumerable<ColumnProfile> profiles, string[]? omitted = null)
    {
        _profiles = profiles.Select(Copy).ToList();
        // A list never stands without a profile: the plain details profile (name, size, modified) stands in.
        if (_profiles.Count == 0)
            _profiles.Add(new ColumnProfile { Columns = [new ColumnSetting { Width = 200 }, new ColumnSetting { Field = "size", Width = 110 }, new ColumnSetting { Field = "modified", Width = 150 }] });
        Omitted = omitted;
    }

    internal IReadOnlyList<ColumnProfile> Profiles => _profiles;

    /// <summary>The titles of the columns left out because they read file contents; null when none was.</summary>
    internal string[]? Omitted { get; }

    /// <summary>Copies of the profiles, as the settings file and a workspace transfer keep them.</summary>
    internal IEnumerable<ColumnProfile> ToSettings() => _profiles.Select(Copy);

    /// <summary>The profiles as an administrator session shows them: without content-reading columns.</summary>
    internal static ColumnProfileSet ForElevatedSession(IEnumerable<ColumnProfile> profiles)
    {
        var omitted = new SortedSet<string>(StringComparer.Ordinal);
        var kept = profiles.Select(profile =>
        {
            var columns = profile.Columns.Where(column =>
            {
                if (!ContentFields.Contains(column.Field)) return true;
                omitted.Add(column.Field);
                return false;
            }).ToList();
            // A profile left with no column keeps the name column.
            if (columns.Count == 0) columns.Add(new ColumnSetting());
            return new ColumnProfile { Name = profile.Name, Columns = columns };
        }).ToList();
        return new ColumnProfileSet(kept, omitted.Count == 0 ? null : omitted.ToArray());
    }

    private static ColumnProfile Copy(ColumnProfile profile) => new()
    {
        Name = profile.Name,
        Columns = profile.Columns.Select(c => new ColumnSetting { Field = c.Field, Width = c.Width, Visible = c.Visible }).ToList(),
    };
}

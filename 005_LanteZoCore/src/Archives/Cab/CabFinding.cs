/*
 * Carries one refusal found in a cabinet: the rule it breaks and, where the check can point at
 * one, the folder and file index, with -1 standing for none. ClassifyHeader and ClassifyBlocks
 * return it, and ExplainRefusal turns it into a CabRefusalExplanation by adding the text for its
 * rule. Two findings are equal only when rule, folder and file all match, and the hash mixes the
 * same three values, so equal findings always hash alike.
 */
using System;
using System.Collections.Generic;
using System.Text;

namespace LanteZo.Core.Archives.Cab;
internal readonly struct CabFinding : IEquatable<CabFinding>
{
    /// <summary>
    /// Folder and File default to -1, so a refusal about the whole header can be built from the
    /// rule alone.
    /// </summary>
    public CabFinding(CabRefusal Rule, int Folder = -1, int File = -1)
    {
        this.Rule = Rule;
        this.Folder = Folder;
        this.File = File;
    }

    public CabRefusal Rule { get; init; }

    public int Folder { get; init; }

    public int File { get; init; }



    public override string ToString()
    {
        StringBuilder builder = new StringBuilder();
        builder.Append("CabFinding");
        builder.Append(" { ");
        // PrintMembers always returns true, so a space always comes before the closing brace, as
        // in "CabFinding { Rule = SetMember, Folder = -1, File = -1 }".
        if (PrintMembers(builder))
        {
            builder.Append(' ');
        }
        builder.Append('}');
        return builder.ToString();
    }

    private bool PrintMembers(StringBuilder builder)
    {
        builder.Append("Rule = ");
        builder.Append(Rule.ToString());
        builder.Append(", Folder = ");
        builder.Append(Folder.ToString());
        builder.Append(", File = ");
        builder.Append(File.ToString());
        return true;
    }

    public static bool operator !=(CabFinding left, CabFinding right) => !(left == right);

    public static bool operator ==(CabFinding left, CabFinding right) => left.Equals(right);

    public override int GetHashCode()
    {
        // Each step multiplies the running hash by -1521134295 and adds the next member's hash;
        // overflow wraps silently in the default unchecked context.
        return (((EqualityComparer<CabRefusal>.Default.GetHashCode(Rule) * -1521134295) + EqualityComparer<int>.Default.GetHashCode(Folder)) * -1521134295) + EqualityComparer<int>.Default.GetHashCode(File);
    }

    public override bool Equals(object? obj)
    {
        return obj is CabFinding other && Equals(other);
    }

    public bool Equals(CabFinding other)
    {
        return EqualityComparer<CabRefusal>.Default.Equals(Rule, other.Rule)
            && EqualityComparer<int>.Default.Equals(Folder, other.Folder)
            && EqualityComparer<int>.Default.Equals(File, other.File);
    }

    public void Deconstruct(out CabRefusal Rule, out int Folder, out int File)
    {
        Rule = this.Rule;
        Folder = this.Folder;
        File = this.File;
    }
}

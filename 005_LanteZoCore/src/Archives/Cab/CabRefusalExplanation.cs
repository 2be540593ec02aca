/*
 * Pairs a cabinet refusal with the text shown to the user for it. ExplainRefusal builds one from a
 * CabFinding's rule, folder and file, plus the rule's text with a hint about F5 appended.
 * Equality, hashing and deconstruction cover all four values, text included, and the text is
 * compared char for char by the default string comparer, so two explanations that differ only in
 * wording are not equal.
 */
using System;
using System.Collections.Generic;
using System.Text;

namespace LanteZo.Core.Archives.Cab;
internal readonly struct CabRefusalExplanation : IEquatable<CabRefusalExplanation>
{
    /// <summary>
    /// Unlike CabFinding, no parameter has a default, so every caller states the folder and file,
    /// passing -1 where none applies.
    /// </summary>
    public CabRefusalExplanation(CabRefusal Rule, int Folder, int File, string Text)
    {
        this.Rule = Rule;
        this.Folder = Folder;
        this.File = File;
        this.Text = Text;
    }

    public CabRefusal Rule { get; init; }

    public int Folder { get; init; }

    public int File { get; init; }

    public string Text { get; init; }



    public override string ToString()
    {
        StringBuilder builder = new StringBuilder();
        builder.Append("CabRefusalExplanation");
        builder.Append(" { ");
        // PrintMembers always returns true, so the result always ends with a space and a closing
        // brace, as in "CabRefusalExplanation { Rule = TrailingData, Folder = -1, File = -1, Text
        // = ... }".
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
        builder.Append(", Text = ");
        builder.Append(Text);
        return true;
    }

    public static bool operator !=(CabRefusalExplanation left, CabRefusalExplanation right) => !(left == right);

    public static bool operator ==(CabRefusalExplanation left, CabRefusalExplanation right) => left.Equals(right);

    public override int GetHashCode()
    {
        // The same multiply-and-add chain as in CabFinding, one step longer for Text; a null Text
        // hashes to 0 under the default comparer rather than throwing.
        return (((((EqualityComparer<CabRefusal>.Default.GetHashCode(Rule) * -1521134295) + EqualityComparer<int>.Default.GetHashCode(Folder)) * -1521134295) + EqualityComparer<int>.Default.GetHashCode(File)) * -1521134295) + EqualityComparer<string>.Default.GetHashCode(Text);
    }

    public override bool Equals(object? obj)
    {
        return obj is CabRefusalExplanation other && Equals(other);
    }

    public bool Equals(CabRefusalExplanation other)
    {
        return EqualityComparer<CabRefusal>.Default.Equals(Rule, other.Rule)
            && EqualityComparer<int>.Default.Equals(Folder, other.Folder)
            && EqualityComparer<int>.Default.Equals(File, other.File)
            && EqualityComparer<string>.Default.Equals(Text, other.Text);
    }

    public void Deconstruct(out CabRefusal Rule, out int Folder, out int File, out string Text)
    {
        Rule = this.Rule;
        Folder = this.Folder;
        File = this.File;
        Text = this.Text;
    }
}

/*
 * Pairs a status's display text with its tone, and prints as the text alone.
 */
namespace NetDoctor.Presentation.ViewModels;

/// <summary>A status reduced to the words a front end can say and the colour it can show.</summary>
/// <remarks>
/// The tone is the same value a terminal maps to ANSI, so a graphical front end colouring a block
/// can never score it differently from the console report.
/// </remarks>
public sealed record StatusLabel(string Text, Tone Tone)
{
    public override string ToString() => this.Text;
}

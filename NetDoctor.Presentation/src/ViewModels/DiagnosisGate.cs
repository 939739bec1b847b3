/*
 * The rest of DiagnosisGate (declared beside the gaming page): whether any page holds the gate.
 */
namespace NetDoctor.Presentation.ViewModels;

public sealed partial class DiagnosisGate
{
    /// <summary>True while a scenario holds the gate; Current's setter raises it.</summary>
    public bool IsBusy => Current is not null;
}

using NetDoctor.Contracts;

namespace NetDoctor.Tests;

public class ContractsTests
{
    [Fact]
    public void BareRequestAsksForTheGeneralScenarioOverAutomaticRouting()
    {
        var request = new DiagnosticRequest();

        Assert.Equal(DiagnosticScenario.General, request.Scenario);
        Assert.Same(AdapterSelection.Automatic, request.Adapter);
    }
}

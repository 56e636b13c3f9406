using System;
using System.IO;
using System.Threading;
using MelvaTix.WordAddIn.Contract;
using MelvaTix.WordAddIn.Engine;
using Xunit;

public class EngineTests : IDisposable
{
    private readonly string dir = Path.Combine(Path.GetTempPath(), "enginetests-" + Guid.NewGuid().ToString("N"));

    public EngineTests() { Directory.CreateDirectory(dir); }

    public void Dispose()
    {
        try { Directory.Delete(dir, true); } catch (Exception) { }
    }

    private string Model(string name, string text)
    {
        string path = Path.Combine(dir, name);
        File.WriteAllText(path, text);
        return path;
    }

    private static CalculationOutcome Run(CancellationToken cancel, params CalculationRequest[] requests)
    {
        return new EngineBatch().Run(requests, cancel);
    }

    [Fact]
    public void ACancelledRunSaysCancelled()
    {
        TestEngine.Register();
        using (CancellationTokenSource cancel = new CancellationTokenSource())
        {
            cancel.CancelAfter(20);
            CalculationOutcome outcome = Run(cancel.Token, new CalculationRequest("a", Model("beam.mdl", "span 6 m")));

            Assert.True(outcome.Cancelled);
            Assert.Empty(outcome.Runs);
        }
    }

    [Fact]
    public void OnlyAReadResultWithBlocksIsUsable()
    {
        BatchResult empty = new BatchResult();
        BatchResult one = new BatchResult();
        one.Blocks.Add(new BatchResultBlock { Id = "a" });

        Assert.False(PartialResult.Usable(new BatchRunOutcome()));
        Assert.False(PartialResult.Usable(new BatchRunOutcome { Result = empty }));
        Assert.True(PartialResult.Usable(new BatchRunOutcome { Result = one }));
    }
}

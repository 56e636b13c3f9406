using System;
using System.IO;
using System.Linq;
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
    public void OneRunCalculatesEachModelAndReportsTheEmptyOneAsFailed()
    {
        TestEngine.Register();
        string good = Model("beam.mdl", "span 6 m\nload 4 kN/m\n");

        CalculationOutcome outcome = Run(CancellationToken.None,
            new CalculationRequest("a", good), new CalculationRequest("b", Model("empty.mdl", " \n")));

        CalculatedRun run = Assert.Single(outcome.Runs);
        Assert.Null(run.Failure);
        Assert.Equal("2.4.0", run.Run.Result.EngineVersion);
        BatchResultBlock ok = run.Run.Result.Blocks.Single(b => b.Id == "a");
        Assert.True(ok.IsOk);
        Assert.True(File.Exists(Path.Combine(run.Run.OutDir, ok.DocxFileName)));
        Assert.Equal(ModelHash.TryCompute(good), ok.Hash);
        BatchResultBlock failed = run.Run.Result.Blocks.Single(b => b.Id == "b");
        Assert.False(failed.IsOk);
        Assert.False(string.IsNullOrWhiteSpace(failed.Message));
    }

    [Fact]
    public void AModelWithoutAnEngineIsUnresolved()
    {
        TestEngine.Register();
        CalculationOutcome outcome = Run(CancellationToken.None, new CalculationRequest("a", Model("beam.txt", "span 6 m")));

        Assert.Equal("a", Assert.Single(outcome.Unresolved).Id);
        Assert.Empty(outcome.Runs);
    }

    [Fact]
    public void AnEngineBelowTheMinimumIsIncapable()
    {
        TestEngine.Register("1.5");
        try
        {
            CalculationOutcome outcome = Run(CancellationToken.None, new CalculationRequest("a", Model("beam.mdl", "span 6 m")));

            IncapableCalculation incapable = Assert.Single(outcome.Incapable);
            Assert.Equal(new[] { "a", "Frame", "1.5", "2.0" },
                new[] { incapable.Request.Id, incapable.Product, incapable.Version, incapable.Minimum });
            Assert.Empty(outcome.Runs);
        }
        finally
        {
            TestEngine.Register();
        }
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

    [Fact]
    public void RelativeModelPathsResolveBack()
    {
        string document = Path.Combine(dir, "reports", "report.docx");
        string inside = Path.Combine(dir, "reports", "models", "a.mdl");
        string beside = Path.Combine(dir, "other", "b.mdl");

        Assert.Equal(Path.Combine("models", "a.mdl"), ModelPath.MakeRelative(document, inside));
        Assert.Equal(Path.Combine("..", "other", "b.mdl"), ModelPath.MakeRelative(document, beside));
        Assert.Equal(inside, ModelPath.Resolve(document, ModelPath.MakeRelative(document, inside)));
        Assert.Equal(beside, ModelPath.Resolve(document, ModelPath.MakeRelative(document, beside)));
        Assert.Null(ModelPath.MakeRelative("", inside));
        Assert.Null(ModelPath.Resolve(document, ""));
    }
}

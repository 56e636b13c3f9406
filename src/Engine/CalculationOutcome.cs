using System.Collections.Generic;
using MelvaTix.WordAddIn.Contract;

namespace MelvaTix.WordAddIn.Engine
{
    /// <summary>
    /// What became of a set of requests: the runs made, and the requests no engine could take.
    /// </summary>
    public class CalculationOutcome
    {
        public CalculationOutcome()
        {
            Runs = new List<CalculatedRun>();
            Unresolved = new List<CalculationRequest>();
            Incapable = new List<IncapableCalculation>();
        }

        public bool Cancelled { get; internal set; }
        public IList<CalculatedRun> Runs { get; private set; }
        /// <summary>Requests whose product has no installed engine.</summary>
        public IList<CalculationRequest> Unresolved { get; private set; }
        public IList<IncapableCalculation> Incapable { get; private set; }
    }

    /// <summary>
    /// One engine program's run over its share of the requests. Failure is null when it went well.
    /// </summary>
    public class CalculatedRun
    {
        public IList<CalculationRequest> Requests { get; internal set; }
        public BatchRunOutcome Run { get; internal set; }
        public string Failure { get; internal set; }
    }

    /// <summary>
    /// The run's output folder and the result read from it (null when none could be read).
    /// </summary>
    public class BatchRunOutcome
    {
        public string OutDir { get; internal set; }
        public BatchResult Result { get; internal set; }
    }

    /// <summary>
    /// A request whose engine is installed but older than the first version that makes batch reports.
    /// </summary>
    public class IncapableCalculation
    {
        public CalculationRequest Request { get; internal set; }
        public string Product { get; internal set; }
        public string Version { get; internal set; }
        public string Minimum { get; internal set; }
    }
}

using System.Collections.Generic;

namespace MelvaTix.WordAddIn.Contract
{
    /// <summary>
    /// What the engine wrote to result.xml after a batch.
    /// </summary>
    public class BatchResult
    {
        public BatchResult() { Blocks = new List<BatchResultBlock>(); }

        public string EngineVersion { get; set; }
        public IList<BatchResultBlock> Blocks { get; private set; }
    }
}

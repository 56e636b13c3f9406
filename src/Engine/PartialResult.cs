namespace MelvaTix.WordAddIn.Engine
{
    public static class PartialResult
    {
        /// <summary>
        /// A failed run's result can still be applied block by block when it was read and holds
        /// at least one block: each block says for itself whether it is ok.
        /// </summary>
        public static bool Usable(BatchRunOutcome run)
        {
            return run != null && run.Result != null && run.Result.Blocks.Count > 0;
        }
    }
}

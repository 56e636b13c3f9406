namespace MelvaTix.WordAddIn.Contract
{
    /// <summary>
    /// The engine's answer for one request of a batch.
    /// </summary>
    public class BatchResultBlock
    {
        public string Id { get; set; }
        public bool IsOk { get; set; }
        public string Message { get; set; }
        public string DocxFileName { get; set; }
        public string Hash { get; set; }
        public string ModelUtc { get; set; }
    }
}

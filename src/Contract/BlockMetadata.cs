namespace MelvaTix.WordAddIn.Contract
{
    /// <summary>
    /// The record kept for one inserted block in the document's custom XML part.
    /// </summary>
    public class BlockMetadata
    {
        public string Id { get; set; }
        public string Product { get; set; }
        public string Model { get; set; }
        public string RelativeModel { get; set; }
        public string ModelUtc { get; set; }
        public string Hash { get; set; }
        public string EngineVersion { get; set; }
        public string InsertedUtc { get; set; }
    }
}

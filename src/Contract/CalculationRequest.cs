namespace MelvaTix.WordAddIn.Contract
{
    /// <summary>
    /// One model to calculate, under the id its result comes back with.
    /// </summary>
    public class CalculationRequest
    {
        public CalculationRequest(string id, string modelPath)
        {
            Id = id;
            ModelPath = modelPath;
        }

        public string Id { get; private set; }
        public string ModelPath { get; private set; }
    }
}

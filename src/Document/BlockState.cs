using System.Collections.Generic;
using MelvaTix.WordAddIn.Contract;

namespace MelvaTix.WordAddIn.Document
{
    public enum BlockCondition { Current, Stale, MissingModel, BrokenBlock, Orphaned }

    /// <summary>A control's id with the record it pairs with (null when none could be read).</summary>
    public class PairedBlock
    {
        public string Id { get; internal set; }
        public BlockMetadata Metadata { get; internal set; }
    }

    /// <summary>
    /// ResolvedPath is the model found for the block, null unless Current or Stale.
    /// Description is what the pane's tool tip shows.
    /// </summary>
    public class BlockStatus
    {
        public BlockCondition Condition { get; internal set; }
        public string ResolvedPath { get; internal set; }
        public string Description { get; internal set; }
    }

    /// <summary>What did not pair: ids of controls without a record, and records without a control.</summary>
    public class PairingResult
    {
        public IList<string> ControlsWithoutMetadata { get; internal set; }
        public IList<BlockMetadata> MetadataWithoutControls { get; internal set; }
    }
}

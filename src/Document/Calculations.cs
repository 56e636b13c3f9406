/*
 * Holds the results that calculation work hands back to the document code: a count of updated
 * blocks with the problems met, or the document path, the problems, the blocks keyed by id, the
 * calculated runs and whether the work was cancelled.
 */
using System;
using System.Collections.Generic;
using System.Windows.Forms;
using MelvaTix.WordAddIn.Contract;
using MelvaTix.WordAddIn.Engine;

namespace MelvaTix.WordAddIn.Document
{
    /// <summary>
    /// The outcome of putting a set of blocks' calculations into the document.
    /// </summary>
    public class UpdateOutcome
    {
        /// <summary>
        /// Number of blocks whose calculations were put into the document.
        /// </summary>
        public int Updated { get; internal set; }
        /// <summary>
        /// Starts empty, so callers can add to it without a null check.
        /// </summary>
        public IList<string> Problems { get; internal set; }

        public UpdateOutcome() { Problems = new List<string>(); }
    }

    public class CalculationResults
    {
        public CalculationResults()
        {
            Problems = new List<string>();
            // Ordinal keys: ids that differ only in letter case are separate entries.
            ById = new Dictionary<string, DocumentBlock>(StringComparer.Ordinal);
            Runs = new List<CalculatedRun>();
        }
        public string DocumentPath { get; internal set; }

        public IList<string> Problems { get; internal set; }

        /// <summary>Blocks keyed by their id.</summary>
        public IDictionary<string, DocumentBlock> ById { get; internal set; }

        public IList<CalculatedRun> Runs { get; internal set; }

        /// <summary>
        /// Set when the work was stopped before it finished.
        /// </summary>
        public bool Cancelled { get; internal set; }
    }
}

using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using MelvaTix.WordAddIn.Contract;
using MelvaTix.WordAddIn.Engine;

namespace MelvaTix.WordAddIn.Document
{
    /// <summary>
    /// Runs the engine over a document's models and puts the results back into its reports.
    /// <para>
    /// One visit is two steps: <see cref="Calculate"/> drives the engine and changes nothing - it
    /// can take minutes, and is the part worth doing on a background thread - and
    /// <see cref="Apply"/> writes the results into the document, fast and only ever on the main
    /// Word thread.
    /// </para>
    /// <para>
    /// The unit of change is a block of content, never a model. Each result is matched back by
    /// the id its request carried, so outputs are not crossed between blocks.
    /// </para>
    /// </summary>
    public class Updater
    {
        /// <summary>
        /// One inserter serves every run this Updater applies, so Load and Save in each run go
        /// through the same object.
        /// </summary>
        private readonly Inserter inserter = new Inserter();

        /// <summary>
        /// Touches no document, so it can run off the main thread; Apply must then be handed the
        /// results on the Word thread.
        /// </summary>
        public static CalculationResults Calculate(string documentPath,
                                                   IList<DocumentBlock> blocks,
                                                   CancellationToken cancel)
        {
            // A null path becomes empty here, so later relative-path work in Apply never receives
            // null.
            CalculationResults results = new CalculationResults { DocumentPath = documentPath ?? "" };
            if (blocks == null || blocks.Count == 0) { return results; }

            List<CalculationRequest> requests = new List<CalculationRequest>();
            foreach (DocumentBlock block in blocks)
            {
                // A block whose model could not be resolved never reaches the engine; its status
                // description becomes the problem text instead.
                if (block.Status.ResolvedPath == null)
                {
                    results.Problems.Add(Describe(block) + ": " + block.Status.Description);
                    continue;
                }
                // Only blocks recorded here can be matched back later, so every id sent to the
                // engine has an entry in ById.
                results.ById[block.Id] = block;
                requests.Add(new CalculationRequest(block.Id, block.Status.ResolvedPath));
            }
            // Every block was unresolved, so the engine is not started at all.
            if (requests.Count == 0) { return results; }

            CalculationOutcome outcome = new EngineBatch().Run(requests, cancel);

            // Stopped part way: nothing more is chased for an engine that was told to stop.
            if (outcome.Cancelled)
            {
                results.Cancelled = true;
                return results;
            }
            foreach (CalculationRequest request in outcome.Unresolved)
            {
                // Looked up without a guard: each request id was added to ById in the loop above.
                results.Problems.Add(Strings.EngineNotInstalledFor(Describe(results.ById[request.Id])));
            }
            foreach (IncapableCalculation incapable in outcome.Incapable)
            {
                results.Problems.Add(Strings.EngineCannotReportFor(
                    Describe(results.ById[incapable.Request.Id]),
                    incapable.Product,
                    incapable.Version,
                    incapable.Minimum));
            }
            foreach (CalculatedRun run in outcome.Runs)
            {
                results.Runs.Add(run);
            }
            return results;
        }

        /// <summary>
        /// Writes calculation results into the document.
        /// </summary>
        /// <remarks>
        /// Everything counted already went through and everything skipped says why. A failure with
        /// a usable result file still writes that result: the engine's partial-result rule says such
        /// a file may be usable.
        /// </remarks>
        public UpdateOutcome Apply(Microsoft.Office.Interop.Word.Document document,
                                   CalculationResults results)
        {
            UpdateOutcome outcome = new UpdateOutcome();
            if (document == null || results == null) { return outcome; }

            if (results.Cancelled)
            {
                outcome.Problems.Add(Strings.UpdateStopped);
                return outcome;
            }

            foreach (string problem in results.Problems)
            {
                outcome.Problems.Add(problem);
            }
            foreach (CalculatedRun run in results.Runs)
            {
                ApplyOneRun(document, results, run, outcome);
            }
            return outcome;
        }

        private void ApplyOneRun(Microsoft.Office.Interop.Word.Document document,
                                 CalculationResults results,
                                 CalculatedRun run,
                                 UpdateOutcome outcome)
        {
            // A failed run is only reported when its result file is unusable; a usable one falls
            // through and is applied like any other.
            if (run.Failure != null && !PartialResult.Usable(run.Run))
            {
                foreach (DocumentBlock block in BlocksOf(results, run))
                {
                    outcome.Problems.Add(Describe(block) + ": " + run.Failure);
                }
                return;
            }

            BatchRunOutcome batch = run.Run;

            // Ordinal matching: an id that differs from a requested one only in case is treated as
            // unknown.
            HashSet<string> asked = new HashSet<string>(StringComparer.Ordinal);
            foreach (CalculationRequest request in run.Requests) { asked.Add(request.Id); }

            // Records are loaded once per run and saved once at the end, so every block's changes
            // land in a single save.
            IList<BlockMetadata> records = inserter.Load(document);
            HashSet<string> answered = new HashSet<string>(StringComparer.Ordinal);

            foreach (BatchResultBlock block in batch.Result.Blocks)
            {
                DocumentBlock current;
                // An answer counts only when this run asked for it and the block is known, so one
                // run's output can never be applied to another run's block.
                if (block == null || block.Id == null || !asked.Contains(block.Id)
                    || !results.ById.TryGetValue(block.Id, out current))
                {
                    // The engine answered for a block that was never in this run; there is nothing
                    // of ours to match it to, so there is nothing to apply it to.
                    if (block != null) { System.Diagnostics.Trace.WriteLine("MelvaTix: the engine returned an unknown block id: " + block.Id); }
                    continue;
                }
                // HashSet.Add returns false when the id is already present, so only the first
                // answer for an id is applied.
                if (!answered.Add(block.Id))
                {
                    // Answered twice - ids are supposed to be unique; the second answer must not
                    // overwrite the first.
                    System.Diagnostics.Trace.WriteLine("MelvaTix: the engine answered the same block id twice: " + block.Id);
                    continue;
                }

                // A failure on one block is caught and reported per block, so the rest of the run
                // is still applied and the records still saved.
                try
                {
                    if (!block.IsOk)
                    {
                        // Its previous report stays exactly as it is: this block was not
                        // recalculated, and replacing it with the error would throw away what was
                        // there before without putting anything better in its place.
                        outcome.Problems.Add(Describe(current) + ": " + (block.Message ?? Strings.CalculationFailed));
                        continue;
                    }

                    // A report is looked for only inside this run's output folder.
                    string reportPath = string.IsNullOrEmpty(block.DocxFileName)
                        ? null
                        : Path.Combine(batch.OutDir, block.DocxFileName);
                    if (reportPath == null || !File.Exists(reportPath))
                    {
                        // An ok result without a report is never treated as success and never
                        // allowed to strip the old report.
                        outcome.Problems.Add(Strings.ReportNotWritten(Describe(current)));
                        continue;
                    }

                    // The report is replaced before its record is updated, so a throw here leaves
                    // the record untouched.
                    inserter.ReplaceContents(document, current.Control, reportPath);

                    // A block without a record has already had its report replaced; only its hash,
                    // timestamp and paths go unrecorded.
                    BlockMetadata record = records.FirstOrDefault(m => m.Id == current.Id);
                    if (record == null)
                    {
                        // Account for a missing record rather than dropping the hash and timestamp
                        // on the floor.
                        outcome.Problems.Add(Strings.RecordMissingAfterReplace(Describe(current)));
                        continue;
                    }
                    record.Hash = block.Hash;
                    record.ModelUtc = block.ModelUtc;
                    record.EngineVersion = batch.Result.EngineVersion;
                    record.Model = current.Status.ResolvedPath;

                    // Track the model's whereabouts relative to the document in the record itself,
                    // so the whole folder can keep travelling.
                    record.RelativeModel = ModelPath.MakeRelative(results.DocumentPath, current.Status.ResolvedPath);
                    // Counted only once both the report and its record have been written.
                    outcome.Updated++;
                }
                catch (Exception ex)
                {
                    outcome.Problems.Add(Describe(current) + ": " + ex.Message);
                }
            }

            // Nothing back for a block the engine was asked about. Its old report is likewise
            // left alone - the problem is reported rather than the block emptied.
            foreach (DocumentBlock block in BlocksOf(results, run))
            {
                // Blocks whose answer was skipped as a duplicate count as answered and are not
                // reported again here.
                if (!answered.Contains(block.Id))
                {
                    // With a run failure the failure text explains the gap; otherwise the engine
                    // simply said nothing for this block.
                    outcome.Problems.Add(run.Failure != null
                        ? Describe(block) + ": " + run.Failure
                        : Strings.ModelNotAnswered(Describe(block)));
                }
            }

            try
            {
                // A save failure becomes a problem, not an exception, so replaced reports are
                // still counted in Updated.
                inserter.Save(document, records);
            }
            catch (Exception ex)
            {
                outcome.Problems.Add(Strings.RecordNotSaved(ex.Message));
            }
        }

        /// <summary>
        /// Requests whose ids are not in ById are skipped rather than throwing.
        /// </summary>
        private static IEnumerable<DocumentBlock> BlocksOf(CalculationResults results, CalculatedRun run)
        {
            foreach (CalculationRequest request in run.Requests)
            {
                DocumentBlock block;
                if (results.ById.TryGetValue(request.Id, out block)) { yield return block; }
            }
        }

        /// <summary>
        /// A block named for the model file inside it where we know one, otherwise by its id.
        /// </summary>
        private static string Describe(DocumentBlock block)
        {
            string model = block.Metadata == null ? null : block.Metadata.Model;
            // For example a model at C:\jobs\frame.mdl is shown as frame.mdl.
            return string.IsNullOrEmpty(model) ? block.Id : Path.GetFileName(model);
        }
    }
}

/*
 * Runs the add-in inside Word: a task pane lists the calculation blocks found in the active
 * document, and the pane's drop and command events drive model calculation, insertion, update,
 * editing, deletion, unlinking and moving of those blocks. Startup builds the pane, wires its
 * events and Word's DocumentOpen and WindowActivate events, and starts a one-second timer that
 * checks the document open at launch for stale blocks. Pane commands pass through RunCommand, and
 * drops through RunDrop; both refuse to start while the shared calculating flag is set. Long
 * calculations set that flag, hand their work to ProgressDialog.Run with a cancellation token, and
 * release the flag through DoneCalculating before showing warnings. After a change,
 * ShowActiveDocument rebuilds the pane's rows from a fresh BlockIndex.Read.
 */
using Microsoft.Office.Core;
using Microsoft.Office.Interop.Word;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Forms;
using MelvaTix.WordAddIn.UI;
using MelvaTix.WordAddIn.Document;
using MelvaTix.WordAddIn.Contract;
using MelvaTix.WordAddIn.Engine;
using System.Diagnostics;
using System.IO;
using System.Globalization;
using System.Threading;
namespace MelvaTix.WordAddIn
{
    public partial class ThisAddIn
    {
        /// <summary>
        /// One index serves every read of the document's blocks. LastPairing is taken straight
        /// after a Read, so it describes the document of that most recent read.
        /// </summary>
        private readonly BlockIndex blockIndex = new BlockIndex();
        /// <summary>
        /// Holds the paths of documents already asked about stale blocks, compared ignoring case,
        /// so each path is asked about at most once while the add-in runs.
        /// </summary>
        private readonly HashSet<string> staleBlocksAskedFor = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// Set in ThisAddIn_Startup and cleared in TearDownPane. Code that may run after teardown
        /// checks it for null.
        /// </summary>
        internal CalculationsPane Pane { get; private set; }

        /// <summary>
        /// False when no task pane exists, as before startup or after teardown.
        /// </summary>
        internal bool IsPaneVisible
        {
            get { return taskPane != null && taskPane.Visible; }
        }

        /// <summary>
        /// Stops the launch timer, then detaches and removes the task pane, then unhooks the
        /// panel's events and disposes it. Each field is cleared before its object is worked on, so
        /// a second call finds null and does nothing. Exceptions are swallowed because shutdown
        /// goes on regardless.
        /// </summary>
        private void TearDownPane()
        {

            StopLaunchCheck();

            // The field is cleared before removal, so handlers that test taskPane during removal
            // see no pane.
            Microsoft.Office.Tools.CustomTaskPane pane = taskPane;
            taskPane = null;
            if (pane != null)
            {
                try
                {
                    pane.VisibleChanged -= OnPaneVisibleChanged;
                    CustomTaskPanes.Remove(pane);
                }
                catch (Exception) { }
            }

            CalculationsPane panel = Pane;
            Pane = null;
            if (panel != null)
            {
                try
                {

                    // These are the same eight handlers that ThisAddIn_Startup subscribes. They
                    // are removed before Dispose so that the disposed panel holds no references
                    // back to this add-in.
                    panel.ModelsDropped -= OnModelsDropped;

                    panel.UpdateRequested -= OnUpdateRequested;
                    panel.UpdateAllRequested -= OnUpdateAllRequested;
                    panel.EditRequested -= OnEditRequested;
                    panel.DeleteRequested -= OnDeleteRequested;
                    panel.UnlinkRequested -= OnUnlinkRequested;
                    panel.MoveUpRequested -= OnMoveUpRequested;
                    panel.MoveDownRequested -= OnMoveDownRequested;
                    panel.Dispose();
                }
                catch (Exception) { }
            }
        }

        /// <summary>
        /// Reads Word's UI language as an LCID and makes it the UI culture of this thread, and the
        /// default for threads created afterwards. Resource lookups through Strings then follow
        /// Word's language rather than the Windows display language. A non-positive id leaves the
        /// culture unchanged, and any failure is traced and also leaves it unchanged.
        /// </summary>
        private void ApplyWordUILanguage()
        {
            try
            {
                int language = Application.LanguageSettings.get_LanguageID(MsoAppLanguageID.msoLanguageIDUI);
                // Zero or a negative value names no culture, and GetCultureInfo would reject it.
                if (language <= 0) { return; }

                CultureInfo culture = CultureInfo.GetCultureInfo(language);

                System.Threading.Thread.CurrentThread.CurrentUICulture = culture;
                // Setting the process-wide default also covers threads started later, which would
                // otherwise keep the Windows culture.
                CultureInfo.DefaultThreadCurrentUICulture = culture;
            }
            catch (Exception ex)
            {

                System.Diagnostics.Trace.WriteLine(
                    "MelvaTix: Word's UI language could not be read, so the Windows display language stands: " + ex);
            }
        }

        /// <summary>
        /// The ribbon is invalidated on every change, whether the pane was hidden or shown. The
        /// block list is refreshed only when the pane becomes visible.
        /// </summary>
        private void OnPaneVisibleChanged(object sender, EventArgs e)
        {
            if (ribbon != null)
            {
                ribbon.Invalidate();
            }
            if (taskPane != null && taskPane.Visible)
            {
                ShowActiveDocument();
            }
        }

        /// <summary>
        /// Setting Visible raises VisibleChanged, which refreshes the list when the pane is shown.
        /// The finally block invalidates the ribbon even when no pane exists or the setter throws.
        /// </summary>
        internal void SetPaneVisible(bool visible)
        {
            try
            {
                if (taskPane != null) { taskPane.Visible = visible; }
            }
            catch (Exception) { }
            finally
            {
                if (ribbon != null) { ribbon.Invalidate(); }
            }
        }

        /// <summary>
        /// Posts the drop through BeginInvoke, so the drop event handler returns before the modal
        /// progress dialog and any message boxes appear. If the panel has no window handle, or
        /// BeginInvoke throws, the drop runs at once instead.
        /// </summary>
        private void OnModelsDropped(object sender, ModelsDroppedEventArgs e)
        {
            Control panel = sender as Control ?? Pane;
            if (panel == null || !panel.IsHandleCreated)
            {
                RunDrop(e);
                return;
            }
            try
            {
                panel.BeginInvoke(new Action(() => RunDrop(e)));
            }
            catch (Exception) { RunDrop(e); }
        }

        /// <summary>
        /// Refuses to start while another calculation holds the flag. Any exception becomes a
        /// warning, so none escapes into the message loop.
        /// </summary>
        private void RunDrop(ModelsDroppedEventArgs e)
        {
            if (calculating)
            {
                Warn(Strings.CalculationInProgress);
                return;
            }
            try { InsertDroppedModels(e); }
            catch (Exception ex) { Warn(ex.Message); }
        }

        /// <summary>
        /// Calculates every dropped model in one batch and inserts the successful reports into the
        /// active document. The held flag makes this call the owner of calculating. DoneCalculating
        /// clears the flag once, before any warning is shown, and the finally block covers early
        /// returns and exceptions.
        /// </summary>
        private void InsertDroppedModels(ModelsDroppedEventArgs e)
        {
            // An empty or missing drop does nothing and shows no message.
            if (e == null || e.Paths == null || e.Paths.Count == 0) { return; }

            Microsoft.Office.Interop.Word.Document document = ActiveDocument();
            if (document == null)
            {

                Warn(Strings.NoDocumentForDrop);
                return;
            }
            // Documents below Word 2007 compatibility are refused before any calculation is spent
            // on them.
            if (!CanHoldBlocks(document))
            {
                Warn(Strings.DocumentTooOldForBlocks);
                return;
            }

            // Each path gets a fresh GUID at the same index. That id keys the engine request, the
            // lookup of its result and the inserted block.
            string[] idByIndex = new string[e.Paths.Count];
            for (int i = 0; i < idByIndex.Length; i++) { idByIndex[i] = Guid.NewGuid().ToString(); }

            IList<string> paths = e.Paths;

            DropCalculation calculation;
            // From here until DoneCalculating, this call owns the calculating flag.
            bool held = true;
            calculating = true;
            try
            {
                try
                {
                    // The dialog title is singular for one model and plural otherwise.
                    // Cancellation can arrive either as an exception or as a Cancelled result, and
                    // both end up as calculation.Cancelled.
                    calculation = ProgressDialog.Run(OwnerWindow(),
                        paths.Count == 1 ? Strings.CalculatingOneModel : Strings.CalculatingModels(paths.Count),
                        token => CalculateDroppedModels(paths, idByIndex, token));
                }
                catch (OperationCanceledException)
                {
                    calculation = new DropCalculation { Cancelled = true };
                }

                // A null result returns without a message; the finally block still clears the
                // flag.
                if (calculation == null) { return; }
                if (calculation.Cancelled)
                {
                    // The flag is released before each modal warning, so the add-in is not left
                    // busy while the message box waits.
                    DoneCalculating(ref held);
                    Warn(Strings.DropStopped);
                    return;
                }

                List<string> problems = new List<string>(calculation.Problems);

                // NothingRan means no engine batch ran at all, so there is nothing to insert. Only
                // the collected problems are reported.
                if (calculation.NothingRan)
                {
                    DoneCalculating(ref held);
                    if (problems.Count > 0) { Warn(string.Join(Environment.NewLine, problems)); }
                    return;
                }

                // InsertCalculated appends its own problems to the same list, so one warning
                // covers the calculation and the insertion.
                InsertCalculated(document, paths, idByIndex, calculation, problems);

                // The pane is refreshed while the flag is still held, and the flag is released
                // afterwards.
                ShowActiveDocument();

                DoneCalculating(ref held);

                if (problems.Count > 0) { Warn(string.Join(Environment.NewLine, problems)); }
            }
            finally
            {
                DoneCalculating(ref held);
            }
        }

        /// <summary>
        /// Walks the paths in dropped order and inserts the report of each successfully calculated
        /// block at the selection. Ids missing from Calculated belong to runs that failed or never
        /// ran, and their problem is already recorded. Ids the engine left unanswered, failed
        /// blocks and missing report files each add one problem. A failed insert is recorded and
        /// the loop moves on. Example: with three paths where the second model's engine is not
        /// installed, that id is absent from Calculated and is skipped, so only the first and third
        /// are inserted.
        /// </summary>
        private void InsertCalculated(Microsoft.Office.Interop.Word.Document document, IList<string> paths,
            string[] idByIndex, DropCalculation calculation, List<string> problems)
        {
            Inserter inserter = new Inserter();

            for (int i = 0; i < paths.Count; i++)
            {
                string id = idByIndex[i];
                string model = paths[i];

                // Skipping here avoids a second message for a problem that CalculateDroppedModels
                // has already recorded.
                if (!calculation.Calculated.Contains(id))
                {
                    continue;
                }

                CalculatedBlock found;
                if (!calculation.ById.TryGetValue(id, out found))
                {
                    problems.Add(Strings.ModelNotAnswered(Path.GetFileName(model)));
                    continue;
                }
                if (!found.Block.IsOk)
                {
                    problems.Add(Describe(model, found.Block));
                    continue;
                }

                // The report is looked for in that run's output directory. An empty file name
                // counts as a missing report.
                string reportPath = string.IsNullOrEmpty(found.Block.DocxFileName)
                                        ? null
                                        : Path.Combine(found.OutDir, found.Block.DocxFileName);
                if (reportPath == null || !File.Exists(reportPath))
                {
                    problems.Add(Strings.ReportFileMissing(Path.GetFileName(model)));
                    continue;
                }

                try
                {
                    // The engine version travels with the block, so Inserter receives it together
                    // with the report.
                    inserter.InsertAtSelection(document, model, found.Block, reportPath, found.EngineVersion);
                }
                catch (Exception ex)
                {

                    problems.Add(Path.GetFileName(model) + ": " + ex.Message);
                }
            }
        }

        /// <summary>
        /// Builds one request per path, runs them through EngineBatch, and folds the outcome into a
        /// DropCalculation. Unresolved engines, incapable engines and failed runs become problems.
        /// Every request id of a run without failure goes into Calculated, and each returned block
        /// with a requested id goes into ById. Blocks with unknown ids, and repeats of an id
        /// already answered, are traced and ignored, so the first answer wins.
        /// </summary>
        private static DropCalculation CalculateDroppedModels(IList<string> paths, string[] idByIndex, CancellationToken cancel)
        {
            DropCalculation result = new DropCalculation();

            List<CalculationRequest> requests = new List<CalculationRequest>();
            for (int i = 0; i < paths.Count; i++) { requests.Add(new CalculationRequest(idByIndex[i], paths[i])); }

            CalculationOutcome outcome = new EngineBatch().Run(requests, cancel);
            if (outcome.Cancelled)
            {
                result.Cancelled = true;
                return result;
            }

            // A run that ran and failed still counts, so NothingRan is true only when the outcome
            // holds no runs at all.
            result.NothingRan = outcome.Runs.Count == 0;

            foreach (CalculationRequest missing in outcome.Unresolved)
            {
                result.Problems.Add(Strings.EngineNotInstalledFor(Path.GetFileName(missing.ModelPath)));
            }

            foreach (IncapableCalculation incapable in outcome.Incapable)
            {
                result.Problems.Add(Strings.EngineCannotReportFor(
                    Path.GetFileName(incapable.Request.ModelPath),
                    incapable.Product, incapable.Version, incapable.Minimum));
            }

            foreach (CalculatedRun run in outcome.Runs)
            {
                if (run.Failure != null)
                {

                    result.Problems.Add(DescribeFailure(run));
                    continue;
                }

                // Holds the ids this run was asked for. Ordinal comparison matches the GUID
                // strings exactly.
                HashSet<string> wanted = new HashSet<string>(StringComparer.Ordinal);
                foreach (CalculationRequest request in run.Requests) { wanted.Add(request.Id); }
                // Every requested id is marked as calculated even if no block comes back for it.
                // InsertCalculated then reports that id as not answered instead of skipping it.
                result.Calculated.UnionWith(wanted);

                foreach (BatchResultBlock block in run.Run.Result.Blocks)
                {

                    if (block.Id == null || !wanted.Contains(block.Id))
                    {
                        Trace.WriteLine("MelvaTix: the engine returned an unknown block id: " + block.Id);
                        continue;
                    }
                    // A second answer for an id that is already stored is ignored.
                    if (result.ById.ContainsKey(block.Id))
                    {
                        Trace.WriteLine("MelvaTix: the engine answered the same block id twice: " + block.Id);
                        continue;
                    }
                    result.ById[block.Id] = new CalculatedBlock
                    {
                        Block = block,
                        OutDir = run.Run.OutDir,
                        EngineVersion = run.Run.Result.EngineVersion
                    };
                }
            }

            return result;
        }

        /// <summary>
        /// Produces one line naming every model in the failed run. For example, requests for paths
        /// ending in a.mdl and b.mdl give "a.mdl, b.mdl: " followed by the failure text.
        /// </summary>
        private static string DescribeFailure(CalculatedRun run)
        {
            List<string> names = new List<string>();
            foreach (CalculationRequest request in run.Requests) { names.Add(Path.GetFileName(request.ModelPath)); }
            return string.Join(", ", names.ToArray()) + ": " + run.Failure;
        }

        /// <summary>
        /// A blank engine message falls back to a generic failure text, so the line is never just a
        /// file name and a colon.
        /// </summary>
        private static string Describe(string model, BatchResultBlock block)
        {
            return Path.GetFileName(model) + ": " +
                   (string.IsNullOrWhiteSpace(block.Message) ? Strings.CalculationFailedSilently : block.Message);
        }

        /// <summary>
        /// Requires Word 2007 compatibility mode or later. If the property cannot be read, the
        /// answer is yes, so the drop is not blocked on that failure.
        /// </summary>
        private static bool CanHoldBlocks(Microsoft.Office.Interop.Word.Document document)
        {
            try
            {
                return document.CompatibilityMode >= (int)WdCompatibilityMode.wdWord2007;
            }
            catch (Exception) { return true; }
        }

        /// <summary>
        /// Documents.Count is checked first because reading ActiveDocument with no document open
        /// throws. Any other COM failure also yields null.
        /// </summary>
        private Microsoft.Office.Interop.Word.Document ActiveDocument()
        {
            try
            {
                return Application.Documents.Count == 0 ? null : Application.ActiveDocument;
            }
            catch (Exception) { return null; }
        }

        /// <summary>
        /// Refreshes the pane and considers the opened document for stale blocks. The blocks read
        /// for the pane are reused only when the opened document is the active one; otherwise the
        /// prompt reads the opened document itself. Exceptions are swallowed so none returns into
        /// Word's event.
        /// </summary>
        private void OnDocumentOpened(Microsoft.Office.Interop.Word.Document document)
        {
            try
            {
                IList<DocumentBlock> blocks = ShowActiveDocument();
                PromptForStaleBlocks(document, SameDocument(document, ActiveDocument()) ? blocks : null);
            }
            catch (Exception) { }
        }

        /// <summary>
        /// Stops the timer while it works, because the prompt is modal and would otherwise leave
        /// the timer running. Considered ends checking. Calculating retries without counting.
        /// NoDocument and Failed count toward LaunchLookLimit, so at one-second intervals the check
        /// gives up after about fifteen empty looks.
        /// </summary>
        private void OnLaunchCheck(object sender, EventArgs e)
        {
            // Takes a local copy because StopLaunchCheck, for example through TearDownPane, may
            // clear the field during the prompt. A null field means checking has already ended.
            System.Windows.Forms.Timer awaiting = launchCheck;
            if (awaiting == null) { return; }
            awaiting.Stop();

            LaunchLook look;
            try { look = PromptForStaleBlocks(ActiveDocument(), null); }
            catch (Exception) { look = LaunchLook.Failed; }

            if (look == LaunchLook.Considered) { StopLaunchCheck(); return; }

            if (look != LaunchLook.Calculating && ++launchLooks >= LaunchLookLimit)
            {
                StopLaunchCheck();
                return;
            }
            // Restarts the same timer for another one-second wait.
            awaiting.Start();
        }

        /// <summary>
        /// Clears the field before stopping and disposing the timer, so repeated calls are
        /// harmless.
        /// </summary>
        private void StopLaunchCheck()
        {
            System.Windows.Forms.Timer awaiting = launchCheck;
            launchCheck = null;
            if (awaiting == null) { return; }
            try
            {
                awaiting.Stop();
                awaiting.Tick -= OnLaunchCheck;
                awaiting.Dispose();
            }
            catch (Exception) { }
        }

        /// <summary>
        /// Asks once per saved document whether to update its stale blocks, and on a yes updates
        /// them through UpdateBlocks. A document with no path gives no key to remember, so it is
        /// treated as considered without a prompt. Calculating is returned while a calculation
        /// runs, so the launch timer tries again later.
        /// </summary>
        private LaunchLook PromptForStaleBlocks(Microsoft.Office.Interop.Word.Document document, IList<DocumentBlock> blocks)
        {
            if (calculating) { return LaunchLook.Calculating; }
            if (document == null) { return LaunchLook.NoDocument; }

            string path = BlockIndex.PathOf(document);
            if (string.IsNullOrEmpty(path) || staleBlocksAskedFor.Contains(path))
            {
                return LaunchLook.Considered;
            }

            // Blocks passed in by the caller are reused, which avoids a second read of the same
            // document.
            if (blocks == null) { blocks = blockIndex.Read(document); }
            int changed = blocks.Count(b => b.Status.Condition == BlockCondition.Stale);
            if (changed == 0)
            {

                return LaunchLook.Considered;
            }

            // The path is recorded before asking, so a "no" answer also stops further prompts for
            // this document.
            staleBlocksAskedFor.Add(path);
            if (StaleBlocksPrompt.Ask(OwnerWindow(), Path.GetFileName(path), changed))
            {
                UpdateBlocks(document, b => b.Status.Condition == BlockCondition.Stale);
            }
            return LaunchLook.Considered;
        }

        /// <summary>
        /// Compares two documents by path, ignoring case. Two documents without paths are never the
        /// same, because an empty path fails the length test.
        /// </summary>
        private static bool SameDocument(Microsoft.Office.Interop.Word.Document one, Microsoft.Office.Interop.Word.Document other)
        {

            if (one == null || other == null) { return false; }

            string onePath = BlockIndex.PathOf(one);
            return onePath.Length > 0 &&
                   string.Equals(onePath, BlockIndex.PathOf(other), StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Shows the active document's paired blocks, followed by orphan rows from the same read,
        /// and returns the blocks for reuse. It returns null when there is no pane, no document or
        /// any failure. With no document, the pane is given an empty list.
        /// </summary>
        private IList<DocumentBlock> ShowActiveDocument()
        {
            CalculationsPane pane = Pane;
            if (pane == null) { return null; }

            try
            {
                Microsoft.Office.Interop.Word.Document document = ActiveDocument();
                if (document == null)
                {

                    pane.ShowBlocks(new BlockRow[0]);
                    return null;
                }

                IList<DocumentBlock> blocks = blockIndex.Read(document);

                // LastPairing is evaluated here as an argument, straight after Read, so the orphan
                // rows belong to this document.
                pane.ShowBlocks(
                    blocks.Select(ToRow)
                          .Concat(OrphanRows(blockIndex.LastPairing, blocks)));

                return blocks;
            }
            catch (Exception) { return null; }
        }

        /// <summary>
        /// Yields rows for content controls without metadata, then rows for metadata without a
        /// control. A control whose id is already claimed by a paired block is treated as a copy
        /// and named after that block's model when known. Example: a paired block X for model a.mdl
        /// and a lone control with id X give the name Strings.CopyOfBlock("a.mdl") with
        /// OrphanCopyDetail.
        /// </summary>
        private static IEnumerable<BlockRow> OrphanRows(PairingResult pairing, IList<DocumentBlock> paired)
        {
            // This is an iterator, so nothing here runs until ShowBlocks enumerates the rows.
            if (pairing == null) { yield break; }

            HashSet<string> claimedIds = new HashSet<string>(StringComparer.Ordinal);
            Dictionary<string, string> claimedBy = new Dictionary<string, string>(StringComparer.Ordinal);
            if (paired != null)
            {
                foreach (DocumentBlock claimed in paired)
                {
                    claimedIds.Add(claimed.Id);
                    string model = claimed.Metadata != null ? claimed.Metadata.Model : null;
                    if (!string.IsNullOrEmpty(model)) { claimedBy[claimed.Id] = Path.GetFileName(model); }
                }
            }

            foreach (string controlId in pairing.ControlsWithoutMetadata)
            {
                // A claimed id whose block has no model still gets the copy detail, but with
                // UnknownBlock as its name.
                bool copy = controlId != null && claimedIds.Contains(controlId);

                string model = null;
                bool named = controlId != null && claimedBy.TryGetValue(controlId, out model);
                yield return new BlockRow
                {
                    ModelName = named ? Strings.CopyOfBlock(model) : Strings.UnknownBlock,
                    Condition = BlockCondition.Orphaned,
                    Detail = copy ? Strings.OrphanCopyDetail : Strings.OrphanControlDetail,
                    IsOrphan = true
                };
            }

            foreach (BlockMetadata record in pairing.MetadataWithoutControls)
            {
                string model = record != null ? record.Model : null;
                yield return new BlockRow
                {
                    ModelName = string.IsNullOrEmpty(model) ? Strings.UnknownBlock : Path.GetFileName(model),
                    Condition = BlockCondition.Orphaned,
                    Detail = Strings.OrphanRecordDetail,
                    IsOrphan = true
                };
            }
        }

        /// <summary>
        /// Falls back to the block id as the name when the metadata names no model.
        /// </summary>
        private static BlockRow ToRow(DocumentBlock block)
        {
            string model = block.Metadata != null ? block.Metadata.Model : null;
            return new BlockRow
            {
                Id = block.Id,
                ModelName = string.IsNullOrEmpty(model) ? block.Id : Path.GetFileName(model),
                Condition = block.Status.Condition,
                Detail = block.Status.Description
            };
        }

        /// <summary>
        /// Gate for pane commands: a command that arrives while a calculation holds the flag only
        /// warns. Exceptions from the action become warnings.
        /// </summary>
        private void RunCommand(string what, Action action)
        {
            if (calculating)
            {
                Warn(Strings.CalculationInProgress);
                return;
            }
            try { action(); }
            catch (Exception ex) { Warn(ex.Message); }
        }

        /// <summary>
        /// Updates just the block with the requested id.
        /// </summary>
        private void OnUpdateRequested(object sender, BlockCommandEventArgs e)
        {

            UpdateBlocks(ActiveDocument(), b => b.Id == e.BlockId);
        }

        /// <summary>
        /// Update All chooses only stale blocks, not every block.
        /// </summary>
        private void OnUpdateAllRequested(object sender, BlockCommandEventArgs e)
        {
            UpdateBlocks(ActiveDocument(), b => b.Status.Condition == BlockCondition.Stale);
        }

        private void UpdateBlocks(Microsoft.Office.Interop.Word.Document document, Func<DocumentBlock, bool> selector)
        {
            RunCommand("updating blocks", () => UpdateMatching(document, selector));
        }

        /// <summary>
        /// Recalculates the blocks the selector picks and applies the results to the document. The
        /// pairing is captured right after this Read, before ShowActiveDocument reads the document
        /// again. Updater.Calculate runs under the progress dialog. Its results, including a
        /// cancelled result, go to Updater.Apply. The outcome is then shown as a warning when there
        /// are problems, or otherwise as a status line in the pane.
        /// </summary>
        private void UpdateMatching(Microsoft.Office.Interop.Word.Document document, Func<DocumentBlock, bool> selector)
        {
            if (document == null) { return; }

            IList<DocumentBlock> blocks = blockIndex.Read(document);

            PairingResult pairing = blockIndex.LastPairing;
            IList<DocumentBlock> chosen = blocks.Where(selector).ToList();

            if (chosen.Count == 0)
            {

                // Example: Update All with no stale blocks ends here with a warning.
                Warn(Strings.NothingToUpdate);
                return;
            }

            string documentPath = BlockIndex.PathOf(document);

            CalculationResults results;
            bool held = true;
            calculating = true;
            try
            {
                try
                {
                    results = ProgressDialog.Run(OwnerWindow(),
                        chosen.Count == 1 ? Strings.CalculatingOneModel : Strings.CalculatingModels(chosen.Count),
                        token => Updater.Calculate(documentPath, chosen, token));
                }
                catch (OperationCanceledException)
                {
                    results = new CalculationResults { Cancelled = true };
                }

                if (results == null) { return; }

                // Apply is called for cancelled results as well as completed ones.
                UpdateOutcome outcome = new Updater().Apply(document, results);

                ShowActiveDocument();

                DoneCalculating(ref held);

                // Controls without metadata, counted from the pairing taken before the update, are
                // reported as not updated. The note is left out after a cancel.
                string unreachable = results.Cancelled ? null : UnreachableBlocks(pairing);

                if (outcome.Problems.Count > 0)
                {
                    Warn(string.Join(Environment.NewLine, outcome.Problems) +
                         (unreachable == null ? "" : Environment.NewLine + unreachable));
                }
                else if (Pane != null)
                {
                    // Example: Updated 1 gives OneBlockUpdated, and Updated 3 gives
                    // BlocksUpdated(3). Any unreachable note is appended after a space.
                    string status = outcome.Updated == 1 ? Strings.OneBlockUpdated : Strings.BlocksUpdated(outcome.Updated);
                    Pane.ShowStatus(unreachable == null ? status : status + " " + unreachable);
                }
            }
            finally
            {
                DoneCalculating(ref held);
            }
        }

        /// <summary>
        /// Returns null when the pairing is absent or has no controls without metadata.
        /// </summary>
        private static string UnreachableBlocks(PairingResult pairing)
        {
            int count = pairing == null || pairing.ControlsWithoutMetadata == null
                            ? 0
                            : pairing.ControlsWithoutMetadata.Count;
            if (count == 0) { return null; }
            return count == 1 ? Strings.OneBlockNotUpdated : Strings.BlocksNotUpdated(count);
        }

        /// <summary>
        /// Only the call that owns the flag may clear it, and only once. Once released, another
        /// calculation can start while a warning box is open, and this call's finally block must
        /// not clear that calculation's flag.
        /// </summary>
        private void DoneCalculating(ref bool held)
        {
            if (!held) { return; }
            held = false;
            calculating = false;
        }

        private void OnEditRequested(object sender, BlockCommandEventArgs e)
        {
            RunCommand("editing a model", () => EditModel(e.BlockId));
        }

        /// <summary>
        /// Opens the block's model in the engine program and waits for it to close. It then
        /// compares the model's hash with the one stored in the metadata. An unchanged or
        /// unreadable hash only refreshes the pane; a changed model updates this block.
        /// </summary>
        private void EditModel(string blockId)
        {
            Microsoft.Office.Interop.Word.Document document = ActiveDocument();
            if (document == null) { return; }

            IList<DocumentBlock> blocks = blockIndex.Read(document);
            DocumentBlock block = blocks.FirstOrDefault(b => b.Id == blockId);
            if (block == null) { return; }

            // An unresolved model path already has its reason in the status description, which is
            // shown as the warning.
            if (block.Status.ResolvedPath == null)
            {
                Warn(block.Status.Description);
                return;
            }

            string program = EngineLocator.Locate(block.Status.ResolvedPath);
            if (program == null)
            {
                Warn(Strings.EngineNotInstalled);
                return;
            }

            string hashBefore = block.Metadata != null ? block.Metadata.Hash : null;

            try
            {
                ProcessStartInfo start = new ProcessStartInfo(program);

                // Quoting keeps a path with spaces as one argument.
                start.Arguments = "\"" + block.Status.ResolvedPath + "\"";
                start.UseShellExecute = false;

                using (Process process = Process.Start(start))
                {
                    if (process == null)
                    {
                        Warn(Strings.CouldNotStartProgram(program));
                        return;
                    }
                    // Blocks Word's thread until the engine program exits, so the hash is compared
                    // only after editing ends.
                    process.WaitForExit();
                }
            }
            catch (Exception ex)
            {
                Warn(Strings.CouldNotStartProgramBecause(program, ex.Message));
                return;
            }

            string hashAfter = ModelHash.TryCompute(block.Status.ResolvedPath);
            // A hash that cannot be computed counts as unchanged. A block without a stored hash
            // counts as changed once a hash can be read.
            if (hashAfter == null || string.Equals(hashAfter, hashBefore, StringComparison.OrdinalIgnoreCase))
            {

                ShowActiveDocument();
                return;
            }

            // EditModel does not set the calculating flag, so this update passes RunCommand's
            // gate.
            UpdateBlocks(document, b => b.Id == blockId);
        }

        private void OnDeleteRequested(object sender, BlockCommandEventArgs e)
        {
            RunCommand("removing a block", () => DeleteBlock(e.BlockId));
        }

        /// <summary>
        /// Deletes a block's content control together with its contents, then drops its metadata
        /// record. The lock is lifted because locked contents cannot be deleted. It is put back
        /// only if the control survives, since restoring a lock on a deleted control has nothing to
        /// act on.
        /// </summary>
        private void DeleteBlock(string blockId)
        {
            Microsoft.Office.Interop.Word.Document document = ActiveDocument();
            if (document == null) { return; }

            ContentControl control = blockIndex.FindControl(document, blockId);
            if (control == null) { return; }

            if (!Confirm(Strings.ConfirmDelete)) { return; }

            bool wasLocked = LockOf(control);
            bool deleted = false;
            try
            {
                control.LockContents = false;

                // Delete(true) removes the control together with its contents.
                control.Delete(true);
                deleted = true;

                // Metadata is removed only after the control is gone. A failure here is warned
                // about, and the lock is not restored.
                RemoveMetadata(document, blockId);
            }
            catch (Exception ex)
            {
                Warn(Strings.CouldNotRemoveBlock(ex.Message));
            }
            finally
            {
                if (!deleted) { RestoreLock(control, wasLocked); }
            }

            ShowActiveDocument();
        }

        private void OnUnlinkRequested(object sender, BlockCommandEventArgs e)
        {
            RunCommand("unlinking a block", () => UnlinkBlock(e.BlockId));
        }

        /// <summary>
        /// Works like DeleteBlock, except that the control's contents stay in the document as
        /// ordinary text.
        /// </summary>
        private void UnlinkBlock(string blockId)
        {
            Microsoft.Office.Interop.Word.Document document = ActiveDocument();
            if (document == null) { return; }

            ContentControl control = blockIndex.FindControl(document, blockId);
            if (control == null) { return; }

            if (!Confirm(Strings.ConfirmUnlink)) { return; }

            bool wasLocked = LockOf(control);
            bool unlinked = false;
            try
            {
                control.LockContents = false;

                // Delete(false) removes only the control and leaves its contents in place.
                control.Delete(false);
                unlinked = true;

                RemoveMetadata(document, blockId);
            }
            catch (Exception ex)
            {
                Warn(Strings.CouldNotUnlinkBlock(ex.Message));
            }
            finally
            {
                if (!unlinked) { RestoreLock(control, wasLocked); }
            }

            ShowActiveDocument();
        }

        private void OnMoveUpRequested(object sender, BlockCommandEventArgs e)
        {
            RunCommand("moving a block up", () => Move(e.BlockId, direction: -1));
        }

        private void OnMoveDownRequested(object sender, BlockCommandEventArgs e)
        {
            RunCommand("moving a block down", () => Move(e.BlockId, direction: +1));
        }

        /// <summary>
        /// Swaps a block with its neighbour in document order, using -1 for up and +1 for down.
        /// Example: with blocks A, B, C, moving C up gives index 2 and target 1, so C is cut and
        /// pasted before B, giving A, C, B. Moving the first block up or the last block down does
        /// nothing. The cut and the paste share one custom undo record.
        /// </summary>
        private void Move(string blockId, int direction)
        {
            Microsoft.Office.Interop.Word.Document document = ActiveDocument();
            if (document == null) { return; }

            IList<DocumentBlock> ordered = blockIndex.Read(document);
            // IList has no FindIndex, hence the copy to a List.
            int index = ordered.ToList().FindIndex(b => b.Id == blockId);
            if (index < 0) { return; }

            int target = index + direction;
            if (target < 0 || target >= ordered.Count) { return; }

            ContentControl moving = ordered[index].Control;
            ContentControl beside = ordered[target].Control;
            if (moving == null || beside == null) { return; }

            bool wasLocked = LockOf(moving);
            int startBefore = StartOf(moving);

            bool removed = false;
            bool placed = false;

            // Grouping the cut and the paste makes the move a single undo step for the user.
            UndoRecord undo = document.Application.UndoRecord;
            undo.StartCustomRecord(Strings.UndoMoveBlock);
            try
            {
                moving.LockContents = false;

                Range cutting = moving.Range;
                // The span is copied into a separate Range before cutting, so that the cut does
                // not act on the control's live range object. It takes in the control's start and
                // end marks, one position on each side of its contents, so the control moves too.
                cutting.SetRange(moving.Range.Start - 1, moving.Range.End + 1);

                cutting.Cut();
                removed = true;

                Range place = beside.Range;
                // Moving up pastes before the neighbouring block, and moving down pastes after it,
                // outside its marks.
                int anchor = direction < 0 ? beside.Range.Start - 1 : beside.Range.End + 1;
                place.SetRange(anchor, anchor);
                place.Paste();
                placed = true;
            }
            catch (Exception ex)
            {
                // Undo runs only if something was cut, so a failure before the cut leaves earlier
                // edits alone.
                if (removed) { RollBack(document, undo); }
                Warn(Strings.CouldNotMoveBlock(ex.Message));
            }
            finally
            {
                // RollBack may already have ended the record, hence the check before ending it
                // here.
                try { if (undo.IsRecordingCustomRecord) { undo.EndCustomRecord(); } } catch (Exception) { }
                RestoreLock(document, blockId, wasLocked, startBefore, placed);
            }

            ShowActiveDocument();
        }

        /// <summary>
        /// An unreadable lock is taken as locked, so restoring it errs on the locked side.
        /// </summary>
        private static bool LockOf(ContentControl control)
        {
            try { return control.LockContents; }
            catch (Exception) { return true; }
        }

        /// <summary>
        /// Looks the control up again by id after the cut and paste, rather than using the
        /// reference held before the cut. If the block is no longer found, nothing is done.
        /// </summary>
        private void RestoreLock(Microsoft.Office.Interop.Word.Document document, string blockId,
            bool wasLocked, int startBefore, bool pasted)
        {
            try
            {
                ContentControl control = blockIndex.FindControl(document, blockId);
                if (control == null) { return; }

                control.LockContents = wasLocked;
            }
            catch (Exception) { }
        }

        /// <summary>
        /// Used after a failed delete or unlink, when the original control object still exists.
        /// </summary>
        private static void RestoreLock(ContentControl control, bool wasLocked)
        {
            try { control.LockContents = wasLocked; } catch (Exception) { }
        }

        /// <summary>
        /// Returns -1 when the range cannot be read.
        /// </summary>
        private static int StartOf(ContentControl control)
        {
            try { return control.Range.Start; } catch (Exception) { return -1; }
        }

        /// <summary>
        /// The custom record is ended first, so a single Undo reverts the whole partial move.
        /// </summary>
        private static void RollBack(Microsoft.Office.Interop.Word.Document document, UndoRecord undo)
        {
            try
            {
                if (undo.IsRecordingCustomRecord) { undo.EndCustomRecord(); }
                document.Undo(Type.Missing);
            }
            catch (Exception) { }
        }

        /// <summary>
        /// Drops every metadata record with this id. It saves only when something was removed, so
        /// an id without a record causes no write.
        /// </summary>
        private static void RemoveMetadata(Microsoft.Office.Interop.Word.Document document, string blockId)
        {

            Inserter inserter = new Inserter();
            IList<BlockMetadata> records = inserter.Load(document);
            IList<BlockMetadata> remaining = records.Where(m => m.Id != blockId).ToList();
            if (remaining.Count != records.Count) { inserter.Save(document, remaining); }
        }

        /// <summary>
        /// Only an explicit Yes counts as agreement; closing the box counts as No.
        /// </summary>
        private static bool Confirm(string question)
        {
            IWin32Window owner = OwnerWindow();
            DialogResult answer = owner == null
                ? MessageBox.Show(question, Strings.ProductName, MessageBoxButtons.YesNo, MessageBoxIcon.Question)
                : MessageBox.Show(owner, question, Strings.ProductName, MessageBoxButtons.YesNo, MessageBoxIcon.Question);
            return answer == DialogResult.Yes;
        }

        /// <summary>
        /// Shows the warning owned by Word's main window when that window can be found, and unowned
        /// otherwise.
        /// </summary>
        private static void Warn(string message)
        {
            IWin32Window owner = OwnerWindow();
            if (owner == null)
            {
                MessageBox.Show(message, Strings.ProductName, MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }
            MessageBox.Show(owner, message, Strings.ProductName, MessageBoxButtons.OK, MessageBoxIcon.Warning);
        }

        /// <summary>
        /// Wraps a raw window handle so that MessageBox can take it as an owner.
        /// </summary>
        private sealed class WindowHandle : IWin32Window
        {
            public WindowHandle(IntPtr handle) { Handle = handle; }
            public IntPtr Handle { get; private set; }
        }

        /// <summary>
        /// Uses the main window of the current process, which is Word. A zero handle yields null,
        /// so message boxes appear unowned.
        /// </summary>
        private static IWin32Window OwnerWindow()
        {
            try
            {
                IntPtr handle = System.Diagnostics.Process.GetCurrentProcess().MainWindowHandle;
                return handle == IntPtr.Zero ? null : new WindowHandle(handle);
            }
            catch (Exception) { return null; }
        }

        /// <summary>
        /// The ribbon is kept so pane visibility changes can invalidate it.
        /// </summary>
        protected override Microsoft.Office.Core.IRibbonExtensibility CreateRibbonExtensibilityObject()
        {
            ribbon = new Ribbon();
            return ribbon;
        }
        private Ribbon ribbon;
        /// <summary>
        /// The launch timer is null once checking has ended. launchLooks counts the looks that
        /// found no document or failed.
        /// </summary>
        private System.Windows.Forms.Timer launchCheck;
        private int launchLooks;
        private const int LaunchLookLimit = 15;

        /// <summary>
        /// Shared busy flag, set by the drop and update paths and cleared only through
        /// DoneCalculating.
        /// </summary>
        private bool calculating;

        /// <summary>
        /// Results of PromptForStaleBlocks that OnLaunchCheck acts on.
        /// </summary>
        private enum LaunchLook
        {
            Considered,

            NoDocument,

            Calculating,

            Failed
        }

        /// <summary>
        /// Carries the batch results from CalculateDroppedModels to InsertDroppedModels. Calculated
        /// holds the ids of runs without failure, and ById holds the blocks the engine returned for
        /// them.
        /// </summary>
        private class DropCalculation
        {
            public DropCalculation()
            {
                Problems = new List<string>();
                Calculated = new HashSet<string>();
                ById = new Dictionary<string, CalculatedBlock>();
            }

            public IList<string> Problems { get; private set; }
            public HashSet<string> Calculated { get; private set; }
            public IDictionary<string, CalculatedBlock> ById { get; private set; }
            public bool Cancelled { get; set; }
            public bool NothingRan { get; set; }
        }

        /// <summary>
        /// Keeps a returned block together with its run's output directory and engine version,
        /// which InsertCalculated needs to find and insert the report.
        /// </summary>
        private class CalculatedBlock
        {
            public BatchResultBlock Block { get; set; }
            public string OutDir { get; set; }
            public string EngineVersion { get; set; }
        }

        private Microsoft.Office.Tools.CustomTaskPane taskPane;

        /// <summary>
        /// The pane's events are wired before it is added as a task pane, so no event can arrive
        /// unhandled.
        /// </summary>
        private void ThisAddIn_Startup(object sender, EventArgs e)
        {
            // The language comes first, so the pane is made with Word's UI text.
            ApplyWordUILanguage();

            Pane = new CalculationsPane();
            Pane.ModelsDropped += OnModelsDropped;
            Pane.UpdateRequested += OnUpdateRequested;
            Pane.UpdateAllRequested += OnUpdateAllRequested;
            Pane.EditRequested += OnEditRequested;
            Pane.DeleteRequested += OnDeleteRequested;
            Pane.UnlinkRequested += OnUnlinkRequested;
            Pane.MoveUpRequested += OnMoveUpRequested;
            Pane.MoveDownRequested += OnMoveDownRequested;

            // The task pane takes the panel's preferred width.
            taskPane = CustomTaskPanes.Add(Pane, Strings.PaneTitle);
            taskPane.Width = Pane.PreferredWidth;
            taskPane.VisibleChanged += OnPaneVisibleChanged;

            // DocumentOpen prompts for stale blocks, and WindowActivate refreshes the list when
            // the user switches documents.
            Application.DocumentOpen += OnDocumentOpened;
            Application.WindowActivate += OnWindowActivated;

            // A document open at launch raised no DocumentOpen here, so the timer considers it.
            launchCheck = new System.Windows.Forms.Timer { Interval = 1000 };
            launchCheck.Tick += OnLaunchCheck;
            launchCheck.Start();
        }

        /// <summary>
        /// Undoes what ThisAddIn_Startup set up, through TearDownPane.
        /// </summary>
        private void ThisAddIn_Shutdown(object sender, EventArgs e)
        {

            TearDownPane();
        }

        /// <summary>
        /// Switching windows changes the active document, so the list is rebuilt for it.
        /// </summary>
        private void OnWindowActivated(Microsoft.Office.Interop.Word.Document doc, Microsoft.Office.Interop.Word.Window window)
        {
            ShowActiveDocument();
        }

        /// <summary>
        /// Called from FinishInitialization before OnStartup, so these handlers are attached before
        /// Startup is raised.
        /// </summary>
        private void InternalStartup()
        {
            this.Startup += new EventHandler(ThisAddIn_Startup);
            this.Shutdown += new EventHandler(ThisAddIn_Shutdown);
        }


    }
}

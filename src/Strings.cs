/*
 * Gives the add-in's user-facing text by name from one resource set held in this assembly. Each
 * property or method reads its text anew on every call through ResourceText with the shared
 * resource manager, so no text is cached here. Plain texts go through Get, while texts with blanks
 * go through Format, which passes the arguments along to be filled in.
 */
using System.Resources;
using System.Globalization;

namespace MelvaTix.WordAddIn
{
    internal static class Strings
    {
        /// <summary>
        /// The resource set's base name; a mismatch with the embedded resources leaves every lookup
        /// to ResourceText's handling of a missing name.
        /// </summary>
        internal const string BaseName = "MelvaTix.WordAddIn.Resources.Strings";

        /// <summary>
        /// These two read through ResourceText directly, which is the same call Get makes.
        /// </summary>
        public static string ProductName { get { return ResourceText.Get(Manager, "ProductName"); } }
        public static string PaneTitle { get { return ResourceText.Get(Manager, "PaneTitle"); } }

        /// <summary>
        /// Texts for the ribbon's toggle and About controls, looked up by RibbonLabels for the
        /// label, screentip and supertip callbacks.
        /// </summary>
        public static string RibbonToggleLabel { get { return Get("RibbonToggleLabel"); } }
        public static string RibbonToggleScreentip { get { return Get("RibbonToggleScreentip"); } }
        public static string RibbonToggleSupertip { get { return Get("RibbonToggleSupertip"); } }
        public static string RibbonHelpGroupLabel { get { return Get("RibbonHelpGroupLabel"); } }
        public static string RibbonAboutLabel { get { return Get("RibbonAboutLabel"); } }
        public static string RibbonAboutScreentip { get { return Get("RibbonAboutScreentip"); } }
        public static string RibbonAboutSupertip { get { return Get("RibbonAboutSupertip"); } }
        public static string AboutTitle { get { return Get("AboutTitle"); } }
        /// <summary>
        /// The version string is handed to Format, as RibbonLabels.VersionText gives it for
        /// example.
        /// </summary>
        public static string AboutProduct(string version) { return Format("AboutProduct", version); }
        public static string AboutEnginesHeading { get { return Get("AboutEnginesHeading"); } }
        public static string AboutEngineReady { get { return Get("AboutEngineReady"); } }
        public static string AboutEngineMissing { get { return Get("AboutEngineMissing"); } }
        public static string AboutEngineTooOld(string minimum) { return Format("AboutEngineTooOld", minimum); }
        public static string AboutClose { get { return Get("AboutClose"); } }

        /// <summary>
        /// Button captions and tooltips for the pane's block actions.
        /// </summary>
        public static string InsertButton { get { return Get("InsertButton"); } }
        public static string InsertToolTip { get { return Get("InsertToolTip"); } }
        public static string UpdateButton { get { return Get("UpdateButton"); } }
        public static string UpdateToolTip { get { return Get("UpdateToolTip"); } }
        public static string UpdateAllButton { get { return Get("UpdateAllButton"); } }
        public static string UpdateAllToolTip { get { return Get("UpdateAllToolTip"); } }
        public static string EditButton { get { return Get("EditButton"); } }
        public static string EditToolTip { get { return Get("EditToolTip"); } }
        public static string DeleteButton { get { return Get("DeleteButton"); } }
        public static string DeleteToolTip { get { return Get("DeleteToolTip"); } }
        public static string MoveUpButton { get { return Get("MoveUpButton"); } }
        public static string MoveDownButton { get { return Get("MoveDownButton"); } }
        public static string ReorderingUnavailableToolTip { get { return Get("ReorderingUnavailableToolTip"); } }
        public static string UnlinkButton { get { return Get("UnlinkButton"); } }
        public static string UnlinkToolTip { get { return Get("UnlinkToolTip"); } }

        /// <summary>
        /// Column headers for the list of blocks.
        /// </summary>
        public static string ModelColumn { get { return Get("ModelColumn"); } }
        public static string StateColumn { get { return Get("StateColumn"); } }

        public static string DropZoneHint { get { return Get("DropZoneHint"); } }

        public static string InsertDialogTitle { get { return Get("InsertDialogTitle"); } }

        public static string InsertDialogFilter { get { return Get("InsertDialogFilter"); } }

        /// <summary>
        /// StateMissing and StateUnreadable are the prefixes BlockIndex puts before ": " and the
        /// model path or reason in a block's description.
        /// </summary>
        public static string StateCurrent { get { return Get("StateCurrent"); } }
        public static string StateOutOfDate { get { return Get("StateOutOfDate"); } }
        public static string StateMissing { get { return Get("StateMissing"); } }
        public static string StateUnreadable { get { return Get("StateUnreadable"); } }
        public static string StateOrphaned { get { return Get("StateOrphaned"); } }

        public static string UnknownBlock { get { return Get("UnknownBlock"); } }
        /// <summary>
        /// Takes the model name so the copy's text can name it.
        /// </summary>
        public static string CopyOfBlock(string model) { return Format("CopyOfBlock", model); }

        /// <summary>
        /// Detail texts for the three kinds of unpaired block: a copied control, a control without
        /// a record, and a record without a control.
        /// </summary>
        public static string OrphanCopyDetail { get { return Get("OrphanCopyDetail"); } }
        public static string OrphanControlDetail { get { return Get("OrphanControlDetail"); } }
        public static string OrphanRecordDetail { get { return Get("OrphanRecordDetail"); } }

        public static string CalculationInProgress { get { return Get("CalculationInProgress"); } }
        public static string NoDocumentForDrop { get { return Get("NoDocumentForDrop"); } }
        public static string DocumentTooOldForBlocks { get { return Get("DocumentTooOldForBlocks"); } }

        public static string CalculatingOneModel { get { return Get("CalculatingOneModel"); } }

        /// <summary>
        /// The count is boxed into the argument array and filled into the resource text's blank.
        /// </summary>
        public static string CalculatingModels(int count) { return Format("CalculatingModels", count); }

        public static string CancelButton { get { return Get("CancelButton"); } }
        public static string Stopping { get { return Get("Stopping"); } }

        /// <summary>
        /// Messages for stopped or finished updates; the singular and plural forms are separate
        /// resources, chosen by the caller.
        /// </summary>
        public static string DropStopped { get { return Get("DropStopped"); } }
        public static string UpdateStopped { get { return Get("UpdateStopped"); } }
        public static string NothingToUpdate { get { return Get("NothingToUpdate"); } }
        public static string OneBlockUpdated { get { return Get("OneBlockUpdated"); } }
        public static string BlocksUpdated(int count) { return Format("BlocksUpdated", count); }
        public static string OneBlockNotUpdated { get { return Get("OneBlockNotUpdated"); } }
        public static string BlocksNotUpdated(int count) { return Format("BlocksNotUpdated", count); }

        public static string OneStaleBlockQuestion(string document) { return Format("OneStaleBlockQuestion", document); }
        /// <summary>
        /// The count comes before the document name in the arguments, so the resource text must use
        /// its blanks in that order.
        /// </summary>
        public static string StaleBlocksQuestion(int count, string document) { return Format("StaleBlocksQuestion", count, document); }

        public static string EngineNotInstalledFor(string model) { return Format("EngineNotInstalledFor", model); }

        /// <summary>
        /// Four values are passed in this order: model, product, version and minimum.
        /// </summary>
        public static string EngineCannotReportFor(string model, string product, string version, string minimum)
        {
            return Format("EngineCannotReportFor", model, product, version, minimum);
        }

        public static string EngineNotInstalled { get { return Get("EngineNotInstalled"); } }

        /// <summary>
        /// Messages about one model's calculation or report, each naming the model.
        /// </summary>
        public static string ModelNotAnswered(string model) { return Format("ModelNotAnswered", model); }

        public static string ReportFileMissing(string model) { return Format("ReportFileMissing", model); }

        public static string ReportNotWritten(string model) { return Format("ReportNotWritten", model); }
        public static string RecordMissingAfterReplace(string model) { return Format("RecordMissingAfterReplace", model); }
        public static string RecordNotSaved(string reason) { return Format("RecordNotSaved", reason); }

        public static string CalculationFailed { get { return Get("CalculationFailed"); } }
        public static string CalculationFailedSilently { get { return Get("CalculationFailedSilently"); } }

        /// <summary>
        /// Messages for a program that would not start, with or without a reason.
        /// </summary>
        public static string CouldNotStartProgram(string program) { return Format("CouldNotStartProgram", program); }
        public static string CouldNotStartProgramBecause(string program, string reason) { return Format("CouldNotStartProgramBecause", program, reason); }

        /// <summary>
        /// Each takes the reason text to show with the failure.
        /// </summary>
        public static string CouldNotRemoveBlock(string reason) { return Format("CouldNotRemoveBlock", reason); }
        public static string CouldNotUnlinkBlock(string reason) { return Format("CouldNotUnlinkBlock", reason); }
        public static string CouldNotMoveBlock(string reason) { return Format("CouldNotMoveBlock", reason); }

        public static string ConfirmDelete { get { return Get("ConfirmDelete"); } }
        public static string ConfirmUnlink { get { return Get("ConfirmUnlink"); } }

        /// <summary>
        /// Name given to Word's custom undo record when a block's contents are replaced, so the
        /// step shows under this name in the undo list.
        /// </summary>
        public static string UndoUpdate { get { return Get("UndoUpdate"); } }

        public static string UndoMoveBlock { get { return Get("UndoMoveBlock"); } }

        /// <summary>
        /// Reads one member.
        /// </summary>
        internal static string Get(string name)
        {
            // Uses the resource manager shared by every property here.
            return ResourceText.Get(Manager, name);
        }

        /// <summary>
        /// Reads a member for an explicit culture.
        /// </summary>
        internal static string Get(string name, System.Globalization.CultureInfo culture)
        {
            // Lets a caller read the text for a chosen culture instead of the default one.
            return ResourceText.Get(Manager, name, culture);
        }

        internal static string Format(string name, params object[] args)
        {
            // The arguments go through unchanged; ResourceText fills them into the named text.
            return ResourceText.Format(Manager, name, args);
        }

        /// <summary>
        /// Created once, when the class is first used, and shared by every lookup.
        /// </summary>
        private static readonly System.Resources.ResourceManager Manager = new System.Resources.ResourceManager(Strings.BaseName, typeof(Strings).Assembly);
    }
}

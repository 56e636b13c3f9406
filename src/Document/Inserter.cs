using Microsoft.Office.Interop.Word;
using System;
using System.Globalization;
using System.IO;
using System.Linq;
using MelvaTix.WordAddIn.Contract;
using MelvaTix.WordAddIn.Engine;

namespace MelvaTix.WordAddIn.Document
{
    /// <summary>
    /// Puts a finished calculation into the document, and puts a fresh one in its place.
    /// </summary>
    public class Inserter
    {
        public void InsertAtSelection(Microsoft.Office.Interop.Word.Document document, string modelPath,
            BatchResultBlock block, string docxPath, string engineVersion)
        {
            /* At a collapsed point, so the fragment is added without replacing anything
             * that was selected. */
            Range range = document.Application.Selection.Range;
            object wdCollapseStart = WdCollapseDirection.wdCollapseStart;
            range.Collapse(ref wdCollapseStart);
            // Kept so a failed caret move can put the caret back where the insert started.
            int caretBefore = range.Start;

            ContentControl control;
            object anchor = range;
            control = document.ContentControls.Add(WdContentControlType.wdContentControlRichText, ref anchor);
            // The tag carries the block id; that is what pairs this control with its record.
            control.Tag = BlockMetadataStore.TagFor(block.Id);
            control.Title = System.IO.Path.GetFileName(modelPath);      // Shown in Word's own chrome

            try
            {
                object missing = Type.Missing;
                control.Range.InsertFile(docxPath, ref missing, ref missing, ref missing, ref missing);
                // Locked only after the fragment is in, since a locked control would refuse the
                // insert.
                control.LockContents = true;

                BlockMetadata inserted = new BlockMetadata
                {
                    Id = block.Id,
                    Product = EngineLocator.ProductForExtension(modelPath),
                    Model = modelPath,
                    RelativeModel = ModelPath.MakeRelative(DocumentPath(document), modelPath),
                    ModelUtc = block.ModelUtc,
                    Hash = block.Hash,
                    EngineVersion = engineVersion,
                    /* UTC with an explicit "Z". */
                    InsertedUtc = DateTime.UtcNow.ToString("yyyy-MM-dd'T'HH:mm:ss'Z'", CultureInfo.InvariantCulture)
                };

                // Saving writes the whole list again: the new block is appended to what was
                // loaded.
                Save(document, Load(document).Concat(new[] { inserted }).ToList());
            }
            catch (Exception)
            {
                // Any failure removes the half-made control, so the document holds no control
                // without a record.
                Discard(control);
                throw;
            }

            // Reached only on success; a failed insert leaves the caret alone.
            MoveCaretAfter(document, control, caretBefore);
        }

        /// <summary>
        /// Removes the block's contents and drops the calculation's .docx into its place,
        /// inside the same control and under its same tag.
        ///
        /// <para>
        /// The whole thing runs as a custom undo record: the delete *and* the inserted
        /// .docx together are one undoable unit and show as one named step in Word's undo
        /// stack.
        /// </para>
        /// </summary>
        public void ReplaceContents(Microsoft.Office.Interop.Word.Document document, ContentControl control, string docxPath)
        {
            if (control == null) throw new ArgumentNullException("control");

            bool relock = control.LockContents;
            // Cleared before the delete; the finally restores whatever lock state the control had.
            control.LockContents = false;   // A locked control refuses to delete its own contents

            // Undo is only needed once the delete has happened; a failure before that changed
            // nothing.
            bool contentsGone = false;      // The fragment lands after this; undo needs to know
            UndoRecord record = document.Application.UndoRecord;
            record.StartCustomRecord(MelvaTix.WordAddIn.Strings.UndoUpdate);

            try
            {
                object missing = Type.Missing;
                control.Range.Delete(ref missing, ref missing);
                contentsGone = true;
                control.Range.InsertFile(docxPath, ref missing, ref missing, ref missing, ref missing);
            }
            catch (Exception)
            {
                if (contentsGone)
                {
                    try
                    {
                        // The record is closed first so one undo takes back the delete as a single
                        // step.
                        record.EndCustomRecord();
                        object times = Type.Missing;
                        ((_Document)document).Undo(ref times);
                    }
                    catch (Exception)
                    {
                        // Best effort; the original exception is the one that matters.
                    }
                }
                throw;
            }
            finally
            {
                // Ends the record only if still open, since the failure path may have ended it
                // already.
                try { if (record.IsRecordingCustomRecord) record.EndCustomRecord(); }
                catch (Exception) { }

                try { control.LockContents = relock; }
                catch (Exception) { }
            }
        }

        /// <summary>
        /// Best-effort.
        /// </summary>
        private static void Discard(ContentControl control)
        {
            try
            {
                try { control.LockContents = false; }
                catch (Exception) { }
                // Passing true deletes the contents with the control.
                control.Delete(true);   // And the fragment it contains
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Just after the control, where the next typed character is the document's own
        /// text again. Best-effort: a caret left at the control's start still works, and
        /// a failing move must not look like a failed insert.
        /// </summary>
        private static void MoveCaretAfter(Microsoft.Office.Interop.Word.Document document, ContentControl control, int caretBefore)
        {
            try
            {
                Selection selection = document.Application.Selection;
                int after = control.Range.End;
                selection.SetRange(after, after);

                // An end position can still fall inside the control; one more character moves it
                // out.
                if (selection.Range.ParentContentControl != null)
                {
                    object unit = WdUnits.wdCharacter;
                    object count = 1;
                    object extend = WdMovementType.wdMove;
                    selection.MoveRight(ref unit, ref count, ref extend);
                }
            }
            catch (Exception)
            {
                // Falls back to where the insert began, so a failed move never surfaces as a
                // failed insert.
                try { document.Application.Selection.SetRange(caretBefore, caretBefore); }
                catch (Exception) { }
            }
        }

        private static string DocumentPath(Microsoft.Office.Interop.Word.Document document)
        {
            try { return string.IsNullOrEmpty(document.Path) ? "" : document.FullName; }
            catch (Exception) { return ""; }
        }

        /// <summary>
        /// Every block recorded for the document.
        ///
        /// Empty — not an error — for a document that has none.
        /// </summary>
        public System.Collections.Generic.IList<BlockMetadata> Load(Microsoft.Office.Interop.Word.Document document)
        {
            Microsoft.Office.Core.CustomXMLPart part = null;

            foreach (Microsoft.Office.Core.CustomXMLPart each in document.CustomXMLParts)
            {
                // With more than one matching part, the last one found wins.
                if (IsOurs(each)) part = each;
            }

            return part == null
                ? new System.Collections.Generic.List<BlockMetadata>()
                : BlockMetadataStore.FromXml(part.XML);
        }

        /// <summary>
        /// Adds a fresh part holding the blocks, then removes every older part of ours.
        /// </summary>
        public void Save(Microsoft.Office.Interop.Word.Document document, System.Collections.Generic.IList<BlockMetadata> blocks)
        {
            // The new part is added before the old ones are removed, so the blocks are always
            // recorded somewhere even if a delete fails.
            Microsoft.Office.Core.CustomXMLPart added = document.CustomXMLParts.Add(
                BlockMetadataStore.ToXml(blocks));

            // Counts down because deleting shifts the later parts' one-based indexes.
            for (int i = document.CustomXMLParts.Count; i >= 1; i--)
            {
                Microsoft.Office.Core.CustomXMLPart part = document.CustomXMLParts[i];

                if (IsOurs(part) && !IsSame(part, added)) part.Delete();
            }
        }

        static bool IsSame(Microsoft.Office.Core.CustomXMLPart part, Microsoft.Office.Core.CustomXMLPart added)
        {
            // Null or unreadable parts count as the same, so they are never deleted.
            try { return part == null || added == null || part.Id == added.Id; }
            catch (Exception) { return true; }
        }

        private static bool IsOurs(Microsoft.Office.Core.CustomXMLPart part)
        {
            // Parts are recognised only by this namespace; changing it leaves earlier documents'
            // records unread.
            try { return part != null && part.NamespaceURI == "urn:melvatix:wordaddin:1"; }
            catch (Exception) { return false; }
        }
    }
}

/*
 * Reads a Word document's calculation blocks by pairing each tagged content control with the block
 * records stored in the document, and judges each block's state from its model file.
 * BlockIndex.Read lists the tagged controls in document order, loads the records through an
 * Inserter and pairs them one to one by id. Each pair becomes a DocumentBlock whose status comes
 * from StatusOf: a missing or unreadable model gives a missing or broken state, and otherwise the
 * model file's hash is compared with the recorded one. Controls and records left unpaired are kept
 * in LastPairing, which each Read replaces.
 */
using Microsoft.Office.Interop.Word;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using MelvaTix.WordAddIn.Contract;
using MelvaTix.WordAddIn.Engine;

namespace MelvaTix.WordAddIn.Document
{
    /// <summary>
    /// A calculation as the document holds it: one inserted block, with its control and
    /// its record paired and its calculation's current state known.
    /// </summary>
    public class DocumentBlock
    {
        /// <summary>
        /// Always set by Read; on the path where the records can't be loaded it carries only an id,
        /// so Metadata is null there.
        /// </summary>
        public PairedBlock Pair { get; internal set; }
        public BlockStatus Status { get; internal set; }

        public ContentControl Control { get; internal set; }

        /// <summary>
        /// Both properties read through Pair, so a block built without a Pair throws here.
        /// </summary>
        public string Id { get { return Pair.Id; } }
        public BlockMetadata Metadata { get { return Pair.Metadata; } }
    }

    public class BlockIndex
    {
        /// <summary>
        /// Used only to load the block records stored in the document.
        /// </summary>
        private readonly Inserter inserter = new Inserter();

        /// <summary>
        /// Replaced at the start of every Read, so after a failed load it is an empty pairing, not
        /// the previous one.
        /// </summary>
        public PairingResult LastPairing { get; private set; }

        /// <summary>
        /// The document's blocks in document order. The first control of an id with a record
        /// pairs; a copy of it, a control without a record and a record without a control are
        /// left to LastPairing.
        /// </summary>
        public IList<DocumentBlock> Read(Microsoft.Office.Interop.Word.Document document)
        {
            List<ContentControl> controls = OurControls(document);
            List<DocumentBlock> blocks = new List<DocumentBlock>();
            PairingResult pairing = new PairingResult
            {
                ControlsWithoutMetadata = new List<string>(),
                MetadataWithoutControls = new List<BlockMetadata>()
            };
            LastPairing = pairing;

            IList<BlockMetadata> records;
            try { records = inserter.Load(document); }
            catch (Exception ex)
            {
                // Without readable records every control is a block that can't be read.
                foreach (ContentControl control in controls)
                {
                    blocks.Add(new DocumentBlock
                    {
                        Pair = new PairedBlock { Id = BlockMetadataStore.IdFromTag(control.Tag) },
                        Control = control,
                        Status = Broken(ex.Message)
                    });
                }
                return blocks;
            }

            string documentPath = PathOf(document);
            // Ids already given a block; a second control with the same id is then treated as a
            // copy.
            HashSet<string> paired = new HashSet<string>(StringComparer.Ordinal);
            foreach (ContentControl control in controls)
            {
                string id = BlockMetadataStore.IdFromTag(control.Tag);
                BlockMetadata record = records.FirstOrDefault(m => m.Id == id);
                // Worked case: controls A (id x), B (id x) and C (id y) with a record only for x
                // give one block for A, while B (a copy) and C (no record) both go into
                // ControlsWithoutMetadata.
                if (record == null || !paired.Add(id))
                {
                    pairing.ControlsWithoutMetadata.Add(id);
                    continue;
                }
                blocks.Add(new DocumentBlock
                {
                    Pair = new PairedBlock
                    {
                        Id = id,
                        Metadata = record
                    },
                    Control = control,
                    Status = StatusOf(record, documentPath)
                });
            }
            // Any record whose id no control claimed is reported as having no control.
            foreach (BlockMetadata record in records)
            {
                if (!paired.Contains(record.Id)) { pairing.MetadataWithoutControls.Add(record); }
            }
            return blocks;
        }

        public ContentControl FindControl(Microsoft.Office.Interop.Word.Document document, string id)
        {
            // First control in document order; null when no control carries that id.
            return OurControls(document).FirstOrDefault(c => BlockMetadataStore.IdFromTag(c.Tag) == id);
        }

        private static List<ContentControl> OurControls(Microsoft.Office.Interop.Word.Document document)
        {
            List<ContentControl> controls = new List<ContentControl>();
            foreach (ContentControl control in document.ContentControls)
            {
                // Only controls whose tag yields an id count as blocks; other content controls are
                // ignored.
                if (BlockMetadataStore.IdFromTag(control.Tag) != null) { controls.Add(control); }
            }
            // OrderBy is stable, so controls starting at the same position keep the order the
            // collection gave them.
            return controls.OrderBy(c => c.Range.Start).ToList();
        }

        /// <summary>
        /// The model is looked for at its recorded path, then relative to the document.
        /// </summary>
        private static BlockStatus StatusOf(BlockMetadata record, string documentPath)
        {
            // Without a model path or a hash nothing can be checked; the reason shown is the model
            // path if there is one, otherwise the block's id.
            if (string.IsNullOrEmpty(record.Model) || string.IsNullOrEmpty(record.Hash))
            {
                return Broken(string.IsNullOrEmpty(record.Model) ? record.Id : record.Model);
            }

            string path = record.Model;
            if (!File.Exists(path)) { path = ModelPath.Resolve(documentPath, record.RelativeModel); }
            // Resolve may give null, e.g. when the document path is empty or there is no relative
            // path, and that counts as a missing model.
            if (path == null || !File.Exists(path))
            {
                return new BlockStatus
                {
                    Condition = BlockCondition.MissingModel,
                    Description = Strings.StateMissing + ": " + record.Model
                };
            }

            // A null hash means the file could not be read, which marks the block broken rather
            // than missing.
            string hash = ModelHash.TryCompute(path);
            if (hash == null) { return Broken(path); }
            return new BlockStatus
            {
                Condition = string.Equals(hash, record.Hash, StringComparison.OrdinalIgnoreCase)
                    ? BlockCondition.Current
                    : BlockCondition.Stale,
                ResolvedPath = path,
                Description = path
            };
        }

        private static BlockStatus Broken(string reason)
        {
            return new BlockStatus
            {
                Condition = BlockCondition.BrokenBlock,
                Description = Strings.StateUnreadable + ": " + reason
            };
        }

        /// <summary>
        /// Empty for a document never saved (its Path is empty) or when Word's object throws.
        /// </summary>
        internal static string PathOf(Microsoft.Office.Interop.Word.Document document)
        {
            try { return string.IsNullOrEmpty(document.Path) ? "" : document.FullName; }
            catch (Exception) { return ""; }
        }
    }
}

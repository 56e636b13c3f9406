using Microsoft.Office.Interop.Word;
using System;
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
        public PairedBlock Pair { get; internal set; }
        public BlockStatus Status { get; internal set; }

        public ContentControl Control { get; internal set; }

        /// <summary>
        /// Both forward to Pair, so they throw while Pair is unset.
        /// </summary>
        public string Id { get { return Pair.Id; } }
        public BlockMetadata Metadata { get { return Pair.Metadata; } }
    }

    public class BlockIndex
    {
        private readonly Inserter inserter = new Inserter();

        public PairingResult LastPairing { get; private set; }

        internal static string PathOf(Microsoft.Office.Interop.Word.Document document)
        {
            // An unsaved document has an empty Path and yields "" rather than an unsaved name.
            try { return string.IsNullOrEmpty(document.Path) ? "" : document.FullName; }
            catch (Exception) { return ""; }
        }
    }
}

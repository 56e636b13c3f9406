using System.Windows.Forms;

namespace MelvaTix.WordAddIn.UI
{
    /// <summary>Asks whether the out-of-date blocks of a document just opened should be updated.</summary>
    public static class StaleBlocksPrompt
    {
        public static bool Ask(IWin32Window owner, string documentName, int count)
        {
            string question = count == 1
                ? Strings.OneStaleBlockQuestion(documentName)
                : Strings.StaleBlocksQuestion(count, documentName);
            DialogResult answer = owner == null
                ? MessageBox.Show(question, Strings.ProductName, MessageBoxButtons.YesNo, MessageBoxIcon.Question)
                : MessageBox.Show(owner, question, Strings.ProductName, MessageBoxButtons.YesNo, MessageBoxIcon.Question);
            return answer == DialogResult.Yes;
        }
    }
}

// Stand-in for Word, the host program: `Word.exe [document]` opens the document, then loads the add-in.
using System;
using System.IO;
using Word = Microsoft.Office.Interop.Word;

namespace StandInWord
{
    public static class Program
    {
        [STAThread]
        public static void Main(string[] args)
        {
            Word.Application app = new Word.Application();
            string path = args.Length > 0 ? Path.GetFullPath(args[0]) : null;
            bool exists = path != null && File.Exists(path);
            if (exists) { app.Documents.Open(path); }
            else { app.Documents.Add(); }
            MainWindow window = new MainWindow(app);
            // A path that does not exist yet is where File > Save writes the new document.
            if (!exists) { window.NewPath = path; }
            window.LoadAddIn();
            System.Windows.Forms.Application.Run(window);
        }
    }
}

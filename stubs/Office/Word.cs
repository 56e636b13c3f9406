// Stand-in for Word's object model (Microsoft.Office.Interop.Word): application, documents, caret, content controls, undo records.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using Microsoft.Office.Core;

namespace Microsoft.Office.Interop.Word
{
    public enum WdCompatibilityMode { wdWord2007 = 12, wdWord2013 = 15 }
    public enum WdCollapseDirection { wdCollapseStart = 1 }
    public enum WdContentControlType { wdContentControlRichText = 0 }
    public enum WdUnits { wdCharacter = 1 }
    public enum WdMovementType { wdMove = 0 }

    public delegate void ApplicationEvents4_DocumentOpenEventHandler(Document Doc);
    public delegate void ApplicationEvents4_WindowActivateEventHandler(Document Doc, Window Wn);

    public class Application
    {
        internal readonly List<Document> OpenDocuments = new List<Document>();
        internal Document Active;
        internal int Created;
        // The clipboard: cut text and the controls it took along (offsets relative to the cut).
        internal string ClipText;
        internal List<ContentControl> ClipControls = new List<ContentControl>();

        public Application()
        {
            Documents = new Documents(this);
            UndoRecord = new UndoRecord(this);
            LanguageSettings = new LanguageSettings();
        }

        public event ApplicationEvents4_DocumentOpenEventHandler DocumentOpen;
        public event ApplicationEvents4_WindowActivateEventHandler WindowActivate;

        public Documents Documents { get; private set; }
        public UndoRecord UndoRecord { get; private set; }
        public LanguageSettings LanguageSettings { get; private set; }

        public Document ActiveDocument
        {
            get
            {
                // Word reports this condition as a COMException; this stub throws
                // InvalidOperationException instead.
                if (Active == null) { throw new InvalidOperationException("This command is not available because no document is open."); }
                return Active;
            }
        }

        public Selection Selection
        {
            get { return ActiveDocument.Selection; }
        }

        public void Activate(Document doc)
        {
            Active = doc;
            ApplicationEvents4_WindowActivateEventHandler handler = WindowActivate;
            if (handler != null) { handler(doc, doc.Window); }
        }

        internal void Opened(Document doc)
        {
            OpenDocuments.Add(doc);
            Active = doc;
        }

        internal void RaiseDocumentOpen(Document doc)
        {
            ApplicationEvents4_DocumentOpenEventHandler handler = DocumentOpen;
            if (handler != null) { handler(doc); }
        }
    }

    public class Documents
    {
        private readonly Application app;

        internal Documents(Application app)
        {
            this.app = app;
        }

        public int Count
        {
            get { return app.OpenDocuments.Count; }
        }

        public Document Add()
        {
            // No event is raised here, whereas Word raises NewDocument when a document is added.
            Document doc = new Document(app, "Document" + (++app.Created));
            app.Opened(doc);
            return doc;
        }

        public Document Open(string fileName)
        {
            // Only files in the XML layout written by Document.Save can be read here, not Word
            // documents as Word opens them.
            Document doc = Document.Load(app, fileName);
            app.Opened(doc);
            app.RaiseDocumentOpen(doc);
            return doc;
        }
    }

    public class Window
    {
        internal Window()
        {
        }
    }

    public class Selection
    {
        private readonly Document doc;
        internal readonly Range Caret;

        internal Selection(Document doc)
        {
            this.doc = doc;
            Caret = new Range(doc, 0, 0, null);
        }

        public Range Range
        {
            get { return new Range(doc, Caret.Start, Caret.End, null); }
        }

        public void SetRange(int start, int end)
        {
            Caret.SetRange(start, end);
        }

        public int MoveRight(ref object Unit, ref object Count, ref object Extend)
        {
            // Unit and Extend are ignored, so the caret always moves by characters from its end
            // and ends collapsed. Word extends the selection instead when Extend is wdExtend.
            int to = Math.Min(Caret.End + Convert.ToInt32(Count), doc.Text.Length);
            int moved = to - Caret.End;
            Caret.SetRange(to, to);
            return moved;
        }
    }

    public class UndoRecord
    {
        private readonly Application app;
        private Document recording;
        private string name;
        private Snapshot snapshot;

        internal UndoRecord(Application app)
        {
            this.app = app;
        }

        public bool IsRecordingCustomRecord
        {
            get { return recording != null; }
        }

        public void StartCustomRecord(string Name)
        {
            if (recording != null) { return; }
            recording = app.ActiveDocument;
            name = Name;
            snapshot = recording.Snap();
        }

        public void EndCustomRecord()
        {
            if (recording == null) { return; }
            snapshot.Name = name;
            recording.PushUndo(snapshot);
            recording = null;
        }
    }

    public class ContentControl
    {
        internal Document Doc;
        internal int From;
        internal int To;
        internal string TagText;
        internal string TitleText;
        internal bool Locked;

        internal ContentControl(Document doc, int from, int to)
        {
            Doc = doc;
            From = from;
            To = to;
        }

        // This control, or an exception when it is no longer in a document.
        internal ContentControl Live
        {
            get
            {
                if (!Doc.Controls.Contains(this)) { throw new InvalidOperationException("The object has been deleted."); }
                return this;
            }
        }

        public Range Range
        {
            get { return new Range(Live.Doc, From + 1, To - 1, this); }
        }

        public string Tag
        {
            get { return Live.TagText; }
            set { Live.TagText = value; Doc.OnChanged(); }
        }

        public string Title
        {
            get { return Live.TitleText; }
            set { Live.TitleText = value; Doc.OnChanged(); }
        }

        public bool LockContents
        {
            get { return Live.Locked; }
            set { Live.Locked = value; Doc.OnChanged(); }
        }

        public void Delete(bool DeleteContents = false)
        {
            if (DeleteContents && Live.Locked) { throw new InvalidOperationException("The contents of this content control are locked."); }
            Live.Doc.Controls.Remove(this);
            if (DeleteContents) { Doc.Replace(From, To, "", null); }
            else
            {
                Doc.Replace(To - 1, To, "", null);
                Doc.Replace(From, From + 1, "", null);
            }
            Doc.OnChanged();
        }
    }

    public class ContentControls : IEnumerable<ContentControl>
    {
        private readonly Document doc;

        internal ContentControls(Document doc)
        {
            this.doc = doc;
        }

        public ContentControl Add(WdContentControlType type, ref object range)
        {
            // The type is ignored, so every control acts as rich text, and a missing range makes
            // this cast fail. Word creates the requested type and uses the selection when no range
            // is given.
            Range wrapped = (Range)range;
            int start = wrapped.Start, end = wrapped.End;
            // As in Word, the control's own start and end marks take a position each around its contents.
            doc.Replace(end, end, Document.EndMark, null);
            doc.Replace(start, start, Document.StartMark, null);
            ContentControl control = new ContentControl(doc, start, end + 2);
            doc.Controls.Add(control);
            doc.OnChanged();
            return control;
        }

        public IEnumerator<ContentControl> GetEnumerator()
        {
            return doc.Controls.OrderBy(c => c.From).ThenBy(c => c.To).ToList().GetEnumerator();
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }
    }
}

// Stand-in for Word's document and range (Microsoft.Office.Interop.Word): text with "\r" paragraphs, content controls and custom XML parts, saved as plain XML.
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Xml.Linq;
using Microsoft.Office.Core;

namespace Microsoft.Office.Interop.Word
{
    public interface _Document
    {
        bool Undo(ref object Times);
    }

    internal class Snapshot
    {
        internal string Name;
        internal string Text;
        internal List<(ContentControl Control, int From, int To, string Tag, string Title, bool Locked)> Controls;
        internal List<CustomXMLPart> Parts;
        internal int CaretStart;
        internal int CaretEnd;
    }

    public class Document : _Document
    {
        private readonly string unsavedName;
        private string file;
        private readonly List<WeakReference<Range>> ranges = new List<WeakReference<Range>>();
        private readonly Stack<Snapshot> undo = new Stack<Snapshot>();
        // A control spans [From, To): its start mark, its contents, its end mark.
        internal const string StartMark = "[", EndMark = "]";
        internal string Text = "";
        internal readonly List<ContentControl> Controls = new List<ContentControl>();
        internal readonly Selection Selection;
        internal readonly Window Window;

        internal Document(Application app, string name)
        {
            Application = app;
            unsavedName = name;
            CompatibilityMode = (int)WdCompatibilityMode.wdWord2013;
            CustomXMLParts = new CustomXMLParts(OnChanged);
            Selection = new Selection(this);
            Window = new Window();
        }

        public event EventHandler Changed;

        public Application Application { get; private set; }
        public int CompatibilityMode { get; private set; }
        public CustomXMLParts CustomXMLParts { get; private set; }

        public ContentControls ContentControls
        {
            get { return new ContentControls(this); }
        }

        public Range Content
        {
            get { return new Range(this, 0, Text.Length, null); }
        }

        public string Path
        {
            get { return file == null ? "" : System.IO.Path.GetDirectoryName(file); }
        }

        public string Name
        {
            get { return file == null ? unsavedName : System.IO.Path.GetFileName(file); }
        }

        public string FullName
        {
            get { return file ?? unsavedName; }
        }

        public string LastUndoName
        {
            get { return undo.Count == 0 ? null : undo.Peek().Name; }
        }

        public void SaveAs(string path)
        {
            file = System.IO.Path.GetFullPath(path);
            Save();
        }

        public void Save()
        {
            // This writes the stub's own XML layout rather than a Word package. If no file has
            // been set yet, it fails on a null path, where Word would ask for a file name.
            new XElement("document", new XAttribute("compatibility", CompatibilityMode),
                Text.Split('\r').Select(p => new XElement("p", p)),
                Controls.Select(c => new XElement("control", new XAttribute("start", c.From), new XAttribute("end", c.To),
                    c.TagText == null ? null : new XAttribute("tag", c.TagText),
                    c.TitleText == null ? null : new XAttribute("title", c.TitleText),
                    new XAttribute("lock", c.Locked))),
                CustomXMLParts.Select(p => new XElement("part", new XAttribute("id", p.Id), p.XML))).Save(file);
        }

        internal static Document Load(Application app, string path)
        {
            XElement root = XDocument.Load(path, LoadOptions.PreserveWhitespace).Root;
            Document doc = new Document(app, null);
            doc.file = System.IO.Path.GetFullPath(path);
            doc.CompatibilityMode = (int?)root.Attribute("compatibility") ?? (int)WdCompatibilityMode.wdWord2013;
            doc.Text = string.Join("\r", root.Elements("p").Select(p => p.Value));
            foreach (XElement c in root.Elements("control"))
            {
                doc.Controls.Add(new ContentControl(doc, (int)c.Attribute("start"), (int)c.Attribute("end"))
                {
                    TagText = (string)c.Attribute("tag"),
                    TitleText = (string)c.Attribute("title"),
                    Locked = (bool?)c.Attribute("lock") == true
                });
            }
            foreach (XElement p in root.Elements("part"))
            {
                doc.CustomXMLParts.Load(p.Value, (string)p.Attribute("id"));
            }
            return doc;
        }

        public void Close()
        {
            // The document is dropped without saving changes or asking about them. Word prompts
            // when there are unsaved changes unless told otherwise.
            Application.OpenDocuments.Remove(this);
            if (Application.Active == this) { Application.Active = Application.OpenDocuments.LastOrDefault(); }
        }

        public bool Undo(object Times)
        {
            // Only snapshots pushed by a custom undo record are kept here, so plain edits made
            // through Replace, Cut, Paste or Delete cannot be undone. Word can undo each edit.
            int times = Times == Type.Missing ? 1 : Convert.ToInt32(Times);
            bool undone = false;
            for (int i = 0; i < times && undo.Count > 0; i++)
            {
                Restore(undo.Pop());
                undone = true;
            }
            if (undone) { OnChanged(); }
            return undone;
        }

        bool _Document.Undo(ref object Times)
        {
            return Undo(Times);
        }

        internal Snapshot Snap()
        {
            return new Snapshot
            {
                Text = Text,
                Controls = Controls.Select(c => (c, c.From, c.To, c.TagText, c.TitleText, c.Locked)).ToList(),
                Parts = CustomXMLParts.Items.ToList(),
                CaretStart = Selection.Caret.From,
                CaretEnd = Selection.Caret.To
            };
        }

        internal void PushUndo(Snapshot snapshot)
        {
            undo.Push(snapshot);
            OnChanged();
        }

        private void Restore(Snapshot snapshot)
        {
            Text = snapshot.Text;
            Controls.Clear();
            foreach ((ContentControl Control, int From, int To, string Tag, string Title, bool Locked) c in snapshot.Controls)
            {
                c.Control.Doc = this;
                c.Control.From = c.From;
                c.Control.To = c.To;
                c.Control.TagText = c.Tag;
                c.Control.TitleText = c.Title;
                c.Control.Locked = c.Locked;
                Controls.Add(c.Control);
            }
            CustomXMLParts.Items.Clear();
            CustomXMLParts.Items.AddRange(snapshot.Parts);
            Selection.SetRange(snapshot.CaretStart, snapshot.CaretEnd);
        }

        internal void Track(Range range)
        {
            ranges.Add(new WeakReference<Range>(range));
        }

        internal void OnChanged()
        {
            EventHandler handler = Changed;
            if (handler != null) { handler(this, EventArgs.Empty); }
        }

        // True when [from, to) lies wholly inside [s, e).
        internal static bool Inside(int from, int to, int s, int e)
        {
            return s <= from && to <= e;
        }

        // Replaces the text [s, e) with value. Owner: the control whose contents range makes the edit; its contents are then the new text.
        internal void Replace(int s, int e, string value, ContentControl owner)
        {
            foreach (ContentControl c in Controls)
            {
                if (c.Locked && (c == owner || s < c.To && e > c.From || c.From < s && s < c.To))
                {
                    throw new InvalidOperationException("The contents of this content control are locked.");
                }
            }
            Controls.RemoveAll(c => c != owner && Inside(c.From, c.To, s, e));
            Text = Text.Substring(0, s) + value + Text.Substring(e);
            int n = value.Length;
            foreach (ContentControl c in Controls)
            {
                if (c == owner) { c.To = s + n + 1; }
                else { Shift(ref c.From, ref c.To, s, e, n); }
            }
            ranges.RemoveAll(w => !w.TryGetTarget(out Range unused));
            foreach (WeakReference<Range> w in ranges)
            {
                if (w.TryGetTarget(out Range r)) { Shift(ref r.From, ref r.To, s, e, n); }
            }
            OnChanged();
        }

        // Deleting [s, e) pulls what follows back; inserting n at s pushes right whatever starts at s or later
        // and grows whatever spans s.
        private static void Shift(ref int from, ref int to, int s, int e, int n)
        {
            from = from <= s ? from : from >= e ? from - e + s : s;
            to = to <= s ? to : to >= e ? to - e + s : s;
            if (from >= s) { from += n; to += n; }
            else if (to > s) { to += n; }
        }
    }

    public class Range
    {
        private readonly Document doc;
        // Set while this range stands for a control's contents (until SetRange or Collapse moves it).
        private ContentControl owner;
        internal int From;
        internal int To;

        internal Range(Document doc, int from, int to, ContentControl owner)
        {
            this.doc = doc;
            From = from;
            To = to;
            this.owner = owner;
            doc.Track(this);
        }

        public int Start
        {
            get { return owner == null ? From : owner.Live.From + 1; }
        }

        public int End
        {
            get { return owner == null ? To : owner.Live.To - 1; }
        }

        public string Text
        {
            get { return doc.Text.Substring(Start, End - Start); }
        }

        public ContentControl ParentContentControl
        {
            get
            {
                int s = Start, e = End;
                return doc.Controls.Where(c => c.From < s && e < c.To)
                    .OrderBy(c => c.To - c.From).FirstOrDefault();
            }
        }

        public void SetRange(int start, int end)
        {
            owner = null;
            From = start;
            To = end;
        }

        public void Collapse(ref object direction)
        {
            // The direction is ignored and the range always collapses to its start. Word collapses
            // to the end for wdCollapseEnd.
            SetRange(Start, Start);
        }

        public int Delete(ref object unit, ref object count)
        {
            // Unit and count are ignored, so a collapsed range deletes nothing and returns 0. Word
            // deletes the next character in that case.
            int deleted = End - Start;
            Replace("");
            return deleted;
        }

        public void InsertFile(string fileName, ref object range, ref object confirmConversions, ref object link, ref object attachment)
        {
            XNamespace w = "http://schemas.openxmlformats.org/wordprocessingml/2006/main";
            XDocument body;
            using (ZipArchive zip = new ZipArchive(File.OpenRead(fileName)))
            using (Stream stream = zip.GetEntry("word/document.xml").Open())
            {
                body = XDocument.Load(stream, LoadOptions.PreserveWhitespace);
            }
            // Only the w:t text of each w:p in the package's main part is inserted, each paragraph
            // ended with "\r", and the other arguments are ignored. Formatting, tabs, breaks and
            // table structure are lost, unlike Word, which inserts the file's content with its
            // formatting.
            Replace(string.Concat(body.Descendants(w + "p")
                .Select(p => string.Concat(p.Descendants(w + "t").Select(t => t.Value)) + "\r")));
        }

        public void Cut()
        {
            int s = Start, e = End;
            List<ContentControl> taken = doc.Controls.Where(c => c != owner && Document.Inside(c.From, c.To, s, e)).ToList();
            string text = Text;
            Replace("");
            foreach (ContentControl c in taken)
            {
                c.From -= s;
                c.To -= s;
            }
            // The cut text and controls go into fields of this Application object, not the system
            // clipboard that Word's Cut uses.
            doc.Application.ClipText = text;
            doc.Application.ClipControls = taken;
        }

        public void Paste()
        {
            Application app = doc.Application;
            int p = Start;
            Replace(app.ClipText ?? "");
            foreach (ContentControl c in app.ClipControls)
            {
                c.Doc = doc;
                c.From += p;
                c.To += p;
                doc.Controls.Add(c);
            }
            // The cut controls are moved rather than copied, and the list is then emptied, so a
            // second Paste brings back the text without its controls. Word can paste the same
            // clipboard content repeatedly.
            app.ClipControls = new List<ContentControl>();
            doc.OnChanged();
        }

        private void Replace(string value)
        {
            int s = Start;
            doc.Replace(s, End, value, owner);
            if (owner == null)
            {
                From = s;
                To = s + value.Length;
            }
        }
    }
}

// Stand-in for Word, the host program: one window with the add-in's ribbon tab, the document and its task panes.
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;
using System.Xml.Linq;
using Microsoft.Office.Core;
using Microsoft.Office.Tools;
using Microsoft.Office.Tools.Word;
using Microsoft.VisualStudio.Tools.Applications.Runtime;
using Word = Microsoft.Office.Interop.Word;

namespace StandInWord
{
    public class MainWindow : Form, IServiceProvider, IRibbonUI
    {
        private readonly Word.Application app;
        private readonly Panel ribbonBar = new Panel { Dock = DockStyle.Top, Height = 118 };
        private readonly Panel body = new Panel { Dock = DockStyle.Fill };
        private readonly RichTextBox view = new RichTextBox { Dock = DockStyle.Fill, ReadOnly = true, HideSelection = false, BackColor = Color.White };
        private readonly Label status = new Label { Dock = DockStyle.Bottom, Height = 20 };
        private readonly ToolStripMenuItem undo = new ToolStripMenuItem("Undo");
        private readonly ToolTip tips = new ToolTip { ShowAlways = true };
        private readonly Dictionary<string, Control> ribbonControls = new Dictionary<string, Control>();
        private readonly Dictionary<CustomTaskPane, Panel> panes = new Dictionary<CustomTaskPane, Panel>();
        private object ribbon;
        private AddInBase addIn;
        private Word.Document shown;
        private bool painting;

        /// <summary>Where File > Save writes a new document that was started with a path.</summary>
        internal string NewPath;

        public MainWindow(Word.Application app)
        {
            this.app = app;
            Size = new Size(1100, 720);
            MenuStrip menu = new MenuStrip();
            ToolStripMenuItem file = new ToolStripMenuItem("File");
            file.DropDownItems.Add("Open...", null, (s, e) => OpenFile());
            file.DropDownItems.Add("Save", null, (s, e) => Save(false));
            file.DropDownItems.Add("Save As...", null, (s, e) => Save(true));
            ToolStripMenuItem edit = new ToolStripMenuItem("Edit");
            edit.DropDownItems.Add(undo);
            edit.DropDownOpening += (s, e) => ShowUndo();
            undo.Click += (s, e) => shown.Undo(Type.Missing);
            menu.Items.Add(file);
            menu.Items.Add(edit);
            MainMenuStrip = menu;
            body.Controls.Add(view);
            Controls.Add(body);
            Controls.Add(status);
            Controls.Add(ribbonBar);
            Controls.Add(menu);
            view.SelectionChanged += OnCaretMoved;
            // Mono keeps no formatting set before the window shows, so the marks are made again then.
            Shown += (s, e) => Repaint();
            Activated += (s, e) => { if (shown != null) { app.Activate(shown); } };
            FormClosed += (s, e) => { if (addIn != null) { addIn.Unload(); } };
            ShowDocument();
        }

        public AddInBase LoadAddIn()
        {
            ApplicationFactory factory = new ApplicationFactory(app);
            factory.TaskPaneAdded += OnPaneAdded;
            factory.TaskPaneRemoved += OnPaneRemoved;
            Type type = Assembly.Load("MelvaTix.WordAddIn").GetTypes()
                .First(t => t.IsDefined(typeof(StartupObjectAttribute), false));
            addIn = (AddInBase)Activator.CreateInstance(type, factory, this);
            addIn.Load();
            IRibbonExtensibility extensibility = addIn.RequestRibbon();
            ribbon = extensibility;
            string xml = extensibility == null ? null : extensibility.GetCustomUI("Microsoft.Word.Document");
            if (xml != null) { BuildRibbon(XElement.Parse(xml)); }
            return addIn;
        }

        public Control RibbonControl(string id)
        {
            Control control;
            return ribbonControls.TryGetValue(id, out control) ? control : null;
        }

        object IServiceProvider.GetService(Type serviceType)
        {
            return serviceType == typeof(Word.Application) ? app : null;
        }

        void IRibbonUI.Invalidate()
        {
            ReadRibbon();
        }

        private void BuildRibbon(XElement ui)
        {
            foreach (XElement tab in ui.Descendants().Where(x => x.Name.LocalName == "tab"))
            {
                Label strip = new Label { Dock = DockStyle.Top, Height = 24, TextAlign = ContentAlignment.MiddleLeft,
                    BackColor = Color.FromArgb(43, 87, 154), ForeColor = Color.White };
                FlowLayoutPanel groups = new FlowLayoutPanel { Dock = DockStyle.Fill };
                Keep(tab, strip);
                foreach (XElement group in tab.Elements().Where(x => x.Name.LocalName == "group"))
                {
                    GroupBox box = new GroupBox { AutoSize = true, AutoSizeMode = AutoSizeMode.GrowAndShrink };
                    FlowLayoutPanel row = new FlowLayoutPanel { AutoSize = true, Location = new Point(6, 18) };
                    box.Controls.Add(row);
                    groups.Controls.Add(box);
                    Keep(group, box);
                    foreach (XElement item in group.Elements())
                    {
                        ButtonBase button;
                        if (item.Name.LocalName == "toggleButton")
                        {
                            CheckBox toggle = new CheckBox { Appearance = Appearance.Button, TextAlign = ContentAlignment.MiddleCenter };
                            toggle.Click += (s, e) => Call(item, "onAction", IdOf(item), toggle.Checked);
                            button = toggle;
                        }
                        else if (item.Name.LocalName == "button")
                        {
                            button = new Button();
                            button.Click += (s, e) => Call(item, "onAction", IdOf(item));
                        }
                        else { continue; }
                        button.AutoSize = true;
                        button.MinimumSize = new Size(72, (string)item.Attribute("size") == "large" ? 60 : 28);
                        row.Controls.Add(button);
                        Keep(item, button);
                    }
                }
                ribbonBar.Controls.Add(groups);
                ribbonBar.Controls.Add(strip);
            }
            ReadRibbon();
            Call(ui, "onLoad", (IRibbonUI)this);
        }

        private void Keep(XElement element, Control control)
        {
            control.Tag = element;
            ribbonControls[(string)element.Attribute("id")] = control;
        }

        private static IRibbonControl IdOf(XElement element)
        {
            return new RibbonControlId { Id = (string)element.Attribute("id") };
        }

        private object Call(XElement element, string callback, params object[] args)
        {
            string name = (string)element.Attribute(callback);
            return name == null ? null : ribbon.GetType().GetMethod(name).Invoke(ribbon, args);
        }

        /// <summary>Reads every control's label, tips, image and pressed state through the callbacks.</summary>
        private void ReadRibbon()
        {
            foreach (Control control in ribbonControls.Values)
            {
                XElement element = (XElement)control.Tag;
                IRibbonControl id = IdOf(element);
                control.Text = (string)Call(element, "getLabel", id) ?? (string)element.Attribute("label") ?? "";
                string tip = (string)Call(element, "getScreentip", id);
                string super = (string)Call(element, "getSupertip", id);
                if (tip != null || super != null) { tips.SetToolTip(control, (tip + "\n" + super).Trim()); }
                object picture = Call(element, "getImage", id);
                ButtonBase button = control as ButtonBase;
                if (picture != null && button != null)
                {
                    try { button.Image = Picture.ToImage(picture); button.TextImageRelation = TextImageRelation.ImageAboveText; }
                    catch (Exception) { }
                }
                object pressed = Call(element, "getPressed", id);
                if (pressed is bool) { ((CheckBox)control).Checked = (bool)pressed; }
            }
        }

        private void OnPaneAdded(CustomTaskPane pane)
        {
            Panel host = new Panel { Dock = DockStyle.Right, Width = pane.Width, Visible = pane.Visible };
            pane.Control.Dock = DockStyle.Fill;
            host.Controls.Add(pane.Control);
            host.Controls.Add(new Label { Dock = DockStyle.Top, Height = 22, Text = pane.Title, BackColor = SystemColors.ControlDark });
            body.Controls.Add(host);
            view.BringToFront();
            panes[pane] = host;
            pane.VisibleChanged += (s, e) =>
            {
                host.Width = pane.Width;
                host.Visible = pane.Visible;
            };
        }

        private void OnPaneRemoved(CustomTaskPane pane)
        {
            body.Controls.Remove(panes[pane]);
            panes.Remove(pane);
        }

        private void ShowDocument()
        {
            Word.Document active = app.Documents.Count > 0 ? app.ActiveDocument : null;
            if (active != shown)
            {
                if (shown != null) { shown.Changed -= OnChanged; }
                shown = active;
                if (shown != null) { shown.Changed += OnChanged; }
            }
            Repaint();
        }

        private void OnChanged(object sender, EventArgs e)
        {
            if (InvokeRequired) { BeginInvoke((Action)Repaint); }
            else { Repaint(); }
        }

        /// <summary>Shows the text with each block marked by colour only, so view and document offsets agree.</summary>
        private void Repaint()
        {
            Text = shown == null ? "Word" : shown.Name + " - Word";
            painting = true;
            view.Clear();
            if (shown != null)
            {
                // Appended piece by piece, blocks in alternating colours: Mono keeps colours only this way.
                string text = shown.Content.Text.Replace('\r', '\n');
                int at = 0, count = 0;
                foreach (Word.ContentControl control in shown.ContentControls)
                {
                    Append(text.Substring(at, control.Range.Start - at), view.ForeColor);
                    Append(text.Substring(control.Range.Start, control.Range.End - control.Range.Start), count++ % 2 == 0 ? Color.MediumBlue : Color.DarkGreen);
                    at = control.Range.End;
                }
                Append(text.Substring(at), view.ForeColor);
                Word.Range caret = app.Selection.Range;
                view.Select(caret.Start, caret.End - caret.Start);
            }
            painting = false;
            ShowUndo();
            ShowTitle();
        }

        private void Append(string text, Color colour)
        {
            view.SelectionStart = view.TextLength;
            view.SelectionColor = colour;
            view.AppendText(text);
        }

        private void OnCaretMoved(object sender, EventArgs e)
        {
            if (painting || shown == null) { return; }
            app.Selection.SetRange(view.SelectionStart, view.SelectionStart + view.SelectionLength);
            ShowTitle();
        }

        /// <summary>The status line names the block that holds the caret, as Word shows a control's title.</summary>
        private void ShowTitle()
        {
            status.Text = "";
            if (shown == null) { return; }
            int at = app.Selection.Range.Start;
            foreach (Word.ContentControl control in shown.ContentControls)
            {
                if (control.Range.Start <= at && at <= control.Range.End) { status.Text = control.Title; }
            }
        }

        private void ShowUndo()
        {
            string name = shown == null ? null : shown.LastUndoName;
            undo.Text = ("Undo " + name).Trim();
            undo.Enabled = name != null;
        }

        private void OpenFile()
        {
            using (OpenFileDialog dialog = new OpenFileDialog())
            {
                if (dialog.ShowDialog(this) != DialogResult.OK) { return; }
                app.Documents.Open(dialog.FileName);
            }
            NewPath = null;
            ShowDocument();
        }

        private void Save(bool ask)
        {
            if (shown == null) { return; }
            string path = shown.Path == "" ? NewPath : null;
            if (ask || (shown.Path == "" && path == null))
            {
                using (SaveFileDialog dialog = new SaveFileDialog())
                {
                    if (dialog.ShowDialog(this) != DialogResult.OK) { return; }
                    path = dialog.FileName;
                }
            }
            if (path == null) { shown.Save(); }
            else { shown.SaveAs(path); }
            NewPath = null;
            Repaint();
        }

        private sealed class RibbonControlId : IRibbonControl
        {
            public string Id { get; set; }
        }

        /// <summary>Reaches AxHost's protected picture conversion.</summary>
        private sealed class Picture : AxHost
        {
            private Picture() : base("") { }

            internal static Image ToImage(object picture) { return GetPictureFromIPicture(picture); }
        }
    }
}

using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;
using MelvaTix.WordAddIn;
using MelvaTix.WordAddIn.Contract;
using MelvaTix.WordAddIn.Document;
using MelvaTix.WordAddIn.Engine;
using Microsoft.Office.Core;
using Microsoft.Office.Interop.Word;
using Microsoft.Win32;
using StandInWord;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

/// <summary>The stand-in Word with the add-in loaded as the program loads it; one per run, as Word allows.</summary>
public sealed class WordHost : IDisposable
{
    internal readonly Microsoft.Office.Interop.Word.Application App = new Microsoft.Office.Interop.Word.Application();
    internal readonly MainWindow Window;
    internal readonly ThisAddIn AddIn;

    public WordHost()
    {
        TestEngine.Register();
        App.Documents.Add();
        Window = new MainWindow(App);
        AddIn = (ThisAddIn)Window.LoadAddIn();
        Window.Show();
    }

    public void Dispose() { Window.Dispose(); }
}

/// <summary>
/// One test for each job the add-in offers: load, ribbon, About, insert, block list, update, update all,
/// edit, delete, unlink, move and the out-of-date prompt, through the add-in as the stand-in Word joins it.
/// </summary>
public class JobTests : IClassFixture<WordHost>
{
    private readonly WordHost host;
    private readonly string folder = Path.Combine(Path.GetTempPath(), "melvatix-jobs", Guid.NewGuid().ToString("N"));

    public JobTests(WordHost host)
    {
        this.host = host;
        Directory.CreateDirectory(folder);
        TestEngine.Register();
    }

    [Fact]
    public void Load_PutsThePaneInATaskPaneAsWideAsItAsksAfterWordsLanguage()
    {
        Microsoft.Office.Tools.CustomTaskPane pane = TaskPane();
        Assert.Same(host.AddIn.Pane, pane.Control);
        Assert.Equal(Strings.PaneTitle, pane.Title);
        Assert.Equal(host.AddIn.Pane.PreferredWidth, pane.Width);
        Assert.Equal(CultureInfo.GetCultureInfo(host.App.LanguageSettings.get_LanguageID(MsoAppLanguageID.msoLanguageIDUI)),
            CultureInfo.DefaultThreadCurrentUICulture);
        Assert.Equal(Strings.ProductName, host.Window.RibbonControl("MelvaTixTab").Text);
    }

    [Fact]
    public void Ribbon_LabelsItsControlsAndTogglesThePane()
    {
        CheckBox toggle = (CheckBox)host.Window.RibbonControl("TogglePane");
        Assert.Equal(Strings.RibbonToggleLabel, toggle.Text);
        Assert.Equal(Strings.RibbonHelpGroupLabel, host.Window.RibbonControl("MelvaTixHelpGroup").Text);
        Assert.Equal(Strings.RibbonAboutLabel, host.Window.RibbonControl("AboutButton").Text);

        bool shown = TaskPane().Visible;
        Click(toggle);
        Assert.Equal(!shown, TaskPane().Visible);
        Assert.Equal(!shown, toggle.Checked);
        Click(toggle);
        Assert.Equal(shown, TaskPane().Visible);
        Assert.Equal(shown, toggle.Checked);
    }

    [Fact]
    public void About_ShowsTheProductAndEachEngineReadyMissingOrTooOld()
    {
        Control about = host.Window.RibbonControl("AboutButton");
        string ready = Answer(DialogResult.OK, () => Click(about)).Single();
        Assert.Contains(Strings.AboutProduct(RibbonLabels.VersionText), ready);
        Assert.Contains("Frame", ready);
        Assert.Contains(Strings.AboutEngineReady, ready);

        TestEngine.Register("1.5");
        Assert.Contains(Strings.AboutEngineTooOld("2.0"), Answer(DialogResult.OK, () => Click(about)).Single());

        Registry.CurrentUser.DeleteSubKeyTree(@"Software\MelvaTix\Engines\Frame");
        Assert.Contains(Strings.AboutEngineMissing, Answer(DialogResult.OK, () => Click(about)).Single());
    }

    [Fact]
    public void Insert_DroppedModelsGoInAtTheCaretAsLockedBlocksWithRecords()
    {
        Microsoft.Office.Interop.Word.Document document = NewDocument();
        string frame = Model("frame.mdl", "frame F1\nspan 6 m");
        string column = Model("column.mdl", "column C2");

        Assert.Empty(Answer(DialogResult.OK, () => Drop(frame, Model("notes.txt", "not a model"), column)));

        ContentControl[] controls = document.ContentControls.ToArray();
        Assert.Equal(new[] { "frame.mdl", "column.mdl" }, controls.Select(c => c.Title));
        Assert.All(controls, c => Assert.True(c.LockContents));
        Assert.Contains("span 6 m", controls[0].Range.Text);
        Assert.Equal(controls[1].Range.End + 1, host.App.Selection.Range.Start);
        IList<BlockMetadata> records = new Inserter().Load(document);
        Assert.Equal(controls.Select(c => BlockMetadataStore.IdFromTag(c.Tag)), records.Select(r => r.Id));
        Assert.Equal(ModelHash.TryCompute(frame), records[0].Hash);
        Assert.Equal("frame.mdl", records[0].RelativeModel);
    }

    [Fact]
    public void Insert_ListsWhatCouldNotGoInAndRefusesOldDocuments()
    {
        Microsoft.Office.Interop.Word.Document document = NewDocument();
        string empty = Model("empty.mdl", "");
        string good = Model("good.mdl", "beam");
        string problems = Answer(DialogResult.OK, () => Drop(empty, good)).Single();
        Assert.StartsWith("empty.mdl: ", problems);
        Assert.Single(document.ContentControls);

        Registry.CurrentUser.DeleteSubKeyTree(@"Software\MelvaTix\Engines\Frame");
        Assert.Equal(Strings.EngineNotInstalledFor("good.mdl"), Answer(DialogResult.OK, () => Drop(good)).Single());
        TestEngine.Register("1.5");
        Assert.Equal(Strings.EngineCannotReportFor("good.mdl", "Frame", "1.5", "2.0"), Answer(DialogResult.OK, () => Drop(good)).Single());
        Assert.Single(document.ContentControls);

        string old = Path.Combine(folder, "old.wdoc");
        File.WriteAllText(old, "<document compatibility=\"11\"><p /></document>");
        Microsoft.Office.Interop.Word.Document oldDocument = host.App.Documents.Open(old);
        Assert.Equal(Strings.DocumentTooOldForBlocks, Answer(DialogResult.OK, () => Drop(good)).Single());
        Assert.Empty(oldDocument.ContentControls);
    }

    [Fact]
    public void BlockList_ShowsEachBlocksStateAndTheOrphans()
    {
        Microsoft.Office.Interop.Word.Document document = NewDocument();
        string current = Model("current.mdl", "a"), stale = Model("stale.mdl", "b"), gone = Model("gone.mdl", "c");
        Insert(current, stale, gone, Model("lost.mdl", "d"));
        File.AppendAllText(stale, "\nchanged");
        File.Delete(gone);
        ContentControl lost = document.ContentControls.Last();
        lost.LockContents = false;
        lost.Delete(true);

        host.App.Activate(document);

        Assert.Equal(new[]
        {
            "current.mdl " + Strings.StateCurrent, "stale.mdl " + Strings.StateOutOfDate,
            "gone.mdl " + Strings.StateMissing, "lost.mdl " + Strings.StateOrphaned
        }, Rows());
        Assert.Equal(Strings.OrphanRecordDetail, List().Items[3].ToolTipText);
    }

    [Fact]
    public void Update_ReplacesTheSelectedReportAsOneUndoStepAndRecordsIt()
    {
        Microsoft.Office.Interop.Word.Document document = NewDocument();
        string model = Model("beam.mdl", "beam");
        Insert(model);
        File.AppendAllText(model, "\nsecond line");
        string before = document.Content.Text;

        Assert.Empty(Answer(DialogResult.OK, () => Command(0, Strings.UpdateButton)));

        Assert.Contains("second line", document.ContentControls.Single().Range.Text);
        Assert.Equal(ModelHash.TryCompute(model), new Inserter().Load(document).Single().Hash);
        Assert.Equal(Strings.OneBlockUpdated, Field<Label>(host.AddIn.Pane, "statusLabel").Text);
        Assert.Equal(new[] { "beam.mdl " + Strings.StateCurrent }, Rows());
        Assert.Equal(Strings.UndoUpdate, document.LastUndoName);
        document.Undo(Type.Missing);
        Assert.Equal(before, document.Content.Text);
    }

    [Fact]
    public void UpdateAll_UpdatesEveryOutOfDateBlockAndWarnsWhenNoneIs()
    {
        Microsoft.Office.Interop.Word.Document document = NewDocument();
        string first = Model("first.mdl", "one"), second = Model("second.mdl", "two");
        Insert(first, second);

        Assert.Equal(Strings.NothingToUpdate, Answer(DialogResult.OK, () => Command(-1, Strings.UpdateAllButton)).Single());

        File.AppendAllText(first, "\nmore");
        File.AppendAllText(second, "\nmore");
        Assert.Empty(Answer(DialogResult.OK, () => Command(-1, Strings.UpdateAllButton)));
        Assert.Equal(Strings.BlocksUpdated(2), Field<Label>(host.AddIn.Pane, "statusLabel").Text);
        Assert.All(document.ContentControls, c => Assert.Contains("more", c.Range.Text));
    }

    [Fact]
    public void Edit_OpensTheModelInItsEngineAndUpdatesTheBlockWhenItChanged()
    {
        Microsoft.Office.Interop.Word.Document document = NewDocument();
        string model = Model("slab.mdl", "slab");
        Insert(model);
        // An engine program that edits the model the way a user would, and calculates as the engine does.
        string editor = Path.Combine(folder, "editor.sh");
        File.WriteAllText(editor, "#!/bin/sh\nif [ \"$1\" = /batch ]; then exec mono \"" + TestEngine.Program
            + "\" \"$@\"; fi\nprintf '\\nedited by hand' >> \"$1\"\n");
        System.Diagnostics.Process.Start("chmod", "+x \"" + editor + "\"").WaitForExit();
        using (RegistryKey engine = Registry.CurrentUser.CreateSubKey(@"Software\MelvaTix\Engines\Frame")) { engine.SetValue("Path", editor); }

        Assert.Empty(Answer(DialogResult.OK, () => Command(0, Strings.EditButton)));

        Assert.Contains("edited by hand", File.ReadAllText(model));
        Assert.Contains("edited by hand", document.ContentControls.Single().Range.Text);
    }

    [Fact]
    public void Delete_RemovesControlReportAndRecordAfterYes()
    {
        Microsoft.Office.Interop.Word.Document document = NewDocument();
        Insert(Model("keep.mdl", "keep"), Model("drop.mdl", "drop"));

        Assert.Equal(Strings.ConfirmDelete, Answer(DialogResult.Yes, () => Command(1, Strings.DeleteButton)).Single());

        Assert.Equal(new[] { "keep.mdl" }, document.ContentControls.Select(c => c.Title));
        Assert.DoesNotContain("drop", document.Content.Text);
        Assert.Equal(new[] { "keep.mdl" }, new Inserter().Load(document).Select(r => Path.GetFileName(r.Model)));
    }

    [Fact]
    public void Unlink_LeavesTheReportAsPlainTextAfterYes()
    {
        Microsoft.Office.Interop.Word.Document document = NewDocument();
        Insert(Model("plain.mdl", "stays as text"));

        Assert.Equal(Strings.ConfirmUnlink, Answer(DialogResult.Yes, () => Command(0, Strings.UnlinkButton)).Single());

        Assert.Empty(document.ContentControls);
        Assert.Contains("stays as text", document.Content.Text);
        Assert.Empty(new Inserter().Load(document));
    }

    [Fact]
    public void Move_SwapsABlockWithItsNeighbourAsOneUndoStep()
    {
        Microsoft.Office.Interop.Word.Document document = NewDocument();
        Insert(Model("upper.mdl", "upper"), Model("lower.mdl", "lower"));
        string before = document.Content.Text;

        Assert.Empty(Answer(DialogResult.OK, () => Command(1, Strings.MoveUpButton)));
        Assert.Equal(new[] { "lower.mdl", "upper.mdl" }, document.ContentControls.Select(c => c.Title));
        Assert.All(document.ContentControls, c => Assert.Contains("Model " + c.Title, c.Range.Text));
        Assert.All(document.ContentControls, c => Assert.True(c.LockContents));
        Assert.Equal(Strings.UndoMoveBlock, document.LastUndoName);

        Assert.Empty(Answer(DialogResult.OK, () => Command(0, Strings.MoveDownButton)));
        Assert.Equal(new[] { "upper.mdl", "lower.mdl" }, document.ContentControls.Select(c => c.Title));
        Assert.Equal(before, document.Content.Text);
    }

    [Fact]
    public void Opening_ADocumentWhoseModelsChangedAsksOnceAndYesUpdatesThem()
    {
        Microsoft.Office.Interop.Word.Document document = NewDocument();
        string model = Model("truss.mdl", "truss");
        Insert(model);
        document.Save();
        document.Close();
        File.AppendAllText(model, "\nrevised");

        IList<string> asked = Answer(DialogResult.Yes, () => document = host.App.Documents.Open(document.FullName));
        Assert.Equal(new[] { Strings.OneStaleBlockQuestion(document.Name) }, asked);
        Assert.Contains("revised", document.ContentControls.Single().Range.Text);

        document.Close();
        File.AppendAllText(model, "\nagain");
        Assert.Empty(Answer(DialogResult.Yes, () => host.App.Documents.Open(document.FullName)));
    }

    private Microsoft.Office.Tools.CustomTaskPane TaskPane()
    {
        return Field<Microsoft.Office.Tools.CustomTaskPane>(host.AddIn, "taskPane");
    }

    private Microsoft.Office.Interop.Word.Document NewDocument()
    {
        Microsoft.Office.Interop.Word.Document document = host.App.Documents.Add();
        document.SaveAs(Path.Combine(folder, "report.wdoc"));
        return document;
    }

    private string Model(string name, string text)
    {
        string path = Path.Combine(folder, name);
        File.WriteAllText(path, text);
        return path;
    }

    private void Insert(params string[] models)
    {
        Assert.Empty(Answer(DialogResult.OK, () => Drop(models)));
    }

    /// <summary>Drops files on the pane's drop zone, as a user's drag does.</summary>
    private void Drop(params string[] paths)
    {
        DataObject data = new DataObject(DataFormats.FileDrop, paths);
        Invoke(host.AddIn.Pane, "OnDragDrop", null, new DragEventArgs(data, 0, 0, 0, DragDropEffects.Copy, DragDropEffects.Copy));
        System.Windows.Forms.Application.DoEvents();
    }

    /// <summary>Selects a row of the pane's list (none for -1) and clicks the toolbar button with that text.</summary>
    private void Command(int row, string button)
    {
        host.AddIn.SetPaneVisible(true);
        host.App.Activate(host.App.ActiveDocument);
        System.Windows.Forms.Application.DoEvents();
        if (row >= 0) { List().Items[row].Selected = true; Invoke(List(), "OnSelectedIndexChanged", EventArgs.Empty); }
        ToolStripItem item = Field<ToolStrip>(host.AddIn.Pane, null).Items.Cast<ToolStripItem>().Single(i => i.Text == button);
        Assert.True(item.Enabled);
        item.PerformClick();
        System.Windows.Forms.Application.DoEvents();
    }

    private ListView List()
    {
        return Field<ListView>(host.AddIn.Pane, "blockList");
    }

    private IEnumerable<string> Rows()
    {
        return List().Items.Cast<ListViewItem>().Select(i => i.Text + " " + i.SubItems[1].Text);
    }

    /// <summary>
    /// Runs the action while answering every message box and the About dialog it opens; gives back
    /// what each said. The progress dialog is left to close by itself.
    /// </summary>
    private static IList<string> Answer(DialogResult answer, Action action)
    {
        List<string> said = new List<string>();
        using (Timer timer = new Timer { Interval = 50 })
        {
            timer.Tick += (s, e) =>
            {
                foreach (Form form in new ArrayList(System.Windows.Forms.Application.OpenForms))
                {
                    FieldInfo text = form.GetType().GetField("msgbox_text", BindingFlags.NonPublic | BindingFlags.Instance);
                    if (text != null) { said.Add((string)text.GetValue(form)); }
                    else if (form is MelvaTix.WordAddIn.UI.AboutDialog) { said.Add(TextOf(form)); }
                    else { continue; }
                    form.DialogResult = answer;
                }
            };
            timer.Start();
            action();
        }
        return said;
    }

    private static string TextOf(Control control)
    {
        return control.Text + Environment.NewLine + string.Join(Environment.NewLine, control.Controls.Cast<Control>().Select(TextOf));
    }

    private static void Click(Control control)
    {
        Invoke(control, "OnClick", EventArgs.Empty);
    }

    private static void Invoke(object target, string method, params object[] args)
    {
        target.GetType().GetMethods(BindingFlags.NonPublic | BindingFlags.Instance)
            .First(m => m.Name == method && m.GetParameters().Length == args.Length).Invoke(target, args);
    }

    /// <summary>A private field by name, or the first of its type where no name is given.</summary>
    private static T Field<T>(object owner, string name)
    {
        foreach (FieldInfo field in owner.GetType().GetFields(BindingFlags.NonPublic | BindingFlags.Instance))
        {
            if (name == null ? typeof(T).IsAssignableFrom(field.FieldType) : field.Name == name) { return (T)field.GetValue(owner); }
        }
        if (name == null)
        {
            foreach (Control control in ((Control)owner).Controls) { if (control is T) { return (T)(object)control; } }
        }
        throw new MissingFieldException(owner.GetType().Name, name);
    }
}

using System;
using System.IO;
using System.IO.Compression;
using System.Linq;
using MelvaTix.WordAddIn.Contract;
using MelvaTix.WordAddIn.Document;
using MelvaTix.WordAddIn.Engine;
using Microsoft.Office.Interop.Word;
using Xunit;

public class BlockIndexTests : IDisposable
{
    private readonly string dir = Path.Combine(Path.GetTempPath(), "blockindex-" + Guid.NewGuid().ToString("N"));
    private readonly Application app = new Application();
    private readonly Microsoft.Office.Interop.Word.Document document;

    public BlockIndexTests()
    {
        Directory.CreateDirectory(Path.Combine(dir, "models"));
        document = app.Documents.Add();
        document.SaveAs(Path.Combine(dir, "report.docx"));
    }

    public void Dispose()
    {
        try { Directory.Delete(dir, true); } catch (Exception) { }
        try { Directory.Delete(dir + "-moved", true); } catch (Exception) { }
    }

    private string Insert(string id, bool withHash = true)
    {
        string model = Path.Combine(dir, "models", id + ".mdl");
        File.WriteAllText(model, "model " + id);
        string docx = Path.Combine(dir, id + ".docx");
        using (ZipArchive zip = new ZipArchive(File.Create(docx), ZipArchiveMode.Create))
        using (StreamWriter writer = new StreamWriter(zip.CreateEntry("word/document.xml").Open()))
        {
            writer.Write("<w:document xmlns:w=\"http://schemas.openxmlformats.org/wordprocessingml/2006/main\">" +
                "<w:body><w:p><w:r><w:t>report " + id + "</w:t></w:r></w:p></w:body></w:document>");
        }
        BatchResultBlock block = new BatchResultBlock
        {
            Id = id, IsOk = true, DocxFileName = id + ".docx", ModelUtc = "2024-01-01T00:00:00Z",
            Hash = withHash ? ModelHash.TryCompute(model) : null
        };
        new Inserter().InsertAtSelection(document, model, block, docx, "2.0");
        return model;
    }

    [Fact]
    public void CopiesStrayControlsAndStrayRecordsStayUnpaired()
    {
        Insert("a");
        Insert("b");
        AddControl("a");   // a copy of block a
        AddControl("x");   // a control without a record
        ContentControl b = new BlockIndex().FindControl(document, "b");
        b.LockContents = false;
        b.Delete(true);
        BlockIndex index = new BlockIndex();

        Assert.Equal(new[] { "a" }, index.Read(document).Select(block => block.Id));

        Assert.Equal(new[] { "a", "x" }, index.LastPairing.ControlsWithoutMetadata);
        Assert.Equal("b", index.LastPairing.MetadataWithoutControls.Single().Id);
    }

    private void AddControl(string id)
    {
        Range range = document.Content;
        range.SetRange(range.End, range.End);
        object anchor = range;
        document.ContentControls.Add(WdContentControlType.wdContentControlRichText, ref anchor).Tag =
            BlockMetadataStore.TagFor(id);
    }

    [Fact]
    public void StateFollowsTheModel()
    {
        Insert("same");
        string changed = Insert("changed");
        string gone = Insert("gone");
        Insert("nohash", withHash: false);
        string locked = Insert("locked");
        File.AppendAllText(changed, " edited");
        File.Delete(gone);

        BlockStatus[] states;
        using (new FileStream(locked, FileMode.Open, FileAccess.ReadWrite, FileShare.None))
        {
            states = new BlockIndex().Read(document).Select(b => b.Status).ToArray();
        }

        Assert.Equal(new[] { BlockCondition.Current, BlockCondition.Stale, BlockCondition.MissingModel,
            BlockCondition.BrokenBlock, BlockCondition.BrokenBlock }, states.Select(s => s.Condition).ToArray());
        Assert.Equal(changed, states[1].ResolvedPath);
        Assert.Null(states[2].ResolvedPath);
        Assert.Contains(gone, states[2].Description);
        Assert.Null(states[3].ResolvedPath);
        Assert.Null(states[4].ResolvedPath);
    }

    [Fact]
    public void ModelIsFoundRelativeToAMovedDocument()
    {
        string model = Insert("a");
        document.Save();
        document.Close();
        Directory.Move(dir, dir + "-moved");

        Microsoft.Office.Interop.Word.Document moved = app.Documents.Open(Path.Combine(dir + "-moved", "report.docx"));
        DocumentBlock block = new BlockIndex().Read(moved).Single();

        Assert.Equal(BlockCondition.Current, block.Status.Condition);
        Assert.Equal(Path.GetFullPath(Path.Combine(dir + "-moved", "models", "a.mdl")), Path.GetFullPath(block.Status.ResolvedPath));
        Assert.Equal(model, block.Metadata.Model);
    }
}

// Stand-in for the calculation engine program: registers itself, calculates batches of models into .docx reports, edits a model.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Security.Cryptography;
using System.Windows.Forms;
using System.Xml.Linq;
using Microsoft.Win32;

namespace StandInEngine
{
    internal static class Program
    {
        private static readonly XNamespace W = "http://schemas.openxmlformats.org/wordprocessingml/2006/main";

        [STAThread]
        private static int Main(string[] args)
        {
            if (args.Length >= 1 && args[0] == "--register") { return Register(args.Length > 1 ? args[1] : OwnVersion()); }
            if (args.Length == 4 && args[0] == "/batch" && args[2] == "/out") { return Batch(args[1], args[3]); }
            if (args.Length == 1) { return Edit(args[0]); }
            Console.Error.WriteLine("Engine.exe --register [version] | /batch <request.xml> /out <folder> | <model>");
            return 2;
        }

        private static string OwnVersion()
        {
            return typeof(Program).Assembly.GetName().Version.ToString(3);
        }

        private static int Register(string version)
        {
            string path = typeof(Program).Assembly.Location;
            using (RegistryKey key = Registry.CurrentUser.CreateSubKey(@"Software\MelvaTix\Engines\Frame"))
            {
                key.SetValue("Path", path);
                key.SetValue("Version", version);
            }
            Console.WriteLine("Registered Frame " + version + ": " + path);
            return 0;
        }

        private static int Batch(string requestFile, string outDir)
        {
            XElement request;
            try { request = XDocument.Load(requestFile).Root; }
            catch (Exception ex)
            {
                Console.Error.WriteLine("The request can't be read: " + ex.Message);
                return 1;
            }
            Directory.CreateDirectory(outDir);

            XElement result = new XElement("result", new XAttribute("engineVersion", OwnVersion()));
            foreach (XElement model in request.Elements("model"))
            {
                string id = (string)model.Attribute("id");
                string path = (string)model.Attribute("path");
                XElement block = new XElement("block", new XAttribute("id", id));
                result.Add(block);
                if (!File.Exists(path))
                {
                    block.Add(new XAttribute("ok", false), new XAttribute("message", "The model file is missing: " + path));
                    continue;
                }

                string[] lines = File.ReadAllLines(path);
                block.Add(new XAttribute("hash", Hash(path)),
                          new XAttribute("modelUtc", File.GetLastWriteTimeUtc(path).ToString("yyyy-MM-dd'T'HH:mm:ss'Z'", CultureInfo.InvariantCulture)));
                if (lines.All(string.IsNullOrWhiteSpace))
                {
                    block.Add(new XAttribute("ok", false), new XAttribute("message", "The model is empty: there is nothing to calculate."));
                    continue;
                }

                string docx = id + ".docx";
                WriteReport(Path.Combine(outDir, docx),
                    new[] { "Model " + Path.GetFileName(path) }.Concat(lines).Concat(new[] { lines.Length + " lines" }));
                block.Add(new XAttribute("ok", true), new XAttribute("docx", docx));
            }
            result.Save(Path.Combine(outDir, "result.xml"));
            return 0;
        }

        private static string Hash(string path)
        {
            using (FileStream stream = File.OpenRead(path))
            using (SHA256 sha = SHA256.Create())
            {
                return string.Concat(sha.ComputeHash(stream).Select(b => b.ToString("x2")));
            }
        }

        /// <summary>A minimal WordprocessingML package: one paragraph per text.</summary>
        private static void WriteReport(string file, IEnumerable<string> paragraphs)
        {
            XNamespace types = "http://schemas.openxmlformats.org/package/2006/content-types";
            XNamespace rels = "http://schemas.openxmlformats.org/package/2006/relationships";
            using (ZipArchive zip = new ZipArchive(File.Create(file), ZipArchiveMode.Create))
            {
                Part(zip, "[Content_Types].xml", new XElement(types + "Types",
                    new XElement(types + "Default", new XAttribute("Extension", "rels"),
                        new XAttribute("ContentType", "application/vnd.openxmlformats-package.relationships+xml")),
                    new XElement(types + "Override", new XAttribute("PartName", "/word/document.xml"),
                        new XAttribute("ContentType", "application/vnd.openxmlformats-officedocument.wordprocessingml.document.main+xml"))));
                Part(zip, "_rels/.rels", new XElement(rels + "Relationships",
                    new XElement(rels + "Relationship", new XAttribute("Id", "rId1"), new XAttribute("Target", "word/document.xml"),
                        new XAttribute("Type", "http://schemas.openxmlformats.org/officeDocument/2006/relationships/officeDocument"))));
                Part(zip, "word/document.xml", new XElement(W + "document", new XAttribute(XNamespace.Xmlns + "w", W),
                    new XElement(W + "body", paragraphs.Select(text => new XElement(W + "p", new XElement(W + "r",
                        new XElement(W + "t", new XAttribute(XNamespace.Xml + "space", "preserve"), text)))))));
            }
        }

        private static void Part(ZipArchive zip, string name, XElement root)
        {
            using (Stream stream = zip.CreateEntry(name).Open()) { root.Save(stream); }
        }

        /// <summary>The model's text in a window; saved when the window closes, if changed.</summary>
        private static int Edit(string path)
        {
            string original = File.Exists(path) ? File.ReadAllText(path) : "";
            TextBox text = new TextBox
            {
                Multiline = true, AcceptsReturn = true, AcceptsTab = true, WordWrap = false,
                ScrollBars = ScrollBars.Both, Dock = DockStyle.Fill, Text = original
            };
            Form window = new Form { Text = Path.GetFileName(path) + " - Engine", Width = 600, Height = 400 };
            window.Controls.Add(text);
            window.FormClosed += (sender, e) => { if (text.Text != original) { File.WriteAllText(path, text.Text); } };
            Application.Run(window);
            return 0;
        }
    }
}

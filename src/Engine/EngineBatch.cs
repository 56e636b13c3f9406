using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using System.Xml.Linq;
using MelvaTix.WordAddIn.Contract;

namespace MelvaTix.WordAddIn.Engine
{
    /// <summary>
    /// Runs the engines over a set of requests, one run per engine program:
    /// <c>program /batch "request.xml" /out "folder"</c>, then reads the folder's result.xml.
    /// </summary>
    public class EngineBatch
    {
        public CalculationOutcome Run(IList<CalculationRequest> requests, CancellationToken cancel)
        {
            CalculationOutcome outcome = new CalculationOutcome();
            Dictionary<string, List<CalculationRequest>> byProgram =
                new Dictionary<string, List<CalculationRequest>>(StringComparer.OrdinalIgnoreCase);

            foreach (CalculationRequest request in requests)
            {
                string product = EngineLocator.ProductForExtension(request.ModelPath);
                string version = null;
                string program = product == null ? null : EngineLocator.Installed(product, out version);
                if (program == null)
                {
                    outcome.Unresolved.Add(request);
                    continue;
                }
                if (!EngineLocator.IsCapable(version))
                {
                    outcome.Incapable.Add(new IncapableCalculation
                    {
                        Request = request,
                        Product = product,
                        Version = version,
                        Minimum = EngineLocator.Minimum
                    });
                    continue;
                }
                List<CalculationRequest> group;
                if (!byProgram.TryGetValue(program, out group))
                {
                    group = new List<CalculationRequest>();
                    byProgram[program] = group;
                }
                group.Add(request);
            }

            foreach (KeyValuePair<string, List<CalculationRequest>> group in byProgram)
            {
                CalculatedRun run = cancel.IsCancellationRequested ? null : RunOne(group.Key, group.Value, cancel);
                if (run == null)
                {
                    outcome.Cancelled = true;
                    break;
                }
                outcome.Runs.Add(run);
            }
            return outcome;
        }

        /// <summary>Null when cancelled: the engine is stopped.</summary>
        private static CalculatedRun RunOne(string program, List<CalculationRequest> requests, CancellationToken cancel)
        {
            string outDir = Path.Combine(Path.GetTempPath(), "MelvaTix-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(outDir);
            string requestFile = Path.Combine(outDir, "request.xml");
            new XElement("request", requests.Select(r =>
                new XElement("model", new XAttribute("id", r.Id), new XAttribute("path", r.ModelPath)))).Save(requestFile);

            CalculatedRun run = new CalculatedRun
            {
                Requests = requests,
                Run = new BatchRunOutcome { OutDir = outDir }
            };
            ProcessStartInfo start = new ProcessStartInfo(program, "/batch \"" + requestFile + "\" /out \"" + outDir + "\"");
            start.UseShellExecute = false;
            start.CreateNoWindow = true;
            int exitCode;
            try
            {
                using (Process process = Process.Start(start))
                {
                    while (!process.WaitForExit(50) && !cancel.IsCancellationRequested) { }
                    if (cancel.IsCancellationRequested)
                    {
                        try { process.Kill(); } catch (Exception) { }
                        return null;
                    }
                    exitCode = process.ExitCode;
                }
            }
            catch (Exception ex)
            {
                run.Failure = Strings.CouldNotStartProgramBecause(program, ex.Message);
                return run;
            }

            try { run.Run.Result = ReadResult(Path.Combine(outDir, "result.xml")); }
            catch (Exception) { }
            if (run.Run.Result == null || exitCode != 0) { run.Failure = Strings.CalculationFailed; }
            return run;
        }

        private static BatchResult ReadResult(string file)
        {
            XElement root = XDocument.Load(file).Root;
            BatchResult result = new BatchResult { EngineVersion = (string)root.Attribute("engineVersion") };
            foreach (XElement block in root.Elements("block"))
            {
                result.Blocks.Add(new BatchResultBlock
                {
                    Id = (string)block.Attribute("id"),
                    IsOk = (bool?)block.Attribute("ok") == true,
                    Message = (string)block.Attribute("message"),
                    DocxFileName = (string)block.Attribute("docx"),
                    Hash = (string)block.Attribute("hash"),
                    ModelUtc = (string)block.Attribute("modelUtc")
                });
            }
            return result;
        }
    }
}

/*
 * Runs the processor's public entry points end to end. These are file-to-file and in-place file
 * processing, text processing by ref and by return, validation of reports and settings documents,
 * documents set through properties, and task processing with its done and progress events. Each
 * test instance gets its own temporary directory, which Write fills and Dispose deletes with all
 * its contents. Results are checked by parsing the output and looking for a BRINEZAResults element
 * on the stems.
 */
using System;
using System.IO;
using System.Linq;
using System.Xml;
using System.Xml.Linq;
using Xunit;
using static BRINEZA.Tests.Documents;

namespace BRINEZA.Tests
{
    /// <summary>
    /// One test a job, each through HPRProcessor as a caller uses it.
    /// </summary>
    public class JobTests : IDisposable
    {
        /// <summary>
        /// xUnit creates a new instance for each test, so each test gets a fresh directory.
        /// </summary>
        readonly string dir = Directory.CreateTempSubdirectory("brineza").FullName;

        public void Dispose()
        {
            // The delete is recursive because tests leave settings, reports and output files in
            // the directory.
            Directory.Delete(dir, true);
        }

        string Write(string name, XDocument document)
        {
            // Returns the full path so that tests can pass it wherever a file argument is
            // expected.
            string path = Path.Combine(dir, name);
            document.Save(path);
            return path;
        }

        [Fact]
        public void ProcessFile_WritesResultsIntoTheReportAndProcessesItAgain()
        {
            string settings = Write("settings.xml", StandardSettings()), report = Write("report.xml", StandardReport());
            var processor = new HPRProcessor();

            // Processing the same file twice checks that a second run does not add a second
            // BRINEZAResults to a stem that already has one.
            processor.ProcessFile(settings, report);
            processor.ProcessFile(settings, report);

            Assert.All(Stems(XDocument.Load(report)), stem => Assert.Single(stem.Descendants(Ns + "BRINEZAResults")));
        }

        [Fact]
        public void ProcessAndCreateFile_WritesTheDestinationAndLeavesTheSource()
        {
            string settings = Write("settings.xml", StandardSettings()), report = Write("report.xml", StandardReport());
            // The source text is read before processing so that the assertion can show the report
            // file was left unchanged.
            string source = File.ReadAllText(report), destination = Path.Combine(dir, "out.xml");

            new HPRProcessor().ProcessAndCreateFile(settings, report, destination);

            Assert.Equal(source, File.ReadAllText(report));
            Assert.All(Stems(XDocument.Load(destination)), stem => Assert.NotNull(BRINEZAResults(stem)));
        }

        [Fact]
        public void ProcessTextByRef_WithNullSettingsKeepsThePreviousSettings()
        {
            var processor = new HPRProcessor();
            string first = StandardReport().ToString(), second = first;

            // The ref parameter carries the processed report back into first.
            processor.ProcessText(StandardSettings().ToString(), ref first);
            // This call passes null settings, so it must reuse the settings parsed by the first
            // call on the same processor.
            processor.ProcessText(null, ref second);

            Assert.Contains("BRINEZAResults", first);
            // The same input with the same settings must give the same text.
            Assert.Equal(first, second);
        }

        [Fact]
        public void ProcessTextByReturn_WithNullSettingsKeepsThePreviousSettings()
        {
            var processor = new HPRProcessor();
            string report = StandardReport().ToString();

            string first = processor.ProcessText(StandardSettings().ToString(), report);
            string second = processor.ProcessText(null, report);

            // The input text stays without results; only the returned text carries them.
            Assert.DoesNotContain("BRINEZAResults", report);
            Assert.Contains("BRINEZAResults", first);
            Assert.Equal(first, second);
        }

        [Fact]
        public void ParseAndValidateHPR_AcceptsAValidReport()
        {
            var processor = new HPRProcessor();

            processor.ParseAndValidateHPR(StandardReport().ToString());

            // After a successful parse, HPRMessage holds the report, and its root is in the
            // namespace Ns.
            Assert.Equal("urn:skogforsk:stanford2010", processor.HPRMessage.Root.Name.NamespaceName);
        }

        [Theory]
        [InlineData("version", "HPR message could not be validated")]
        [InlineData("StemKey", "StemKey")]
        public void ParseAndValidateHPR_RejectsAnInvalidReportWithTheReason(string change, string reason)
        {
            XDocument report = StandardReport();
            // Version 9.9 makes the whole message fail validation. A non-numeric StemKey gives a
            // message that names the element.
            if (change == "version")
                report.Root.SetAttributeValue("version", "9.9");
            else
                report.Descendants(Ns + "StemKey").First().Value = "one";
            var processor = new HPRProcessor();

            // The failure is thrown as XmlException and also left in LastProcessMessage for the
            // caller.
            Assert.Throws<XmlException>(() => processor.ParseAndValidateHPR(report.ToString()));
            Assert.Contains(reason, processor.LastProcessMessage);
        }

        [Fact]
        public void ParseAndValidateHPRCMS_AcceptsAValidSettingsDocument()
        {
            var processor = new HPRProcessor();

            processor.ParseAndValidateHPRCMS(StandardSettings().ToString());

            Assert.Equal("BRINEZASettingsDocument", processor.BRINEZASettingsDocument.Root.Name.LocalName);
        }

        [Theory]
        [InlineData("namespace", "illegal namespace")]
        [InlineData("DefaultCoordinate", "DefaultCoordinate")]
        public void ParseAndValidateHPRCMS_RejectsAnInvalidSettingsDocument(string change, string reason)
        {
            XDocument settings = StandardSettings();
            // Moving every element into another namespace must be reported as an illegal
            // namespace. Removing DefaultCoordinate from the block gives a message that names it.
            if (change == "namespace")
                foreach (XElement element in settings.Descendants())
                    element.Name = XName.Get(element.Name.LocalName, "urn:example:other");
            else
                settings.Descendants(Ns + "DefaultCoordinate").Remove();
            var processor = new HPRProcessor();

            Assert.Throws<XmlException>(() => processor.ParseAndValidateHPRCMS(settings.ToString()));
            Assert.Contains(reason, processor.LastProcessMessage);
        }

        [Fact]
        public void Process_OnDocumentsSetThroughTheProperties_DisableHPRValidationLetsAnUndeclaredRootThrough()
        {
            XDocument report = StandardReport();
            // Renaming the root takes it outside what validation accepts, so Process throws until
            // validation is turned off.
            report.Root.Name = Ns + "ProductionReport";
            var processor = new HPRProcessor { BRINEZASettingsDocument = StandardSettings(), HPRMessage = report };

            Assert.Throws<XmlException>(() => processor.Process());
            processor.DisableHPRValidation = true;
            // With validation off, the same document is processed and every stem gets results.
            processor.Process();

            Assert.All(Stems(processor.HPRMessage), stem => Assert.NotNull(BRINEZAResults(stem)));
        }

        [Theory]
        [InlineData(TaskInfo.RefTypes.BothText)]
        [InlineData(TaskInfo.RefTypes.BothFile)]
        public void ProcessTask_ReportsTheResultsAndProgressTo100(TaskInfo.RefTypes refType)
        {
            string settings = StandardSettings().ToString(), report = StandardReport().ToString();
            // For BothFile the task's settings and report are paths instead of text, and the
            // processed report is written back to its file.
            if (refType == TaskInfo.RefTypes.BothFile)
            {
                settings = Write("settings.xml", StandardSettings());
                report = Write("report.xml", StandardReport());
            }
            var task = new TaskInfo("task", settings, report, refType, false);
            var processor = new HPRProcessor();
            ProcessTaskEventArgs done = null;
            int progress = 0;
            processor.onProcessTaskDoneEvent += (sender, e) => done = e;
            // Only the highest progress value is kept, because the test asserts only that 100 is
            // reached.
            processor.onProgressEvent += (sender, e) => progress = Math.Max(progress, e.Value);

            processor.ProcessTask(task);

            Assert.False(done.error);
            Assert.Same(task, done.taskinfo);
            // With text references the processed report comes back in task.HPRRef; with file
            // references it is read from the file.
            string processed = refType == TaskInfo.RefTypes.BothText ? task.HPRRef : File.ReadAllText(report);
            Assert.All(Stems(XDocument.Parse(processed)), stem => Assert.NotNull(BRINEZAResults(stem)));
            Assert.Equal(100, progress);
        }

        [Theory]
        [InlineData("unparsable", "HPR message could not be parsed")]
        [InlineData("missing", "BRINEZA settings document could not be loaded")]
        [InlineData("locked", "Error writing HPR file")]
        public void ProcessTask_ReportsAnErrorForAReportThatCannotBeReadOrWritten(string fault, string reason)
        {
            string report = Write("report.xml", StandardReport());
            // The unparsable case gives truncated report text. The missing case points the
            // settings at a file that does not exist. The locked case uses valid files but holds
            // the report open while it is written.
            var task = fault == "unparsable" ? new TaskInfo("task", StandardSettings().ToString(), "<HarvestedProduction", TaskInfo.RefTypes.BothText, false)
                : new TaskInfo("task", fault == "missing" ? Path.Combine(dir, "missing.xml") : Write("settings.xml", StandardSettings()), report, TaskInfo.RefTypes.BothFile, false);
            var processor = new HPRProcessor();
            ProcessTaskEventArgs done = null;
            FileStream lockedReport = null;
            processor.onProcessTaskDoneEvent += (sender, e) => done = e;
            // The report is locked once processing is done, just before it is written back.
            processor.onProgressEvent += (sender, e) => { if (fault == "locked" && e.Value == 100) lockedReport = new FileStream(report, FileMode.Open, FileAccess.Read, FileShare.None); };

            processor.ProcessTask(task);
            // The lock is released after ProcessTask returns so that Dispose can delete the
            // directory.
            lockedReport?.Dispose();

            // ProcessTask does not throw for these faults; instead, the done event carries the
            // error flag and the reason in processinfo.
            Assert.True(done.error);
            Assert.Contains(reason, done.processinfo);
        }
    }
}

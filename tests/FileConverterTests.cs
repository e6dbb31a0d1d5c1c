/*
 * Hosts FileConverter on a fixed loopback port, sends each request through a WCF channel and, as a
 * trace listener, collects every line the service traces. The tests check the response or fault
 * code, and read the temp file paths out of the trace to make sure those files are gone
 * afterwards. The constructor sets up the host and listener, and Dispose takes them down again, so
 * each test class instance holds the port only while its test runs.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.ServiceModel;
using System.Text;
using Xunit;

namespace brimeVan {
    /// <summary>
    /// Hosts the service on a loopback port of its own, as the host program does, and calls it
    /// through a WCF channel; the trace lines of each request are collected.
    /// </summary>
    public class FileConverterTests : TraceListener, IDisposable {
        /// <summary>
        /// Every step the service traces begins with this text, and traced() cuts it off to get at
        /// the value.
        /// </summary>
        private const string PREFIX = "jalvaRo Bridge: ";
        /// <summary>
        /// Starts with "{\rtf", so the converter picks the Rich Text Format import filter.
        /// </summary>
        private static readonly byte[] rtfDocument = Encoding.ASCII.GetBytes(@"{\rtf1\ansi Hello world\par}");

        private List<string> traceLines = new List<string>();
        private ServiceHost host;
        private ChannelFactory<IFileConverter> factory;

        public FileConverterTests() {
            Uri address = new Uri("http://localhost:8091/FileConverter.svc");
            // 1 << 24 is 16,777,216 bytes, so a returned PDF larger than the binding's default
            // limit still fits.
            BasicHttpBinding binding = new BasicHttpBinding { MaxReceivedMessageSize = 1 << 24 };
            host = new ServiceHost(typeof(FileConverter), address);
            host.AddServiceEndpoint(typeof(IFileConverter), binding, "");
            host.Open();
            factory = new ChannelFactory<IFileConverter>(binding, new EndpointAddress(address));
            // Added only after the host is open, and removed first in Dispose, so no other
            // instance's lines reach this list.
            Trace.Listeners.Add(this);
        }

        /// <summary>
        /// Hides TraceListener.Dispose, but since this class declares IDisposable itself, a call
        /// through that interface reaches this method.
        /// </summary>
        public new void Dispose() {
            Trace.Listeners.Remove(this);
            factory.Close();
            host.Close();
        }

        /// <summary>
        /// Only whole lines matter to the tests, so partial writes are dropped.
        /// </summary>
        public override void Write(string message) {
        }

        public override void WriteLine(string message) {
            // The service can trace on a thread other than the test's, so adding is locked.
            lock (traceLines) {
                traceLines.Add(message);
            }
        }

        private FileConverterResponse convert(byte[] document, string parameter) {
            // Every request claims the name letter.rtf and opens a channel of its own.
            return factory.CreateChannel().processDocument(new FileConverterRequest { FileName = "letter.rtf", Parameter = parameter, Stream = new MemoryStream(document) });
        }

        private FileConverterFault convertFault(byte[] document, string parameter) {
            // Fails the test when no fault comes back; otherwise gives the fault's detail.
            return Assert.Throws<FaultException<FileConverterFault>>(() => convert(document, parameter)).Detail;
        }

        private string traced(string step) {
            // For example, traced("Source file: ") returns whatever follows "jalvaRo Bridge:
            // Source file: " on the first such line, and throws if no line matches.
            return traceLines.First(line => line.StartsWith(PREFIX + step)).Substring((PREFIX + step).Length);
        }

        private void assertTempFilesRemoved() {
            Assert.False(File.Exists(traced("Source file: ")));
            Assert.False(File.Exists(traced("Target file: ")));
        }

        [Fact]
        public void ConvertsDocumentToPdfAndRemovesTempFiles() {
            FileConverterResponse response = convert(rtfDocument, "");

            Assert.True(response.Successful);
            Assert.Equal("letter.rtf", response.FileName);
            byte[] start = new byte[4];
            response.Stream.Read(start, 0, start.Length);
            Assert.Equal("%PDF", Encoding.ASCII.GetString(start));
            assertTempFilesRemoved();
        }

        [Fact]
        public void ParametersIgnoreCaseSkipEntriesWithoutValueAndKeepEscapedAmpersands() {
            // Were "\&" split, pdf.embedfonts would be given twice and answer fault -3.
            convert(rtfDocument, @"title=a\&pdf.embedfonts=false&novalue&PDF.EmbedFonts=True");

            // EmbedFonts=True shows that the later, differently cased key set the value.
            Assert.Contains("Word Automation Services: OutputFormat=PDF, EmbedFonts=True", traceLines);
        }

        [Fact]
        public void KeyGivenTwiceAnswersFaultAndRemovesTempFiles() {
            Assert.Equal(-3, convertFault(rtfDocument, "pdf.embedfonts=true&PDF.EMBEDFONTS=false").Code);
            assertTempFilesRemoved();
        }

        [Fact]
        public void BodyThatIsNoDocumentAnswersConverterFault() {
            // These bytes match neither "{\rtf" nor "PK", so the MS Word 97 filter is used, no PDF
            // appears, and the converter's own error code comes back.
            FileConverterFault fault = convertFault(new byte[] { 0, 1, 2, 3, 250, 251, 252 }, "");

            Assert.Equal(Microsoft.Office.Word.Server.Conversions.SyncConverter.ERROR_DOCUMENT_NOT_LOADED, fault.Code);
            Assert.Contains("could not be loaded", fault.Message);
            assertTempFilesRemoved();
        }

        [Fact]
        public void ConverterThatCannotStartAnswersFault() {
            string path = Environment.GetEnvironmentVariable("PATH");
            // With PATH empty, "soffice" cannot be found. PATH is restored in finally so later
            // tests can still convert.
            Environment.SetEnvironmentVariable("PATH", "");
            try {
                Assert.Equal(-4, convertFault(rtfDocument, "").Code);
            } finally {
                Environment.SetEnvironmentVariable("PATH", path);
            }
            assertTempFilesRemoved();
        }

        [Fact]
        public void EachStepIsTracedWithPrefix() {
            convert(rtfDocument, "pdf.embedfonts=true");

            // Only the presence of each step is checked, not their order.
            foreach (string step in new[] { "Init", "Temp. folder: ", "Token - Is system account: True", "Source file: ", "Target file: ",
                    "Input filename: letter.rtf", "Input parameter: pdf.embedfonts=true", "Source file size: ", "PDF file size: ", "Conversion successful" }) {
                Assert.Contains(traceLines, line => line.StartsWith(PREFIX + step));
            }
        }
    }
}

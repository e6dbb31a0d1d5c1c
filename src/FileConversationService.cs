/*
 * Converts an uploaded document to PDF as a SharePoint-hosted WCF service, using the synchronous
 * Word Automation Services converter. WCF creates a new FileConverter for each call, so temp paths
 * and parsed parameters never cross requests. The constructor captures the current site and web
 * and reserves a temp source file plus a target path with ".pdf" appended. processDocument parses
 * the Parameter header, then under elevated privileges writes the request stream to the source
 * file, converts it and copies the PDF into an in-memory response stream. The temp files are
 * deleted in a finally block, and failures reach the client as FaultException<FileConverterFault>.
 */
using Microsoft.Office.Word.Server.Conversions;
using Microsoft.SharePoint;
using Microsoft.SharePoint.Administration;
using Microsoft.SharePoint.WebControls;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Runtime.Serialization;
using System.ServiceModel;
using System.ServiceModel.Activation;
using System.Text.RegularExpressions;

namespace brimeVan {
    /// <summary>
    /// Detail object carried inside SOAP faults so clients get the message, a numeric code and the
    /// server stack trace in a fixed element order.
    /// </summary>
    [DataContract(Namespace="http://sharepoint.bridge.jalvaro.example/", Name="FileConverterFault")]
    internal class FileConverterFault {

        private int _code;
        private string _message = "";
        private string _stacktrace = "";
        
        public FileConverterFault(string message, int code, string stacktrace) {
            this._message = message;
            this._code = code;
            this._stacktrace = stacktrace;
        }

        [DataMember(Name = "Message", Order = 1, EmitDefaultValue = true)]
        public string Message {
            get {
                return _message;
            }
            set {
                _message = value;
            }
        }

        [DataMember(Name = "Code", Order = 2, EmitDefaultValue = true)]
        public int Code {
            get {
                return _code;
            }
            set {
                _code = value;
            }
        }

        [DataMember(Name = "StackTrace", Order = 3, EmitDefaultValue = true)]
        public string StackTrace {
            get {
                return _stacktrace;
            }
            set {
                _stacktrace = value;
            }
        }
    }

    /// <summary>
    /// The fault contract lets clients deserialize FileConverterFault details instead of receiving
    /// a generic fault.
    /// </summary>
    [ServiceContract(Namespace="http://sharepoint.bridge.jalvaro.example/", Name="FileConverter")]
    public interface IFileConverter {

        [OperationContract(Name = "processDocument")]
        [FaultContract(typeof(FileConverterFault), Namespace = "http://sharepoint.bridge.jalvaro.example/", Name = "FileConverterFault")]
        FileConverterResponse processDocument(FileConverterRequest converterRequest);
    }

    /// <summary>
    /// PerCall gives each request its own instance, which the per-instance temp paths and parameter
    /// dictionary rely on. The field initializers read SPContext.Current, which needs the ASP.NET
    /// request context that compatibility mode provides.
    /// </summary>
    [ServiceBehavior(Namespace="http://sharepoint.bridge.jalvaro.example/", ConcurrencyMode=ConcurrencyMode.Multiple, InstanceContextMode=InstanceContextMode.PerCall)]
    [AspNetCompatibilityRequirements(RequirementsMode=AspNetCompatibilityRequirementsMode.Required)]
    public class FileConverter : IFileConverter {
        /// <summary>
        /// Negative codes show which stage failed; a failed conversion instead passes the
        /// converter's own ErrorCode through unchanged.
        /// </summary>
        private const int ERROR_CONSTRUCTOR_EXCEPTION = -1;
        private const int ERROR_CONSTRUCTOR_TEMP_FOLDER = -2;
        private const int ERROR_PARAMETER_EXCEPTION = -3;
        private const int ERROR_CONVERTER_EXCEPTION = -4;
        private const int ERROR_PROCESS_EXCEPTION = -5;

        /// <summary>
        /// Must stay lowercase, because splitParameters lowercases every key before storing it.
        /// </summary>
        private const string PARAMETER_EMBED_FONTS = "pdf.embedfonts";

        private string sourcePath;
        private string targetPath;
        private string tempPath;

        /// <summary>
        /// Only the IDs of these objects are used later, to reopen the site and web inside elevated
        /// blocks.
        /// </summary>
        private SPSite site = SPContext.Current.Site;
        private SPWeb web = SPContext.Current.Web;
        private string wordAutomationServiceName = "Word Automation Services";

        private byte[] documentcontents = new byte[0];

        private Dictionary<string, string> parameterDictionary = new Dictionary<string, string>();

        /// <summary>
        /// Path.GetTempFileName creates an empty file and returns its path. For example,
        /// "...\tmpA1.tmp" leads to a target of "...\tmpA1.tmp.pdf".
        /// </summary>
        public FileConverter() {
            try {
                WriteToDebugConsole("Init");
                tempPath = Path.GetTempPath();
                WriteToDebugConsole("Temp. folder: " + tempPath);

                SPSecurity.RunWithElevatedPrivileges(delegate() {
                    using (SPSite elevatedSite = new SPSite(this.site.ID)) {
                        SPUserToken siteToken = elevatedSite.SystemAccount.UserToken;

                        using (SPWeb elevatedWeb = elevatedSite.OpenWeb(this.web.ID)) {
                            WriteToDebugConsole("Temp. folder available: " + Directory.Exists(tempPath).ToString());
                            WriteToDebugConsole("Token - Is system account: " + siteToken.IsSystemAccount.ToString());
                            WriteToDebugConsole("Token - ToString: " + siteToken.ToString());

                            // A missing temp folder is reported with code -2 rather than as a
                            // generic constructor error.
                            if (tempPath == null || !Directory.Exists(tempPath)) {
                                throw new FaultException<FileConverterFault>(new FileConverterFault("Temporary folder does not exists!", ERROR_CONSTRUCTOR_TEMP_FOLDER, ""));
                            }

                            sourcePath = Path.GetTempFileName();
                            targetPath = sourcePath + ".pdf";
                            WriteToDebugConsole("Source file: " + sourcePath);
                            WriteToDebugConsole("Target file: " + targetPath);
                        }
                    }
                });
            } catch (FaultException) {
                throw;
            } catch (Exception e) {
                WriteToDebugConsole("Exception: " + e.ToString());
                throw new FaultException<FileConverterFault>(new FileConverterFault(e.Message, ERROR_CONSTRUCTOR_EXCEPTION, e.StackTrace));
            }
        }

        public static void WriteToDebugConsole(string message) {
            Trace.WriteLine("jalvaRo Bridge: " + message);
        }

        /// <summary>
        /// Writes to the SharePoint ULS log under a fixed event id and category, at high trace
        /// severity.
        /// </summary>
        private void LogInfo(string messageFormat, params object[] formatArgs) {
            SPDiagnosticsService.Local.WriteTrace(
                0x1E76, new SPDiagnosticsCategory("jalvaRo Bridge", TraceSeverity.High, EventSeverity.Information),
                TraceSeverity.High, messageFormat, formatArgs);
        }

        /// <summary>
        /// Exceptions are swallowed because this runs from a finally block, where a throw would
        /// replace the real result or fault of the call.
        /// </summary>
        private void removeTempFile() {
            SPSecurity.RunWithElevatedPrivileges(delegate() {
                using (SPSite elevatedSite = new SPSite(site.ID)) {
                    try {
                        if (sourcePath != null && File.Exists(sourcePath)) {
                            File.Delete(sourcePath);
                        }
                        if (targetPath != null && File.Exists(targetPath)) {
                            File.Delete(targetPath);
                        }
                    } catch (Exception e) {
                        WriteToDebugConsole("Exception (RemoveTempFile): " + e.ToString());
                    }
                }
            });
        }

        /// <summary>
        /// Expects "key=value&amp;key=value". The string is split at '&amp;' using the backslash
        /// lookbehind, and each piece is then split at '='. For example,
        /// "PDF.EmbedFonts=true&amp;x=1" stores "pdf.embedfonts"→"true" and "x"→"1". A piece with
        /// no '=' is ignored, and "a=b=c" stores only a→b. A repeated key makes Dictionary.Add
        /// throw, which surfaces as fault -3.
        /// </summary>
        private void splitParameters(string parameters) {
            if (parameters == null || parameters == "") {
                return;
            }
            try {
                // Split parameters in dictionary
                string[] parameterList = Regex.Split(parameters, @"(?<!(?<!\\)*\\)\&");

                if (parameterList.Length > 0) {
                    IEnumerable<string[]> items = from s in parameterList select s.Split(new char[] { '=' });

                    foreach (var item in items) {
                        if (item.Length >= 2) {
                            parameterDictionary.Add(item[0].ToLower(), item[1]);
                            WriteToDebugConsole("Parameter entry: " + item[0] + "=" + item[1]);
                        }
                    }
                }
            } catch (Exception e) {
                WriteToDebugConsole("Exception (splitParameters): " + e.ToString());
                throw new FaultException<FileConverterFault>(new FileConverterFault(e.Message, ERROR_PARAMETER_EXCEPTION, e.StackTrace));
            }
        }

        /// <summary>
        /// Returns "" for an absent key, so callers can call ToLower without a null check.
        /// </summary>
        private string getParameter(string parameterName) {
            string value;
            if (parameterDictionary.TryGetValue(parameterName, out value)) {
                return value;
            }
            return "";
        }

        /// <summary>
        /// Returns true on success. A failed conversion throws instead, so false never reaches the
        /// caller.
        /// </summary>
        private bool executeConverter() {
            bool result = false;

            try {
                // Case-insensitive match: "TRUE" enables font embedding, while "yes" or an absent
                // parameter disables it.
                bool embedFonts = getParameter(PARAMETER_EMBED_FONTS).ToLower().Equals("true");

                // Converter settings
                ConversionJobSettings settings = new ConversionJobSettings {
                    OutputFormat = SaveFormat.PDF,
                    EmbedFonts = embedFonts,
                    AddThumbnail = true,
                    DoNotEmbedSystemFonts = false,
                    SubsetEmbeddedFonts = true,
                    OutputSaveBehavior = SaveBehavior.AlwaysOverwrite
                };

                SyncConverter converter = new SyncConverter(wordAutomationServiceName, settings);

                using (FileStream source = File.OpenRead(sourcePath)) {
                    // CreateNew throws if the ".pdf" target already exists. That IOException is
                    // reported as fault -4.
                    using (FileStream target = new FileStream(targetPath, FileMode.CreateNew)) {
                        ConversionItemInfo info = converter.Convert(source, target);

                        result = info.Succeeded;

                        if (!result) {
                            WriteToDebugConsole("Converter Error: " + info.ErrorMessage + " (" + info.ErrorCode + ")");
                            // The converter's message and ErrorCode go to the client as they are,
                            // with no stack trace.
                            throw new FaultException<FileConverterFault>(new FileConverterFault(info.ErrorMessage, info.ErrorCode, ""));
                        }
                    }
                }
                return result;
            } catch (FaultException) {
                throw;
            } catch (Exception e) {
                WriteToDebugConsole("Exception (executeConverter): " + e.ToString());
                // The inner exception's message is appended because converter wrappers often carry
                // the useful cause there.
                throw new FaultException<FileConverterFault>(new FileConverterFault(e.Message + (e.InnerException != null ? " " + e.InnerException.Message : ""), ERROR_CONVERTER_EXCEPTION, e.StackTrace));
            }
        }

        /// <summary>
        /// The response starts as unsuccessful with an empty stream, and Successful is set only
        /// after the PDF has been copied in.
        /// </summary>
        public FileConverterResponse processDocument(FileConverterRequest converterRequest) {
            FileConverterResponse converterResponse = new FileConverterResponse();
            converterResponse.FileName = converterRequest.FileName;
            converterResponse.Stream = new MemoryStream();
            converterResponse.Successful = false;

            WriteToDebugConsole("Input filename: " + converterRequest.FileName);
            WriteToDebugConsole("Input parameter: " + converterRequest.Parameter);

            try {
                // Parsed before elevation, so a bad parameter string fails before any file is
                // written.
                splitParameters(converterRequest.Parameter);
                SPSecurity.RunWithElevatedPrivileges(delegate() {
                    using (SPSite elevatedSite = new SPSite(site.ID)) {
                        using (SPWeb elevatedWeb = elevatedSite.OpenWeb(web.ID)) {
                            // Save source file
                            using (FileStream sourceStream = new FileStream(sourcePath, FileMode.Create, FileAccess.Write)) {
                                // FileMode.Create overwrites the empty file that GetTempFileName
                                // reserved in the constructor.
                                converterRequest.Stream.CopyTo(sourceStream);
                                WriteToDebugConsole("Source file size: " + sourceStream.Length);
                            }

                            // Execute converter
                            if (executeConverter()) {
                                // Load target file into FileConverterResponse
                                using (FileStream targetStream = new FileStream(targetPath, FileMode.Open, FileAccess.Read)) {
                                    targetStream.CopyTo(converterResponse.Stream);
                                    // Rewinds to the start so the stream is read from its
                                    // beginning when the response body is written; otherwise the
                                    // body would be empty.
                                    converterResponse.Stream.Seek(0, SeekOrigin.Begin);
                                }
                                WriteToDebugConsole("PDF file size: " + converterResponse.Stream.Length);
                                converterResponse.Successful = true;
                            }
                        }
                    }
                });
                WriteToDebugConsole("Conversion successful");
                return converterResponse;
            } catch (FaultException) {
                throw;
            } catch (Exception e) {
                WriteToDebugConsole("Exception (processDoument): " + e.ToString());
                throw new FaultException<FileConverterFault>(new FileConverterFault(e.Message + (e.InnerException != null ? " " + e.InnerException.Message : ""), ERROR_PROCESS_EXCEPTION, e.StackTrace));
            } finally {
                // Safe to delete here because the PDF has already been copied into the in-memory
                // stream.
                removeTempFile();
            }
        }
    }

    /// <summary>
    /// The file name and parameters travel as SOAP headers, which leaves the Stream as the only
    /// body member, as WCF streaming requires.
    /// </summary>
    [MessageContract(WrapperNamespace="http://sharepoint.bridge.jalvaro.example/")]
    public class FileConverterRequest {

        [MessageHeader(Namespace="http://sharepoint.bridge.jalvaro.example/")]
        public string FileName { get; set; }

        [MessageHeader(Namespace="http://sharepoint.bridge.jalvaro.example/")]
        public string Parameter { get; set; }
        
        [MessageBodyMember(Namespace="http://sharepoint.bridge.jalvaro.example/", Order=1)]
        public Stream Stream { get; set; }
    }

    /// <summary>
    /// Mirrors the request shape, with the success flag and name in headers and the PDF bytes as
    /// the only body member.
    /// </summary>
    [MessageContract(WrapperNamespace="http://sharepoint.bridge.jalvaro.example/")]
    public class FileConverterResponse : IDisposable {

        [MessageHeader(Namespace="http://sharepoint.bridge.jalvaro.example/")]
        public bool Successful { get; set; }

        [MessageHeader(Namespace="http://sharepoint.bridge.jalvaro.example/")]
        public string FileName { get; set; }
        
        [MessageBodyMember(Namespace="http://sharepoint.bridge.jalvaro.example/", Order=3)]
        public Stream Stream { get; set; }

        /// <summary>
        /// Setting Stream to null makes a second Dispose call a no-op.
        /// </summary>
        public void Dispose() {
            if (Stream != null) {
                Stream.Close();
                Stream = null;
            }
        }
    }
}

// Stand-in for SharePoint's server object model, the host program that the service lives in and
// that can't be had here: only the members that FileConverter calls. One site with its web stands
// for the whole process, and elevated code simply runs.
using System;
using System.Diagnostics;

namespace Microsoft.SharePoint {
    public class SPContext {
        private static readonly SPContext current = new SPContext();

        public static SPContext Current {
            get {
                return current;
            }
        }

        public SPSite Site { get; } = new SPSite(Guid.NewGuid());

        public SPWeb Web { get; } = new SPWeb(Guid.NewGuid());
    }

    public class SPSite : IDisposable {

        public SPSite(Guid id) {
            ID = id;
        }

        public Guid ID { get; }

        public SPUser SystemAccount { get; } = new SPUser();

        public SPWeb OpenWeb(Guid id) {
            return new SPWeb(id);
        }

        public void Dispose() {
        }
    }

    public class SPWeb : IDisposable {

        public SPWeb(Guid id) {
            ID = id;
        }

        public Guid ID { get; }

        public void Dispose() {
        }
    }

    public class SPUser {
        public SPUserToken UserToken { get; } = new SPUserToken();
    }

    public class SPUserToken {
        public bool IsSystemAccount {
            get {
                return true;
            }
        }
    }

    public static class SPSecurity {
        public delegate void CodeToRunElevated();

        // Exceptions of the elevated code pass through unchanged.
        public static void RunWithElevatedPrivileges(CodeToRunElevated secureCode) {
            secureCode();
        }
    }
}

namespace Microsoft.SharePoint.Administration {
    public enum TraceSeverity {
        High
    }

    public enum EventSeverity {
        Information
    }

    public class SPDiagnosticsCategory {

        public SPDiagnosticsCategory(string name, TraceSeverity traceDefault, EventSeverity eventDefault) {
            Name = name;
        }

        public string Name { get; }
    }

    public class SPDiagnosticsService {

        public static SPDiagnosticsService Local { get; } = new SPDiagnosticsService();

        public void WriteTrace(uint id, SPDiagnosticsCategory category, TraceSeverity severity, string output, params object[] data) {
            Trace.WriteLine(category.Name + ": " + string.Format(output, data));
        }
    }
}

namespace Microsoft.SharePoint.WebControls {
    // The service imports this namespace without calling into it; a namespace exists only
    // through a type.
    internal class WebControlsNamespace {
    }
}

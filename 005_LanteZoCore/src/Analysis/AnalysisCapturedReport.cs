/*
 * Adapts the shared export path to human reports. ExportCoreAsync hands the header, the format and
 * the subclass's row stream to AnalysisHumanReport, and it asks for row locations only when paths
 * are not redacted. AnalysisReportLocations builds one displayed location from a root and a list
 * of names.
 */
using LanteZo.Core.Threading;
using System.Collections.Generic;
using System.Collections.Immutable;

namespace LanteZo.Core.Analysis;

/// <summary>
/// Owns a captured bounded human report and its immutable filesystem devices.
/// </summary>
public abstract class AnalysisCapturedReport : AnalysisCapturedOutput {
    public AnalysisReportHeader Header { get; }
    public AnalysisReportFormat Format { get; }
    internal AnalysisCapturedReport(
        DeviceIoScheduler io,
        AnalysisIoDevices devices,
        AnalysisReportHeader header,
        AnalysisReportFormat format
    ) : base(io,devices) {
        Header=header; Format=format;
    }

    protected override Task<AnalysisExportReceipt> ExportCoreAsync(
        string name,
        AnalysisIoDevices devices,
        Func<AnalysisExportDestination> createDestination,
        bool redactPaths,
        CancellationToken cancellation
    ) => AnalysisHumanReport.ExportNewAsync(Io,devices,name,createDestination,Header,RowsAsync(!redactPaths,cancellation),Format,redactPaths,cancellation);

    protected abstract IAsyncEnumerable<AnalysisReportRow> RowsAsync(
        bool locations,
        CancellationToken cancellation
    );
}

internal static class AnalysisReportLocations {
    internal static string Append(RootBinding root,IReadOnlyList<string> names) {
        string location=AnalysisNames.Display(root.DisplayLocator,4096,false);
        if(names.Count!=0) {
            // Windows roots drop trailing '/' and '\' and join names with '\'; other roots drop
            // only '/' and join with '/'. For example, a displayed root "/data/" with names
            // ["a","b"] becomes "/data/a/b".
            bool windows=root.NameRules==AnalysisNameRules.Windows;
            location=(windows?location.TrimEnd('/','\\'):location.TrimEnd('/'))
                +(windows?"\\":"/")+string.Join(windows?"\\":"/",names);
        }
        // A result over 262144 characters is replaced by a fixed notice rather than truncated;
        // with no names, the displayed root is returned alone.
        if(location.Length>262144) return "[Displayed location exceeds the report bound; use the full inventory for raw names.]";
        return location;
    }
}

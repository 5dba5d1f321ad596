/*
 * Exports chart data for a study object to a CSV file at a path given as a command parameter.
 * Execute takes one of two paths. Objects that provide chart data have every series converted to
 * user units and written as columns. Monitor charts are read from the solution monitor's chart
 * client: tracker instances are matched to the chart's monitors, and a primary column (iteration,
 * time or an inferred tracker) is chosen to lead each row. SelectedPath, set by
 * ParseAdditonalParameters from the FilePath parameter, is the file CreateCsvWriter opens, so
 * parsing must happen before Execute.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using Melmedex.Core.Commands;
using Melmedex.Core.DataSpecs;
using Melmedex.Core.Locale;
using Melmedex.Core.Units;
using Melmedex.SolutionMonitoring.ChartPackets;
using Melmedex.Study.Common.ExtensionMethod;
using Melmedex.Study.Core;
using Melmedex.Study.Core.Common;
using Melmedex.Study.Core.Common.Charts;
using Melmedex.Study.Core.Common.Interfaces;
using Melmedex.Study.Core.Common.Post;
using Melmedex.Study.Core.Common.Referencing;
using Melmedex.Study.Core.DynamicCommands;
using Melmedex.Study.Core.Interfaces;
using Melmedex.Study.Core.Objects;
using Melmedex.Study.Core.Post;
using Melmedex.Study.Core.Results;
using Melmedex.Study.Core.SolverManager;
using Melmedex.Study.SolutionController.Client;
using Melmedex.Study.SolutionController.SolutionMonitoring;
using Melmedex.Utilities;
using Melmedex.Utilities.Collections;
using Melmedex.Utilities.FormatWriter;

namespace Melmedex.Study.Commands.Services.Dynamic.SolutionMonitoring
{
    public class ExportToCsvDynamicCommand : DynamicCommand
    {
        public ExportToCsvDynamicCommand()
        {
            CommandName = ExportToCsvCommandName;
            LocalizedName = ExportToCsvCommandLocalizedName.Format();
            UseSingleDataReferenceOutput = false;
        }

        /// <inheritdoc/>
        public override string EventName
        {
            get
            {
                return typeof(ExportToCsvDynamicCommand).Name;
            }
        }

        /// <summary>
        /// Perform the command.
        /// </summary>
        public override void Execute(IFullContext context)
        {
            // With no target object there is nothing to export, so the command returns quietly
            // instead of failing.
            var userObject = DynamicCommandContext.GetObject<UserObject>();
            if (userObject == null)
            {
                return;
            }

            // The scope is taken before branching because both paths use it: post expression names
            // on one path, solver settings on the other. It may be null, which later calls guard
            // with ?. operators.
            var executionScope = userObject.GetExecutionScope();

            // This check comes before the MonitorChart case, so any object that provides chart
            // data goes down this path.
            if (userObject is IProvideChartData chartDataProvider)
            {
                ProduceChartDataCsv(chartDataProvider, executionScope);
                return;
            }

            var monitorChart = userObject as MonitorChart;

            // Only an unsupported object type is a user-visible failure; a missing scope or client
            // later returns silently.
            if (!(monitorChart is MonitorChart))
            {
                throw new UserReadableFailureException("Could not export data to csv.".Format());
            }

            var solverSettings = executionScope?.GetSolverSettings();
            // Without solver settings attached to a parent there is no run to read from, so
            // nothing is exported.
            if (solverSettings?.Parent == null)
            {
                return;
            }

            // The shared observer hands out the chart client by the solver settings' data
            // reference; a null client ends the export without a file.
            var client = Singleton<SolutionMonitorEventObserver>.Instance.GetChartClient(solverSettings.GetDataReference());
            if (client == null)
            {
                return;
            }

            WriteMonitorChartCsv(client, monitorChart);
        }

        /// <summary>
        /// Writes a header row, then one row per data packet, with columns in idsToWrite order.
        /// Rows start at the first packet that carries every selected tracker. The loop stops when
        /// the primary value drops after that, so only one rising run is exported. Example primary
        /// values 1, 2, 2, 3, 1 give rows 1, 2, 3: the repeated 2 is skipped and the final 1 ends
        /// the loop.
        /// </summary>
        private void WriteMonitorChartCsv(SolutionControllerChartClient client, MonitorChart chart)
        {
            var primaryTrackerId = GetPrimaryTrackerIdAndIdsToWrite(client, chart, out var idsToWrite);

            // This returns before CreateCsvWriter, so no file is created. In Time mode with no
            // primary tracker found there is no iteration fallback.
            if (idsToWrite.Count == 0 ||
                (chart.PrimaryVariable == MonitorChart.PrimaryVariableOptions.Time && primaryTrackerId == 0))
            {
                return;
            }

            using (var csvWriter = CreateCsvWriter())
            {
                // The capacity is one primary column plus one column per selected tracker id.
                var lineFields = new LineFields(idsToWrite.Count + 1);
                // An id of 0 means no primary tracker was found, so the column is labelled as
                // iteration and its values are counted in the loop below.
                if (primaryTrackerId == 0)
                {
                    lineFields.Add("Iteration".FormatWithContext("Melmedex.Study.TrackerDescriptors"));
                }
                else
                {
                    var primaryTrackerInstance = client.GetTrackerIntancesForAllCharts()
                        .FirstOrDefault(trackerInstance => trackerInstance.Id == primaryTrackerId);
                    // The primary id may have come from packet contents rather than from a named
                    // instance, hence the fallback label.
                    lineFields.Add((primaryTrackerInstance?.Name ?? "Iteration").FormatWithContext("Melmedex.Study.TrackerDescriptors"));
                }

                foreach (var id in idsToWrite)
                {
                    // The first instance with each id supplies the column name; the break stops
                    // duplicates from adding extra header fields.
                    foreach (var trackerInstance in client.GetTrackerIntancesForAllCharts().Where(trackerInstance => trackerInstance.Id == id))
                    {
                        lineFields.Add(trackerInstance.Name.FormatWithContext("Melmedex.Study.TrackerDescriptors"));
                        break;
                    }
                }

                csvWriter.WriteLineFields(lineFields);

                int iteration = 0;
                // Starting at double.MinValue keeps the first real primary value from being
                // treated as a repeat.
                var lastPrimaryTrackerValue = double.MinValue;
                var idsHaveBeenWritten = false;
                var firstTime = true;
                foreach (var dataPackets in client.GetDataPacketsForAllCharts())
                {
                    lineFields = new LineFields(idsToWrite.Count + 1);

                    var dataPair = dataPackets.FirstOrDefault(dataPair => dataPair.Id == primaryTrackerId);
                    // When a primary tracker exists, packets lacking it carry no row position and
                    // are skipped.
                    if (dataPair == null && primaryTrackerId != 0)
                    {
                        continue;
                    }

                    double primaryValueToWrite;
                    if (dataPair == null)
                    {
                        // Without a primary tracker, the counter advances for every packet
                        // reaching here, including incomplete ones dropped below. If the first two
                        // packets are incomplete, the first written row is numbered 3.
                        primaryValueToWrite = ++iteration;
                    }
                    else
                    {
                        var value = dataPair.Value;
                        // A missing primary value, or one within 1e-14 of the previous value, is
                        // skipped, so each primary value yields at most one row.
                        if (!value.HasValue || Math.Abs(lastPrimaryTrackerValue - (double)value) < 1e-14)
                        {
                            continue;
                        }

                        primaryValueToWrite = (double)value;
                    }

                    // After writing has begun, firstTime is false, so write is true only when the
                    // primary value decreases.
                    var write = firstTime || primaryValueToWrite < lastPrimaryTrackerValue;
                    lastPrimaryTrackerValue = primaryValueToWrite;
                    // A decrease after rows have been written marks the start of another run; the
                    // export ends there.
                    if (write && idsHaveBeenWritten)
                    {
                        break;
                    }

                    if (write)
                    {
                        var allDataForAllCurrentTrackers = new List<double?>();
                        foreach (var id in idsToWrite)
                        {
                            var tracker = dataPackets.FirstOrDefault(dataPair => dataPair.Id == id);
                            if (tracker != null)
                            {
                                allDataForAllCurrentTrackers.Add(tracker.Value);
                            }
                        }

                        // Writing begins only when this packet contains every selected tracker;
                        // earlier partial packets are dropped.
                        if (allDataForAllCurrentTrackers.Count == idsToWrite.Count)
                        {
                            idsHaveBeenWritten = true;
                            firstTime = false;
                        }
                    }

                    if (!idsHaveBeenWritten)
                    {
                        continue;
                    }

                    // Invariant culture keeps the decimal separator independent of the user's
                    // locale.
                    lineFields.Add(primaryValueToWrite.ToString(CultureInfo.InvariantCulture));

                    foreach (var id in idsToWrite)
                    {
                        var trackerValue = dataPackets.FirstOrDefault(dataPair => dataPair.Id == id);
                        if (trackerValue == null)
                        {
                            // A tracker missing from a later packet leaves an empty cell so the
                            // columns stay aligned with the header.
                            lineFields.Add(string.Empty);
                        }
                        else
                        {
                            lineFields.Add(trackerValue.Value?.ToString(CultureInfo.InvariantCulture) ?? "");
                        }
                    }

                    csvWriter.WriteLineFields(lineFields);
                }
            }
        }

        /// <summary>
        /// IO failures while opening SelectedPath become a user-readable failure carrying the
        /// exception message as details.
        /// </summary>
        private CsvWriter CreateCsvWriter()
        {
            CsvWriter csvWriter = null;
            try
            {
                csvWriter = new CsvWriter(SelectedPath, false);
            }
            catch (IOException e)
            {
                csvWriter?.Dispose();
                throw new UserReadableFailureException("Data was not exported to the CSV file.".Format()).SetDetails(e.Message);
            }

            return csvWriter;
        }

        /// <summary>
        /// Each tracker instance other than the primary is matched to the first still-unmatched
        /// monitor with the same solver type. Each monitor is used once, so two monitors of one
        /// solver type take two distinct instances. Example: monitors of types X and X with
        /// instances 5(X), 6(Y), 7(X) give ids [5, 7]. Matching stops once every monitor has an id,
        /// and the primary id may then be replaced from packet contents.
        /// </summary>
        private static int GetPrimaryTrackerIdAndIdsToWrite(SolutionControllerChartClient client, MonitorChart chart, out List<int> idsToWrite)
        {
            idsToWrite = new List<int>();
            var trackerInstances = client.GetTrackerIntancesForAllCharts();
            var primaryTrackerId = GetPrimaryTrackerId(trackerInstances, chart);
            var unmatchedMonitors = chart.Monitors.ToList();
            foreach (var trackerInstance in trackerInstances)
            {
                if (trackerInstance.Id == primaryTrackerId)
                {
                    continue;
                }

                foreach (var monitorBase in unmatchedMonitors)
                {
                    if (trackerInstance.SolverType == monitorBase.GetUnderlyingTrackerDescriptor().SolverType)
                    {
                        idsToWrite.Add(trackerInstance.Id);
                        unmatchedMonitors.Remove(monitorBase);
                        break;
                    }
                }

                if (idsToWrite.Count == chart.Monitors.Count())
                {
                    break;
                }
            }

            return UpdatePrimaryTrackerIdBasedOnIdsToWrite(client, idsToWrite, primaryTrackerId);
        }

        /// <summary>
        /// Returns the first instance named "Iteration" or "Cumulative iteration" in Iteration
        /// mode, or "Time" in Time mode. It returns 0 when none matches or when the chart uses
        /// another option.
        /// </summary>
        private static int GetPrimaryTrackerId(IEnumerable<TrackerInstance> trackerInstances, MonitorChart chart)
        {
            var primaryTrackerId = 0;
            foreach (var trackerInstance in trackerInstances)
            {
                if (chart.PrimaryVariable == MonitorChart.PrimaryVariableOptions.Iteration &&
                        (trackerInstance.Name == "Iteration" || trackerInstance.Name == "Cumulative iteration"))
                {
                    primaryTrackerId = trackerInstance.Id;
                    break;
                }

                if (chart.PrimaryVariable == MonitorChart.PrimaryVariableOptions.Time && trackerInstance.Name == "Time")
                {
                    primaryTrackerId = trackerInstance.Id;
                    break;
                }
            }

            return primaryTrackerId;
        }

        /// <summary>
        /// The first packet that holds all ids to write plus exactly one other id makes that extra
        /// id the primary, overriding the name-based choice. Example: ids [5, 7] with packet ids
        /// {3, 5, 7} give 3, while {3, 4, 5, 7} is skipped. If no packet fits, the given id is
        /// returned unchanged.
        /// </summary>
        private static int UpdatePrimaryTrackerIdBasedOnIdsToWrite(SolutionControllerChartClient client,
            List<int> idsToWrite, int primaryTrackerId)
        {
            foreach (var dataPackets in client.GetDataPacketsForAllCharts())
            {
                var packetIds = new HashSet<int>(dataPackets.Select(dp => dp.Id));
                if (!idsToWrite.All(id => packetIds.Contains(id)))
                {
                    continue;
                }

                var remainingIds = packetIds.Except(idsToWrite);
                if (remainingIds.Count() == 1)
                {
                    primaryTrackerId = remainingIds.First();
                    break;
                }
            }

            return primaryTrackerId;
        }

        /// <summary>
        /// The x column comes from the first series' x axis, and each series adds one y column, all
        /// in user units. The number of rows follows that x data, and each y axis is indexed by
        /// row. Rows are buffered so that reversed line charts can be written in reverse order
        /// under the header.
        /// </summary>
        private void ProduceChartDataCsv(IProvideChartData chartDataProvider, IExecutionScope executionScope)
        {
            var chartInformation = chartDataProvider.GetChartInformation(string.Empty);

            if (chartInformation.CollectionOfSeries.IsEmpty())
            {
                return;
            }

            using (var csvWriter = CreateCsvWriter())
            {
                var xAxis = chartInformation.CollectionOfSeries.First().XAxis;
                // Missing x values stay null so they become empty cells rather than converted
                // numbers.
                var xValuesInUserUnits = xAxis.Data.Select(x =>
                {
                    if (!x.HasValue)
                    {
                        return null;
                    }

                    return new Quantity(x.Value, xAxis.Units).ConvertToUserUnit(xAxis.QuantityName);
                }).ToList();

                var headerCount = chartInformation.CollectionOfSeries.Count() + 1;

                var yAxes = chartInformation.CollectionOfSeries.Select(x => x.YAxis).Select(ConvertChartAxisToUserUnits).ToList();

                var lines = new List<LineFields>();
                var header = new LineFields(yAxes.Count + 1);
                var unit = UnitsManager.GetUserUnitForQuantity(xAxis.QuantityName);
                // The x unit shown in the header is the user's unit for the x quantity, matching
                // the converted values.
                header.Add($"{chartInformation.XLabel} ({unit})");

                var postProvider = executionScope?.GetPostProvider();
                IEnumerable<ExpressionOptionsData> postExpressionOptionsDataCollection = null;
                // User-readable names are available only when the scope has a post provider and
                // the chart is evaluatable; otherwise raw series names are used.
                if (postProvider != null && chartDataProvider is IEvaluatable evaluatable)
                {
                    postExpressionOptionsDataCollection = postProvider.GetPostExpressionOptionsData(evaluatable);
                }

                header.AddRange(chartInformation.CollectionOfSeries.Select(x =>
                {
                    var seriesHeader = x.SeriesName;
                    if (postExpressionOptionsDataCollection != null)
                    {
                        var expressionOptions = postExpressionOptionsDataCollection.FirstOrDefault(y => y.AELVariableName == x.SeriesName);
                        if (expressionOptions != null)
                        {
                            seriesHeader = expressionOptions.UserReadableName;
                        }
                    }

                    // Without a quantity name, the axis's own unit string is shown unconverted; a
                    // null unit leaves the bare series name.
                    unit = string.IsNullOrEmpty(x.YAxis.QuantityName)
                        ? x.YAxis.Units
                        : UnitsManager.GetUserUnitForQuantity(x.YAxis.QuantityName);
                    return unit != null ? $"{seriesHeader} ({unit})" : seriesHeader;
                }));

                csvWriter.WriteLineFields(header);

                for (int rowIndex = 0; rowIndex < xAxis.Data.Count(); rowIndex++)
                {
                    var ccsvLine = new LineFields(headerCount);
                    // A null x value leaves an empty cell, as a null y value does.
                    ccsvLine.Add((object)xValuesInUserUnits[rowIndex] ?? string.Empty);
                    ccsvLine.AddRange(yAxes.Select(axis =>
                    {
                        if (!axis.Data.ElementAt(rowIndex).HasValue)
                        {
                            return string.Empty;
                        }

                        return axis.Data.ElementAt(rowIndex).Value.ToString(CultureInfo.InvariantCulture);
                    }));
                    lines.Add(ccsvLine);
                }

                // Only the data rows are reversed; the header was already written first.
                if (chartDataProvider is LineChart lineChart && lineChart.ReverseDirection)
                {
                    lines.Reverse();
                }

                foreach (var line in lines)
                {
                    csvWriter.WriteLineFields(line);
                }
            }
        }

        /// <summary>
        /// Axes without a quantity name are returned as the same instance. Otherwise a new axis
        /// with only quantity name, user unit and data is built. Null and NaN entries are kept as
        /// they are, and other values are converted from the axis's stored units.
        /// </summary>
        private static ChartAxis ConvertChartAxisToUserUnits(ChartAxis axis)
        {
            if (string.IsNullOrEmpty(axis.QuantityName))
            {
                return axis;
            }

            var convertedAxis = new ChartAxis()
            {
                QuantityName = axis.QuantityName,
                Units = UnitsManager.GetUserUnitForQuantity(axis.QuantityName)
            };

            var data = new List<double?>();
            foreach (var x in axis.Data)
            {
                if (!x.HasValue)
                {
                    data.Add(null);
                }
                else if (double.IsNaN(x.Value))
                {
                    data.Add(x.Value);
                }
                else
                {
                    data.Add((double)UnitsManager.ConvertToUserUnit(x.Value, axis.Units, convertedAxis.QuantityName));
                }
            }

            convertedAxis.Data = data.ToList();
            return convertedAxis;
        }

        /// <summary>
        ///     True if visible.
        /// </summary>
        /// <param name="userObject">The object the command is applied to.</param>
        /// <param name="currentSelection">Current user selection.</param>
        public override bool Visible(UserObject userObject, LocationSet currentSelection)
        {
            // The command never appears in menus and runs only when invoked by name.
            return false;
        }

        /// <summary>
        ///     Extract additional command parameters from the command.
        /// </summary>
        /// <param name="parameters">Parameters being passed to the command.</param>
        public override void ParseAdditonalParameters(ReadOnlyDictionary<string, object> parameters)
        {
            base.ParseAdditonalParameters(parameters);
            try
            {
                // A missing key or a null value throws here and is rethrown as a user-readable
                // failure with the original as its inner exception.
                SelectedPath = parameters[SelectedPathArgument].ToString();
            }
            catch (Exception e)
            {
                throw new UserReadableFailureException("Error processing SelectedPath parameter.".Format(), e);
            }
        }

        /// <summary>
        ///     Name passed to the new command via RPC.
        /// </summary>
        public static readonly string ExportToCsvCommandName = "ExportToCsv";

        /// <summary>
        ///     Name displayed to the user.
        /// </summary>
        public static readonly string ExportToCsvCommandLocalizedName = "Export chart data to csv";

        /// <summary>
        /// Argument specifying the file path to write to
        /// </summary>
        public static readonly string SelectedPathArgument = "FilePath";

        /// <summary>
        /// The selected csv path to write to
        /// </summary>
        public string SelectedPath { get; set; }

        /// <summary>
        ///     Extend the command with additional members if it has any. All extention members are required.
        /// </summary>
        public override void ExtendCommandSpec(CommandSpec commandSpec)
        {
            base.ExtendCommandSpec(commandSpec);
            commandSpec.AddMember(SelectedPathArgument, new StringSpec());
            // The binding ties this command name to MonitorChart entities of the Study add-in.
            commandSpec.AddDataEntityBinding("Melmedex.Study.Addin.Addin:Study", typeof(MonitorChart).Name, CommandName);
        }
    }
}

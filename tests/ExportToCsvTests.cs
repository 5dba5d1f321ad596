/*
 * Tests for the command that writes charts to CSV. Line charts give one column per series,
 * converted into the user's units and headed by readable names. Monitor charts are fed by a chart
 * client registered with the solution-monitor observer, with each packet list being one solver
 * step keyed by tracker id. Export returns null when no file was written, so tests delete the
 * shared file before checking that nothing is exported. The last test pins the error messages for
 * unsupported objects, an unwritable folder and a missing path.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Melmedex.Core.Commands;
using Melmedex.Core.Units;
using Melmedex.SolutionMonitoring.ChartPackets;
using Melmedex.Study.Commands.Services.Dynamic.SolutionMonitoring;
using Melmedex.Study.Core.Common;
using Melmedex.Study.Core.Common.Charts;
using Melmedex.Study.Core.Common.Post;
using Melmedex.Study.Core.Objects;
using Melmedex.Study.Core.Post;
using Melmedex.Study.SolutionController.Client;
using Melmedex.Study.SolutionController.SolutionMonitoring;
using Melmedex.Utilities;
using Xunit;
using Options = Melmedex.Study.Core.Common.Charts.MonitorChart.PrimaryVariableOptions;

namespace Melmedex.Study.Commands.Tests
{
    public class ExportToCsvTests
    {
        private readonly PhysicsDefinition _physics = new PhysicsDefinition();
        private readonly string _file = Path.Combine(Host.Folder(), "chart.csv");

        private string[] Export(UserObject chart)
        {
            Host.Run(new ExportToCsvDynamicCommand(), chart, null, ("FilePath", _file));
            // Returns null only when the file is absent. The file path is shared within an
            // instance, so an earlier export must be deleted first.
            return File.Exists(_file) ? File.ReadAllLines(_file) : null;
        }

        private static ChartAxis Axis(string quantity, string units, params double?[] data) =>
            new ChartAxis { QuantityName = quantity, Units = units, Data = data };

        [Fact]
        public void LineChartSeriesAreWrittenInUserUnitsUnderReadableHeaders()
        {
            // The series named p_tot is headed "Total Pressure" through this mapping.
            _physics.PostProvider = new PostProvider { ExpressionOptions = { new ExpressionOptionsData { AELVariableName = "p_tot", UserReadableName = "Total Pressure" } } };
            var x = Axis("Length", "m", 0, 0.5, 2);
            var chart = _physics.Add(new LineChart { XLabel = "Position" });
            chart.Series.Add(new ChartSeries { SeriesName = "Drop", XAxis = x, YAxis = Axis("Pressure", "Pa", 1000, null, 3000) });
            // With no quantity name, this axis is not converted: it stays in Pa with values 5, 6
            // and 7.
            chart.Series.Add(new ChartSeries { SeriesName = "p_tot", XAxis = x, YAxis = Axis(null, "Pa", 5, 6, 7) });
            UnitsManager.SetUserUnitForQuantity("Length", "mm");
            // UnitsManager is shared state, so the finally block puts m and Pa back even if an
            // assert fails.
            UnitsManager.SetUserUnitForQuantity("Pressure", "kPa");
            try
            {
                // The x values 0, 0.5 and 2 m become 0, 500 and 2000 mm. The y values 1000 and
                // 3000 Pa become 1 and 3 kPa, and the null becomes an empty cell.
                Assert.Equal(new[] { "Position (mm),Drop (kPa),Total Pressure (Pa)", "0,1,5", "500,,6", "2000,3,7" }, Export(chart));
                chart.ReverseDirection = true;
                Assert.Equal(new[] { "Position (mm),Drop (kPa),Total Pressure (Pa)", "2000,3,7", "500,,6", "0,1,5" }, Export(chart));
            }
            finally
            {
                UnitsManager.SetUserUnitForQuantity("Length", "m");
                UnitsManager.SetUserUnitForQuantity("Pressure", "Pa");
            }

            File.Delete(_file);
            // A chart with no series writes no file.
            Assert.Null(Export(_physics.Add(new LineChart())));
        }

        private MonitorChart MonitorChart(Options primary, TrackerInstance[] trackers, params (int Id, double? Value)[][] packets)
        {
            var chart = _physics.Add(new MonitorChart { PrimaryVariable = primary });
            // The monitors' SolverType values pick trackers 2 and 3 as the Mass and Energy
            // columns.
            chart.Add(new MonitorBase { TrackerDescriptor = { SolverType = "mass" } });
            chart.Add(new MonitorBase { TrackerDescriptor = { SolverType = "energy" } });
            var client = new SolutionControllerChartClient();
            client.Trackers.AddRange(trackers);
            client.Packets.AddRange(packets.Select(p => p.Select(d => new DataPacket { Id = d.Id, Value = d.Value }).ToList()));
            // The client is registered under the solver settings' data reference, which is how the
            // export finds the packets for this chart.
            Singleton<SolutionMonitorEventObserver>.Instance.RegisterChartClient(_physics.SolverSettings.GetDataReference(), client);
            return chart;
        }

        /// <summary>
        /// Tracker 1 carries the primary variable under the given name. It has no SolverType, so no
        /// monitor matches it.
        /// </summary>
        private static TrackerInstance[] Trackers(string primaryName) => new[]
        {
            new TrackerInstance { Id = 1, Name = primaryName },
            new TrackerInstance { Id = 2, Name = "Mass", SolverType = "mass" },
            new TrackerInstance { Id = 3, Name = "Energy", SolverType = "energy" },
        };

        [Fact]
        public void MonitorChartWritesOneRowPerStepUntilTheRunRestarts()
        {
            var chart = MonitorChart(Options.Iteration, Trackers("Iteration"),
                new[] { (1, (double?)1), (2, 0.5), (3, 0.9) },
                new[] { (1, (double?)1), (2, 0.4), (3, 0.8) },
                new[] { (1, (double?)2), (2, 0.25), (3, null) },
                new[] { (1, (double?)1), (2, 0.5), (3, 0.9) });

            // Iteration 1 keeps the first packet's values, and the second iteration-1 packet adds
            // no row. Iteration 2's null Energy becomes an empty cell. Nothing is written once the
            // count falls back to 1.
            Assert.Equal(new[] { "Iteration,Mass,Energy", "1,0.5,0.9", "2,0.25," }, Export(chart));

            var late = MonitorChart(Options.Time, Trackers("Time"),
                new[] { (1, (double?)0.1), (2, 0.9) },
                new[] { (1, (double?)0.2), (2, 0.8), (3, 1) },
                new[] { (1, (double?)0.3), (2, 0.7), (3, 2) });
            // The first packet has no id-3 value and writes no row, whereas a null value in the
            // last test gave an empty cell.
            Assert.Equal(new[] { "Time,Mass,Energy", "0.2,0.8,1", "0.3,0.7,2" }, Export(late));
        }

        [Fact]
        public void MonitorChartFindsOrNumbersItsPrimaryColumn()
        {
            var unnamed = MonitorChart(Options.Time, Trackers("Step"), new[] { (1, (double?)0.1), (2, 0.5), (3, 0.9) });
            // The header takes the tracker's own name, "Step", and the values come from tracker 1.
            Assert.Equal(new[] { "Step,Mass,Energy", "0.1,0.5,0.9" }, Export(unnamed));

            var numbered = MonitorChart(Options.Iteration, Trackers("Step"), new[] { (2, (double?)0.5), (3, 0.9) }, new[] { (2, (double?)0.4), (3, 0.8) });
            // Without id-1 data, the Iteration option numbers rows from 1. The Time option writes
            // nothing in the same case, and neither does an empty monitor chart.
            Assert.Equal(new[] { "Iteration,Mass,Energy", "1,0.5,0.9", "2,0.4,0.8" }, Export(numbered));

            File.Delete(_file);
            Assert.Null(Export(MonitorChart(Options.Time, Trackers("Step"), new[] { (2, (double?)0.5), (3, 0.9) })));
            Assert.Null(Export(new PhysicsDefinition().Add(new MonitorChart())));
        }

        [Fact]
        public void ExportToCsvReportsOtherObjectsBadFoldersAndAMissingPath()
        {
            var other = Assert.Throws<UserReadableFailureException>(() => Export(_physics.Add(new UserObject())));
            Assert.Equal("Could not export data to csv.", other.Message);

            var chart = _physics.Add(new LineChart());
            chart.Series.Add(new ChartSeries { XAxis = Axis(null, null, 1), YAxis = Axis(null, null, 2) });
            // The folder path runs through the export file's own path into "missing", and the
            // failure's details name that path.
            var badPath = Path.Combine(_file, "missing", "chart.csv");
            var folder = Assert.Throws<UserReadableFailureException>(() => Host.Run(new ExportToCsvDynamicCommand(), chart, null, ("FilePath", badPath)));
            Assert.Equal("Data was not exported to the CSV file.", folder.Message);
            Assert.Contains(badPath, folder.Details);

            var missing = Assert.Throws<UserReadableFailureException>(() => Host.Run(new ExportToCsvDynamicCommand(), chart));
            // Running without any FilePath parameter fails with this message.
            Assert.Equal("Error processing SelectedPath parameter.", missing.Message);
        }
    }
}

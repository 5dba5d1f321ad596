// Stand-in for the host platform: charts, monitors and the solution monitor's chart data.
using System.Collections.Generic;
using System.Linq;
using Melmedex.Core.DataModel;
using Melmedex.SolutionMonitoring.ChartPackets;
using Melmedex.Study.Core.Common.Charts;
using Melmedex.Study.Core.Common.Interfaces;
using Melmedex.Study.Core.Interfaces;
using Melmedex.Study.Core.Objects;
using Melmedex.Study.SolutionController.Client;

namespace Melmedex.SolutionMonitoring.ChartPackets
{
    public class TrackerInstance
    {
        public int Id { get; set; }

        public string Name { get; set; }

        public string SolverType { get; set; }
    }

    public class DataPacket
    {
        public int Id { get; set; }

        public double? Value { get; set; }
    }
}

namespace Melmedex.Study.Core.Common.Interfaces
{
    public interface IProvideChartData
    {
        ChartInformation GetChartInformation(string seriesName);
    }
}

namespace Melmedex.Study.Core.Common.Charts
{
    public class ChartAxis
    {
        public string QuantityName { get; set; }

        public string Units { get; set; }

        public IEnumerable<double?> Data { get; set; } = new List<double?>();
    }

    public class ChartSeries
    {
        public ChartAxis XAxis { get; set; }

        public ChartAxis YAxis { get; set; }

        public string SeriesName { get; set; }
    }

    public class ChartInformation
    {
        public IEnumerable<ChartSeries> CollectionOfSeries { get; set; } = new List<ChartSeries>();

        public string XLabel { get; set; }
    }

    public class LineChart : UserObject, IProvideChartData, IEvaluatable
    {
        public bool ReverseDirection { get; set; }

        public List<ChartSeries> Series { get; } = new List<ChartSeries>();

        public string XLabel { get; set; }

        /// <summary>The chart's series of that name, or all of them for an empty name.</summary>
        public ChartInformation GetChartInformation(string seriesName) => new ChartInformation
        {
            XLabel = XLabel,
            CollectionOfSeries = Series.Where(s => string.IsNullOrEmpty(seriesName) || s.SeriesName == seriesName).ToList(),
        };
    }

    public class TrackerDescriptor
    {
        public string SolverType { get; set; }
    }

    public class MonitorBase : UserObject
    {
        public TrackerDescriptor TrackerDescriptor { get; set; } = new TrackerDescriptor();

        public TrackerDescriptor GetUnderlyingTrackerDescriptor() => TrackerDescriptor;
    }

    public class MonitorChart : UserObject
    {
        public enum PrimaryVariableOptions
        {
            Iteration,
            Time,
        }

        public PrimaryVariableOptions PrimaryVariable { get; set; }

        public IEnumerable<MonitorBase> Monitors => Children.OfType<MonitorBase>();
    }
}

namespace Melmedex.Study.SolutionController.Client
{
    /// <summary>The trackers and data packets a solver has sent.</summary>
    public class SolutionControllerChartClient
    {
        public List<TrackerInstance> Trackers { get; } = new List<TrackerInstance>();

        public List<List<DataPacket>> Packets { get; } = new List<List<DataPacket>>();

        public IEnumerable<TrackerInstance> GetTrackerIntancesForAllCharts() => Trackers;

        public IEnumerable<IEnumerable<DataPacket>> GetDataPacketsForAllCharts() => Packets;
    }
}

namespace Melmedex.Study.SolutionController.SolutionMonitoring
{
    public class SolutionMonitorEventObserver
    {
        private readonly Dictionary<DataReference, SolutionControllerChartClient> _clients = new Dictionary<DataReference, SolutionControllerChartClient>();

        public void RegisterChartClient(DataReference solverSettings, SolutionControllerChartClient client) => _clients[solverSettings] = client;

        public SolutionControllerChartClient GetChartClient(DataReference solverSettings) =>
            _clients.TryGetValue(solverSettings, out var client) ? client : null;
    }
}

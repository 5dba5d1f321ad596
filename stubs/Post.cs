// Stand-in for the host platform: physics definitions, solver settings, post providers, results and their export.
using System.Collections.Generic;
using System.Linq;
using Melmedex.Core.Units;
using Melmedex.DataInterfaces;
using Melmedex.Interop.AnsMeshDataImpl;
using Melmedex.Study.Core;
using Melmedex.Study.Core.Common;
using Melmedex.Study.Core.Common.Geometry;
using Melmedex.Study.Core.Common.Locators.External;
using Melmedex.Study.Core.Common.Post;
using Melmedex.Study.Core.Common.Referencing;
using Melmedex.Study.Core.Interfaces;
using Melmedex.Study.Core.Objects;
using Melmedex.Study.Core.Post;
using Melmedex.Study.Core.SolverManager;
using Melmedex.Utilities;
using Melmedex.Utilities.FormatWriter;

namespace Melmedex.Study.Core.Interfaces
{
    public interface IExecutionScope
    {
        SolverSettings GetSolverSettings();

        IPostProvider GetPostProvider();

        Model GetInputModel();
    }

    public interface IEvaluatable
    {
    }
}

namespace Melmedex.Study.Core.SolverManager
{
    public class SolverProxy
    {
        public string ProxyName { get; set; }

        /// <summary>The services the solver offers.</summary>
        public List<object> Interfaces { get; } = new List<object>();

        public T GetInterface<T>() where T : class => Interfaces.OfType<T>().FirstOrDefault();
    }

    public class SolverSettings : UserObject
    {
        public SolverProxy Proxy { get; set; } = new SolverProxy();

        public SolverProxy GetProxy() => Proxy;
    }
}

namespace Melmedex.Study.Core.Common
{
    /// <summary>A simulation's physics: the execution scope of the objects under it.</summary>
    public class PhysicsDefinition : UserObject, IExecutionScope
    {
        public PhysicsDefinition()
        {
            SolverSettings = Add(new SolverSettings());
        }

        public SolverSettings SolverSettings { get; }

        public IPostProvider PostProvider { get; set; }

        public Model InputModel { get; set; }

        public bool IsStatic { get; set; } = true;

        public SolverProxy GetProxy() => SolverSettings.GetProxy();

        public bool IsSimulationStatic() => IsStatic;

        public SolverSettings GetSolverSettings() => SolverSettings;

        public IPostProvider GetPostProvider() => PostProvider;

        public Model GetInputModel() => InputModel;
    }
}

namespace Melmedex.Study.Core.Common.Locators.External
{
    public interface IExternalRegion
    {
        IDictionary<ulong, ulong> ReferenceToRegionMap { get; }
    }
}

namespace Melmedex.Study.Core.Common.Post
{
    public class ExpressionOptionsData
    {
        public string AELVariableName { get; set; }

        public string UserReadableName { get; set; }
    }

    public interface IMarkDuplicateCsvDataProducers
    {
    }
}

namespace Melmedex.Study.Core.Common.Interfaces
{
    public interface IProvideRegionIds
    {
        IEnumerable<ulong> GetRegionIds(IExecutionScope executionScope, LocationSet locationSet);
    }

    /// <summary>The regions the solver made of each referenced entity.</summary>
    public class SolverRegionIds : IProvideRegionIds
    {
        public Dictionary<ulong, ulong[]> RegionsOfReference { get; } = new Dictionary<ulong, ulong[]>();

        public IEnumerable<ulong> GetRegionIds(IExecutionScope executionScope, LocationSet locationSet) =>
            locationSet.GetLocations(executionScope.GetInputModel(), RecursionLevel.TopLevel)
                .SelectMany(l => RegionsOfReference.TryGetValue(l.Reference.Id, out var regions) ? regions : new ulong[0]);
    }
}

namespace Melmedex.Study.Core.Post
{
    public interface IPostProvider
    {
        object GetRegionCatalog(IExecutionScope executionScope);

        IEnumerable<ExpressionOptionsData> GetPostExpressionOptionsData(IEvaluatable evaluatable);
    }

    /// <summary>Holds what the solver's results offer to post-processing.</summary>
    public class PostProvider : IPostProvider
    {
        public ResultRegionCatalog ResultRegionCatalog { get; } = new ResultRegionCatalog();

        public List<ExpressionOptionsData> ExpressionOptions { get; } = new List<ExpressionOptionsData>();

        public object GetRegionCatalog(IExecutionScope executionScope) => ResultRegionCatalog;

        public IEnumerable<ExpressionOptionsData> GetPostExpressionOptionsData(IEvaluatable evaluatable) => ExpressionOptions;
    }

    /// <summary>A post provider whose exports repeat shared nodes.</summary>
    public class DuplicateRowsPostProvider : PostProvider, IMarkDuplicateCsvDataProducers
    {
    }

    public class ResultInData
    {
        public LocationSet Location { get; set; }
    }

    public class ResultDefinition : IExternalRegion
    {
        public string ResultName { get; set; }

        public ResultInData InData { get; } = new ResultInData();

        public IDictionary<ulong, ulong> ReferenceToRegionMap { get; } = new Dictionary<ulong, ulong>();
    }

    public class SummaryParametersExtension
    {
        public Optional<Quantity> Min { get; set; } = new Optional<Quantity>();
    }

    public class ResultObject : UserObject
    {
        public ResultObject()
        {
            AddExtension(new SummaryParametersExtension());
        }

        public bool EvaluateFullRange { get; set; }

        public ResultDefinition Definition { get; } = new ResultDefinition();

        public ResultInData InData => Definition.InData;

        public string UserVariable { get; set; }

        public PhysicsDefinition GetSolution() => SelfAndAncestors().OfType<PhysicsDefinition>().FirstOrDefault();

        public string GetUserVariable() => UserVariable;
    }

    public class VectorResult : ResultObject
    {
    }

    public class ContourResult : ResultObject
    {
    }
}

namespace Melmedex.DataInterfaces
{
    public struct ExportResultStrings
    {
        public string ResultName;
        public string FileName;
        public string VariableName;
        public string VariableUnit;
        public string AngleUnit;
        public string ModelUnit;
    }
}

namespace Melmedex.Interop.AnsMeshDataImpl
{
    /// <summary>Per region id, the rows of its nodes: node number, x, y, z, value.</summary>
    public class ResultRegionCatalog
    {
        private readonly Dictionary<ulong, List<double[]>> _regions = new Dictionary<ulong, List<double[]>>();

        public void AddNode(ulong regionId, int node, double x, double y, double z, double value)
        {
            if (!_regions.TryGetValue(regionId, out var rows))
            {
                _regions[regionId] = rows = new List<double[]>();
            }

            rows.Add(new double[] { node, x, y, z, value });
        }

        internal IEnumerable<double[]> GetRows(ulong regionId) => _regions.TryGetValue(regionId, out var rows) ? rows : Enumerable.Empty<double[]>();
    }

    public static class AnsMeshDataImplAPI
    {
        /// <summary>Writes the rows of each region in order under a header of the coordinates and the variable with their units.</summary>
        public static void ExportResult(object regionIds, ExportResultStrings strings, object regionCatalog, bool useDisplayData)
        {
            var catalog = (ResultRegionCatalog)regionCatalog;
            using (var writer = new CsvWriter(strings.FileName, false))
            {
                var header = new LineFields(5);
                header.AddRange(new[]
                {
                    "Node Number", $"X [{strings.ModelUnit}]", $"Y [{strings.ModelUnit}]", $"Z [{strings.ModelUnit}]",
                    $"{strings.VariableName} [{strings.VariableUnit}]",
                });
                writer.WriteLineFields(header);
                foreach (var regionId in (IEnumerable<ulong>)regionIds)
                {
                    foreach (var row in catalog.GetRows(regionId))
                    {
                        var line = new LineFields(row.Length);
                        foreach (var value in row)
                        {
                            line.Add(value);
                        }

                        writer.WriteLineFields(line);
                    }
                }
            }
        }
    }
}

/*
 * Tests for the command that writes a contour result's node values to a CSV file. Result builds a
 * generated contour result over the given locations, and the post provider's region catalog holds
 * the same two nodes for each of five regions. Export runs the command through Host with a
 * FilePath parameter and reads the written lines back. The expected rows show which regions a
 * result's locations resolve to: through the result's reference-to-region map, the proxy's
 * SolverRegionIds, or analytical references. Other tests cover when repeated rows are dropped,
 * when the command is visible, and how its context-menu form is set up.
 */
using System.IO;
using Melmedex.Core.Units;
using Melmedex.Study.Commands.Services.Dynamic.Post;
using Melmedex.Study.Core.Common;
using Melmedex.Study.Core.Common.Geometry;
using Melmedex.Study.Core.Common.Interfaces;
using Melmedex.Study.Core.Common.Referencing;
using Melmedex.Study.Core.DynamicCommands;
using Melmedex.Study.Core.Post;
using Melmedex.Study.Core.ReferenceManager.Contracts;
using Melmedex.Study.Core.ReferenceManager.Contracts.Enums;
using Melmedex.Study.Core.State;
using Melmedex.Utilities;
using Xunit;

namespace Melmedex.Study.Commands.Tests
{
    public class ExportResultTests
    {
        /// <summary>
        /// Every export starts with this line. Lengths come out in mm because the model's
        /// LengthUnit is "mm".
        /// </summary>
        private const string Header = "Node Number,X [mm],Y [mm],Z [mm],Pressure| static [Pa]";
        private readonly Model _model = new Model { LengthUnit = "mm" };
        private readonly PhysicsDefinition _physics = new PhysicsDefinition();
        /// <summary>
        /// Host.Folder makes a new GUID-named temp folder. xUnit builds a fresh instance for each
        /// test, so no two tests write the same file.
        /// </summary>
        private readonly string _file = Path.Combine(Host.Folder(), "result.csv");

        public ExportResultTests()
        {
            _physics.InputModel = _model;
            _physics.PostProvider = new PostProvider();
            // "Other" is the baseline proxy. Under it, the visibility test hides a non-static
            // physics unless the proxy is "AFD" or the non-static export feature is on.
            _physics.GetProxy().ProxyName = "Other";
        }

        private ContourResult Result(params Location[] locations)
        {
            var result = _physics.Add(new ContourResult { UserVariable = "Pressure, static" });
            // The visibility test shows the command appears only in the Generated state:
            // GeneratedAndUpToDate hides it.
            result.GeneratedDataInfo.GeneratedDataState = GeneratedDataState.Generated;
            result.InData.Location = new LocationSet(locations);
            result.GetExtensionByType<SummaryParametersExtension>().Min = new Optional<Quantity>(new Quantity(3, "Pa"));
            var catalog = ((PostProvider)_physics.PostProvider).ResultRegionCatalog;
            // Each region gets a node 1 at the origin with value 5, and a node numbered after the
            // region. So the row "10,10,0.5,0,7" marks region 10, and "1,0,0,0,5" opens every
            // region's pair.
            foreach (var region in new ulong[] { 2, 10, 20, 30, 40 })
            {
                catalog.AddNode(region, 1, 0, 0, 0, 5);
                // The arguments line up with the expected rows as region, node number, X, Y, Z and
                // value: node 10 sits at (10, 0.5, 0) with value 7.
                catalog.AddNode(region, (int)region, region, 0.5, 0, 7);
            }

            return result;
        }

        private string[] Export(ResultObject result)
        {
            // A null study makes Host create a fresh StudyContext.
            Host.Run(new ExportResultDynamicCommand(), result, null, ("FilePath", _file));
            return File.ReadAllLines(_file);
        }

        [Fact]
        public void ExportResultWritesTheRowsOfTheResultRegions()
        {
            var result = Result(_model.AddEntity(EntityType.Volume), _model.AddEntity(EntityType.Volume));
            // Reference 1 is sent to region 10. Reference 2 has no entry in the map, and its rows
            // come from region 2. Blocks follow the order of the locations.
            result.Definition.ReferenceToRegionMap[1] = 10;

            Assert.Equal(new[] { Header, "1,0,0,0,5", "10,10,0.5,0,7", "1,0,0,0,5", "2,2,0.5,0,7" }, Export(result));
        }

        [Fact]
        public void ExportResultTakesRegionIdsFromTheProxyOrPrimitivesAndDropsRepeatedRows()
        {
            var result = Result(_model.AddEntity(EntityType.Volume), _model.AddEntity(new AnalyticalReference(7, AnalyticType.PointCloud, 30)),
                _model.AddEntity(new AnalyticalReference(40, AnalyticType.Box, 8)));
            // The point cloud's rows come from region 30 and the box's from region 40.
            Assert.Equal(new[] { Header, "1,0,0,0,5", "30,30,0.5,0,7", "1,0,0,0,5", "40,40,0.5,0,7" }, Export(result));

            var regionIds = new SolverRegionIds { RegionsOfReference = { [1] = new ulong[] { 20, 2 } } };
            // Once SolverRegionIds is on the proxy and reference 2 is mapped to 10, the expected
            // regions become 20 and 10.
            _physics.GetProxy().Interfaces.Add(regionIds);
            result.Definition.ReferenceToRegionMap[2] = 10;
            Assert.Equal(new[] { Header, "1,0,0,0,5", "20,20,0.5,0,7", "1,0,0,0,5", "10,10,0.5,0,7" }, Export(result));

            // Result casts the provider to PostProvider, so it still reaches the catalog through
            // this subclass. With this provider, reference 4 spans regions 2 and 10, and the
            // shared node 1 row appears only once.
            _physics.PostProvider = new DuplicateRowsPostProvider();
            var deduplicated = Result(_model.AddEntity(EntityType.Volume));
            regionIds.RegionsOfReference[4] = new ulong[] { 2, 10 };
            Assert.Equal(new[] { Header, "1,0,0,0,5", "2,2,0.5,0,7", "10,10,0.5,0,7" }, Export(deduplicated));
        }

        [Fact]
        public void ExportResultShowsOnlyForExportableResults()
        {
            var command = new ExportResultDynamicCommand();
            var result = Result(_model.AddEntity(EntityType.Volume));
            Assert.True(command.Visible(result, null));
            // A plain ResultObject, a contour result outside any physics, EvaluateFullRange, and
            // the GeneratedAndUpToDate state each hide the command.
            Assert.False(command.Visible(_physics.Add(new ResultObject()), null));
            Assert.False(command.Visible(new ContourResult(), null));
            result.EvaluateFullRange = true;
            Assert.False(command.Visible(result, null));
            result.EvaluateFullRange = false;
            result.GeneratedDataInfo.GeneratedDataState = GeneratedDataState.GeneratedAndUpToDate;
            Assert.False(command.Visible(result, null));
            result.GeneratedDataInfo.GeneratedDataState = GeneratedDataState.Generated;

            _physics.IsStatic = false;
            Assert.False(command.Visible(result, null));
            _physics.GetProxy().ProxyName = "AFD";
            Assert.True(command.Visible(result, null));
            _physics.GetProxy().ProxyName = "Other";
            Features.Current.GetFeatureState("AIM.ResultExportNonStatic").IsEnabled = true;
            Assert.True(new ExportResultDynamicCommand().Visible(result, null));
            // Features.Current is shared across tests, so the flag is switched back off.
            Features.Current.GetFeatureState("AIM.ResultExportNonStatic").IsEnabled = false;
        }

        [Theory]
        [InlineData("MAPDL")]
        [InlineData("POLYFLOW")]
        public void ExportResultNeedsVolumesForMapdlAndPolyflow(string proxyName)
        {
            _physics.GetProxy().ProxyName = proxyName;
            var command = new ExportResultDynamicCommand();

            Assert.True(command.Visible(Result(_model.AddEntity(EntityType.Volume)), null));
            // Under these proxies, one face among the locations is enough to hide the command.
            Assert.False(command.Visible(Result(_model.AddEntity(EntityType.Volume), _model.AddEntity(EntityType.Face)), null));
        }

        [Fact]
        public void ExportResultJoinsTheContextMenuOnlyWithTheResultExportFeature()
        {
            var plain = new ExportResultDynamicCommand(true);
            Features.Current.GetFeatureState("AIM.ResultExport").IsEnabled = true;
            var menu = new ExportResultDynamicCommand(true);
            // The flag is already off again when the asserts run. So each command's setup depends
            // on the feature state at the moment it was constructed: menu has the file dialog, an
            // empty base path and the context-menu category, while plain matches the parameterless
            // form.
            Features.Current.GetFeatureState("AIM.ResultExport").IsEnabled = false;

            Assert.True(menu.ShowFileDialog);
            Assert.Empty(menu.ContextMenuBasePath());
            Assert.Equal("AIM.ResultExport", menu.Feature);
            Assert.Equal(ExtensibleDynamicCommandCategory.ContextMenuCommands, menu.DynamicCommandCategory);
            Assert.False(plain.ShowFileDialog);
            Assert.Equal(new ExportResultDynamicCommand().ContextMenuBasePath(), plain.ContextMenuBasePath());
            Assert.NotEmpty(plain.ContextMenuBasePath());
            Assert.Equal("AIM.DynamicCommand", plain.Feature);
            Assert.Equal(ExtensibleDynamicCommandCategory.Procedural, plain.DynamicCommandCategory);
        }
    }
}

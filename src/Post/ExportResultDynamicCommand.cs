/*
 * Exports a generated vector or contour result to a delimited text file. Visible and Execute both
 * gate on CanExportResult. That method checks the result type, the post provider, whether the
 * simulation is static and the generation state, and adds a proxy-specific location check only
 * when menu restrictions are requested. Execute gathers names and units into ExportResultStrings
 * and resolves region ids from the result's location, mapped through ReferenceToRegionMap, before
 * handing both to AnsMeshDataImplAPI.ExportResult. Providers that implement
 * IMarkDuplicateCsvDataProducers then get the written file deduplicated. Both feature flags are
 * read once, in the constructor.
 */
using System.Collections.Generic;
using System.IO;
using Ans.ComponentSystem.Interop;
using Melmedex.Core.Commands;
using Melmedex.Core.DataModel.DataObjects;
using Melmedex.Core.DataSpecs;
using Melmedex.Core.Expressions;
using Melmedex.Core.Locale;
using Melmedex.Core.Units;
using Melmedex.DataInterfaces;
using Melmedex.Interop.AnsMeshDataImpl;
using Melmedex.Study.Core.Common;
using Melmedex.Study.Core.Common.Geometry;
using Melmedex.Study.Core.Common.Interfaces;
using Melmedex.Study.Core.Common.Locators.External;
using Melmedex.Study.Core.Common.Post;
using Melmedex.Study.Core.Common.Referencing;
using Melmedex.Study.Core.DynamicCommands;
using Melmedex.Study.Core.Interfaces;
using Melmedex.Study.Core.Objects;
using Melmedex.Study.Core.Post;
using Melmedex.Study.Core.ReferenceManager.Contracts;
using Melmedex.Study.Core.ReferenceManager.Contracts.Enums;
using Melmedex.Study.Core.SolverManager;
using Melmedex.Study.Core.State;
using Melmedex.Utilities;
using Melmedex.Utilities.FormatWriter;
using Melmedex.Utilities.IO.FileParsers.Delimited;
using Ans.Interop.Graphics;

namespace Melmedex.Study.Commands.Services.Dynamic.Post
{
    /// <summary>
    /// The Dynamic Command class for the ExportResult command.
    /// </summary>
    public class ExportResultDynamicCommand : ExportFileDynamicCommand
    {
        /// <summary>
        /// Fixed at construction; it drives ShowFileDialog, Feature, DynamicCommandCategory and
        /// ContextMenuBasePath together.
        /// </summary>
        private readonly bool _isEnabledFromContextMenu;
        /// <summary>
        /// Read once here, so a later change of the feature state does not affect an existing
        /// instance.
        /// </summary>
        private readonly bool _isExportNonStaticEnabled;

        /// <inheritdoc />
        public override bool ShowFileDialog => _isEnabledFromContextMenu;

        /// <summary>
        /// A list of all possible file extensions for the result output.
        /// </summary>
        public static string ApplicableExtensions = "Comma Separated Values (*.csv)|*.csv|Text Files (*.txt)|*.txt|All Files (*.*)|*.*";

        /// <summary>
        /// The name of this command.
        /// </summary>
        public static readonly string ExportResultCommandName = "ExportResult";
        /// <summary>
        /// These three are compared with the solution proxy's ProxyName: the first two trigger the
        /// location check, the third allows export even when the simulation is not static.
        /// </summary>
        private static readonly string MapdlProxyName = "MAPDL";
        private static readonly string PolyFlowProxyName = "POLYFLOW";
        private static readonly string AfdProxyName = "AFD";

        /// <summary>
        /// Instantiates a new <see cref="ExportResultDynamicCommand"/> object.
        /// </summary>
        /// <param name="isInContextMenu"> Whether the command will be displayed in the model tree context menu or not. </param>
        public ExportResultDynamicCommand(bool isInContextMenu = false)
        {
            BaseName = "Export";
            LocalizedName = Message.Format("Export Result As...");
            CommandName = ExportResultCommandName;
            Extensions = ApplicableExtensions;
            UseSingleDataReferenceOutput = false;
            Exposure = ExposureLevel.Basic;
            // Example: with the result-export feature enabled but isInContextMenu left at its
            // default false, this is false, so the instance uses the base category and menu path,
            // shows no file dialog and reports the dynamic-command feature.
            _isEnabledFromContextMenu = Features.Current.GetFeatureState("AIM.ResultExport").IsEnabled && isInContextMenu;
            _isExportNonStaticEnabled = Features.Current.GetFeatureState("AIM.ResultExportNonStatic").IsEnabled;
        }

        /// <inheritdoc />
        public override bool Visible(UserObject userObject, LocationSet currentSelection)
        {
            // A selection that is not a ResultObject becomes null through the as cast and is
            // rejected by the type test in IsCommandApplicableToResults.
            return CanExportResult(userObject as ResultObject, _isExportNonStaticEnabled, true);
        }

        /// <summary>
        /// Determines whether a result can be exported.
        /// </summary>
        /// <returns><c>true</c> if it can be exported.</returns>
        public static bool CanExportResult(ResultObject resultObject, bool canExportNonStatic, bool includeMenuRestrictions)
        {
            if (!IsCommandApplicableToResults(resultObject, canExportNonStatic))
            {
                return false;
            }

            // Full-range evaluations and results whose data is not yet in the Generated state are
            // refused, so only already generated data gets written.
            if (resultObject.EvaluateFullRange || resultObject.GeneratedDataInfo.GeneratedDataState != GeneratedDataState.Generated)
            {
                return false;
            }

            // Execute passes false, so the proxy and location check below only affects whether the
            // command is shown.
            if (!includeMenuRestrictions)
            {
                return true;
            }

            string proxyName = resultObject.GetSolution().GetProxy().ProxyName;
            // Only results from the MapdlProxyName or PolyFlowProxyName proxies get the location
            // check; all other proxies pass.
            if ((proxyName == MapdlProxyName || proxyName == PolyFlowProxyName) &&
                !MapdlPolyFlowExportHelper.DoResultLocationsSupportExport(resultObject))
            {
                return false;
            }

            return true;
        }

        /// <summary>
        /// Method used to determine if the command is applicable to the result.
        /// </summary>
        /// <returns><c>true</c> if it is applicable.</returns>
        public static bool IsCommandApplicableToResults(ResultObject resultObject, bool canExportNonStatic)
        {
            // A null result fails both type tests and returns false here.
            if (!(resultObject is VectorResult || resultObject is ContourResult))
            {
                return false;
            }

            PhysicsDefinition physicsDef = resultObject.GetSolution();
            var executionScope = physicsDef?.GetExecutionScope();
            // The null-conditional chain makes a missing solution, execution scope or post
            // provider return false.
            if (executionScope?.GetPostProvider() == null)
            {
                return false;
            }

            // Example: with the non-static feature off, a solution that is not static is accepted
            // only when its proxy is AfdProxyName.
            return canExportNonStatic ||
                   physicsDef.GetProxy().ProxyName == AfdProxyName ||
                   physicsDef.IsSimulationStatic();
        }

        /// <inheritdoc />
        public override void Execute(IFullContext context)
        {
            var resultObject = DynamicCommandContext.GetObject<UserObject>() as ResultObject;
            if (!CanExportResult(resultObject, _isExportNonStaticEnabled, false))
            {
                return;
            }

            var executionScope = resultObject.GetExecutionScope();
            var postPrv = executionScope.GetPostProvider();
            var regionCatalog = postPrv.GetRegionCatalog(executionScope);

            // Fields that are not assigned below, such as VariableUnit without a summary minimum
            // or ModelUnit without an input model, keep their default values.
            ExportResultStrings exportResultStrings = default(ExportResultStrings);
            exportResultStrings.ResultName = resultObject.Definition.ResultName;
            exportResultStrings.FileName = FilePath;
            // Commas, the CSV separator, are replaced with '|', so "Stress, X" is written as
            // "Stress| X".
            exportResultStrings.VariableName = SanitizeVariableName(resultObject.GetUserVariable());
            var summaryParams = ((ExtensibleDataObject)resultObject).GetExtensionByType<SummaryParametersExtension>();

            // The variable unit is taken from the summary minimum's value, when that minimum
            // exists.
            if (summaryParams != null && summaryParams.Min.HasValue && summaryParams.Min.Value != null)
            {
                exportResultStrings.VariableUnit = summaryParams.Min.Value.Unit;
            }

            exportResultStrings.AngleUnit = UnitsManager.GetUserUnitForQuantity("Angle");

            // Yields an empty list when the result definition has no location.
            var regionIds = GetRegionIds(resultObject.Definition, executionScope);
            var inputModel = executionScope.GetInputModel();

            if (inputModel != null)
            {
                exportResultStrings.ModelUnit = inputModel.GetLengthUnitString();
            }

            bool useDisplayData = false;

            // The display-data flag passed here is always false.
            AnsMeshDataImplAPI.ExportResult(
                regionIds.Component,
                exportResultStrings,
                regionCatalog,
                useDisplayData);

            // Runs after the export call, because it reads back and rewrites the file the export
            // just wrote at FilePath.
            if (postPrv is IMarkDuplicateCsvDataProducers)
            {
                RemoveDuplicates(FilePath);
            }
        }

        /// <inheritdoc />
        public override List<string> ContextMenuBasePath()
        {
            if (!_isEnabledFromContextMenu)
            {
                return base.ContextMenuBasePath();
            }

            return new List<string>();
        }

        /// <inheritdoc />
        public override string Feature => _isEnabledFromContextMenu ? "AIM.ResultExport" : "AIM.DynamicCommand";

        /// <inheritdoc />
        public override ExtensibleDynamicCommandCategory DynamicCommandCategory =>
            _isEnabledFromContextMenu ? ExtensibleDynamicCommandCategory.ContextMenuCommands : base.DynamicCommandCategory;

        /// <summary>
        /// Works in two stages: it collects reference ids, either from the proxy's
        /// IProvideRegionIds or from the top-level locations, and then translates each id through
        /// the definition's reference-to-region map.
        /// </summary>
        private static ListCpp<ulong> GetRegionIds(ResultDefinition resultDef, IExecutionScope executionScope)
        {
            var regionIds = new ListCpp<ulong>();

            LocationSet regionLocationSet = resultDef.InData.Location;

            if (regionLocationSet == null)
            {
                return regionIds;
            }

            // When the solver proxy offers IProvideRegionIds, its ids are used as given and the
            // entity-type rules below are skipped.
            var regionProvider = executionScope.GetSolverSettings().GetProxy().GetInterface<IProvideRegionIds>();

            if (regionProvider != null)
            {
                foreach (var id in regionProvider.GetRegionIds(executionScope, regionLocationSet))
                {
                    regionIds.Add(id);
                }
            }
            else
            {
                foreach (var location in regionLocationSet.GetLocations(executionScope.GetInputModel(), Core.RecursionLevel.TopLevel))
                {
                    var reference = location.Reference;
                    // Faces, entities and volumes contribute their reference Id; entity types
                    // other than these and Primitive are skipped.
                    if (reference.EntityType == EntityType.Face || reference.EntityType == EntityType.Entity || reference.EntityType == EntityType.Volume)
                    {
                        regionIds.Add(reference.Id);
                    }
                    else if (reference.EntityType == EntityType.Primitive)
                    {
                        var primitiveRef = reference as IWrapAnalyticalReference;
                        // Point-cloud primitives contribute their PrimitiveId, while other
                        // analytic primitives contribute their Id.
                        if (primitiveRef.AnalyticType == AnalyticType.PointCloud)
                        {
                            regionIds.Add(primitiveRef.PrimitiveId);
                        }
                        else
                        {
                            regionIds.Add(primitiveRef.Id);
                        }
                    }
                }
            }

            // map the references to regions
            IExternalRegion externalRegion = resultDef;
            var regions = new ListCpp<ulong>();

            foreach (var refId in regionIds)
            {
                ulong region;
                // Example: with a map entry 12→3, id 12 becomes 3, and id 15 without an entry
                // passes through as 15. Order and duplicates are kept.
                if (externalRegion.ReferenceToRegionMap.TryGetValue(refId, out region))
                {
                    regions.Add(region);
                }
                else
                {
                    regions.Add(refId);
                }
            }

            return regions;
        }

        private static string SanitizeVariableName(string variableName)
        {
            return variableName.Replace(',', '|');
        }

        /// <summary>
        /// The first line is kept as the header and written first. The remaining lines pass through
        /// a HashSet, so a repeated data line is written once, in the set's enumeration order. The
        /// reader is disposed before CsvWriter opens the same path.
        /// </summary>
        private static void RemoveDuplicates(string filePath)
        {
            var lineStrings = new HashSet<string>();

            string firstLine;
            using (var streamReader = new StreamReader(filePath))
            {
                // An empty file yields an empty header line and no data lines.
                firstLine = streamReader.ReadLine() ?? string.Empty;
                string line;
                while ((line = streamReader.ReadLine()) != null)
                {
                    lineStrings.Add(line);
                }
            }

            using (var output = new CsvWriter(filePath, false))
            {
                output.WriteLine(firstLine);

                foreach (var writeString in lineStrings)
                {
                    output.WriteLine(writeString);
                }
            }
        }

        /// <summary>
        /// Checks the result locations of MAPDL and POLYFLOW results for export support.
        /// </summary>
        private class MapdlPolyFlowExportHelper
        {
            /// <summary>
            /// Determines whether the locations of the result only hold volumes that can be exported.
            /// </summary>
            /// <returns><c>true</c> if the locations support export.</returns>
            public static bool DoResultLocationsSupportExport(ResultObject resultObject)
            {
                Model model = resultObject.GetSolution().GetExecutionScope().GetInputModel();
                LocationSet locationSet = resultObject.InData.Location;
                bool isMapdlProxy = resultObject.GetSolution().GetProxy().ProxyName == MapdlProxyName;

                // Without an input model, or with any non-volume reference in the result's own
                // locations, export is refused.
                if (model == null || LocationContainsNonVolumeReferences(locationSet, model, isMapdlProxy))
                {
                    return false;
                }

                // For the MapdlProxyName proxy, the check on the result's own locations is enough.
                if (isMapdlProxy)
                {
                    return true;
                }

                // For other proxies, each writable location client among the object selections
                // must hold only volumes in every non-empty location set; null or empty sets are
                // skipped.
                foreach (UserObject objectSelection in locationSet.ObjectSelections)
                {
                    var locationClient = objectSelection as IWritableLocationClient;
                    if (locationClient != null)
                    {
                        foreach (LocationSet clientLocationSet in locationClient.GetLocationSets())
                        {
                            if (!clientLocationSet.IsNullOrEmpty() && !clientLocationSet.AreAllVolumes(model, true, false))
                            {
                                return false;
                            }
                        }
                    }
                }

                return true;
            }

            private static bool LocationContainsNonVolumeReferences(LocationSet locationSet, Model model, bool isMapdlProxy)
            {
                return !locationSet.AreAllVolumes(model, true, isMapdlProxy);
            }
        }
    }
}

/*
 * Tests for the commands that add, browse, choose, generate and update import sources. Each test
 * builds a three-task chain: an upstream task, a geometry task marked up to date, and the import
 * task with its own temp folder. Source adds a geometry source whose path lies under that folder,
 * or is empty, in a given generated state. The tests check which objects a command creates, when
 * it is visible, and how it treats the import and the tasks around it. Generate and update behave
 * differently when flagged as part of a task update, or when the geometry task is stale.
 */
using System.IO;
using System.Linq;
using Melmedex.Core.Commands;
using Melmedex.Core.Messaging.MessageStorage;
using Melmedex.Study.Commands.Services.Dynamic.Import;
using Melmedex.Study.Commands.Services.Dynamic.Update;
using Melmedex.Study.Core.Common.Import;
using Melmedex.Study.Core.Contracts.DynamicCommands;
using Melmedex.Study.Core.DynamicCommands;
using Melmedex.Study.Core.Helpers;
using Melmedex.Study.Core.Objects;
using Melmedex.Study.Core.State;
using Melmedex.Study.Services.Contracts;
using Melmedex.Study.Services.PhysicsCoupling.SIETImport;
using Melmedex.Study.Tasks;
using Xunit;
using Import = Melmedex.Study.Services.Controls.Import.Import;

namespace Melmedex.Study.Commands.Tests
{
    public class ImportTests
    {
        private readonly StudyContext _study = new StudyContext();
        private readonly StudyTask _geometry;
        private readonly StudyTask _task;
        private readonly Import _import = new Import();

        public ImportTests()
        {
            var upstream = _study.AddTask(new UserObject());
            _geometry = _study.AddTask(new UserObject(), null, upstream);
            _geometry.IsUpToDate = true;
            // _task follows _geometry, which follows the upstream task. So the upstream task is
            // _study.Tasks[0], the task the update tests check.
            _task = _study.AddTask(_import, Host.Folder(), _geometry);
        }

        private string Folder => _task.Container.Folder;

        private GeometryImportSource Source(string file, GeneratedDataState state = GeneratedDataState.Invalid)
        {
            // A null file gives an empty path. Browse is visible for such a source but Generate is
            // not.
            var source = _import.Add(new GeometryImportSource { FilePath = file == null ? "" : Path.Combine(Folder, file) });
            source.GeneratedDataInfo.GeneratedDataState = state;
            return source;
        }

        /// <summary>
        /// Fails unless the command created exactly one object, and that object is of type T.
        /// </summary>
        private static T Only<T>(DynamicCommand command) => Assert.IsType<T>(Assert.Single(command.DynamicCommandContainer.CreatedObjects));

        [Fact]
        public void AddActiveCADAttachSourceAddsAnUngeneratedSource()
        {
            // The import is first set up to date, so the test can show that adding a source sets
            // it back to Invalid.
            _import.GeneratedDataInfo.GeneratedDataState = GeneratedDataState.GeneratedAndUpToDate;

            var command = Host.Run(new AddActiveCADAttachSourceDynamicCommand(), _import, _study);

            var source = Only<GeometryImportSource>(command);
            Assert.Same(source, Assert.Single(_import.Children));
            Assert.Equal(SourceSelectionType.ActiveCADAttach, source.SourceSelectionMode);
            // The new source is the latest object registered with the event manager.
            Assert.Same(source.GetDataReference(), ((EventManager)_study.EventManager).ImportantObjects.Last());
            Assert.Equal(GeneratedDataState.Invalid, _import.GeneratedDataInfo.GeneratedDataState);
        }

        [Fact]
        public void AddGeometryImportSourceTakesAGivenPathAndBacksUpTheTaskFolder()
        {
            Directory.CreateDirectory(Path.Combine(Folder, "parts"));
            var files = new[] { Host.WriteFile(Folder, "a.stp"), Host.WriteFile(Folder, "parts/b.igs") };

            var command = Host.Run(new AddGeometryImportSourceDynamicCommand(), _import, _study, ("FilePath", files[0]));
            Host.Run(new AddGeometryImportSourceDynamicCommand(), _import, _study);
            // Both a missing FilePath and an empty one leave the source's path as "".
            Host.Run(new AddGeometryImportSourceDynamicCommand(), _import, _study, ("FilePath", ""));

            Assert.Equal(files[0], Only<GeometryImportSource>(command).FilePath);
            Assert.Equal(new[] { files[0], "", "" }, _import.Children.Cast<ImportSource>().Select(s => s.FilePath));
            // The first command lists both files in the task folder as files it will modify,
            // including parts/b.igs, which was never passed in. The order is ignored.
            Assert.Equal(files.OrderBy(f => f), command.GetFilesThatAreGoingToBeModified().OrderBy(f => f));
        }

        [Fact]
        public void BrowseImportSourceShowsForFileSourcesAndSetsThePath()
        {
            var source = Source(null);
            var command = new BrowseImportSourceDynamicCommand();

            Assert.True(command.Visible(source, null));
            // Extensions is taken from the source's own FileFilter.
            Assert.Equal(source.FileFilter, command.Extensions);
            Assert.False(command.Visible(new GeometryImportSource { SourceSelectionMode = SourceSelectionType.ActiveCADAttach }, null));

            Host.Run(command, source, _study, ("FilePath", "/parts/c.step"));

            Assert.Equal("/parts/c.step", source.FilePath);
        }

        [Fact]
        public void ChooseImportSourcesCreatesASourceOfTheKindOfEachFile()
        {
            // The kind of source follows each file's extension, regardless of case ("a.STP" is
            // geometry). Paths are stored exactly as given, not joined to the task folder.
            var command = Host.Run(new ChooseImportSourcesDynamicCommand(), _import, _study, ("FilePaths", new[] { "a.STP", "b.siet" }));

            var created = command.DynamicCommandContainer.CreatedObjects.Cast<ImportSource>().ToList();
            Assert.Equal(created, _import.Children);
            Assert.IsType<GeometryImportSource>(created[0]);
            Assert.IsType<SIETImportSource>(created[1]);
            Assert.Equal(new[] { "a.STP", "b.siet" }, created.Select(s => s.FilePath));
        }

        [Fact]
        public void ChooseImportSourcesFiltersByBetaOptionsAndRejectsUnknownTypes()
        {
            var command = new ChooseImportSourcesDynamicCommand();
            Assert.True(command.Visible(_import, null));
            Assert.Equal(ImportFileDefinitionManager.Instance.GeometryFileFilter, command.Extensions);
            QueryHelper.AreBetaOptionsEnabled = true;
            // Visible with beta options on switches Extensions to the all-imports filter. The
            // filter still holds after the flag goes off, because nothing recomputes it until
            // Visible runs again. The flag is shared, hence the reset.
            command.Visible(_import, null);
            QueryHelper.AreBetaOptionsEnabled = false;
            Assert.Equal(ImportFileDefinitionManager.Instance.AllImportsFileFilter, command.Extensions);

            var unknown = Assert.Throws<UserReadableFailureException>(() =>
                Host.Run(new ChooseImportSourcesDynamicCommand(), _import, _study, ("FilePaths", new[] { "notes.txt" })));
            Assert.Equal("The CAD translator for this file type was not found.", unknown.Message);
        }

        [Fact]
        public void GenerateImportSourceGeneratesAndBringsTheTaskUpToDateOutsideATaskUpdate()
        {
            Host.WriteFile(Folder, "a.stp");
            var source = Source("a.stp");
            var command = new GenerateImportSourceDynamicCommand();
            Assert.True(command.Visible(source, null));

            // Flagged as part of a task update, the run generates the source and brings the import
            // up to date, but leaves the task itself stale.
            command.SetCommandIsPartOfTaskUpdate();
            Host.Run(command, source, _study);
            Assert.True(source.IsGenerated);
            Assert.Equal(GeneratedDataState.GeneratedAndUpToDate, _import.GeneratedDataInfo.GeneratedDataState);
            Assert.False(_task.IsUpToDate);

            // Run again without setting the flag, the same command marks the task up to date. It
            // is then hidden for this generated source and for a source with no path.
            Host.Run(command, source, _study);
            Assert.True(_task.IsUpToDate);
            Assert.False(command.Visible(source, null));
            Assert.False(command.Visible(Source(null), null));
        }

        [Fact]
        public void GenerateImportSourceFailsForAMissingFileOrAStalePrecedingTask()
        {
            var missing = Source("gone.stp");
            var error = Assert.Throws<UserReadableFailureException>(() => Host.Run(new GenerateImportSourceDynamicCommand(), missing, _study));
            // The message names the missing file, and the source stays ungenerated.
            Assert.Contains("gone.stp", error.Message);
            Assert.False(missing.IsGenerated);

            _geometry.IsUpToDate = false;
            missing.DisplayText = "Part";
            error = Assert.Throws<UserReadableFailureException>(() => Host.Run(new GenerateImportSourceDynamicCommand(), missing, _study));
            // With the geometry task stale, the message uses the source's DisplayText.
            Assert.Equal("Part cannot be generated. Update the preceding task(s) before generating the import source.", error.Message);
        }

        [Theory]
        [InlineData(false)]
        [InlineData(true)]
        public void UpdateGeometryImportSourceRefreshesUpstreamAndRegenerates(bool fromCad)
        {
            Host.WriteFile(Folder, "a.stp");
            var source = Source("a.stp", GeneratedDataState.Generated);
            // After the run, the source holds messages only in the from-CAD case.
            source.Messages.Add(new StoredMessage { Option = ClearMessagesOption.Input, Text = "old" });
            DynamicCommand command = fromCad ? new UpdateGeometryImportSourceFromCADDynamicCommand() : new UpdateGeometryImportSourceDynamicCommand();
            Assert.True(command.Visible(source, null));
            Assert.False(command.Visible(Source("a.stp"), null));
            // The geometry task is stale here, yet the run succeeds and ends with the upstream
            // task and the import task up to date.
            _geometry.IsUpToDate = false;

            Host.Run(command, source, _study);

            Assert.Equal(GeneratedDataState.GeneratedAndUpToDate, source.GeneratedDataInfo.GeneratedDataState);
            Assert.True(_study.Tasks[0].IsUpToDate);
            Assert.True(_task.IsUpToDate);
            Assert.Equal(fromCad, source.Messages.Any());
        }

        [Theory]
        [InlineData(false)]
        [InlineData(true)]
        public void UpdateGeometryImportSourceLeavesTasksToATaskUpdateAndNeedsUpToDateInputs(bool fromCad)
        {
            Host.WriteFile(Folder, "a.stp");
            var source = Source("a.stp", GeneratedDataState.Generated);
            DynamicCommand command = fromCad ? new UpdateGeometryImportSourceFromCADDynamicCommand() : new UpdateGeometryImportSourceDynamicCommand();

            var update = (IMayBeCalledAsPartOfTaskUpdate)command;
            update.SetCommandIsPartOfTaskUpdate();
            // As part of a task update, the run leaves both the upstream task and the import task
            // stale.
            Host.Run(command, source, _study);
            Assert.False(_study.Tasks[0].IsUpToDate);
            Assert.False(_task.IsUpToDate);

            _geometry.IsUpToDate = false;
            source.DisplayText = "Part";
            // The flag is set again before this run. With a stale geometry task and the flag on,
            // the update fails instead of refreshing upstream as it did in the previous test.
            update.SetCommandIsPartOfTaskUpdate();
            var error = Assert.Throws<UserReadableFailureException>(() => Host.Run(command, source, _study));
            Assert.Equal("Part cannot be updated. Update the preceding task(s) before updating the import source.", error.Message);
        }
    }
}

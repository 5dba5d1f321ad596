/*
 * Exercises the dynamic commands that act on modeling and configuration tasks: setting or choosing
 * the geometry import path, resyncing geometry, editing and generating configure controls, and
 * inserting a primitive box. Each test builds its tasks through the helpers, which register them
 * on the shared `_study`. It then runs a command through `Host.Run` or `CommandHost.Run`, passing
 * named parameters, and checks three things: the resulting task state, the objects the command
 * container reports as modified or created, and the entity bindings of the command's registered
 * spec.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Melmedex.Core.Commands;
using Melmedex.Study.Commands.Services.Dynamic.Configure;
using Melmedex.Study.Commands.Services.Dynamic.Geometry;
using Melmedex.Study.Commands.Services.Dynamic.Modeling;
using Melmedex.Study.Core.Common.Geometry;
using Melmedex.Study.Core.Common.Referencing;
using Melmedex.Study.Core.Common.Specs;
using Melmedex.Study.Core.Contracts.DynamicCommands;
using Melmedex.Study.Core.DynamicCommands;
using Melmedex.Study.Core.Objects;
using Melmedex.Study.Core.ReferenceManager.Contracts;
using Melmedex.Study.Core.ReferenceManager.Contracts.Enums;
using Melmedex.Study.Core.State;
using Melmedex.Study.Services.Controls.Configure;
using Melmedex.Study.Services.Controls.Geometry;
using Melmedex.Study.Tasks;
using Xunit;
using Modeling = Melmedex.Study.Services.Controls.Modeling.Modeling;

namespace Melmedex.Study.Commands.Tests
{
    public class ModelingAndConfigureTests
    {
        /// <summary>
        /// xUnit builds a new instance of the class for every test, so each test starts with an
        /// empty study and tasks never carry over between tests.
        /// </summary>
        private readonly StudyContext _study = new StudyContext();

        /// <summary>
        /// Seeds the import path with "kept.stp" so tests can show that an empty or absent path
        /// leaves the earlier value in place. The task is added under `Host.Folder()`, which gives
        /// it the `Container.Folder` that tests write files into.
        /// </summary>
        private Modeling ModelingTask(string path = "kept.stp")
        {
            var modeling = new Modeling();
            modeling.ModelingImportSource.ImportedFilePath = path;
            _study.AddTask(modeling, Host.Folder());
            return modeling;
        }

        /// <summary>
        /// `HasJoinExecuted` is set to true because the configure control commands stay hidden on
        /// an unjoined configuration, as the visibility test shows. The output model is added as a
        /// child before the task is registered, with `preceding` as its predecessor tasks.
        /// </summary>
        private Configuration ConfigurationTask(params StudyTask[] preceding)
        {
            var configuration = new Configuration { HasJoinExecuted = true };
            configuration.OutputModel = configuration.Add(new Model { ModelID = 2 });
            _study.AddTask(configuration, null, preceding);
            return configuration;
        }

        [Fact]
        public void SetImportPathSetsAGivenPathAndBacksUpTheModelingFolder()
        {
            var modeling = ModelingTask();
            var file = Host.WriteFile(modeling.Container.Folder, "a.stp");

            // An empty FilePath is ignored, so the seeded "kept.stp" survives.
            Host.Run(new SetModelingImportPathDynamicCommand(), modeling, _study, ("FilePath", ""));
            Assert.Equal("kept.stp", modeling.ModelingImportSource.ImportedFilePath);
            var command = Host.Run(new SetModelingImportPathDynamicCommand(), modeling, _study, ("FilePath", file));

            Assert.Equal(file, modeling.ModelingImportSource.ImportedFilePath);
            // The command lists exactly the new file as the one it is going to modify.
            Assert.Equal(new[] { file }, command.GetFilesThatAreGoingToBeModified());
            // Running with no FilePath parameter at all keeps the path set by the previous run.
            Host.Run(new SetModelingImportPathDynamicCommand(), modeling, _study);
            Assert.Equal(file, modeling.ModelingImportSource.ImportedFilePath);
        }

        [Fact]
        public void ChooseGeometryImportShowsOnTheModelingAndItsSourceAndSetsAChosenPath()
        {
            var modeling = ModelingTask();
            var command = new ChooseGeometryImportDynamicCommand();

            // The command is visible on the modeling task and on its import source, but not on an
            // unrelated object, and its extensions match the source's file filter.
            Assert.True(command.Visible(modeling, null));
            Assert.Equal(modeling.ModelingImportSource.FileFilter, command.Extensions);
            Assert.True(command.Visible(modeling.ModelingImportSource, null));
            Assert.False(command.Visible(new UserObject(), null));

            // With no FilePath the path is unchanged. Whether the command targets the source or
            // the modeling task itself, the chosen path lands on `ModelingImportSource`.
            Host.Run(new ChooseGeometryImportDynamicCommand(), modeling.ModelingImportSource, _study);
            Assert.Equal("kept.stp", modeling.ModelingImportSource.ImportedFilePath);
            Host.Run(new ChooseGeometryImportDynamicCommand(), modeling.ModelingImportSource, _study, ("FilePath", "a.igs"));
            Assert.Equal("a.igs", modeling.ModelingImportSource.ImportedFilePath);
            Host.Run(new ChooseGeometryImportDynamicCommand(), modeling, _study, ("FilePath", "b.igs"));
            Assert.Equal("b.igs", modeling.ModelingImportSource.ImportedFilePath);
        }

        [Fact]
        public void ResyncGeometryRereadsTheImportedFile()
        {
            var modeling = ModelingTask();
            var file = Host.WriteFile(modeling.Container.Folder, "a.stp");
            modeling.ModelingImportSource.ImportedFilePath = file;

            // Resync reads the imported file into the document, recording both its path and its
            // last write time.
            Host.Run(new ResyncGeometryDynamicCommand(), modeling, _study);

            Assert.Equal(file, modeling.Document.FilePath);
            Assert.Equal(File.GetLastWriteTimeUtc(file), modeling.Document.LastWriteTime);
            // Once the file is deleted, resync fails with a user-readable exception instead of
            // keeping stale data.
            File.Delete(file);
            Assert.Throws<UserReadableFailureException>(() => Host.Run(new ResyncGeometryDynamicCommand(), modeling, _study));
        }

        [Fact]
        public void EditConfigureControlActivatesTheControlInTheOutputModel()
        {
            var configuration = ConfigurationTask();
            var control = configuration.Add(new SuppressControl { ControlId = 7 });
            // Marking the control up to date first lets the test show that editing it resets the
            // state to Invalid.
            control.GeneratedDataInfo.GeneratedDataState = GeneratedDataState.GeneratedAndUpToDate;

            var command = Host.Run(new ConfigureEditControlDynamicCommand(), control, _study);

            var model = configuration.OutputModel;
            // The control's `ControlId` of 7 becomes the active control in the output model's
            // control manager.
            Assert.Equal(7, model.ControlManager.ActiveControlId);
            Assert.Equal(GeneratedDataState.Invalid, control.GeneratedDataInfo.GeneratedDataState);
            Assert.Equal(GeneratedDataState.GeneratedAndUpToDate, model.GeneratedDataInfo.GeneratedDataState);
            // The output model is reported both as modified and as created, and the control's data
            // reference is the single important object recorded by the concrete event manager.
            Assert.Equal(new[] { model }, command.DynamicCommandContainer.ModifiedObjects);
            Assert.Equal(new[] { model }, command.DynamicCommandContainer.CreatedObjects);
            Assert.Same(control.GetDataReference(), ((EventManager)_study.EventManager).ImportantObjects.Single());
        }

        [Fact]
        public void ConfigureControlCommandsShowOnlyUnderAJoinedConfiguration()
        {
            var configuration = ConfigurationTask();
            var control = configuration.Add(new MoveRotateControl());
            // Both commands share the same visibility rules, so each assertion checks them
            // together.
            var commands = new DynamicCommand[] { new ConfigureEditControlDynamicCommand(), new GenerateConfigureControlDynamicCommand() };

            Assert.All(commands, c => Assert.True(c.Visible(control, null)));
            Assert.All(commands, c => Assert.False(c.Visible(configuration, null)));
            // A control whose parent is a plain user object rather than a configuration stays
            // hidden.
            Assert.All(commands, c => Assert.False(c.Visible(new UserObject().Add(new SuppressControl()), null)));
            configuration.HasJoinExecuted = false;
            Assert.All(commands, c => Assert.False(c.Visible(control, null)));
        }

        [Fact]
        public void GenerateConfigureControlGeneratesTheControl()
        {
            var configuration = ConfigurationTask();
            var control = configuration.Add(new SuppressControl());

            var command = Host.Run(new GenerateConfigureControlDynamicCommand(), control, _study);

            Assert.Equal(GeneratedDataState.GeneratedAndUpToDate, control.GeneratedDataInfo.GeneratedDataState);
            Assert.Equal(new[] { configuration.OutputModel }, command.DynamicCommandContainer.CreatedObjects);
            // Registering the command yields bindings for both control entity types, in this
            // order.
            Assert.Equal(new[] { "SuppressControl", "MoveRotateControl" }, Host.Register(command).DataEntityBindings.Select(b => b.EntityType));
        }

        /// <summary>
        /// Runs the box command with an empty parameter dictionary and the given locations as the
        /// current selection, then returns the command so its spec can be inspected.
        /// </summary>
        private InsertPrimitiveBox InsertBox(UserObject on, params Location[] selection)
        {
            var command = new InsertPrimitiveBox();
            CommandHost.Run(command, _study, on, new Dictionary<string, object>(), new LocationSet(selection));
            return command;
        }

        [Fact]
        public void InsertPrimitiveBoxBoundsTheSelectedEntitiesOfTheLatestConfiguration()
        {
            var first = ConfigurationTask();
            // The second configuration takes the first task in the study, `first`, as its
            // predecessor.
            var configuration = ConfigurationTask(_study.Tasks[0]);
            var model = configuration.OutputModel;
            var picked = new[] { model.AddEntity(EntityType.Volume), model.AddEntity(EntityType.Face) };

            // The selection mixes two entities of the latest configuration's model with one volume
            // from the earlier configuration's model.
            InsertBox(configuration, picked[0], first.OutputModel.AddEntity(EntityType.Volume), picked[1]);

            var box = Assert.IsType<PrimitiveBox>(Assert.Single(configuration.Children.OfType<PrimitiveBox>()));
            var kept = box.GetExtensionByType<PrimitiveBoxConstraint>().EntitiesInSelection;
            // The foreign volume is dropped: two locations remain, in the order they were picked.
            Assert.Equal(2, kept.LocationSetCount);
            Assert.Equal(picked, kept.GetLocations(model, Core.RecursionLevel.TopLevel));
            // The box is also added to the model as a new last entity whose reference wraps an
            // analytic box.
            Assert.Equal(AnalyticType.Box, Assert.IsAssignableFrom<IWrapAnalyticalReference>(model.Entities.Last().Reference).AnalyticType);
            // The earlier configuration gets no box.
            Assert.Empty(first.Children.OfType<PrimitiveBox>());
        }

        [Fact]
        public void InsertPrimitiveBoxNeedsEntitiesOfTheOutputModelAndDocumentsItsSelection()
        {
            var configuration = ConfigurationTask();

            // The only selected entity belongs to a fresh model that is not this configuration's
            // output, so no box is created.
            var command = InsertBox(configuration, new Model().AddEntity(EntityType.Volume));

            Assert.Empty(configuration.Children.OfType<PrimitiveBox>());
            var spec = Host.Register(command);
            // The selection journal member is declared as a location-set spec that carries
            // documentation details, and the spec binds only to the Configuration entity type.
            Assert.NotNull(Assert.IsType<LocationSetSpec>(spec.GetMember(command.CurrentSelectionJournalName)).DocumentationDetails);
            Assert.Equal("Configuration", Assert.Single(spec.DataEntityBindings).EntityType);
        }
    }
}

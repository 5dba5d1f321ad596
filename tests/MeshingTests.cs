/*
 * Tests for the entity-mesh and mesh-diagnostics commands. The fixture model holds a volume, an
 * entity and a face. The meshing task uses selective meshing, sits after an upstream task and
 * takes the model as input. A downstream task starts up to date, so the tests can see whether
 * generation marks it stale. Select adds an EntityMesh over entities chosen by index. Generation
 * is checked for the bodies in the output mesh, the created objects, a partial failure, and the
 * states of both tasks. Diagnostics are checked for reported progress and counts.
 */
using System.Collections.Generic;
using System.Linq;
using Melmedex.Core.Commands;
using Melmedex.Study.Commands.Services.Dynamic.Meshing;
using Melmedex.Study.Core.Common;
using Melmedex.Study.Core.Common.Geometry;
using Melmedex.Study.Core.Common.Referencing;
using Melmedex.Study.Core.Objects;
using Melmedex.Study.Core.ReferenceManager.Contracts.Enums;
using Melmedex.Study.Core.State;
using Melmedex.Study.Meshing.AnsMeshingDriver.Contracts.Enums;
using Melmedex.Study.Services.Controls.Meshing;
using Melmedex.Study.Tasks;
using Xunit;
using MeshingAnchor = Melmedex.Study.Services.Controls.Meshing.Meshing;

namespace Melmedex.Study.Commands.Tests
{
    public class MeshingTests
    {
        private readonly StudyContext _study = new StudyContext();
        private readonly Model _model = new Model();
        private readonly MeshingAnchor _meshing = new MeshingAnchor { MeshingTechnologyType = MeshingTechnology.SelectiveMeshing };
        private readonly StudyTask _task;
        private readonly StudyTask _next;

        public MeshingTests()
        {
            _model.AddEntity(EntityType.Volume);
            _model.AddEntity(EntityType.Entity);
            // Index 2 is the face; the tests use it as the body that fails to mesh.
            _model.AddEntity(EntityType.Face);
            _task = _study.AddTask(_meshing, null, _study.AddTask(new UserObject()));
            _task.Input = _model;
            _next = _study.AddTask(new UserObject(), null, _task);
            // Set up to date so a successful generation can be seen to make it stale.
            _next.IsUpToDate = true;
        }

        private EntityMesh Select(params int[] bodies) =>
            _meshing.Add(new EntityMesh { Location = new LocationSet(bodies.Select(i => _model.Entities[i])) });

        [Fact]
        public void GenerateEntityMeshMeshesTheSelectedBodies()
        {
            var command = Host.Run(new EntityMeshDynamicCommand(), Select(0, 1), _study);

            Assert.Equal(new[] { _model.Entities[0], _model.Entities[1] }, _meshing.OutputMesh.Bodies);
            Assert.Equal(new UserObject[] { _meshing.OutputMesh }, command.DynamicCommandContainer.CreatedObjects);
            Assert.True(_task.IsUpToDate);
            // A full success marks the meshing task up to date and the next task stale.
            Assert.False(_next.IsUpToDate);
        }

        [Fact]
        public void GenerateEntityMeshReturnsAPartialMeshWhenABodyFails()
        {
            // With a TaskOutput present, a partial failure throws and still hands the output mesh
            // to it.
            var output = _task.Add(new TaskOutput());

            var error = Assert.Throws<UserReadableFailureException>(() => Host.Run(new EntityMeshDynamicCommand(), Select(0, 2), _study));

            Assert.Equal("The Entity Mesh generation has failed to complete meshing for one or more bodies and a partial mesh has been returned. Please see the messages for more details.", error.Message);
            Assert.Equal(new object[] { _meshing.OutputMesh }, output.OutputObjects);
            Assert.Equal(new[] { _model.Entities[0] }, _meshing.OutputMesh.Bodies);
            Assert.Single(_meshing.Messages);
            Assert.False(_task.IsUpToDate);
            // Only entity 0 is meshed and one message is stored. Neither task's state changes.
            Assert.True(_next.IsUpToDate);
        }

        [Fact]
        public void GenerateEntityMeshWithoutATaskOutputNeitherThrowsNorNotifies()
        {
            // The face-only selection has no TaskOutput: nothing is thrown, the output mesh is
            // empty and both task states stay as they were.
            Host.Run(new EntityMeshDynamicCommand(), Select(2), _study);

            Assert.Empty(_meshing.OutputMesh.Bodies);
            Assert.False(_task.IsUpToDate);
            Assert.True(_next.IsUpToDate);
        }

        [Fact]
        public void GenerateEntityMeshNeedsSelectiveMeshing()
        {
            _meshing.MeshingTechnologyType = MeshingTechnology.Sweep;

            // Any technology other than selective meshing is rejected with this message.
            var error = Assert.Throws<UserReadableFailureException>(() => Host.Run(new EntityMeshDynamicCommand(), Select(0), _study));

            Assert.Equal("Invalid or incomplete inputs given for generating Entity Mesh.", error.Message);
        }

        [Fact]
        public void GenerateEntityMeshShowsForAValidMeshThatIsNotUpToDate()
        {
            var command = new EntityMeshDynamicCommand();
            Assert.True(command.Visible(Select(0), null));
            Assert.True(command.Visible(new EntityMesh(), null));
            // An unattached EntityMesh with no location shows the command, while an empty
            // selection added to the meshing hides it. Suppressed, invalid and up-to-date meshes
            // are hidden too.
            Assert.False(command.Visible(Select(), null));
            Assert.False(command.Visible(new EntityMesh { IsSuppressed = true }, null));
            var invalid = new EntityMesh();
            invalid.GetState().ValidationState = ValidationState.Invalid;
            Assert.False(command.Visible(invalid, null));
            var upToDate = new EntityMesh();
            upToDate.GeneratedDataInfo.GeneratedDataState = GeneratedDataState.GeneratedAndUpToDate;
            Assert.False(command.Visible(upToDate, null));
            Assert.False(command.Visible(_meshing, null));
        }

        private static List<double> Evaluate(MeshDiagnostics diagnostics)
        {
            var progress = new List<double>();
            var command = new MeshDiagnosticsDynamicCommand();
            // Collects each reported progress value in order. No study is passed, so Host makes a
            // fresh one.
            command.Progress += p => progress.Add(p.Progress);
            Host.Run(command, diagnostics);
            return progress;
        }

        [Fact]
        public void EvaluateMeshDiagnosticsCountsTheMeshOfItsMeshing()
        {
            Host.Run(new EntityMeshDynamicCommand(), Select(0, 1), _study);
            var diagnostics = _meshing.Add(new MeshDiagnostics());

            Assert.Equal(new double[] { 50, 100 }, Evaluate(diagnostics));
            // Progress goes to 50 then 100. The counts are 2 bodies and 2 × ElementsPerBody
            // elements.
            Assert.Equal((2, 2 * _meshing.ElementsPerBody), (diagnostics.BodyCount, diagnostics.ElementCount));

            var elsewhere = new UserObject().Add(new MeshDiagnostics());
            // Diagnostics outside a meshing or physics report no progress.
            Assert.Empty(Evaluate(elsewhere));
            var physics = new PhysicsDefinition();
            _study.AddTask(physics).Input = new Mesh(_model.Entities.Take(2), 5);
            var underPhysics = physics.Add(new MeshDiagnostics());
            Assert.Equal(new double[] { 50, 100 }, Evaluate(underPhysics));
            // Under a physics whose input mesh was built from the first two entities and 5, the
            // counts are 2 bodies and 5 elements.
            Assert.Equal((2, 5), (underPhysics.BodyCount, underPhysics.ElementCount));
        }
    }
}

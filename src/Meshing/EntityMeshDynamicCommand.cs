/*
 * Generates the mesh for one entity mesh under its parent meshing object and refreshes the
 * graphics output. Execute finds the parent of the context's entity mesh and checks that it uses
 * selective meshing. It then sets up a selective meshing driver with the task's geometry model,
 * collects the bodies to mesh, runs the mesher, updates the mesh and graphics containers, and
 * posts diagnostics and messages. The parent is kept in a field so that PostExecute and
 * ThrowMeshFailed can read it later. PostExecute brings the task up to date only when the meshing
 * state engine reports Complete, and a MeshingFailed state at the end of Execute raises a
 * user-readable error through ThrowMeshFailed.
 */
using System;
using Melmedex.Core.Commands;
using Melmedex.Study.Core.DynamicCommands;
using Melmedex.Core.Locale;
using System.Collections.Generic;
using System.Linq;
using Melmedex.Study.Services.Controls.Meshing;
using Melmedex.Core.DataModel;
using Melmedex.Core.DataModel.DataObjects;
using Melmedex.Core.DataSpecs;
using Melmedex.Study.Core;
using Melmedex.Study.Core.Objects;
using Melmedex.Study.Services.Common.Meshing;
using Melmedex.Study.Core.Common.Referencing;
using Melmedex.Study.IoC;
using Melmedex.Study.Meshing.AnsMeshingDriver.Contracts;
using Melmedex.Study.Tasks;
using Melmedex.Study.Meshing.AnsMeshingDriver.Contracts.Enums;
using Melmedex.Study.Queries.Tasks;
using Melmedex.Study.Commands.Tasks.Helpers;
using Melmedex.Core.Messaging;
using Melmedex.Study.Services.ProxyVisitors;
using Melmedex.Study.Core.DataModelInformation;
using Melmedex.Study.Services.Extensions;

namespace Melmedex.Study.Commands.Services.Dynamic.Meshing
{
    /// <summary>
    /// A command that generates the mesh on an existing entity mesh control.
    /// </summary>
    public class EntityMeshDynamicCommand : DynamicCommand
    {
        /// <summary>
        /// The command name.
        /// </summary>
        public const string EntityMeshCommandName = "GenerateEntityMesh";
        /// <summary>
        /// The command menu label.
        /// </summary>
        public const string EntityMeshLocalizedName = "Generate";

        /// <summary>
        /// Built fresh on each Execute and holds only the entity mesh taken from the context; it is
        /// the list handed to body collection.
        /// </summary>
        List<EntityMesh> _entityMeshes;
        /// <summary>
        /// Parent meshing object set in Execute before validation, so it can already be set when
        /// the validation below throws; PostExecute and ThrowMeshFailed do nothing while it is
        /// null.
        /// </summary>
        Melmedex.Study.Services.Controls.Meshing.Meshing _meshingAnchor;

        /// <summary>
        /// Constructor for the entity mesh dynamic command object.
        /// </summary>
        public EntityMeshDynamicCommand()
        {
            CommandName = EntityMeshCommandName;
            LocalizedName = Message.Format(EntityMeshLocalizedName);
            UseSingleDataReferenceOutput = false;
        }

        public override String EventName
        {
            get { return "GenerateEvent"; }
        }

        public override String Feature
        {
            get { return "AIM.EntityMesh"; }
        }
        /// <summary>
        /// Call the AIM mesher driver and generate the entity mesh for given entity mesh and 
        /// update the graphics container.
        /// </summary>
        /// <param name="context"></param>
        public override void Execute(IFullContext context)
        {
            // Runs before the null check, so it happens even when the context holds no entity mesh
            // and the command returns without meshing.
            DynamicCommandContainer.Cleanup();

            EntityMesh mesh = DynamicCommandContext.GetObject<EntityMesh>();
            if (mesh == null)
            {
                return;
            }
            // A parent that is not a Meshing object yields null here and fails the check below.
            _meshingAnchor = mesh.GetParentForCurrentPath() as Melmedex.Study.Services.Controls.Meshing.Meshing;

            // A missing parent and a parent whose technology context is not selective meshing both
            // give the same user-facing error.
            if (_meshingAnchor == null || !_meshingAnchor.CheckMeshingTechnologyContext(MeshingTechnology.SelectiveMeshing))
            {
                throw new Melmedex.Core.Commands.UserReadableFailureException(
                            Message.Format(
                                "Invalid or incomplete inputs given for generating Entity Mesh.")
                                ).SetMessageType(MessageType.Error);
            }         

            _entityMeshes = new List<EntityMesh>();

            _meshingAnchor.InitializeMeshingMessageDatabase();

            // The geometry model is the meshing task's input; the same instance goes to driver
            // setup, body collection, the mesher run and the container update, so every step works
            // on one geometry.
            var geometryModel = TasksAPI.Instance.GetInput<Melmedex.Study.Core.Common.Geometry.Model>(_meshingAnchor);

            var meshingDriver = AimDependencyResolver.Resolver.Resolve<ISelectiveMeshingDriver>();

            MeshingDriverHelper.InitializeDriver(meshingDriver, _meshingAnchor, geometryModel);

            // Only the mesh from the context is added, so body collection works on that single
            // entity mesh.
            _entityMeshes.Add(mesh);

            ModelOperationExtensions.CollectBodiesToMesh(_meshingAnchor, meshingDriver, geometryModel, _entityMeshes, false);

            // The helper is created after bodies are collected and reports progress through
            // OnProgress; the mesh container is updated before the graphics container is built
            // from the anchor's OutputMesh.
            var partMeshHelper = new PartMeshHelper(_meshingAnchor, meshingDriver, OnProgress);

            partMeshHelper.RunMesher(geometryModel);            

            partMeshHelper.UpdateMeshContainer(geometryModel);

            // Replaces the container that was cleaned up at the start with one built from the
            // anchor's output mesh.
            DynamicCommandContainer = partMeshHelper.UpdateGraphicsContainer(context, _meshingAnchor.OutputMesh);

            ModelOperationExtensions.UpdateDiagnostics(_meshingAnchor);

            _meshingAnchor.PostAllMeshingMessagesForThisTaskGenerate();

            var modelOperationsLogic = AimDependencyResolver.Resolver.Resolve<IAimMeshingStateEngine>();

            var meshingState = modelOperationsLogic.GetMeshingState(_meshingAnchor.MeshingContext);

            // A null state counts as not failed, so execution goes on to the new-mesh
            // notification.
            if (meshingState != null && meshingState.GetConfigurationState() == MeshingProcessState.MeshingFailed)
            {
                // ThrowMeshFailed returns without throwing if the task has no TaskOutput; the
                // return then skips the new-mesh notification.
                ThrowMeshFailed();
                return;
            }

            OnMeshChangedProxyNotificationHelpers.HandleNewMeshGenerated(_meshingAnchor.OutputMesh, _meshingAnchor.GetTaskThatContainsUserObject());
        }

        /// <inheritdoc />
        public override void PostExecute(IFullContext context)
        {
            // Returning here also skips base.PostExecute.
            if (_meshingAnchor == null)
                return;

            var modelOperationsLogic = AimDependencyResolver.Resolver.Resolve<IAimMeshingStateEngine>();
            var meshingState = modelOperationsLogic.GetMeshingState(_meshingAnchor.MeshingContext);
            // Only a Complete state brings the task up to date; a failed or null state leaves the
            // task state unchanged.
            if (meshingState != null && meshingState.GetConfigurationState() == MeshingProcessState.Complete)
            {
                TaskProjectSchematicStateHelper.Instance.BringTaskUpToDate(_meshingAnchor.GetTaskThatContainsUserObject());
            }

            base.PostExecute(context);
        }

        /// <summary>
        /// This function will throw the exception related to mesh generation failure 
        /// </summary>
        public void ThrowMeshFailed()
        {
            if (_meshingAnchor == null)
                return;

            // Uses the first TaskOutput in the containing task's container; without one, no
            // exception is raised and the caller carries on.
            TaskOutput result = _meshingAnchor.GetTaskThatContainsUserObject().Container.GetDataObjectsByType<TaskOutput>().FirstOrDefault();
            if (result == null)
                return;

            var exceptionMessage = Message.Format("Invalid or incomplete inputs given for generating Entity Mesh.");
            // For selective meshing the partial output mesh is still added to the task output, and
            // the message says a partial mesh was returned; any other technology keeps the generic
            // invalid-inputs message.
            if (this._meshingAnchor.MeshingTechnologyType.Equals(MeshingTechnology.SelectiveMeshing))
            {
                result.AddOutputObject(_meshingAnchor.OutputMesh);
                exceptionMessage = Message.Format("The Entity Mesh generation has failed to complete meshing for one or more bodies and a partial mesh has been returned. Please see the messages for more details.");
            }

            throw new Melmedex.Core.Commands.UserReadableFailureException(
                        exceptionMessage
                        ).SetMessageType(MessageType.Error);
        }

        /// <summary>
        /// Method to determine if this command is visible based on the selection.
        /// </summary>
        /// <param name="userObject"></param>
        /// <param name="currentSelection"></param>
        /// <returns>true if the selection is visible</returns>
        public override bool Visible(UserObject userObject, LocationSet currentSelection)
        {
            EntityMesh mesh = userObject as EntityMesh;
            if (mesh == null)
            {
                return false;
            }

            // A location with no topological selections hides the command, but a null location
            // does not.
            if (mesh.Location != null && !mesh.Location.HasTopologicalSelections())
                return false;

            if (mesh.IsSuppressed)
            {
                return false;
            }

            // Any validation state other than Valid hides the command.
            if (mesh.GetState().ValidationState != Melmedex.Study.Core.State.ValidationState.Valid)
            {
                return false;
            }

            if (mesh.GeneratedDataInfo.GeneratedDataState == Melmedex.Study.Core.State.GeneratedDataState.GeneratedAndUpToDate)
            {
                return false; // do not show Generate menu item if mesh is up-to-date
            }

            return true;

        }

        /// <summary>
        /// This method provides the ability to extend the Command Spec generated by the
        /// attribute for this command.
        /// </summary>
        /// <param name="commandSpec"></param>
        public override void ExtendCommandSpec(CommandSpec commandSpec)
        {
            // Declares the ObjectReference input that names the entity mesh to generate.
            var inputObjectRefSpec = new DataReferenceSpec { DocumentationDetails = "Reference to the Entity Mesh control to be generated." };
            commandSpec.AddMember("ObjectReference", inputObjectRefSpec);

            commandSpec.AddDataEntityBinding("Melmedex.Study.Addin.Addin:Study", typeof(EntityMesh).Name, EntityMeshCommandName);
            commandSpec.DocumentationDetails = "Generates the mesh for a given Entity Mesh control according to its sequence property.";
        }

        /// <summary>
        /// Determines whether this command applies to the given object.
        /// </summary>
        public bool AppliesTo(UserObject userObject)
        {
            return (userObject is EntityMesh);
        }

        /// <summary>
        /// Creates a new instance of this command.
        /// </summary>
        public DynamicCommand CreateOperation()
        {
            return new EntityMeshDynamicCommand();
        }
    }
}

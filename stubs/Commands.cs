// Stand-in for the host platform: command contracts, specs and the base classes of dynamic commands.
using System;
using System.Collections.Generic;
using System.Linq;
using Melmedex.Core.Commands;
using Melmedex.Core.DataModel;
using Melmedex.Core.DataSpecs;
using Melmedex.Core.Messaging;
using Melmedex.Study.Core.Common.Referencing;
using Melmedex.Study.Core.Common.Specs;
using Melmedex.Study.Core.Contracts;
using Melmedex.Study.Core.Contracts.DynamicCommands;
using Melmedex.Study.Core.Objects;
using Melmedex.Utilities.Collections;

namespace Melmedex.Core.DataSpecs
{
    public abstract class DataSpec
    {
        public bool IsOptional { get; set; }

        public string DocumentationDetails { get; set; }
    }

    public class StringSpec : DataSpec
    {
    }

    public class EnumSpec<T> : DataSpec
    {
    }

    public class FilePathSpec : DataSpec
    {
    }

    public class DataReferenceSpec : DataSpec
    {
    }

    public class OutputArgumentSpec<T> : DataSpec
    {
    }
}

namespace Melmedex.Core.Commands
{
    public interface IFullContext
    {
        object EventManager { get; }

        object AsWriteContext { get; }

        IDisposable ContainerWriteLock(DataReference containerReference);
    }

    /// <summary>Binds a command to the entity type of a plug-in.</summary>
    public class DataEntityBinding
    {
        public string Plugin { get; set; }

        public string EntityType { get; set; }

        public string Command { get; set; }
    }

    public class CommandSpec : DataSpec
    {
        private readonly Dictionary<string, DataSpec> _members = new Dictionary<string, DataSpec>();

        public List<DataEntityBinding> DataEntityBindings { get; } = new List<DataEntityBinding>();

        public void AddMember(string name, DataSpec spec) => _members[name] = spec;

        public DataSpec GetMember(string name) => _members.TryGetValue(name, out var spec) ? spec : null;

        public void AddDataEntityBinding(string plugin, string entityType, string command) =>
            DataEntityBindings.Add(new DataEntityBinding { Plugin = plugin, EntityType = entityType, Command = command });
    }

    public class UserReadableFailureException : Exception
    {
        public UserReadableFailureException(string message)
            : base(message)
        {
        }

        public UserReadableFailureException(string message, Exception innerException)
            : base(message, innerException)
        {
        }

        public MessageType MessageType { get; private set; } = MessageType.Error;

        public string Details { get; private set; }

        public UserReadableFailureException SetMessageType(MessageType messageType)
        {
            MessageType = messageType;
            return this;
        }

        public UserReadableFailureException SetDetails(string details)
        {
            Details = details;
            return this;
        }
    }
}

namespace Melmedex.Study.Core.Contracts
{
    public class ProgressEventArgs : EventArgs
    {
        public ProgressEventArgs(double progress, string message)
        {
            Progress = progress;
            Message = message;
        }

        public double Progress { get; }

        public string Message { get; }
    }
}

namespace Melmedex.Study.Core.Contracts.DynamicCommands
{
    public enum DynamicCommandCategory
    {
        Edit,
        GraphicsAndValueUpdate,
    }

    public enum ProgressCancellation
    {
        None,
        ProgressAndCancellation,
    }

    public static class DynamicCommandEventName
    {
        public const string GenerateEvent = "GenerateEvent";

        public const string ImportEvent = "ImportEvent";
    }

    /// <summary>Records the events a command publishes.</summary>
    public class EventManager
    {
        public List<DataReference> ImportantObjects { get; } = new List<DataReference>();
    }

    public static class ImportantObjectEventPublisher
    {
        public static void PublishImportantObjectEvent(object eventManager, DataReference reference) =>
            ((EventManager)eventManager).ImportantObjects.Add(reference);
    }
}

namespace Melmedex.Study.Core.DynamicCommands
{
    public enum ExtensibleDynamicCommandCategory
    {
        Procedural,
        TaskCommands,
        ContextMenuCommands,
    }

    public enum ExposureLevel
    {
        Advanced,
        Basic,
    }

    public static class DynamicCommandName
    {
        public const string Configure = "Configure";

        public const string Import = "Import";
    }

    /// <summary>What a command has produced, for the host to show.</summary>
    public class DynamicCommandContainer
    {
        public DynamicCommandCategory Category { get; set; }

        public string InternalOperationName { get; set; }

        public List<UserObject> CreatedObjects { get; } = new List<UserObject>();

        public List<UserObject> ModifiedObjects { get; } = new List<UserObject>();

        public void Cleanup()
        {
            CreatedObjects.Clear();
            ModifiedObjects.Clear();
        }
    }

    /// <summary>The selected object a command runs on, on its current path.</summary>
    public class DynamicCommandContext
    {
        private readonly UserObject _selected;

        public DynamicCommandContext(UserObject selected)
        {
            _selected = selected;
        }

        public DataReference ContainerReference => _selected?.Container?.ContainerReference;

        public T GetObject<T>() where T : class => _selected?.SelfAndAncestors().OfType<T>().FirstOrDefault();
    }

    public abstract class DynamicCommand
    {
        public string CommandName { get; set; }

        public string LocalizedName { get; set; }

        public string BaseName { get; set; }

        public string JournalVariableName { get; set; }

        public bool CallWithWriteLock { get; set; } = true;

        public bool UseSingleDataReferenceOutput { get; set; } = true;

        public ExposureLevel Exposure { get; set; }

        public DynamicCommandContainer DynamicCommandContainer { get; set; } = new DynamicCommandContainer();

        public IFullContext CurrentContext { get; set; }

        public DynamicCommandContext DynamicCommandContext { get; set; } = new DynamicCommandContext(null);

        public virtual string EventName => CommandName;

        public virtual string Feature => "AIM.DynamicCommand";

        public virtual bool SuppressStateProcessing => false;

        /// <summary>Raised for each progress report of the running command.</summary>
        public event Action<ProgressEventArgs> Progress;

        public abstract bool Visible(UserObject userObject, LocationSet currentSelection);

        public abstract void Execute(IFullContext context);

        public virtual void PostExecute(IFullContext context)
        {
        }

        public virtual void ExtendCommandSpec(CommandSpec commandSpec)
        {
            commandSpec.AddMember("ObjectReference", new DataReferenceSpec());
            if (UseSingleDataReferenceOutput)
            {
                commandSpec.AddMember("OutputReference", new OutputArgumentSpec<DataReference>());
            }
        }

        public virtual void ParseAdditonalParameters(ReadOnlyDictionary<string, object> parameters)
        {
        }

        /// <summary>The create menu.</summary>
        public virtual List<string> ContextMenuBasePath() => new List<string> { "Create" };

        public virtual ProgressCancellation GetSupportedProgressCancellationTypes() => ProgressCancellation.None;

        public virtual IEnumerable<string> GetFilesThatAreGoingToBeModified() => Enumerable.Empty<string>();

        protected void OnProgress(ProgressEventArgs args) => Progress?.Invoke(args);
    }

    public abstract class RequiresLocationSetDynamicCommand : DynamicCommand
    {
        public LocationSet CurrentSelection { get; set; }

        public string CurrentSelectionJournalName { get; set; } = "selection";

        public override void ExtendCommandSpec(CommandSpec commandSpec)
        {
            base.ExtendCommandSpec(commandSpec);
            commandSpec.AddMember(CurrentSelectionJournalName, new LocationSetSpec());
        }
    }

    /// <summary>A command whose file dialog hands over one chosen file as "FilePath".</summary>
    public abstract class SingleSelectInteractiveFileDynamicCommand : DynamicCommand
    {
        public string Extensions { get; set; }

        public string FilePath { get; private set; }

        public virtual ExtensibleDynamicCommandCategory DynamicCommandCategory => ExtensibleDynamicCommandCategory.Procedural;

        public virtual bool ShowFileDialog => true;

        public override void ExtendCommandSpec(CommandSpec commandSpec)
        {
            base.ExtendCommandSpec(commandSpec);
            commandSpec.AddMember("FilePath", new FilePathSpec());
        }

        public override void ParseAdditonalParameters(ReadOnlyDictionary<string, object> parameters)
        {
            base.ParseAdditonalParameters(parameters);
            if (parameters.ContainsKey("FilePath"))
            {
                FilePath = parameters["FilePath"] as string;
            }
        }
    }

    /// <summary>A file command whose dialog hands over several chosen files as "FilePaths".</summary>
    public abstract class MultiSelectInteractiveFileDynamicCommand : SingleSelectInteractiveFileDynamicCommand
    {
        public IEnumerable<string> FilePaths { get; private set; } = Enumerable.Empty<string>();

        public override void ExtendCommandSpec(CommandSpec commandSpec)
        {
            base.ExtendCommandSpec(commandSpec);
            commandSpec.AddMember("FilePaths", new FilePathSpec());
        }

        public override void ParseAdditonalParameters(ReadOnlyDictionary<string, object> parameters)
        {
            base.ParseAdditonalParameters(parameters);
            if (parameters.ContainsKey("FilePaths") && parameters["FilePaths"] is IEnumerable<string> paths)
            {
                FilePaths = paths.ToList();
            }
        }
    }

    public abstract class ExportFileDynamicCommand : SingleSelectInteractiveFileDynamicCommand
    {
    }

    /// <summary>Runs a command the way the host does: it hands the command its context and parameters, then executes it.</summary>
    public static class CommandHost
    {
        public static void Run(DynamicCommand command, IFullContext context, UserObject selected, IDictionary<string, object> parameters, LocationSet selection = null)
        {
            command.DynamicCommandContext = new DynamicCommandContext(selected);
            command.CurrentContext = context;
            if (command is RequiresLocationSetDynamicCommand locationCommand)
            {
                locationCommand.CurrentSelection = selection;
            }

            command.ParseAdditonalParameters(new ReadOnlyDictionary<string, object>(parameters));
            command.GetFilesThatAreGoingToBeModified().ToList();
            command.Execute(context);
            command.PostExecute(context);
        }
    }
}

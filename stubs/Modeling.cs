// Stand-in for the host platform: the modeling task's anchor and its geometry document.
using System;
using System.IO;
using Melmedex.Core.Commands;
using Melmedex.Core.DataModel;
using Melmedex.Study.Core.Common.Import;
using Melmedex.Study.Core.Objects;

namespace Melmedex.Study.Services.Controls.Modeling
{
    /// <summary>The geometry file a modeling document was last read from.</summary>
    public class ModelingDocument
    {
        public string FilePath { get; set; }

        public DateTime LastWriteTime { get; set; }
    }

    public class Modeling : UserObject
    {
        public Modeling()
        {
            ModelingImportSource = Add(new ModelingImportSource());
        }

        public ModelingImportSource ModelingImportSource { get; }

        public ModelingDocument Document { get; set; }
    }
}

namespace Melmedex.Study.Contracts.Commands.Modeling
{
    using Modeling = Melmedex.Study.Services.Controls.Modeling.Modeling;

    public class ModelingCommandAndQueryAdapter
    {
        /// <summary>Reads the Modeling's imported file into its document again.</summary>
        public void ResyncDocument(DataReference modelingReference)
        {
            modelingReference.TryBind<Modeling>(out var modeling);
            var path = modeling.ModelingImportSource.ImportedFilePath;
            if (!File.Exists(path))
            {
                throw new UserReadableFailureException($"The geometry file {path} was not found.");
            }

            modeling.Document = new Melmedex.Study.Services.Controls.Modeling.ModelingDocument
            {
                FilePath = path,
                LastWriteTime = File.GetLastWriteTimeUtc(path),
            };
        }
    }
}

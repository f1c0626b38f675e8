// Stand-in for the host's document events, the incompatible cloud-shared local file event, the
// cloud browsing requests, its exceptions and its external service registry.
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB.ExternalService;

namespace Autodesk.Revit.DB.Events
{
    public enum RevitAPIEventStatus { Failed = -1, Succeeded = 0, Cancelled = 1 }

    public class RevitAPIEventArgs : EventArgs
    {
        public RevitAPIEventStatus Status { get; set; } = RevitAPIEventStatus.Succeeded;
    }

    public class DocumentEventArgs : RevitAPIEventArgs
    {
        public DocumentEventArgs(Document document) { Document = document; }
        public Document Document { get; }
    }

    public class DocumentOpeningEventArgs : RevitAPIEventArgs
    {
        public DocumentOpeningEventArgs(string pathName) { PathName = pathName; }
        public string PathName { get; }
    }

    public class DocumentOpenedEventArgs : DocumentEventArgs { public DocumentOpenedEventArgs(Document document, RevitAPIEventStatus status = RevitAPIEventStatus.Succeeded) : base(document) { Status = status; } }
    public class DocumentSavedAsEventArgs : DocumentEventArgs
    {
        public DocumentSavedAsEventArgs(Document document, bool isSavingAsMasterFile = false) : base(document) { IsSavingAsMasterFile = isSavingAsMasterFile; }
        public bool IsSavingAsMasterFile { get; }
    }
    public class DocumentClosingEventArgs : DocumentEventArgs { public DocumentClosingEventArgs(Document document) : base(document) { } }

    public class DocumentSavingAsEventArgs : DocumentEventArgs
    {
        public DocumentSavingAsEventArgs(Document document, string pathName, bool isSavingAsMasterFile) : base(document)
        {
            PathName = pathName;
            IsSavingAsMasterFile = isSavingAsMasterFile;
        }
        public string PathName { get; }
        public bool IsSavingAsMasterFile { get; }
    }

    public class DocumentSynchronizingWithCentralEventArgs : DocumentEventArgs
    {
        public DocumentSynchronizingWithCentralEventArgs(Document document, SynchronizeWithCentralOptions options) : base(document)
        {
            Options = options ?? new SynchronizeWithCentralOptions();
        }
        public SynchronizeWithCentralOptions Options { get; }
    }

    public class DocumentSynchronizedWithCentralEventArgs : DocumentEventArgs
    {
        public DocumentSynchronizedWithCentralEventArgs(Document document, RevitAPIEventStatus status) : base(document) { Status = status; }
    }

    public class LinkedResourceOpeningEventArgs : RevitAPIEventArgs
    {
        public LinkedResourceOpeningEventArgs(string linkedResourcePathName) { LinkedResourcePathName = linkedResourcePathName; }
        public string LinkedResourcePathName { get; }
    }

    public class LinkedResourceOpenedEventArgs : LinkedResourceOpeningEventArgs
    {
        public LinkedResourceOpenedEventArgs(string linkedResourcePathName, RevitAPIEventStatus status) : base(linkedResourcePathName) { Status = status; }
    }

    public enum ProgressStage { Unchanged, Started, RangeChanged, PositionChanged, CaptionChanged, Finished }

    public class ProgressChangedEventArgs : RevitAPIEventArgs
    {
        public ProgressChangedEventArgs(ProgressStage stage, int lowerRange, int upperRange, int position)
        {
            Stage = stage;
            LowerRange = lowerRange;
            UpperRange = upperRange;
            Position = position;
        }
        public ProgressStage Stage { get; }
        public int LowerRange { get; }
        public int UpperRange { get; }
        public int Position { get; }
    }

    /// <summary>Progress of a worksharing operation on the model at Location.</summary>
    public class WorksharedOperationProgressChangedEventArgs : DocumentEventArgs
    {
        public WorksharedOperationProgressChangedEventArgs(Document document, string location) : base(document) { Location = location; }
        public string Location { get; }
    }

    public class DocumentSaveToLocalProgressChangedEventArgs : WorksharedOperationProgressChangedEventArgs
    {
        public DocumentSaveToLocalProgressChangedEventArgs(Document document, string location) : base(document, location) { }
        public DocumentSaveToLocalProgressChangedEventArgs(DocumentSaveToLocalProgressChangedEventArgs other) : base(other.Document, other.Location)
        {
            Status = other.Status;
            BeforeSaveToCentral = other.BeforeSaveToCentral;
            TotalStreams = other.TotalStreams;
            FinishedStreams = other.FinishedStreams;
            SaveToLocalFinished = other.SaveToLocalFinished;
        }
        public bool BeforeSaveToCentral { get; set; }
        public int TotalStreams { get; set; }
        public int FinishedStreams { get; set; }
        public bool SaveToLocalFinished { get; set; }
    }

    public class DocumentReloadLatestProgressChangedEventArgs : WorksharedOperationProgressChangedEventArgs
    {
        public DocumentReloadLatestProgressChangedEventArgs(Document document, string location) : base(document, location) { }
        public DocumentReloadLatestProgressChangedEventArgs(DocumentReloadLatestProgressChangedEventArgs other) : base(other.Document, other.Location)
        {
            Status = other.Status;
            IsMerging = other.IsMerging;
            RetryTimes = other.RetryTimes;
            TotalSize = other.TotalSize;
            FinishedSize = other.FinishedSize;
            Speed = other.Speed;
            ReloadLatestFinished = other.ReloadLatestFinished;
        }
        public bool IsMerging { get; set; }
        public int RetryTimes { get; set; }
        public long TotalSize { get; set; }
        public long FinishedSize { get; set; }
        public double Speed { get; set; }
        public bool ReloadLatestFinished { get; set; }
    }

    public class DocumentSaveToCentralProgressChangedEventArgs : WorksharedOperationProgressChangedEventArgs
    {
        public DocumentSaveToCentralProgressChangedEventArgs(Document document, string location) : base(document, location) { }
        public DocumentSaveToCentralProgressChangedEventArgs(DocumentSaveToCentralProgressChangedEventArgs other) : base(other.Document, other.Location)
        {
            Status = other.Status;
            RetryTimes = other.RetryTimes;
            TotalSize = other.TotalSize;
            FinishedSize = other.FinishedSize;
            Speed = other.Speed;
            SaveToCentralFinished = other.SaveToCentralFinished;
            FailureDueToConflicts = other.FailureDueToConflicts;
        }
        public int RetryTimes { get; set; }
        public long TotalSize { get; set; }
        public long FinishedSize { get; set; }
        public double Speed { get; set; }
        public bool SaveToCentralFinished { get; set; }
        public bool FailureDueToConflicts { get; set; }
    }

    /// <summary>Progress of making a local file of a cloud model: its download, then its creation.</summary>
    public class CreateRelatedFileProgressChangedEventArgs : WorksharedOperationProgressChangedEventArgs
    {
        public CreateRelatedFileProgressChangedEventArgs(Document document, string location) : base(document, location) { }
        public bool CreatingCloudSharedLocal { get; set; }
        public bool FullDownload { get; set; }
        public double Speed { get; set; }
        public long FinishedSize { get; set; }
        public long TotalSize { get; set; }
    }

    public enum IncompatibleOperation { RelinquishModelOnOpen, RelinquishModelOnClose, TeamOperationAtOpen }
    public enum IncompatibleOperationReason { LocalIncompatible, LocalIncompleteOperation }
    public enum IncompatibleOperationChoice { Cancel, CloseAndRelinquish, CloseAndRestore, SaveAndRelinquish, SaveAndRestore }

    /// <summary>The host asks what to do with a cloud-shared local file it can't use.</summary>
    public class CloudSharedLocalIncompatibleEventArgs : EventArgs
    {
        public CloudSharedLocalIncompatibleEventArgs(IncompatibleOperation operation, IncompatibleOperationReason reason, string cloudModelName)
        {
            Operation = operation;
            OperationReason = reason;
            CloudModelName = cloudModelName;
        }
        public IncompatibleOperation Operation { get; }
        public IncompatibleOperationReason OperationReason { get; }
        public string CloudModelName { get; }
        public IncompatibleOperationChoice OperationChoice { get; set; } = IncompatibleOperationChoice.Cancel;
    }
}

namespace Autodesk.Revit.DB.ForgeDM
{
    public class CloudHub
    {
        public CloudHub(string id, string name, string region) { Id = id; Name = name; Region = region; }
        public string Id { get; }
        public string Name { get; }
        public string Region { get; }
    }

    public class CloudProject
    {
        public CloudProject(string id, string name, Guid guid) { Id = id; Name = name; Guid = guid; }
        public string Id { get; }
        public string Name { get; }
        public Guid Guid { get; }
    }

    public class CloudFolder
    {
        public CloudFolder(string id, string name) { Id = id; Name = name; }
        public string Id { get; }
        public string Name { get; }
    }

    public class CloudModel
    {
        public CloudModel(string id, string name, Guid modelGuid) { Id = id; Name = name; ModelGuid = modelGuid; }
        public string Id { get; }
        public string Name { get; }
        public Guid ModelGuid { get; }
    }

    /// <summary>The host's request for the hubs; an add-in answers with SetHubs.</summary>
    public class GetHubsRequestedEventArgs : EventArgs
    {
        public IList<CloudHub> Hubs { get; private set; }
        public void SetHubs(IList<CloudHub> hubs) { Hubs = hubs; }
    }

    public class GetProjectsRequestedEventArgs : EventArgs
    {
        public GetProjectsRequestedEventArgs(string hubId, string region) { HubId = hubId; Region = region; }
        public string HubId { get; }
        public string Region { get; }
        public IList<CloudProject> Projects { get; private set; }
        public void SetProjects(IList<CloudProject> projects) { Projects = projects; }
    }

    /// <summary>A folder's contents; an empty folder id asks for the project's top folders.</summary>
    public class GetFolderContentsRequestedEventArgs : EventArgs
    {
        public GetFolderContentsRequestedEventArgs(string hubId, string region, string projectId, string folderId)
        {
            HubId = hubId;
            Region = region;
            ProjectId = projectId;
            FolderId = folderId;
        }
        public string HubId { get; }
        public string Region { get; }
        public string ProjectId { get; }
        public string FolderId { get; set; }
        public IList<CloudFolder> Folders { get; private set; }
        public IList<CloudModel> Models { get; private set; }
        public void SetFolders(IList<CloudFolder> folders) { Folders = folders; }
        public void SetModels(IList<CloudModel> models) { Models = models; }
    }
}

namespace Autodesk.Revit.Exceptions
{
    public class ApplicationException : System.Exception { public ApplicationException(string message) : base(message) { } }
    public class OperationCanceledException : ApplicationException { public OperationCanceledException(string message) : base(message) { } }
    public class FileAccessException : ApplicationException { public FileAccessException(string message) : base(message) { } }
    public class InvalidOperationException : ApplicationException { public InvalidOperationException(string message) : base(message) { } }
    public class RevitServerException : ApplicationException { public RevitServerException(string message) : base(message) { } }
    public class ExternalApplicationException : ApplicationException { public ExternalApplicationException(string message) : base(message) { } }
    public class RevitServerUnauthenticatedUserException : RevitServerException { public RevitServerUnauthenticatedUserException(string message) : base(message) { } }
}

namespace Autodesk.Revit.DB.ExternalService
{
    public class ExternalServiceId
    {
        internal ExternalServiceId(string name) { Name = name; }
        public string Name { get; }
    }

    public class ExternalServices
    {
        public static class BuiltInExternalServices
        {
            public static readonly ExternalServiceId ExternalResourceService = new ExternalServiceId("ExternalResourceService");
            public static readonly ExternalServiceId ExternalResourceUIService = new ExternalServiceId("ExternalResourceUIService");
        }
    }

    public interface IExternalServer
    {
        Guid GetServerId();
        ExternalServiceId GetServiceId();
        string GetName();
        string GetVendorId();
        string GetDescription();
    }

    /// <summary>A service's registered servers.</summary>
    public class ExternalService
    {
        private readonly List<IExternalServer> m_servers = new List<IExternalServer>();

        public IList<IExternalServer> Servers { get { return m_servers.ToList(); } }

        public bool IsRegisteredServerId(Guid serverId) { return m_servers.Any(s => s.GetServerId() == serverId); }
        public void AddServer(IExternalServer server) { m_servers.Add(server); }
        public void RemoveServer(Guid serverId) { m_servers.RemoveAll(s => s.GetServerId() == serverId); }
        public IExternalServer GetServer(Guid serverId) { return m_servers.FirstOrDefault(s => s.GetServerId() == serverId); }
    }

    public static class ExternalServiceRegistry
    {
        private static readonly Dictionary<ExternalServiceId, ExternalService> s_services = new Dictionary<ExternalServiceId, ExternalService>();

        public static ExternalService GetService(ExternalServiceId serviceId)
        {
            if (!s_services.TryGetValue(serviceId, out ExternalService service))
            {
                s_services[serviceId] = service = new ExternalService();
            }
            return service;
        }
    }
}

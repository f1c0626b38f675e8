// Stand-in for the host's document-eventing service for cloud models: observers of other users'
// syncs, the report of the user's own sync, and the factory that turns the service on for the
// signed-in user with the channel configuration.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Autodesk.Gateway.Client.Notification.Requests;
using Autodesk.Revit.DB;
using Autodesk.Revit.DocumentExtensions.Eventing;
using Autodesk.Revit.DocumentExtensions.Eventing.Events;

namespace Autodesk.Gateway.Client.Notification.Requests
{
    /// <summary>The notification channel settings the gateway gives for the user's session.</summary>
    public class GetChannelConfigurationResponse { }
}

namespace Autodesk.Revit.DocumentExtensions.Eventing.Events
{
    public enum ModelSyncState
    {
        SynchronizedWithCentral,
        SynchronizingWithCentral,
        StatusChanged,
        Sync = SynchronizedWithCentral,
        Syncing = SynchronizingWithCentral
    }

    public class Activity
    {
        public string Type { get; set; }
    }

    public class ModelSyncActivity : Activity
    {
        public ModelSyncActivity(ModelSyncState state) { Type = "model.sync"; State = state; }
        public ModelSyncState State { get; }
    }

    public class SyncWithCentralMessage
    {
        public Activity Activity { get; set; }
        /// <summary>Every user's sync state on the model, by "id|name".</summary>
        public IEnumerable<(string, bool)> AllActivities { get; set; }
        public string UserId { get; set; }
    }

    public class SyncWithCentralEvent
    {
        public SyncWithCentralEvent(SyncWithCentralMessage message) { Message = message; }
        public SyncWithCentralMessage Message { get; }
    }

    public class EventingError { }
    public class EventingNetworkError : EventingError { }
    public class EventingChannelExpiredError : EventingError { }
}

namespace Autodesk.Revit.DocumentExtensions.Eventing
{
    public interface ISyncWithCentralEventObserver
    {
        Guid ObserverId { get; }
        void OnErrorAsync(EventingError error);
        void OnEventAsync(SyncWithCentralEvent evt);
    }

    public interface IDocumentEventingService
    {
        Task<bool> RegisterSyncWithCentralEventObserverAsync(Document document, ISyncWithCentralEventObserver observer);
        Task UnregisterSyncWithCentralEventObserverAsync(Document document, Guid observerId);
        Task ReportSyncWithCentralEventAsync(Document document, bool isSyncing);
    }

    /// <summary>The service: observers and users' sync states by cloud model URN.</summary>
    public class DocumentEventingService : IDocumentEventingService
    {
        public static DocumentEventingService Instance { get; } = new DocumentEventingService();

        private readonly Dictionary<string, List<ISyncWithCentralEventObserver>> m_observers = new Dictionary<string, List<ISyncWithCentralEventObserver>>();
        private readonly Dictionary<string, Dictionary<string, bool>> m_activities = new Dictionary<string, Dictionary<string, bool>>();

        /// <summary>The "id|name" of the user the service runs for, or null while it is off.</summary>
        public string User { get; internal set; }

        public Task<bool> RegisterSyncWithCentralEventObserverAsync(Document document, ISyncWithCentralEventObserver observer)
        {
            if (User == null || !document.IsModelInCloud)
            {
                return Task.FromResult(false);
            }
            string urn = document.GetCloudModelUrn();
            if (!m_observers.TryGetValue(urn, out var observers))
            {
                m_observers[urn] = observers = new List<ISyncWithCentralEventObserver>();
            }
            observers.Add(observer);
            Console.WriteLine("eventing: observer registered for " + urn);
            return Task.FromResult(true);
        }

        public Task UnregisterSyncWithCentralEventObserverAsync(Document document, Guid observerId)
        {
            foreach (var observers in m_observers.Values)
            {
                if (observers.RemoveAll(o => o.ObserverId == observerId) > 0)
                {
                    Console.WriteLine("eventing: observer unregistered");
                }
            }
            return Task.CompletedTask;
        }

        /// <summary>The user's own sync, told to the other users of the model.</summary>
        public Task ReportSyncWithCentralEventAsync(Document document, bool isSyncing)
        {
            if (User != null && document.IsModelInCloud)
            {
                string urn = document.GetCloudModelUrn();
                ActivitiesOf(urn)[User] = isSyncing;
                Console.WriteLine("eventing: reported own sync " + (isSyncing ? "start" : "end") + " on " + urn);
            }
            return Task.CompletedTask;
        }

        /// <summary>Another user's sync start or end on the model, delivered to its observers.</summary>
        public void Deliver(string modelUrn, string userId, string userName, bool isSyncing)
        {
            var activities = ActivitiesOf(modelUrn);
            activities[userId + "|" + userName] = isSyncing;
            var message = new SyncWithCentralMessage
            {
                Activity = new ModelSyncActivity(isSyncing ? ModelSyncState.SynchronizingWithCentral : ModelSyncState.Sync),
                AllActivities = activities.Select(a => (a.Key, a.Value)).ToList(),
                UserId = userId
            };
            if (!m_observers.TryGetValue(modelUrn, out var observers) || observers.Count == 0)
            {
                Console.WriteLine("eventing: no observer for " + modelUrn);
                return;
            }
            foreach (var observer in observers.ToList())
            {
                observer.OnEventAsync(new SyncWithCentralEvent(message));
            }
        }

        internal void Clear()
        {
            m_observers.Clear();
            m_activities.Clear();
            User = null;
        }

        private Dictionary<string, bool> ActivitiesOf(string urn)
        {
            if (!m_activities.TryGetValue(urn, out var activities))
            {
                m_activities[urn] = activities = new Dictionary<string, bool>();
            }
            return activities;
        }
    }
}

namespace Autodesk.Revit.DocumentExtensions
{
    public static class DocumentServiceExtensions
    {
        /// <summary>A service of the document; the eventing service is the one the host offers.</summary>
        public static T GetService<T>(this Document document) where T : class
        {
            return DocumentEventingService.Instance as T;
        }
    }
}

namespace Autodesk.Revit.CloudWorksharing.DocumentManagement
{
    public interface IDocumentEventingProvidersFactory
    {
        void InitializeSyncWithCentralEventing_Temp(GetChannelConfigurationResponse config, string userId, string userName);
        void CleanupSycnWithCentralEventing_Temp();
    }

    public class DocumentEventingProvidersFactory : IDocumentEventingProvidersFactory
    {
        public void InitializeSyncWithCentralEventing_Temp(GetChannelConfigurationResponse config, string userId, string userName)
        {
            DocumentEventingService.Instance.User = userId + "|" + userName;
            Console.WriteLine("eventing: on for " + userName);
        }

        public void CleanupSycnWithCentralEventing_Temp()
        {
            DocumentEventingService.Instance.Clear();
            Console.WriteLine("eventing: off");
        }
    }
}

namespace Autodesk.Revit.CloudWorksharing.Shared
{
    using Autodesk.Revit.CloudWorksharing.DocumentManagement;

    /// <summary>The host's cloud worksharing services the add-ins set up their monitoring with.</summary>
    public static class CloudWorksharingServices
    {
        public static IDocumentEventingProvidersFactory DocumentEventingProvidersFactory { get; } = new DocumentEventingProvidersFactory();

        public static GetChannelConfigurationResponse GetChannelConfiguration() { return new GetChannelConfigurationResponse(); }
    }
}

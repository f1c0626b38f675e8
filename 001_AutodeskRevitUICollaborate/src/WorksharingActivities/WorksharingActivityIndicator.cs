using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Gateway.Client.Notification.Requests;
using Autodesk.Revit.C4R;
using Autodesk.Revit.CloudWorksharing.DocumentManagement;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Collaborate;
using Autodesk.Revit.DB.Events;
using Autodesk.Revit.DocumentExtensions;
using Autodesk.Revit.DocumentExtensions.Eventing;
using Autodesk.Revit.DocumentExtensions.Eventing.Events;
using Autodesk.Revit.Exceptions;
using Autodesk.Revit.SSONET;
using Autodesk.Revit.UI.Events;

namespace Autodesk.Revit.UI.Collaborate.WorksharingActivities;

public class WorksharingActivityIndicator : IDisposable, IAdWebServicesObserver
{
    private Guid m_guid;
    UIApplication mApp;
    private readonly IDocumentEventingProvidersFactory _documentEventingProvidersFactory;
    private Document _activeSupportedDocument;
    /// <summary>
    /// Work queued from document events and remote sync notifications, drained only in OnIdling so
    /// model state and the UI change on the main thread.
    /// </summary>
    private readonly ConcurrentQueue<Action> _mainThreadActions;
    private readonly Dictionary<string, SubscribedModelInfo> mSubscribedModelInfo;
    /// <summary>
    /// Placeholder key that stands for any document that is not a local copy of a cloud workshared
    /// model; it is seeded in the constructor and ClearAllMonitoring skips it.
    /// </summary>
    private const string sNonSupportedModelUrn = "urn:adsk.wipprod:fs.file:vf.nonsupportedmodelurn";

    /// <summary>
    /// Set when a local sync with central starts while the active model already looks mid-sync;
    /// cleared when any local sync ends.
    /// </summary>
    bool mIsConcurrentSwc;

    static WorksharingActivityIndicator sInstance;

    /// <summary>
    /// Replaces any existing instance without disposing it, so call Cleanup first or the old
    /// handlers stay attached.
    /// </summary>
    public static void Init(UIApplication app, IDocumentEventingProvidersFactory documentEventDispatcherFactory, GetChannelConfigurationResponse config)
    {
        sInstance = new WorksharingActivityIndicator(app, documentEventDispatcherFactory, config);
    }

    public static WorksharingActivityIndicator GetInstance()
    {
        return sInstance;
    }
    public static void Cleanup()
    {
        if (sInstance != null)
        {
            sInstance.Dispose();
            sInstance = null;
        }
    }

    GetChannelConfigurationResponse mConfig;
    private WorksharingActivityIndicator(UIApplication app, IDocumentEventingProvidersFactory documentEventDispatcherFactory, GetChannelConfigurationResponse config)
    {
        m_guid = Guid.NewGuid();
        this.mApp = app;
        this.mConfig = config;
        _documentEventingProvidersFactory = documentEventDispatcherFactory;
        _activeSupportedDocument = null;
        _mainThreadActions = [];
        mSubscribedModelInfo = [];
        // Seed the placeholder entry so GetModelInfo finds it when the active view is unsupported;
        // its synchronized state keeps the indicator hidden.
        mSubscribedModelInfo[sNonSupportedModelUrn] = new SubscribedModelInfo(Guid.Empty, Guid.Empty, ModelSyncState.SynchronizedWithCentral);

        mApp.Application.DocumentOpened += OnDocumentOpened;

        mApp.Application.DocumentSavedAs += OnDocumentSavedAs;

        mApp.Application.DocumentClosing += OnDocumentClosing;
        mApp.ViewActivated += OnViewActivated;
        mApp.Idling += OnIdling;
        mApp.Application.DocumentSynchronizingWithCentral += SyncWithCentralStart;
        mApp.Application.DocumentSynchronizedWithCentral += SyncWithCentralEnd;

        //Subscribe Progress changed and analytics tracking
        //Skyscraper is a general tracker for both data driven and hardcode tracking.
        mApp.Application.WorksharedOperationProgressChanged += WorksharedOpChanged;

        // listen for login/logout notifications
        AdWebServicesBase webServices = AdWebServicesBase.GetInstance();
        webServices.AddObserver(this);
    }

    public void Dispose()
    {
        Dispose(true);
        GC.SuppressFinalize(this);
    }
    protected virtual void Dispose(bool disposing)
    {
        if (disposing)
        {
            AdWebServicesBase webServices = AdWebServicesBase.GetInstance();
            webServices.RemoveObserver(GetId());

            // These three handlers are removed through sInstance, so this only matches when this
            // object is the current static instance.
            mApp.Application.DocumentSynchronizingWithCentral -= new EventHandler<DocumentSynchronizingWithCentralEventArgs>(sInstance.SyncWithCentralStart);
            mApp.Application.DocumentSynchronizedWithCentral -= new EventHandler<DocumentSynchronizedWithCentralEventArgs>(sInstance.SyncWithCentralEnd);
            //Unsubscribe Progress changed and analytics tracking
            mApp.Application.WorksharedOperationProgressChanged -= new EventHandler<WorksharedOperationProgressChangedEventArgs>(sInstance.WorksharedOpChanged);

            mApp.Application.DocumentOpened -= OnDocumentOpened;
            mApp.Application.DocumentSavedAs -= OnDocumentSavedAs;
            mApp.Application.DocumentClosing -= OnDocumentClosing;
            mApp.ViewActivated -= OnViewActivated;
            mApp.Idling -= OnIdling;
        }
    }

    /// <summary>
    /// Can be called from any thread; the state change and UI refresh are deferred to the next idle
    /// pass.
    /// </summary>
    public void UpdateModelSyncState(string modelUrn, ModelSyncState state, List<string> syncingUsernames)
    {
        _mainThreadActions.Enqueue(() =>
        {
            var modelInfo = GetModelInfo(modelUrn, nameof(UpdateModelSyncState));
            if (modelInfo == null)
                return;

            modelInfo.UpdateSyncState(state);

            UpdateUI(modelUrn, syncingUsernames);
        });
    }

    /// <summary>
    /// Takes the sync state of a push-notification message: a completed sync as synchronized, a
    /// started or running one as synchronizing.
    /// </summary>
    public void UpdateModelSyncState(string modelUrn, Messages.ModelSyncState state, List<string> syncingUsernames = null)
    {
        UpdateModelSyncState(modelUrn, state == Messages.ModelSyncState.SYNC_COMPLETE ? ModelSyncState.SynchronizedWithCentral : ModelSyncState.SynchronizingWithCentral,
            syncingUsernames ?? new List<string>());
    }

    public void ReportChannelExpired(string modelUrn)
    {
        _mainThreadActions.Enqueue(() =>
        {
            var modelInfo = GetModelInfo(modelUrn, nameof(ReportChannelExpired));
            if (modelInfo == null)
                return;

            CollaborateUtils.JournalCollaborationStatus("WAI", $"Channel for {modelUrn} becomes unavailable.");
            // keepTrack is true so the entry survives with an empty observer id and the UI can
            // still show the unavailable state.
            EndMonitoring(modelUrn, true, _activeSupportedDocument);
        });
    }

    // track active document
    private void OnDocumentOpened(object sender, DocumentOpenedEventArgs args)
    {
        OnDocumentOpenedOrSavedAs(args.Document);
    }
    private void OnDocumentSavedAs(object sender, DocumentSavedAsEventArgs args)
    {
        OnDocumentOpenedOrSavedAs(args.Document);
    }
    /// <summary>
    /// Returns an empty string when the server call fails; callers treat length zero as "skip this
    /// document".
    /// </summary>
    static string GetCloudModelUrnWrapper(Document doc)
    {
        var urn = string.Empty;
        try
        {
            urn = doc.GetCloudModelUrn();
        }
        catch (RevitServerException e)
        {
            CollaborateUtils.JournalCollaborationStatus("WAI", $"Cannot get model Urn due to {e.Message}.");
        }

        return urn;
    }

    /// <summary>
    /// A document reporting no cloud urn yields an empty string here, which matches no entry in the
    /// map.
    /// </summary>
    string GetActiveDocumentModelUrn()
    {
        if (_activeSupportedDocument != null)
        {
            return GetCloudModelUrnWrapper(_activeSupportedDocument);
        }
        else
        {
            return sNonSupportedModelUrn;
        }
    }

    /// <summary>
    /// Deferred to idle, so the document is checked and its urn read later than the event itself.
    /// </summary>
    private void OnDocumentOpenedOrSavedAs(Document doc)
    {
        _mainThreadActions.Enqueue(() =>
        {
            if (!IsModelSupported(doc))
                return;
          
            var urn = GetCloudModelUrnWrapper(doc);
            if (urn.Length == 0)
                return;

            // Overwrites any existing entry, dropping its observer id, so the idle pass registers
            // a fresh observer for this document.
            mSubscribedModelInfo[urn] = new SubscribedModelInfo(doc.WorksharingCentralGUID, doc.WorksharingProjectGUID, ModelSyncState.SynchronizedWithCentral);

            _activeSupportedDocument = doc;
            UpdateUI(urn);
        });
    }
    private void OnDocumentClosing(object sender, DocumentClosingEventArgs args)
    {
        // don't do anything for unsupported document
        if (!IsModelSupported(args.Document))
            return;

        var urn = GetCloudModelUrnWrapper(args.Document);
        if (urn.Length == 0)
            return;

        // Unregisters through the closing document; the active document is cleared only when it
        // is the one closing.
        EndMonitoring(urn, false, args.Document);

        if (args.Document.Equals(_activeSupportedDocument))
            _activeSupportedDocument = null;
    }

    /// <summary>
    /// Unlike open, this runs at once and keeps an existing entry so its observer and sync state
    /// survive view switches.
    /// </summary>
    private void OnViewActivated(object sender, ViewActivatedEventArgs args)
    {
        if (args.Document == null)
            return;

        var urn = sNonSupportedModelUrn;
        if (IsModelSupported(args.Document))
        {
            urn = GetCloudModelUrnWrapper(args.Document);
            if (urn.Length == 0)
                return;

            if (!mSubscribedModelInfo.ContainsKey(urn))
            {
                mSubscribedModelInfo[urn] = new SubscribedModelInfo(args.Document.WorksharingCentralGUID, args.Document.WorksharingProjectGUID, ModelSyncState.SynchronizedWithCentral);
            }
            _activeSupportedDocument = args.Document;
        }
        else
            _activeSupportedDocument = null;
        UpdateUI(urn);
    }
    /// <summary>
    /// Queued actions run first so the registration below sees the active document they may have
    /// just set.
    /// </summary>
    private void OnIdling(object sender, IdlingEventArgs args)
    {
        // handle tasks for main thread.
        while (_mainThreadActions.TryDequeue(out var delegateAction))
        {
            delegateAction.Invoke();
        }

        // the Subscribe for SyncWithCentralEvent is done through a delegate process.  It's
        // called during idling after the various handlers above have been called.  To ensure
        // we register for the document we just opened or just switched to, we need to
        // re-register here since our work has likely updated the active document.
        DelayedRegisteringSyncEventObserver();
    }

    private void DelayedRegisteringSyncEventObserver()
    {
        var urn = GetActiveDocumentModelUrn();
        if (urn == sNonSupportedModelUrn)
            return;

        // we don't track this active document
        if (!mSubscribedModelInfo.ContainsKey(urn))
            return;

        var subscribeInfo = mSubscribedModelInfo[urn];
        // Registration happens at most once per entry; the id is reset by EndMonitoring with
        // keepTrack or by replacing the entry.
        if (subscribeInfo.HasObserver)
            return;

        var observer = new CloudSyncWithCentralEventObserver(this, urn);
        // Blocks the main thread on the async call; a null active document gives false and
        // registration is retried next idle.
        var success = _activeSupportedDocument?.GetService<IDocumentEventingService>()
                                                          .RegisterSyncWithCentralEventObserverAsync(_activeSupportedDocument, observer).Result ?? false;
        if (success)
        {
            subscribeInfo.UpdateObserver(observer.ObserverId);
        }
    }

    private void EndMonitoring(string modelUrn, bool keepTrack, Document document)
    {
        var modelInfo = GetModelInfo(modelUrn, nameof(EndMonitoring));
        if (modelInfo == null)
            return;

        // unsubscribe from observer
        document?.GetService<IDocumentEventingService>()
                               .UnregisterSyncWithCentralEventObserverAsync(document, modelInfo.ObserverId).Wait();

        // if asked, keep the url entry for later use.
        // this is used when a model becomes unavailable.
        // keeping the urn will allow UI show its unavailable state.
        if (keepTrack)
        {
            modelInfo.UpdateObserver(Guid.Empty);
        }
        else
        {
            mSubscribedModelInfo.Remove(modelUrn);
        }
    }

    private void UpdateUI(string modelUrn)
    {
        UpdateUI(modelUrn, new List<string>());
    }

    /// <summary>
    /// Only the active model drives the indicator; updates for background models change their
    /// stored state but not the UI.
    /// </summary>
    private void UpdateUI(string modelUrn, List<string> syncingUsernames)
    {
        var activeModelUrn = GetActiveDocumentModelUrn();
        if (activeModelUrn != modelUrn)
            return;

        var modelInfo = GetModelInfo(modelUrn);
        if (modelInfo == null)
            return;

        // Shown while the model is syncing or its status has changed; every other state hides it.
        var shouldShow = modelInfo.LastSyncActivityState == ModelSyncState.SynchronizingWithCentral ||
            modelInfo.LastSyncActivityState == ModelSyncState.StatusChanged;
        
        mApp.UpdateWorksharingActivityIndicator(shouldShow, syncingUsernames);
    }

    private bool IsModelSupported(Document doc)
    {
        // All three must hold: a cloud model, workshared, and opened as a local copy.
        return doc.IsModelInCloud && doc.IsWorkshared && doc.IsLocalModel;
    }

    /// <summary>
    /// Logs only when a warningId is given, so the UI path looks up silently.
    /// </summary>
    private SubscribedModelInfo GetModelInfo(string modelUrn, string warningId = null)
    {
        SubscribedModelInfo modelInfo = null;
        if (mSubscribedModelInfo.ContainsKey(modelUrn))
        {
            modelInfo = mSubscribedModelInfo[modelUrn];
        }
        else if (!string.IsNullOrEmpty(warningId))
        {
            CollaborateUtils.JournalCollaborationStatus($"WAI-{warningId}", $"Activity of {modelUrn} is not tracked");
        }

        return modelInfo;
    }

    public void ClearAllMonitoring()
    {
        // remove SyncWithCentralEventObserver upon logout.
        var keyArray = mSubscribedModelInfo.Where(x => x.Key != sNonSupportedModelUrn).Select(x => x.Key).ToList();
        foreach (var key in keyArray)
        {
            EndMonitoring(key, false, _activeSupportedDocument);
        }

        // remove the WIA from UI when logs out
        mApp.UpdateWorksharingActivityIndicator(false);
    }

    /// <summary>
    /// Goes through the same queued path as opening, so subscription happens on the next idle pass.
    /// </summary>
    public void StartMonitoring()
    {
        // bootstrap the subscription for the active document
        if (mApp.ActiveUIDocument != null && mApp.ActiveUIDocument.Document != null)
        {
            OnDocumentOpenedOrSavedAs(mApp.ActiveUIDocument.Document);
        }
    }

    private void SendState(bool isSyncInProgress)
    {
        _activeSupportedDocument?.GetService<IDocumentEventingService>()
                                          .ReportSyncWithCentralEventAsync(_activeSupportedDocument, isSyncInProgress).Wait();
    }

    // The following events handle SyncWithCentral notifications. That is, notifications which
    // are generated directly when this application does a SyncWithCentral.  These
    // notifications do not originate in the cloud but are generated locally and are most
    // accurate when your application syncs with central.
    public void SyncWithCentralStart(object sender, DocumentSynchronizingWithCentralEventArgs e)
    {
        var urn = GetActiveDocumentModelUrn();
        if (urn == sNonSupportedModelUrn)
            return;

        // mIsConcurrentSwc is used to check whether an existing SWC is in progress.
        // Tag it True when two SWC happens at the same time. Otherwise always False.
        var modelInfo = GetModelInfo(urn, nameof(SyncWithCentralStart));
        if (modelInfo != null)
        {
            // the above cloud sync progress tracking treats SynchronizingWithCentral and
            // StatusChanged as being in synchronization process.  Hence, use those two
            // states as the trigger of concurrent sync-with-central.
            if (modelInfo.LastSyncActivityState == ModelSyncState.SynchronizingWithCentral ||
                modelInfo.LastSyncActivityState == ModelSyncState.StatusChanged)
            {
                mIsConcurrentSwc = true;
            }
        }

        SendState(true);
    }

    public void SyncWithCentralEnd(object sender, DocumentSynchronizedWithCentralEventArgs e)
    {
        mIsConcurrentSwc = false;
        SendState(false);
    }
    public void WorksharedOpChanged(object sender, WorksharedOperationProgressChangedEventArgs e)
    {
        // Reports the concurrent-sync flag as "true" or "false" on every progress change.
        Skyscraper.AddAnalyticsData(SkyscraperFacetConstants.ConcurrentSync, mIsConcurrentSwc.ToString().ToLower());
    }

    // IAdWebServicesObserver
    public Guid GetId()
    {
        return m_guid;
    }

    /// <summary>
    /// Clears monitoring before the active document is dropped, since unregistering needs that
    /// document.
    /// </summary>
    public void LoggedOut()
    {
        // remove all the SyncWithCentral monitoring on logout.
        ClearAllMonitoring();
        _activeSupportedDocument = null;

        //Gateway Client change: cleanup
        _documentEventingProvidersFactory.CleanupSycnWithCentralEventing_Temp();
    }

    public void LoggedIn()
    {
        // initialize monitoring if user has logged back in with the same user account
        if (ManageSSO.isLoginValid())
        {
            _documentEventingProvidersFactory.InitializeSyncWithCentralEventing_Temp(mConfig,
                ManageSSO.getLoginUserId(), ManageSSO.getLoginUserName());

            StartMonitoring();
        }
    }

    public void LoggingOut()
    {
    }

    public void ServerChanged()
    {
    }
    public void TokenRefreshed()
    {
    }
    public void AccountCreated()
    {
    }
    /// <summary>
    /// Never blocks a logout.
    /// </summary>
    public bool AboutToLogout() { return true; }
}

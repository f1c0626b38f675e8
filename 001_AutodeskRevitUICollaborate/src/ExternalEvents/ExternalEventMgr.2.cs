using System.Collections.Generic;

namespace Autodesk.Revit.UI.Collaborate.ExternalEvents
{
    using Autodesk.Bcg;
    using Autodesk.Bcg.Diagnostics;
    /// <summary>
    /// Keeps one Revit external event, its handler and its parameter slot per task type. Only the
    /// two types registered in the constructor can be raised.
    /// </summary>
    public class ExternalEventMgr
    {
        /// <summary>
        /// Shared by both handlers, so the save step can reuse the correlation id set by the
        /// worksharing step.
        /// </summary>
        public static LogItem externalEventLogItem = ApplicationServices.Context.GetNewLogItem();


        private Dictionary<ExternalEventTaskType, ExternalEvent> m_events;
        private Dictionary<ExternalEventTaskType, IExternalEventHandler> m_eventHandlers;
        private Dictionary<ExternalEventTaskType, ExternalEventParameters> m_params;


        /// <summary>
        /// Constructor of ExternalEventMgr.
        /// </summary>
        public ExternalEventMgr()
        {
            m_events = new Dictionary<ExternalEventTaskType, ExternalEvent>();
            m_eventHandlers = new Dictionary<ExternalEventTaskType, IExternalEventHandler>();
            m_params = new Dictionary<ExternalEventTaskType, ExternalEventParameters>();

            CreateEventHandler(ExternalEventTaskType.SaveProjectToA360, new ExternalEventSaveProjectToA360());
            CreateEventHandler(ExternalEventTaskType.StartWorksharingAndCreateWorksets, new ExternalEventStartWorkSharingAndCreateWorksets());

        }

        /// <summary>
        /// Registering a type again replaces both its handler and its event.
        /// </summary>
        public void CreateEventHandler(ExternalEventTaskType evtType, IExternalEventHandler evtHandler)
        {
            m_eventHandlers[evtType] = evtHandler;
            m_events[evtType] = Autodesk.Revit.UI.ExternalEvent.Create(evtHandler);
        }


        /// <summary>
        /// Returns null until Raise has created a parameter slot for this type.
        /// </summary>
        public object[] GetParameters(ExternalEventTaskType type)
        {
            if (m_params.ContainsKey(type) == false || m_params[type] == null)
                return null;

            return m_params[type].GetParameters();
        }

        /// <summary>
        /// Does nothing until Raise has created the slot. Parameters cannot be stored ahead of the
        /// first raise.
        /// </summary>
        internal void SetParameters(ExternalEventTaskType type, object[] parameters)
        {
            if (m_params.ContainsKey(type) == false || m_params[type] == null)
                return;

            m_params[type].SetParameters(parameters);
        }

        /// <summary>
        /// Throws KeyNotFoundException for an unregistered type. Parameters are stored before
        /// raising because the handler reads them later, when Revit runs it.
        /// </summary>
        public ExternalEventRequest Raise(ExternalEventTaskType type, object[] parameters)
        {
            if (m_events[type].IsPending == true)
                m_events[type].Dispose();

            if (m_params.ContainsKey(type) == false || m_params[type] == null)
                m_params[type] = new ExternalEventParameters();

            m_params[type].SetParameters(parameters);
            return m_events[type].Raise();
        }

        /// <summary>
        /// After this the manager cannot be reused: every other member dereferences the nulled
        /// maps.
        /// </summary>
        public void RemoveAllEvents()
        {
            if (m_events != null)
	        {
		        m_events.Remove(ExternalEventTaskType.StartWorksharingAndCreateWorksets);
                m_events.Remove(ExternalEventTaskType.SaveProjectToA360);
                m_events = null;
	        }
            if (m_eventHandlers != null)
	        {
		        m_eventHandlers.Remove(ExternalEventTaskType.StartWorksharingAndCreateWorksets);
                m_eventHandlers.Remove(ExternalEventTaskType.SaveProjectToA360);
                m_eventHandlers = null;
	        }
            if (m_params != null)
	        {
                m_params.Remove(ExternalEventTaskType.StartWorksharingAndCreateWorksets);
                m_params.Remove(ExternalEventTaskType.SaveProjectToA360);
  		        m_params = null;
	        }
        }
    }
}

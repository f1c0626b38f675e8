/*
 * Keeps one Revit ExternalEvent per task type, together with its handler and the parameters for
 * its next run, in three dictionaries keyed by ExternalEventTaskType. The constructor registers
 * the SaveProjectToA360, SaveProjectToLocalCache and StartWorksharingAndCreateWorksets handlers.
 * Raise stores the caller's parameters and raises the event so Revit runs the handler later, and
 * GetParameters returns those stored values. RemoveAllEvents clears and drops the dictionaries,
 * after which no other member can be used.
 */
using System;
using System.Collections.Generic;
using Autodesk.Bcg.Diagnostics;
using Autodesk.Revit;
using Autodesk.Revit.UI;

namespace Autodesk.Revit.UI.Collaborate.ExternalEvents
{
    public partial class ExternalEventMgr
    {
        private Dictionary<ExternalEventTaskType, ExternalEvent> m_events;
        private Dictionary<ExternalEventTaskType, IExternalEventHandler> m_eventHandlers;
        private Dictionary<ExternalEventTaskType, ExternalEventParameters> m_params;

        public ExternalEventMgr() 
        {
            m_events = new Dictionary<ExternalEventTaskType, ExternalEvent>();
            m_eventHandlers = new Dictionary<ExternalEventTaskType, IExternalEventHandler>();
            m_params = new Dictionary<ExternalEventTaskType, ExternalEventParameters>();

            CreateEventHandler(ExternalEventTaskType.SaveProjectToA360, new ExternalEventSaveProjectToA360());
            CreateEventHandler(ExternalEventTaskType.SaveProjectToLocalCache, new ExternalEventSaveProjectToLocalCache());
            CreateEventHandler(ExternalEventTaskType.StartWorksharingAndCreateWorksets, new ExternalEventStartWorkSharingAndCreateWorksets());
        }

        /// <summary>
        /// Registering a type again replaces both its handler and its event; a type must be
        /// registered before Raise is called for it, because Raise indexes both dictionaries
        /// directly.
        /// </summary>
        public void CreateEventHandler(ExternalEventTaskType evtType, IExternalEventHandler evtHandler)
        {
            m_eventHandlers[evtType] = evtHandler;
            m_events[evtType] = ExternalEvent.Create(evtHandler);
        }

        public object[] GetParameters(ExternalEventTaskType type)
        {
            // A parameter holder exists only once Raise has run for the type, so before that this
            // returns null.
            if (!m_params.ContainsKey(type) || m_params[type] == null)
            {
                return null;
            }

            return m_params[type].GetParameters();
        }

        internal void SetParameters(ExternalEventTaskType type, object[] parameters)
        {
            // Without an earlier Raise for this type there is no holder, and the values are
            // ignored rather than stored.
            if (!m_params.ContainsKey(type) || m_params[type] == null)
            {
                return;
            }
            m_params[type].SetParameters(parameters);
        }

        public ExternalEventRequest Raise(ExternalEventTaskType type, object[] parameters)
        {
            // A pending request is dropped for one with the latest parameters, through a new event.
            if (m_events[type].IsPending)
            {
                m_events[type].Dispose();
                m_events[type] = ExternalEvent.Create(m_eventHandlers[type]);
            }

            if (!m_params.ContainsKey(type) || m_params[type] == null)
            {
                m_params[type] = new ExternalEventParameters();
            }
            // Parameters are overwritten before raising, so a handler that runs later sees the
            // values from the most recent Raise for its type.
            m_params[type].SetParameters(parameters);

            // The returned request only reports how Revit took the raise; the handler itself runs
            // later, outside this call.
            return m_events[type].Raise();
        }

        public void RemoveAllEvents()
        {
            if (m_events != null)
            {
                m_events.Remove(ExternalEventTaskType.StartWorksharingAndCreateWorksets);
                m_events.Remove(ExternalEventTaskType.SaveProjectToA360);
                m_events.Remove(ExternalEventTaskType.SaveProjectToLocalCache);
                // Once the dictionaries are null, any later call to Raise, GetParameters,
                // SetParameters or CreateEventHandler throws NullReferenceException, so this must
                // be the last call on the manager.
                m_events = null;
            }

            if (m_eventHandlers != null)
            {
                m_eventHandlers.Remove(ExternalEventTaskType.StartWorksharingAndCreateWorksets);
                m_eventHandlers.Remove(ExternalEventTaskType.SaveProjectToA360);
                m_eventHandlers.Remove(ExternalEventTaskType.SaveProjectToLocalCache);
                m_eventHandlers = null;
            }

            if (m_params != null)
            {
                m_params.Remove(ExternalEventTaskType.StartWorksharingAndCreateWorksets);
                m_params.Remove(ExternalEventTaskType.SaveProjectToA360);
                m_params.Remove(ExternalEventTaskType.SaveProjectToLocalCache);
                m_params = null;
            }

        }

   }
}

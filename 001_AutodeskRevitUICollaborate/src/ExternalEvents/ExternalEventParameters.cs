/*
 * Holds one object array for a caller to set and read later; it starts as null and stores the
 * array reference it is given.
 */
namespace Autodesk.Revit.UI.Collaborate.ExternalEvents
{
    public class ExternalEventParameters
    {
        protected object[] m_params;


        public ExternalEventParameters()
        {
            m_params = null;
        }

        public void SetParameters(object[] parameters)
        {
            m_params = parameters;
        }

        public object[] GetParameters()
        {
            return m_params;
        }
    }
}

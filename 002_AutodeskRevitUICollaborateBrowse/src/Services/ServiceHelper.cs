using System;
using System.Diagnostics;
using System.IO;
using System.Runtime.Serialization.Json;
using System.Text;
using Autodesk.Revit.DB.Collaborate;

namespace Autodesk.Revit.UI.CollaborateBrowser.Services
{
    /// <summary>
    /// JSON for the page, through the data contracts of the types, and opening links.
    /// </summary>
    internal static class ServiceHelper
    {
        public static string convertJSON(object value)
        {
            return convertJSON(value.GetType(), value);
        }

        public static string convertJSON(Type type, object value)
        {
            using (var stream = new MemoryStream())
            {
                new DataContractJsonSerializer(type).WriteObject(stream, value);
                return Encoding.UTF8.GetString(stream.ToArray());
            }
        }

        /// <summary>Throws a SerializationException when the text is not JSON of that shape.</summary>
        public static T parseJSON<T>(string json)
        {
            using (var stream = new MemoryStream(Encoding.UTF8.GetBytes(json)))
            {
                return (T)new DataContractJsonSerializer(typeof(T)).ReadObject(stream);
            }
        }

        /// <summary>Opens the URL in the default browser.</summary>
        public static void OpenURL(string url)
        {
            Process.Start(url);
        }

        /// <summary>Opens the URL through the sign-in redirect, so the page opens signed in.</summary>
        public static void OxygenRedirectToUrl(string url)
        {
            AdWebServicesBaseUI.GetInstance().OpenUrlSignedIn(url);
        }
    }
}

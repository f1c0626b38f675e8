/*
 * Json.NET converter that reads a WorksharingActivity by its Type property. It loads the JSON into
 * a JObject, creates the class mapped from that type string, then populates the instance from the
 * same JSON.
 */
using System;
using System.Collections.Generic;
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;
using Newtonsoft.Json.Linq;

namespace Autodesk.Revit.UI.Collaborate.WorksharingActivities.Messages
{
    public class WorksharingActivityJsonConverter : CustomCreationConverter<WorksharingActivity>
    {
        /// <summary>
        /// Only "model.sync" is mapped. Any other Type throws NotSupportedException, and a missing
        /// Type gives null, which the dictionary lookup rejects.
        /// </summary>
        private static Dictionary<string, Type> sTypeMaps = new Dictionary<string, Type>()
        {
            { "model.sync", typeof(ModelSyncActivity) }
        };

        public override WorksharingActivity Create(Type objectType)
        {
            // Not reached through ReadJson, which builds the instance itself.
            throw new NotImplementedException("ReadJson should have created the object");
        }

        public override object ReadJson(JsonReader reader, Type objectType, object existingValue, JsonSerializer serializer)
        {
            JObject jObject = JObject.Load(reader);
            string type = (string)jObject.Property("Type");

            object instance;
            if (sTypeMaps.ContainsKey(type))
                instance = Activator.CreateInstance(sTypeMaps[type]);
            else
            {
                throw new NotSupportedException(type + " is not supported");
            }

            // Populate the object properties
            serializer.Populate(jObject.CreateReader(), instance);
            return instance;
        }
    }
}

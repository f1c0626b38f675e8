/*
 * Reads and writes a Revit document's chosen export view sheet set ids as extensible storage
 * entities on the document's ProjectInformation element. Two schemas exist: a legacy one holding a
 * single id and a newer one holding an id list, and both carry major and minor version fields.
 * Initialize must supply a document before any read or save, because every storage access goes
 * through Document. Saving removes the legacy entity and writes a newer-schema entity stamped 2.1,
 * and reads pick their source through the SchemaDataStatus computed by UseLegacyData.
 */
using System;
using System.Collections.Generic;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.ExtensibleStorage;

namespace Autodesk.Revit.Addin.ExportViewSelector
{
    internal class ExportViewSheetSetManager
    {
        /// <summary>
        /// Sentinel returned by the read helpers when the entity, the field or the document is
        /// missing, so a stored -1 cannot be told apart from "not found".
        /// </summary>
        private const int InvalidIdValue = -1;
        /// <summary>
        /// Single shared instance created on first access of Instance, so the Document set by one
        /// caller's Initialize is seen by every other caller.
        /// </summary>
        private static ExportViewSheetSetManager mInstance = null;
        /// <summary>
        /// Schema.Lookup and SchemaBuilder both key on these GUIDs, so changing either one would
        /// stop stored data from being found under that schema.
        /// </summary>
        private static readonly Guid mGuidLegacy = new Guid("{2C118BD4-CD5B-49CF-8124-56A5DC65DED7}");
        private static readonly Guid mGuid = new Guid("{57C66E83-4651-496B-AEBB-69D085752C1B}");

        /// <summary>
        /// Result of comparing which entities are present and their versions, used to choose where
        /// GetExportViewSheetSetIdArray reads from.
        /// </summary>
        private enum SchemaDataStatus
        {
            NoSchema,
            OnlyLegacySchema,
            NewSchema,
            OverwrittenNewSchema,
        }

        public static ExportViewSheetSetManager Instance
        {
            get
            {
                if (mInstance == null)
                {
                    mInstance = new ExportViewSheetSetManager();
                    // Reset leaves a new instance with no Document, so IsInitialized stays false
                    // until Initialize is called.
                    mInstance.Reset();
                }
                return mInstance;
            }
        }

        #region Public methods

        public int GetExportViewSheetSetId()
        {
            // Reads only the legacy single-id field and returns -1 when no valid legacy entity
            // exists.
            return GetIntField(ExportOptionSchemaLegacy, ExportViewViewSheetSetIdFieldName);
        }

        public IList<int> GetExportViewSheetSetIdArray()
        {
            // Example: only a legacy entity storing id 123 gives [123]; no entity gives [-1]; a
            // newer entity whose list field can't be read gives an empty list.
            switch (UseLegacyData)
            {
                case SchemaDataStatus.NewSchema:
                    return GetIntArrayField(ExportOptionSchema,
                    ExportViewViewSheetSetIdListFieldName);
                case SchemaDataStatus.OnlyLegacySchema:
                case SchemaDataStatus.OverwrittenNewSchema:
                    return new List<int> { GetExportViewSheetSetId() };
                default:
                    return new List<int> { InvalidIdValue };
            }
        }

        public int GetMajorVersion()
        {
            int majorVersion = GetIntField(ExportOptionSchemaLegacy, ExportViewMajorVersionFieldName);
            // A -1 here means the legacy entity or its field is absent, so the newer schema's copy
            // of the same field is tried next.
            if (majorVersion == InvalidIdValue) // Try to find major version under new schema 
            {
                majorVersion = GetIntField(ExportOptionSchema, ExportViewMajorVersionFieldName);
            }

            return majorVersion;
        }

        public int GetMinorVersion()
        {
            int minorVersion = GetIntField(ExportOptionSchemaLegacy, ExportViewMinorVersionFieldName);
            if (minorVersion == InvalidIdValue) // Try to find minor version under new schema 
            {
                minorVersion = GetIntField(ExportOptionSchema, ExportViewMinorVersionFieldName);
            }
            
            return minorVersion;
        }

        public bool Initialize(Document doc)
        {
            // Returning before Reset keeps any previously set Document when a null one is passed.
            if (doc == null)
            {
                return false;
            }

            Reset();
            Document = doc;

            return true;
        }

        public bool CanRetrieveOptions()
        {
            // True when either schema has a valid entity on the project information element.
            return CanRetrieveOptions(ExportOptionSchemaLegacy) || CanRetrieveOptions(ExportOptionSchema);
        }

        public bool IsInitialized
        {
            get { return Document != null; }
        }

        public void Reset()
        {
            Document = null;
        }

        #endregion

        #region Internal Methods

        /// <summary>
        /// Attaches an Entity to a document element with the ViewSheetIds.
        /// </summary>
        /// <param name="ids">The ViewSheetSet ids that uniquely identify the sets.</param>
        internal void SaveExportViewSheetSetIds(IList<int> ids)
        {
            // Deleting the legacy entity first means that, after saving, only the newer entity
            // remains, so UseLegacyData reports NewSchema and reads use the saved list.
            DeleteLegacySchema();
            SaveSchema(ids);
        }

        #endregion
        #region Private Methods

        /// <summary>
        /// Reports which schema's data to trust, based on which entities exist and, when both do,
        /// on the versions stored in each.
        /// </summary>
        private SchemaDataStatus UseLegacyData
        {
            get
            {
                var legacyEntity = GetEntity(ExportOptionSchemaLegacy);
                var newerEntity = GetEntity(ExportOptionSchema);
                if (legacyEntity == null && newerEntity == null)
                {
                    return SchemaDataStatus.NoSchema;
                }

                if (newerEntity == null)
                {
                    return SchemaDataStatus.OnlyLegacySchema;
                }

                if (legacyEntity == null)
                {
                    return SchemaDataStatus.NewSchema;
                }

                int majorVersion = GetIntField(newerEntity, ExportViewMajorVersionFieldName);
                int minorVersion = GetIntField(newerEntity, ExportViewMinorVersionFieldName);
                int majorVersionLegacy = GetIntField(legacyEntity, ExportViewMajorVersionFieldName);
                int minorVersionLegacy = GetIntField(legacyEntity, ExportViewMinorVersionFieldName);

                // Each major and minor value is checked on its own. For example, new 2.1 with
                // legacy 2.1 gives NewSchema, but legacy 1.0 or any minor of 0 gives
                // OverwrittenNewSchema, which makes reads fall back to the legacy single id.
                if (majorVersion >= 2 && minorVersion >= 1 && majorVersionLegacy >= 2 && minorVersionLegacy >= 1)
                {
                    return SchemaDataStatus.NewSchema;
                }

                return SchemaDataStatus.OverwrittenNewSchema;
            }
        }

        private void DeleteLegacySchema()
        {
            // Remove the old schema if there's any.
            if (GetEntity(ExportOptionSchemaLegacy) != null)
            {
                // Removes the legacy-schema entity from ProjectInformation. Revit requires this to
                // run inside an open transaction, just like SetEntity below.
                DataStorage.DeleteEntity(ExportOptionSchemaLegacy);
            }
           
        }

        private void SaveSchema(IList<int> ids)
        {
            // A fresh entity is filled with every field each time, and SetEntity replaces any
            // existing entity of this schema, so no stale values survive a save.
            Entity entity = new Entity(ExportOptionSchema);

            // Save the view sheet set id list to the document.
            Field field = ExportOptionSchema.GetField(ExportViewViewSheetSetIdListFieldName);
            // The whole list is written as-is, including an empty list.
            entity.Set(field, ids);

            // Save the major version number to the document.
            field = ExportOptionSchema.GetField(ExportViewMajorVersionFieldName);
            // Stamps the fixed 2.1 version that UseLegacyData compares when both entities exist.
            entity.Set(field, MajorVersion);

            // Save the minor version number to the document.
            field = ExportOptionSchema.GetField(ExportViewMinorVersionFieldName);
            entity.Set(field, MinorVersion);

            DataStorage.SetEntity(entity);
        }

        /// <summary>
        /// Determines if the schema can be retrieved.
        /// </summary>
        /// <param name="schema">The schema used for retrieving data.</param>
        /// <returns>True if the schema can be retrieved, false otherwise.</returns>
        private bool CanRetrieveOptions(Autodesk.Revit.DB.ExtensibleStorage.Schema schema)
        {
            // Checked first because DataStorage dereferences Document, which is null until
            // Initialize succeeds.
            if (!IsInitialized)
            {
                return false;
            }

            var entity = DataStorage;
            // An `is var` pattern matches null too, so the explicit null test is what actually
            // filters out a missing entity.
            if (entity != null
                && entity.GetEntity(schema) is var retrievedEntity
                && retrievedEntity != null
                && retrievedEntity.IsValid())
            {
                return true;
            }
            return false;
        }

        /// <summary>
        /// Retrieves the entity that holds the view set id and the version numbers.
        /// </summary>
        /// <param name="schema">The schema used for retrieving data.</param>
        /// <returns>The valid entity, or null if none exists.</returns> 
        private Entity GetEntity(Autodesk.Revit.DB.ExtensibleStorage.Schema schema)
        {

            // CanRetrieveOptions already checks validity, so the entity is fetched twice; the
            // second fetch supplies the value that is returned.
            if (!IsInitialized || !CanRetrieveOptions(schema))
            {
                return null;
            }

            if (DataStorage.GetEntity(schema) is var entity
                && entity != null
                && entity.IsValid())
            {
                return entity;
            }
            return null;
        }

        /// <summary>
        /// Retrieves an integer type field from the entity with the given schema.
        /// </summary>
        /// <param name="schema">The schema used for retrieving data.</param>
        /// <param name="fieldName">The name of the field to retrieve.</param>
        /// <returns>The data associated with the field, or InvalidIdValue</returns>
        private int GetIntField(Autodesk.Revit.DB.ExtensibleStorage.Schema schema, string fieldName)
        {
            Entity entity = GetEntity(schema);

            if (entity == null)
            {
                return InvalidIdValue;
            }

            // Delegates to the entity overload, which turns a lookup failure into -1.
            return GetIntField(entity, fieldName);
        }

        /// <summary>
        /// Retrieves an integer type field from the entity with the given schema.
        /// </summary>
        /// <param name="entity">The entity where the field is attached to.</param>
        /// <param name="fieldName">The name of the field to retrieve.</param>
        /// <returns>The data associated with the field, or InvalidIdValue</returns>
        private int GetIntField(Entity entity, string fieldName)
        {
            try
            {
                // Get throws when the field name is not part of the entity's schema or the type
                // doesn't match, and the catch turns that into -1.
                return entity.Get<int>(fieldName);
            }
            catch (Exception)
            {
                return InvalidIdValue;
            }
        }

        /// <summary>
        /// Retrieves an integer type array field from the entity with the given schema.
        /// </summary>
        /// <param name="schema">The schema used for retrieving data.</param>
        /// <param name="fieldName">The name of the field to retrieve.</param>
        /// <returns>The data associated with the field, or an empty list.</returns>
        private IList<int> GetIntArrayField(Autodesk.Revit.DB.ExtensibleStorage.Schema schema, string fieldName)
        {
            // Starts as an empty array so that both a missing entity and a failed field read
            // return an empty list rather than null.
            IList<int> returnlist = new int[0];
            Entity entity = GetEntity(schema);
            if (entity == null)
            {
                return returnlist;
            }

            try
            {
                returnlist = entity.Get<IList<int>>(fieldName);
            }
            catch (Exception)
            {
                return returnlist;
            }
            return returnlist;
        }

        #endregion

        #region Private properties

        Autodesk.Revit.DB.Element DataStorage
        {
            // Both schemas' entities are attached to this one element, which gives each document a
            // single storage location.
            get { return Document.ProjectInformation; }
        }

        Document Document { get; set; }

        Guid SchemaGuidLegacy
        {
            get { return mGuidLegacy; }
        }

        Guid SchemaGuid
        {
            get { return mGuid; }
        }

        Autodesk.Revit.DB.ExtensibleStorage.Schema ExportOptionSchema
        {
            get
            {
                // Lookup finds a schema already registered in the session. Otherwise it is built
                // here once, and Finish registers it so later lookups return it.
                var schema = Autodesk.Revit.DB.ExtensibleStorage.Schema.Lookup(SchemaGuid);
                if (schema == null)
                {
                    var sb = new SchemaBuilder(SchemaGuid);
                    sb.SetReadAccessLevel(AccessLevel.Public);
                    // Reads are public, but writing needs the vendor id set below, which links
                    // entity writes to this add-in's vendor.
                    sb.SetWriteAccessLevel(AccessLevel.Vendor);
                    sb.SetVendorId(ExportViewUtility.VendorId);
                    // Array field of ints, so an entity's Get is asked for IList<int> rather than
                    // int.
                    sb.AddArrayField(ExportViewViewSheetSetIdListFieldName, typeof(int))
                        .SetDocumentation(ExportViewViewSheetSetIdListFieldDocumentation);
                    sb.AddSimpleField(ExportViewMajorVersionFieldName, typeof(int))
                        .SetDocumentation(ExportViewMajorVersionFieldDocumentation);
                    sb.AddSimpleField(ExportViewMinorVersionFieldName, typeof(int))
                        .SetDocumentation(ExportViewMinorVersionFieldDocumentation);
                    sb.SetSchemaName(ExportViewSheetSetSchemaName);
                    schema = sb.Finish();
                }
                return schema;
            }
        }

        Autodesk.Revit.DB.ExtensibleStorage.Schema ExportOptionSchemaLegacy
        {
            get
            {
                var schema = Autodesk.Revit.DB.ExtensibleStorage.Schema.Lookup(SchemaGuidLegacy);
                if (schema == null)
                {
                    // Same layout as the newer schema except for a single int id field in place of
                    // the id list, built under the legacy GUID and name.
                    var sb = new SchemaBuilder(SchemaGuidLegacy);
                    sb.SetReadAccessLevel(AccessLevel.Public);
                    sb.SetWriteAccessLevel(AccessLevel.Vendor);
                    sb.SetVendorId(ExportViewUtility.VendorId);
                    sb.AddSimpleField(ExportViewViewSheetSetIdFieldName, typeof(int))
                        .SetDocumentation(ExportViewViewSheetSetIdFieldDocumentation);
                    sb.AddSimpleField(ExportViewMajorVersionFieldName, typeof(int))
                        .SetDocumentation(ExportViewMajorVersionFieldDocumentation);
                    sb.AddSimpleField(ExportViewMinorVersionFieldName, typeof(int))
                        .SetDocumentation(ExportViewMinorVersionFieldDocumentation);
                    sb.SetSchemaName(ExportViewSheetSetSchemaNameLegacy);
                    schema = sb.Finish();
                }
                return schema;
            }
        }

        private string ExportViewMajorVersionFieldDocumentation
        {
            get { return "An int field to get the major version of Views for A360"; }
        }

        private string ExportViewMinorVersionFieldDocumentation
        {
            get { return "An int field to get the minor version of Views for A360"; }
        }

        private string ExportViewSheetSetSchemaNameLegacy
        {
            get { return "ExportViewSheetSetSchema"; }
        }

        private string ExportViewSheetSetSchemaName
        {
            get { return "ExportViewSheetSetListSchema"; } //switched to a list
        }

        /// <summary>
        /// Field names are part of the stored schema definition, and Get looks fields up by these
        /// exact strings, so they must match what earlier saves registered.
        /// </summary>
        private string ExportViewMajorVersionFieldName
        {
            get { return "ExportViewMajorVersionField"; }
        }

        private string ExportViewMinorVersionFieldName
        {
            get { return "ExportViewMinorVersionField"; }
        }

        private int MajorVersion
        {
            // Together with MinorVersion this gives 2.1, the version UseLegacyData treats as the
            // threshold for trusting the newer list.
            get { return 2; }
        }

        private int MinorVersion
        {
            get { return 1; }
        }

        private string ExportViewViewSheetSetIdFieldName
        {
            get { return "ExportViewViewSheetSetId"; }
        }

        private string ExportViewViewSheetSetIdListFieldName
        {
            // Name of the list field in the newer schema, which is distinct from the legacy
            // single-id field name above.
            get { return "ExportViewViewSheetSetIdList"; }
        }

        private string ExportViewViewSheetSetIdFieldDocumentation
        {
            get
            {
                return "An int field to retrieve the ViewSheetSet ID for Views for A360";
            }
        }

        private string ExportViewViewSheetSetIdListFieldDocumentation
        {
            get
            {
                return "An int array field to retrieve the selected ViewSheetSet ID list to extract Views for A360";
            }
        }
        #endregion
    }
}

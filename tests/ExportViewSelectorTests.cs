/*
 * Checks a process-wide manager that keeps view sheet set ids on a document's project information,
 * in a legacy schema holding one id or a list schema holding many, each with major and minor
 * version fields. Store writes entities directly to recreate older files. The tests then check
 * which schema reads choose, how saving migrates the data, and what readers answer when there is
 * no entity, no document, or after Reset.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.Addin.ExportViewSelector;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.ExtensibleStorage;
using Xunit;

namespace Tests
{
    public class ExportViewSelectorTests
    {
        private static readonly Guid LegacyGuid = new Guid("{2C118BD4-CD5B-49CF-8124-56A5DC65DED7}");
        private static readonly Guid ListGuid = new Guid("{57C66E83-4651-496B-AEBB-69D085752C1B}");
        private readonly Document m_document = new Document();
        /// <summary>
        /// A singleton shared by every test, so the constructor must rebind it to this test's
        /// document; the tests rely on not running in parallel.
        /// </summary>
        private readonly ExportViewSheetSetManager m_manager = ExportViewSheetSetManager.Instance;

        public ExportViewSelectorTests()
        {
            // Any read builds both schemas once per process.
            m_manager.GetExportViewSheetSetIdArray();
            // Without this, the manager would still read the previous test's document.
            Assert.True(m_manager.Initialize(m_document));
        }

        /// <summary>
        /// Replaces the entity of the given schema and writes the version pair with it. An int goes
        /// into the single-id field, and any other value is cast to IList&lt;int&gt;. Entities of
        /// the other schema stay in place.
        /// </summary>
        private void Store(Guid schemaGuid, string idField, object ids, int major, int minor)
        {
            Schema schema = Schema.Lookup(schemaGuid);
            var entity = new Entity(schema);
            if (ids is int id)
            {
                entity.Set(schema.GetField(idField), id);
            }
            else
            {
                entity.Set(schema.GetField(idField), (IList<int>)ids);
            }
            entity.Set(schema.GetField("ExportViewMajorVersionField"), major);
            entity.Set(schema.GetField("ExportViewMinorVersionField"), minor);
            m_document.ProjectInformation.SetEntity(entity);
        }

        [Fact]
        public void SavedIdsAreReadBackAtVersionTwoOneAndTheLegacyEntityGoes()
        {
            // Starting from a legacy entity at version 1.0 holding 9, saving [4, 8] writes version
            // 2.1 and removes the legacy entity, so the single-id reader then answers -1.
            Store(LegacyGuid, "ExportViewViewSheetSetId", 9, 1, 0);
            m_manager.SaveExportViewSheetSetIds(new List<int> { 4, 8 });
            Assert.Equal(new[] { 4, 8 }, m_manager.GetExportViewSheetSetIdArray());
            Assert.Equal(new[] { 2, 1 }, new[] { m_manager.GetMajorVersion(), m_manager.GetMinorVersion() });
            Assert.False(m_document.ProjectInformation.GetEntity(Schema.Lookup(LegacyGuid)).IsValid());
            Assert.Equal(-1, m_manager.GetExportViewSheetSetId());
        }

        [Fact]
        public void OlderFilesGiveTheLegacyIdOrMinusOne()
        {
            // With no entity stored, the array reader answers [-1].
            Assert.Equal(new[] { -1 }, m_manager.GetExportViewSheetSetIdArray());
            Assert.False(m_manager.CanRetrieveOptions());
            Store(LegacyGuid, "ExportViewViewSheetSetId", 9, 1, 0);
            Assert.Equal(new[] { 9 }, m_manager.GetExportViewSheetSetIdArray());
            Assert.Equal(new[] { 1, 0 }, new[] { m_manager.GetMajorVersion(), m_manager.GetMinorVersion() });
            // While the legacy entity still says 1.0, the list entity is ignored and 9 is read;
            // once the legacy entity is rewritten at 2.1, reads answer the list [4, 8].
            Store(ListGuid, "ExportViewViewSheetSetIdList", new List<int> { 4, 8 }, 2, 1);
            Assert.Equal(new[] { 9 }, m_manager.GetExportViewSheetSetIdArray());
            Store(LegacyGuid, "ExportViewViewSheetSetId", 9, 2, 1);
            Assert.Equal(new[] { 4, 8 }, m_manager.GetExportViewSheetSetIdArray());
        }

        [Fact]
        public void VersionReadersFallBackFromTheLegacySchemaToTheListSchema()
        {
            Store(ListGuid, "ExportViewViewSheetSetIdList", new List<int> { 3 }, 2, 1);
            // With no legacy entity, the version readers report the list entity's 2.1.
            Assert.Equal(new[] { 2, 1 }, new[] { m_manager.GetMajorVersion(), m_manager.GetMinorVersion() });
            Assert.Equal(new[] { 3 }, m_manager.GetExportViewSheetSetIdArray());
        }

        [Fact]
        public void UninitializedReadersFallBackAndNullKeepsTheDocument()
        {
            Store(ListGuid, "ExportViewViewSheetSetIdList", new List<int> { 3 }, 2, 1);
            // A null document is refused, yet the manager stays bound to the earlier one and still
            // reads [3]; only Reset unbinds it, after which every reader answers -1.
            Assert.False(m_manager.Initialize(null));
            Assert.True(m_manager.IsInitialized);
            Assert.Equal(new[] { 3 }, m_manager.GetExportViewSheetSetIdArray());
            m_manager.Reset();
            Assert.Equal(new[] { -1 }, m_manager.GetExportViewSheetSetIdArray());
            Assert.Equal(new[] { -1, -1, -1 }, new[] { m_manager.GetExportViewSheetSetId(), m_manager.GetMajorVersion(), m_manager.GetMinorVersion() });
        }

        [Fact]
        public void ViewSheetSetListHoldsOnlyTheDocumentsSets()
        {
            View view = m_document.Add(new View("A101"));
            ViewSheetSet plans = m_document.Add(new ViewSheetSet("Plans", new[] { view }));
            ViewSheetSet empty = m_document.Add(new ViewSheetSet("Empty", new View[0]));
            // Both sets come back in the order added, including the one with no views, but the
            // plain view does not.
            Assert.Equal(new[] { plans, empty }, ExportViewUtility.GetViewSheetSetList(m_document));
            Assert.Empty(ExportViewUtility.GetViewSheetSetList(null));
        }
    }
}

// Stand-in for the host's document model: documents, element ids, elements, views, view sheet
// sets, view sets and the element collector.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB.ExtensibleStorage;

namespace Autodesk.Revit.DB
{
    public class ElementId : IEquatable<ElementId>
    {
        public static readonly ElementId InvalidElementId = new ElementId(-1);

        public ElementId(int id) { IntegerValue = id; }

        public int IntegerValue { get; }

        public bool Equals(ElementId other) { return other is object && other.IntegerValue == IntegerValue; }
        public override bool Equals(object obj) { return Equals(obj as ElementId); }
        public override int GetHashCode() { return IntegerValue; }
        public override string ToString() { return IntegerValue.ToString(); }
    }

    public class Element
    {
        private readonly Dictionary<Guid, Entity> m_entities = new Dictionary<Guid, Entity>();

        public ElementId Id { get; internal set; } = ElementId.InvalidElementId;
        public virtual string Name { get; set; }
        public Document Document { get; internal set; }

        /// <summary>The element's entity of the schema, or an invalid entity when it has none.</summary>
        public Entity GetEntity(Schema schema)
        {
            Entity entity;
            return m_entities.TryGetValue(schema.GUID, out entity) ? new Entity(entity) : new Entity();
        }

        /// <summary>
        /// Unlike Revit, which throws when an entity is set outside an open transaction, this stub
        /// stores the entity at any time.
        /// </summary>
        public void SetEntity(Entity entity)
        {
            if (entity == null || !entity.IsValid())
            {
                throw new ArgumentException("The entity is not valid.");
            }
            m_entities[entity.Schema.GUID] = new Entity(entity);
        }

        public bool DeleteEntity(Schema schema) { return m_entities.Remove(schema.GUID); }
    }

    public class ProjectInfo : Element { }

    public class View : Element
    {
        public View(string name) { Name = name; }
    }

    public class ViewSheetSet : Element
    {
        public ViewSheetSet(string name, IEnumerable<View> views)
        {
            Name = name;
            foreach (View view in views)
            {
                Views.Insert(view);
            }
        }

        public ViewSet Views { get; } = new ViewSet();
    }

    public class ViewSet : IEnumerable
    {
        private readonly List<View> m_views = new List<View>();

        public int Size { get { return m_views.Count; } }

        public bool Insert(View view)
        {
            if (m_views.Contains(view))
            {
                return false;
            }
            m_views.Add(view);
            return true;
        }

        public ViewSetIterator ForwardIterator() { return new ViewSetIterator(m_views); }

        public IEnumerator GetEnumerator() { return m_views.GetEnumerator(); }
    }

    public class ViewSetIterator
    {
        private readonly IList<View> m_views;
        private int m_index = -1;

        internal ViewSetIterator(IList<View> views) { m_views = views; }

        public bool MoveNext() { return ++m_index < m_views.Count; }
        public object Current { get { return m_views[m_index]; } }
        public void Reset() { m_index = -1; }
    }

    public partial class Document
    {
        private readonly List<Element> m_elements = new List<Element>();

        public Document()
        {
            ProjectInformation = Add(new ProjectInfo { Name = "Project Information" });
        }

        public ProjectInfo ProjectInformation { get; }

        public string Title { get; set; } = "Project1";
        /// <summary>Empty while the document was never saved.</summary>
        public string PathName { get; set; } = "";
        public bool IsModified { get; set; }
        public bool IsReadOnly { get; set; }
        public bool IsFamilyDocument { get; set; }
        public bool IsWorkshared { get; set; }
        public bool IsCentralModel { get; set; }
        public bool IsLocalModel { get; set; }
        public bool IsModelInCloud { get; set; }
        public Guid CloudModelGUID { get; set; }
        public Guid WorksharingCentralGUID { get; set; }
        public Guid WorksharingProjectGUID { get; set; }
        public string CloudModelUrn { get; set; } = "";
        /// <summary>The host session the document is open in.</summary>
        [Newtonsoft.Json.JsonIgnore]
        public Autodesk.Revit.ApplicationServices.Application Application { get; set; }

        public bool CanEnableWorksharing() { return !IsFamilyDocument && !IsReadOnly; }

        public string GetCloudModelUrn()
        {
            if (!IsModelInCloud || string.IsNullOrEmpty(CloudModelUrn))
            {
                throw new Autodesk.Revit.Exceptions.RevitServerException("The document has no cloud model.");
            }
            return CloudModelUrn;
        }

        /// <summary>
        /// This stub writes no file: after the checks, it only clears IsModified and prints the
        /// path, while Revit writes the document to disk.
        /// </summary>
        public void Save()
        {
            if (string.IsNullOrEmpty(PathName))
            {
                throw new Autodesk.Revit.Exceptions.InvalidOperationException("The document was never saved.");
            }
            if (IsReadOnly)
            {
                throw new Autodesk.Revit.Exceptions.FileAccessException("The file is read-only.");
            }
            IsModified = false;
            Console.WriteLine("saved: " + PathName);
        }

        /// <summary>
        /// No file is written here, unlike Revit's SaveAs. The stub only raises the saving and
        /// saved events around updating PathName and Title and clearing IsModified.
        /// </summary>
        public void SaveAs(string path)
        {
            Application?.Raise("DocumentSavingAs", Application, new Events.DocumentSavingAsEventArgs(this, path, false));
            PathName = path;
            Title = System.IO.Path.GetFileNameWithoutExtension(path.Replace('\\', '/'));
            IsModified = false;
            Console.WriteLine("saved as: " + PathName);
            Application?.Raise("DocumentSavedAs", Application, new Events.DocumentSavedAsEventArgs(this));
        }

        /// <summary>Saves the document as the local copy of a cloud model in the cloud cache.</summary>
        public void SaveToCache(string modelName, Autodesk.Revit.DB.Collaborate.Interface.IProject project, Guid modelGuid)
        {
            if (!Autodesk.Revit.DB.Collaborate.ManageSSO.isLoginValid())
            {
                throw new Autodesk.Revit.Exceptions.RevitServerUnauthenticatedUserException("Nobody is logged in.");
            }
            PathName = Autodesk.Revit.DB.Collaborate.LocalCloudCache.ModelPath(project.Id, modelGuid);
            IsLocalModel = true;
            IsModified = false;
            Console.WriteLine("saved to the cloud cache: " + modelName + " (" + project.Name + ")");
        }

        /// <summary>
        /// Nothing reaches a central model in this stub, unlike Revit, which saves to central and
        /// reloads the latest changes. The stub only raises the synchronizing, progress and
        /// synchronized events in that order, clears IsModified and prints the title and comment.
        /// </summary>
        public void SynchronizeWithCentral(TransactWithCentralOptions transactOptions, SynchronizeWithCentralOptions options)
        {
            if (!IsWorkshared)
            {
                throw new Autodesk.Revit.Exceptions.InvalidOperationException("The document is not workshared.");
            }
            Application?.Raise("DocumentSynchronizingWithCentral", Application, new Events.DocumentSynchronizingWithCentralEventArgs(this, options));
            // Save to central under way, then finished, then the local save after it.
            Application?.Raise("WorksharedOperationProgressChanged", Application, new Events.DocumentSaveToCentralProgressChangedEventArgs(this, PathName));
            Application?.Raise("WorksharedOperationProgressChanged", Application,
                new Events.DocumentSaveToCentralProgressChangedEventArgs(this, PathName) { SaveToCentralFinished = true });
            IsModified = false;
            Application?.Raise("WorksharedOperationProgressChanged", Application,
                new Events.DocumentSaveToLocalProgressChangedEventArgs(this, PathName) { TotalStreams = 1, FinishedStreams = 1, SaveToLocalFinished = true });
            Console.WriteLine("synchronized with central: " + Title + (string.IsNullOrEmpty(options?.Comment) ? "" : " (" + options.Comment + ")"));
            Application?.Raise("DocumentSynchronizedWithCentral", Application, new Events.DocumentSynchronizedWithCentralEventArgs(this, Events.RevitAPIEventStatus.Succeeded));
        }

        public IEnumerable<Element> Elements { get { return m_elements; } }

        /// <summary>Adds an element to the document and gives it the next id.</summary>
        public T Add<T>(T element) where T : Element
        {
            element.Id = new ElementId(m_elements.Count == 0 ? 1 : m_elements.Max(e => e.Id.IntegerValue) + 1);
            element.Document = this;
            m_elements.Add(element);
            return element;
        }
    }

    public class TransactWithCentralOptions { }

    public class SynchronizeWithCentralOptions
    {
        public string Comment { get; set; }
        /// <summary>True when this sync turns on cloud worksharing.</summary>
        public bool EnableCloudWorksharing { get; set; }
    }

    public class ModelPath
    {
        public ModelPath(string path) { Path = path; }
        public string Path { get; }
        /// <summary>A cloud model's path starts with "cloud:".</summary>
        public bool CloudPath { get { return Path.StartsWith("cloud:", StringComparison.OrdinalIgnoreCase); } }
    }

    public static class ModelPathUtils
    {
        public static ModelPath ConvertUserVisiblePathToModelPath(string path) { return new ModelPath(path ?? ""); }
    }

    public class ExternalResourceLoadData { }

    public class FilteredElementCollector
    {
        private IEnumerable<Element> m_elements;

        public FilteredElementCollector(Document document) { m_elements = document.Elements; }

        public FilteredElementCollector OfClass(Type type)
        {
            m_elements = m_elements.Where(type.IsInstanceOfType).ToList();
            return this;
        }

        public FilteredElementIterator GetElementIterator() { return new FilteredElementIterator(m_elements.ToList()); }
    }

    public class FilteredElementIterator
    {
        private readonly IList<Element> m_elements;
        private int m_index = -1;

        internal FilteredElementIterator(IList<Element> elements) { m_elements = elements; }

        public bool MoveNext() { return ++m_index < m_elements.Count; }
        public Element Current { get { return m_elements[m_index]; } }
    }
}

// Stand-in for the host's extensible storage: schemas built once per process and looked up by
// GUID, and entities of simple and array fields that elements hold.
using System;
using System.Collections.Generic;
using System.Linq;

namespace Autodesk.Revit.DB.ExtensibleStorage
{
    public enum AccessLevel { Public, Vendor, Application }

    public class Field
    {
        internal Field(string name, Type valueType, bool isArray)
        {
            FieldName = name;
            ValueType = valueType;
            IsArray = isArray;
        }
        public string FieldName { get; }
        public Type ValueType { get; }
        public bool IsArray { get; }
        public string Documentation { get; internal set; }
    }

    public class FieldBuilder
    {
        private readonly Field m_field;

        internal FieldBuilder(Field field) { m_field = field; }

        public FieldBuilder SetDocumentation(string documentation)
        {
            m_field.Documentation = documentation;
            return this;
        }
    }

    public class Schema
    {
        private static readonly Dictionary<Guid, Schema> s_schemas = new Dictionary<Guid, Schema>();
        private readonly List<Field> m_fields;

        internal Schema(Guid guid, string name, List<Field> fields)
        {
            GUID = guid;
            SchemaName = name;
            m_fields = fields;
        }

        public Guid GUID { get; }
        public string SchemaName { get; }

        public static Schema Lookup(Guid guid)
        {
            lock (s_schemas)
            {
                Schema schema;
                return s_schemas.TryGetValue(guid, out schema) ? schema : null;
            }
        }

        public Field GetField(string fieldName) { return m_fields.FirstOrDefault(f => f.FieldName == fieldName); }

        internal static Schema Register(Schema schema)
        {
            lock (s_schemas)
            {
                if (s_schemas.ContainsKey(schema.GUID))
                {
                    throw new InvalidOperationException("A schema with this GUID is already registered.");
                }
                s_schemas.Add(schema.GUID, schema);
                return schema;
            }
        }
    }

    public class SchemaBuilder
    {
        private readonly Guid m_guid;
        private readonly List<Field> m_fields = new List<Field>();
        private string m_name;

        public SchemaBuilder(Guid guid) { m_guid = guid; }

        /// <summary>
        /// The access levels and vendor id are ignored here, so every entity can be read and
        /// written freely. Revit enforces the read and write levels, and a vendor level needs a
        /// matching vendor id.
        /// </summary>
        public void SetReadAccessLevel(AccessLevel level) { }
        public void SetWriteAccessLevel(AccessLevel level) { }
        public void SetVendorId(string vendorId) { }
        /// <summary>
        /// The name is taken as given, whereas Revit's SetSchemaName rejects a name that is not a
        /// valid identifier.
        /// </summary>
        public void SetSchemaName(string name) { m_name = name; }

        public FieldBuilder AddSimpleField(string name, Type type) { return Add(new Field(name, type, false)); }
        public FieldBuilder AddArrayField(string name, Type type) { return Add(new Field(name, type, true)); }

        public Schema Finish() { return Schema.Register(new Schema(m_guid, m_name, m_fields)); }

        private FieldBuilder Add(Field field)
        {
            m_fields.Add(field);
            return new FieldBuilder(field);
        }
    }

    public class Entity
    {
        private readonly Dictionary<string, object> m_values = new Dictionary<string, object>();

        public Entity() { }

        public Entity(Schema schema) { Schema = schema; }

        internal Entity(Entity other)
        {
            Schema = other.Schema;
            m_values = new Dictionary<string, object>(other.m_values);
        }

        public Schema Schema { get; }

        public bool IsValid() { return Schema != null; }

        public void Set<FieldType>(Field field, FieldType value)
        {
            CheckField(field.FieldName, typeof(FieldType));
            m_values[field.FieldName] = value is IList<int> list ? (object)list.ToList() : value;
        }

        /// <summary>The stored value, or the field type's default when nothing was set.</summary>
        public FieldType Get<FieldType>(string fieldName)
        {
            Field field = CheckField(fieldName, typeof(FieldType));
            object value;
            if (m_values.TryGetValue(fieldName, out value))
            {
                return (FieldType)value;
            }
            return field.IsArray ? (FieldType)Activator.CreateInstance(typeof(List<>).MakeGenericType(field.ValueType)) : default(FieldType);
        }

        private Field CheckField(string fieldName, Type requested)
        {
            Field field = IsValid() ? Schema.GetField(fieldName) : null;
            Type expected = field == null ? null : field.IsArray ? typeof(IList<>).MakeGenericType(field.ValueType) : field.ValueType;
            if (field == null || requested != expected)
            {
                throw new InvalidOperationException("The schema has no field " + fieldName + " of type " + requested.Name + ".");
            }
            return field;
        }
    }
}

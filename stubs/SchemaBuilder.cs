// Stand-in for the platform's schema builders (namespaces TIAPI.SchemaGenerator,
// FennoRen.ToolSchemaBuilder and CodelessPlatforms.ToolSchemaBuilder), part of the host platform's
// SDK: they write the XSD of an operation's object from its properties.
using System.Collections.Generic;
using System.Linq;
using System.Xml;
using System.Xml.Linq;
using System.Xml.Schema;

using TIAPI.IntegrationToolSDK;
using TIAPI.SchemaGenerator;

namespace TIAPI.SchemaGenerator
{
    /// <summary>
    /// One field of an object: type "string", "integer" or "boolean"; mandatory "True" makes it
    /// required.
    /// </summary>
    public class Property
    {
        public Property(string name, string friendlyName, string type, string defaultValue = null, string mandatory = null)
        {
            Name = name;
            Type = type;
            Mandatory = mandatory;
        }

        public string Name { get; private set; }
        public string Type { get; private set; }
        public string Mandatory { get; private set; }
    }

    /// <summary>
    /// An object whose XSD holds one element Name with one element per property, in order.
    /// </summary>
    public class SchemaObject
    {
        internal static readonly XNamespace Xs = "http://www.w3.org/2001/XMLSchema";
        private List<Property> _properties = new List<Property>();
        internal List<XElement> ComplexElements = new List<XElement>();

        public string Name { get; set; }
        public string FriendlyName { get; set; }

        public void AddProperty(Property property)
        {
            _properties.Add(property);
        }

        internal XElement ElementDefinition()
        {
            return new XElement(Xs + "element", new XAttribute("name", Name),
                new XElement(Xs + "complexType", new XElement(Xs + "sequence",
                    _properties.Select(p => new XElement(Xs + "element",
                        new XAttribute("name", p.Name),
                        new XAttribute("type", "xs:" + p.Type),
                        new XAttribute("minOccurs", p.Mandatory == "True" ? "1" : "0"))),
                    ComplexElements)));
        }

        public XmlDocument XmlSchemaDocument
        {
            get
            {
                XElement schema = new XElement(Xs + "schema", new XAttribute(XNamespace.Xmlns + "xs", Xs), ElementDefinition());
                XmlDocument document = new XmlDocument();
                document.LoadXml(schema.ToString());
                return document;
            }
        }
    }
}

namespace CodelessPlatforms.ToolSchemaBuilder
{
    /// <summary>
    /// A nested element with its own string properties, repeated when unbounded.
    /// </summary>
    public class ComplexPropertyBase
    {
        private SchemaObject _schema = new SchemaObject();
        private bool _unbounded;

        public ComplexPropertyBase(string propertyName, string typeKind, bool unbounded)
        {
            _schema.Name = propertyName;
            _unbounded = unbounded;
        }

        public void AddProperty(string name)
        {
            _schema.AddProperty(new Property(name, name, "string"));
        }

        internal XElement ElementDefinition()
        {
            XElement element = _schema.ElementDefinition();
            element.Add(new XAttribute("minOccurs", "0"));
            if (_unbounded)
            {
                element.Add(new XAttribute("maxOccurs", "unbounded"));
            }
            return element;
        }
    }
}

namespace FennoRen.ToolSchemaBuilder
{
    /// <summary>
    /// Builds an operation's schema from string properties and complex properties.
    /// </summary>
    public class SchemaGen
    {
        private SchemaObject _schema = new SchemaObject();

        public SchemaGen(string name, string friendlyName, int objectIndex, object parentObject, string operation)
        {
            _schema.Name = name;
            _schema.FriendlyName = friendlyName;
        }

        public void AddSupplementaryReferenceProperty()
        {
            AddProperty("SupplementaryReference");
        }

        public void AddProperty(string name)
        {
            _schema.AddProperty(new Property(name, name, "string"));
        }

        public void AddComplexProperty(CodelessPlatforms.ToolSchemaBuilder.ComplexPropertyBase complexProperty)
        {
            _schema.ComplexElements.Add(complexProperty.ElementDefinition());
        }

        public XmlSchema XmlSchema
        {
            get { return XmlUtils.XmlSchemaFromString(_schema.XmlSchemaDocument.OuterXml); }
        }
    }
}

/*
 * Declares a complex property type that only forwards its name, type kind and unbounded flag to
 * ComplexPropertyBase.
 */
using CodelessPlatforms.ToolSchemaBuilder;
using TIAPI.SchemaGenerator;

namespace Tool.ComplexProperties
{
    public class AckMessageProperty : ComplexPropertyBase
    {
        public AckMessageProperty(string propertyName, string typeKind, bool unbounded) : base(propertyName, typeKind, unbounded) {}
    }
}

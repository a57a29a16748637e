/*
 * Contract that turns a source and a target schema into a SchemaComparisonResult.
 */
using DBCompare.Core.Models;

namespace DBCompare.Core.Comparison;

public interface IDatabaseSchemaComparer
{
    SchemaComparisonResult Compare(
        DatabaseSchema sourceSchema,
        DatabaseSchema targetSchema);
}

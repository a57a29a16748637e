/*
 * Contract that checks a chosen set of change operations against the target schema.
 */
using DBCompare.Core.Models;

namespace DBCompare.Core.Comparison;

public interface ISchemaChangeSelectionValidator
{
    SchemaChangeSelectionValidationResult Validate(
        DatabaseSchema targetSchema,
        IEnumerable<SchemaChangeOperation> selectedOperations);
}

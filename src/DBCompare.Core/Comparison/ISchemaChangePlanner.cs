/*
 * Contract that turns a finished comparison into a plan of schema changes.
 */
namespace DBCompare.Core.Comparison;

public interface ISchemaChangePlanner
{
    SchemaChangePlan CreatePlan(SchemaComparisonResult comparisonResult);
}

/*
 * Rates the risk of altering a compared column or adding a source-only column.
 */
using DBCompare.Core.Models;

namespace DBCompare.Core.Comparison;

public interface IColumnChangeRiskAssessor
{
    ColumnChangeRiskAssessment Assess(ColumnComparisonResult comparisonResult);

    ColumnChangeRiskAssessment AssessAddition(DatabaseColumn sourceColumn);
}

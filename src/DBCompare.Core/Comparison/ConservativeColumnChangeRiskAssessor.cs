/*
 * The planner's default assessor when none is handed in: it knows no database types, so it rates
 * every column addition and change as needing review and says why.
 */
using DBCompare.Core.Enums;
using DBCompare.Core.Models;

namespace DBCompare.Core.Comparison;

/// <summary>
/// Bewertet jede Spaltenänderung und jede neue Spalte vorsichtig als prüfungsbedürftig.
/// </summary>
public sealed class ConservativeColumnChangeRiskAssessor : IColumnChangeRiskAssessor
{
    /// <inheritdoc />
    public ColumnChangeRiskAssessment Assess(ColumnComparisonResult comparisonResult)
    {
        ArgumentNullException.ThrowIfNull(comparisonResult);

        return new ColumnChangeRiskAssessment(
            SchemaChangeRisk.ReviewRequired,
            ["Die Spaltenänderung wurde ohne datenbankspezifische Bewertung vorsichtig eingestuft."]);
    }

    /// <inheritdoc />
    public ColumnChangeRiskAssessment AssessAddition(DatabaseColumn sourceColumn)
    {
        ArgumentNullException.ThrowIfNull(sourceColumn);

        return new ColumnChangeRiskAssessment(
            SchemaChangeRisk.ReviewRequired,
            ["Die neue Spalte wurde ohne datenbankspezifische Bewertung vorsichtig eingestuft."]);
    }
}

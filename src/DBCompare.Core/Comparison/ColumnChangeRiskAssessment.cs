/*
 * Holds the risk rating of one column addition or change together with the readable reasons
 * behind it.
 */
using DBCompare.Core.Enums;

namespace DBCompare.Core.Comparison;

/// <summary>
/// Das Ergebnis einer Risikobewertung einer Spaltenänderung.
/// </summary>
public sealed class ColumnChangeRiskAssessment
{
    /// <summary>
    /// Erstellt eine neue <see cref="ColumnChangeRiskAssessment"/>.
    /// </summary>
    /// <param name="risk">Die ermittelte Risikostufe.</param>
    /// <param name="reasons">Die Begründungen der Risikostufe.</param>
    public ColumnChangeRiskAssessment(SchemaChangeRisk risk, IEnumerable<string> reasons)
    {
        ArgumentNullException.ThrowIfNull(reasons);

        Risk = risk;
        Reasons = reasons.ToArray();
    }

    /// <summary>
    /// Ruft die ermittelte Risikostufe ab.
    /// </summary>
    public SchemaChangeRisk Risk { get; }

    /// <summary>
    /// Ruft die Begründungen der Risikostufe ab.
    /// </summary>
    public IReadOnlyList<string> Reasons { get; }
}

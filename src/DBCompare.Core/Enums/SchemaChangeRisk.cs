/*
 * Risk rating of a planned change, declared in order from non-destructive, through needing review,
 * to destructive.
 */
namespace DBCompare.Core.Enums;

public enum SchemaChangeRisk
{
    NonDestructive,
    ReviewRequired,
    Destructive
}

/*
 * Choices of which compared objects to show; DifferencesOnly is first, so it is the enum's default
 * value.
 */
namespace DBCompare.App.ViewModels.Comparison;

public enum ComparisonStatusFilterKind
{
    DifferencesOnly,
    All,
    Identical,
    Different,
    SourceOnly,
    TargetOnly
}

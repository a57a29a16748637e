/*
 * Gives the script generator its headings, notices and per-operation text in the current UI
 * language, reading the localization service on every access. Operation descriptions and
 * blocked-operation labels reuse SchemaChangeOperationText, so the script names objects the same
 * way as the change plan. Risk labels, however, come from separate script resource keys.
 */
using DBCompare.Core.Comparison;
using DBCompare.SqlGeneration.Abstractions;

namespace DBCompare.App.Services;

public sealed class LocalizedSqlGenerationScriptTextProvider : ISqlGenerationScriptTextProvider
{
    private readonly ILocalizationService _localizationService;

    public LocalizedSqlGenerationScriptTextProvider(ILocalizationService localizationService)
    {
        ArgumentNullException.ThrowIfNull(localizationService);

        _localizationService = localizationService;
    }

    /// <summary>
    /// Looked up on each read, so a script generated after a language switch uses the new language.
    /// </summary>
    public string ScriptTitle =>
        _localizationService.GetString("SqlScript.Title");

    public string FormatTargetDatabase(string quotedDatabaseName)
    {
        // A null, empty or whitespace name throws instead of producing an empty heading.
        ArgumentException.ThrowIfNullOrWhiteSpace(quotedDatabaseName);

        return _localizationService.Format(
            "SqlScript.TargetDatabaseFormat",
            quotedDatabaseName);
    }

    public string ReviewBeforeExecution =>
        _localizationService.GetString("SqlScript.ReviewBeforeExecution");

    public string CurrentLimitationsNotice =>
        _localizationService.GetString("SqlScript.CurrentLimitationsNotice");

    public string UngeneratedChangesTitle =>
        _localizationService.GetString("SqlScript.UngeneratedChangesTitle");

    public string FormatBlockedOperation(SchemaChangeOperation operation)
    {
        ArgumentNullException.ThrowIfNull(operation);

        return _localizationService.Format(
            "SqlScript.BlockedOperationFormat",
            SchemaChangeOperationText.CreateObjectName(operation, _localizationService));
    }

    public string NoExecutableStatements =>
        _localizationService.GetString("SqlScript.NoExecutableStatements");

    /// <summary>
    /// Same mapping as SchemaChangeOperationText.GetRiskText but with the script's own keys, so
    /// script and plan wording can differ; unrecognised values use the unknown key.
    /// </summary>
    public string GetRiskText(DBCompare.Core.Enums.SchemaChangeRisk risk) =>
        _localizationService.GetString(risk switch
        {
            DBCompare.Core.Enums.SchemaChangeRisk.NonDestructive =>
                "SqlScript.Risk.NonDestructive",
            DBCompare.Core.Enums.SchemaChangeRisk.ReviewRequired =>
                "SqlScript.Risk.ReviewRequired",
            DBCompare.Core.Enums.SchemaChangeRisk.Destructive =>
                "SqlScript.Risk.Destructive",
            _ => "SqlScript.Risk.Unknown"
        });

    public string GetOperationDescription(SchemaChangeOperation operation) =>
        SchemaChangeOperationText.CreateDescription(operation, _localizationService);
}

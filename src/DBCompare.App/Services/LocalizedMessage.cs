/*
 * Holds either a resource key with format arguments or fixed text, and turns it into a string only
 * when Resolve is called. Because of this, the same message can be shown again in a newly chosen
 * language. Keyed messages without arguments use a plain lookup; otherwise the arguments are
 * formatted into the localized template.
 */
namespace DBCompare.App.Services;

public sealed class LocalizedMessage
{
    private readonly string? _resourceKey;
    private readonly object?[] _arguments;
    private readonly string _rawText;

    private LocalizedMessage(
        string? resourceKey,
        object?[] arguments,
        string rawText)
    {
        _resourceKey = resourceKey;
        _arguments = arguments;
        _rawText = rawText;
    }

    /// <summary>
    /// A shared instance that resolves to an empty string.
    /// </summary>
    public static LocalizedMessage Empty { get; } = FromRaw(string.Empty);

    public static LocalizedMessage FromKey(
        string resourceKey,
        params object?[] arguments)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(resourceKey);

        // An explicitly passed null array is replaced by an empty one, so Resolve can read its
        // Length.
        return new LocalizedMessage(
            resourceKey,
            arguments ?? [],
            string.Empty);
    }

    public static LocalizedMessage FromRaw(string? text) =>
        new(null, [], text ?? string.Empty);

    public string Resolve(ILocalizationService localizationService)
    {
        ArgumentNullException.ThrowIfNull(localizationService);

        // A null key marks raw text, which is returned unchanged in every language.
        if (_resourceKey is null)
        {
            return _rawText;
        }

        return _arguments.Length == 0
            ? localizationService.GetString(_resourceKey)
            : localizationService.Format(_resourceKey, _arguments);
    }
}

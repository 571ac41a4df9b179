using System.Text.RegularExpressions;
using UnityEngine;

/// <summary>
/// Expands {input:ActionName} markup into inline icons. Without an icon service
/// the source text is returned unchanged.
/// </summary>
public static class InputPromptFormatter
{
    private static readonly Regex InputRegex = new Regex(
        @"\{input:([A-Za-z0-9_]+)\}",
        RegexOptions.Compiled);

    public static string Format(string source)
    {
        if (string.IsNullOrEmpty(source))
        {
            return source;
        }

        InputIconService service = InputIconService.I;
        if (service == null)
        {
            return source;
        }

        return InputRegex.Replace(source, match =>
        {
            string actionName = match.Groups[1].Value;
            return service.GetInlineIcon(actionName);
        });
    }
}

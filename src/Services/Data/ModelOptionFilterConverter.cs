using System;
using System.Text.RegularExpressions;

namespace Agilent.TMAdapters.Services.Data
{
    /// <summary>
    /// Converts a driving data table filter of the form 'Model = ... Options = ...' into a C# expression
    /// for a <see cref="DrivingDataExpressionEvaluator"/>, which matches it at run time against the model
    /// and options of the unit under test through <see cref="ModelOptionMatcher"/>.
    /// </summary>
    public class ModelOptionFilterConverter
    {
        /// <summary>
        /// Returns the C# expression for a model/option filter.
        /// </summary>
        /// <param name="prefix">Prepended to the evaluator member called by the expression (e.g. "this.").</param>
        /// <param name="filter">The filter text, e.g. 'Model = N5242A Options = "010 or 020"'.</param>
        /// <param name="invalidFormat">Set when the filter is not of the model/option form.</param>
        /// <param name="optionName">The offending filter text when the format is invalid.</param>
        public static string MatchModelInfo(string prefix, string filter, out bool invalidFormat, out string optionName)
        {
            optionName = string.Empty;
            // This is the same pattern ModelOptionMatcher applies at run time, so any filter
            // accepted here can also be parsed there.
            invalidFormat = !Regex.IsMatch(filter.ToLower(),
                @"^model *= *""?(?<model>[a-z0-9-_\.\*\?]+)""? *options? *= *(?:""(?<option>.+)""|(?<option>all options)) *$",
                RegexOptions.IgnoreCase);
            if (invalidFormat)
            {
                optionName = filter;
                // An invalid filter becomes the literal "false", so the generated expression still
                // compiles but never matches.
                return "false";
            }
            // The filter goes inside a verbatim string literal, so its quotes are doubled:
            // 'Options = "010"' becomes 'Options = ""010""'.
            return prefix + "MatchModelInfo(@\"" + filter.Replace("\"", "\"\"") + "\")";
        }
    }
}

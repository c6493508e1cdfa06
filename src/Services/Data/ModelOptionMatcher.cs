using System;
using System.Collections;
using System.Linq;
using System.Text.RegularExpressions;

namespace Agilent.TMAdapters.Services.Data
{
    /// <summary>
    /// Matches a 'Model = ... Options = ...' filter against a unit's model and option list. The
    /// filter, the model and the options are all lowercased first, so every comparison ignores
    /// case.
    /// </summary>
    public class ModelOptionMatcher
    {

        /// <summary>
        /// Returns false when the filter is not in the model/option form or the model does not
        /// match. Every entry in Options must be a string.
        /// </summary>
        public static bool MatchModelInfo(string ModelOptionExpr, string Model, ArrayList Options)
        {
            var lowerModelOption = ModelOptionExpr.ToLower();
            Match match;

            var model = Model.ToLower();
            var options = new ArrayList();
            foreach (var option in Options)
                options.Add(((string)option).ToLower());

            match = Regex.Match(lowerModelOption, @"^model *= *""?(?<model>[a-z0-9-_\.\*\?]+)""? *options? *= *(?:""(?<option>.+)""|(?<option>all options)) *$", RegexOptions.IgnoreCase);
            if (match.Success)
            {
                var modelExpr = match.Groups["model"].Value.ToLower();
                var optionExpr = match.Groups["option"].Value;

                // Escaping "." must come before "*" becomes ".*", or the new dot would be escaped
                // too. "*" matches any run of characters, while "?" and "x" each match one
                // character. For example, "n52x2a" matches "n5242a".
                modelExpr = "^" + modelExpr.Replace(".", "\\.").Replace("*", ".*").Replace("?", ".").Replace("x", ".") + "$";

                if (Regex.Match(model, modelExpr, RegexOptions.IgnoreCase).Success)
                {
                    // "all options" matches whatever options the unit has, however it is spaced.
                    if (optionExpr.ToLower().Replace(" ", "").Equals("alloptions"))
                        return true;
                    else
                        return MatchOptions(optionExpr, options);
                }
            }
            return false;
        }


        /// <summary>
        /// Splits off the rightmost operand and recurses on the rest. Operators therefore combine
        /// left to right with no precedence: "a or b and c" is read as (a or b) and c.
        /// </summary>
        private static bool MatchOptions(string OptionExpression, ArrayList matchingOptions)
        {
            Match match;
            //if this ended in a right paren, we are at a containing expression--see if the whole thing is contained in parens
            if (OptionExpression[OptionExpression.Length - 1] == ')')
            {
                //find where the open paren starts
                var parenStart = FindContainingParen(OptionExpression);

                //if the containing paren starts at position 0, that means the entire string is contained by a paren set, so strip the parens and inspect again
                if (parenStart == 0)
                {
                    // The lazy group and the spaces around it drop any padding inside the outer
                    // parentheses.
                    match = Regex.Match(OptionExpression, @"^\( *(.*?) *\)$", RegexOptions.IgnoreCase);
                    return MatchOptions(match.Groups[1].Value, matchingOptions);
                }
                else
                {
                    //inspect two subexpressions
                    //the first part is everything before the last parenthesized group, ending in a logical operator
                    //second part is the content of the last parenthesized group

                    //get the operator at the end of the first part
                    string logicalOp;

                    var firstPart = OptionExpression.Substring(0, parenStart);
                    // Both parentheses are dropped. For "a,(b)", parenStart is 2, so this is
                    // Substring(3, 1), which gives "b".
                    var secondPart = OptionExpression.Substring(parenStart + 1, OptionExpression.Length - parenStart - 2);

                    // The lookbehind needs a space or ")" before "and"/"or", so an option such as
                    // "band" is not split into "b" and "and". When nothing matches, group 2 is
                    // empty and the throw below is reached.
                    match = Regex.Match(firstPart, @"^(.*[^ ]) *((?<=(?: |\)))(?:and|or)|,) *$", RegexOptions.IgnoreCase);
                    logicalOp = match.Groups[2].Value.ToLower().Replace(" ", ""); //get rid of spaces, in case they were part of the neighboring token e.g. "xyz )and(000"

                    if (logicalOp.Equals(",") || logicalOp.Equals("or"))
                        return MatchOptions(match.Groups[1].Value, matchingOptions) || MatchOptions(secondPart, matchingOptions);
                    else if (logicalOp.Equals("and"))
                        return MatchOptions(match.Groups[1].Value, matchingOptions) && MatchOptions(secondPart, matchingOptions);
                    else
                        throw new Exception(@"Unable to parse option expression2 (unable to determine logical operator): """ + OptionExpression + @"""");

                }
            }
            //the expression does not end in a paren, so split off its last single option
            else
            {
                // The last operand may contain only letters, digits and "!". An expression with
                // any other trailing token falls through and is matched whole as a single option.
                match = Regex.Match(OptionExpression,
                                    @"^(.*[^ ]) *((?<=(?: |\)))(?:and|or) +|, *)([a-z0-9!]+)$",
                                    RegexOptions.IgnoreCase);
                if (match.Success)
                {
                    string logicalOp;
                    logicalOp = match.Groups[2].Value.ToLower().Replace(" ", ""); //get rid of spaces, in case they were part of the neighboring token e.g. "xyz )and(000"

                    if (logicalOp.Equals(",") || logicalOp.Equals("or"))
                        return MatchOptions(match.Groups[1].Value, matchingOptions) || MatchOption(match.Groups[3].Value, matchingOptions);
                    else if (logicalOp.Equals("and"))
                        return MatchOptions(match.Groups[1].Value, matchingOptions) && MatchOption(match.Groups[3].Value, matchingOptions);
                    else
                        throw new Exception(@"Unable to parse option expression (unable to determine logical operator): """ + OptionExpression + @"""");
                }
                else
                {
                    return MatchOption(OptionExpression, matchingOptions);
                }
            }
        }

        private static bool MatchOption(string OptionExpression, ArrayList matchingOptions)
        {
            // A leading "!" means the option must be absent. TrimStart removes every leading "!",
            // so "!!010" behaves like "!010".
            if (OptionExpression.StartsWith("!"))
                return !matchingOptions.Contains(OptionExpression.TrimStart('!'));
            else
                return matchingOptions.Contains(OptionExpression);
        }

        /// <summary>
        /// Returns the index of the '(' that balances the final ')'. For "(a),(b)" that is 4. When
        /// the parentheses never balance it returns 0, which the caller treats as one fully wrapped
        /// expression.
        /// </summary>
        private static int FindContainingParen(string Expression)
        {
            var NumUnmatchedClose = 0;

            if (Expression[Expression.Length - 1] != ')')
                throw new Exception(@"FindContainigParen call with string that does not have starting paren: """ + Expression + @"""");

            //loop back through the string counting parens
            //when we have enough opens to exactly balance the closes, that is the opening paren
            for (int x = Expression.Length - 1; x >= 0; x--)
            {
                if (Expression[x] == '(')
                    NumUnmatchedClose--;
                else if (Expression[x] == ')')
                    NumUnmatchedClose++;

                if (NumUnmatchedClose == 0)
                    return x;
            }

            //catch all
            return 0;
        }
    }
}

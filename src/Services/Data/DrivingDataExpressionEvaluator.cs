using System;
using System.Collections;
using System.Text.RegularExpressions;
using Agilent.TMDeveloper.ComponentModel;
using Agilent.TMFramework.ComponentModel.Utility;

namespace Agilent.TMAdapters.Services.Data
{
    /// <summary>
    /// The base of the compiled driving data table filters (see StandardDrivingDataAdapter.MakeExpressions):
    /// what a filter can call about the unit under test besides its globals (UUT, Requestor, child components).
    /// </summary>
    public abstract class DrivingDataExpressionEvaluator : ExpressionEvaluator
    {
        /// <summary>
        /// True when the whole model of the unit under test matches the regular expression (case-insensitive);
        /// with no unit under test the model is empty.
        /// </summary>
        protected bool IsModel(string pattern)
        {
            AssetDescriptor uut = UnitUnderTest;
            string model = uut == null || uut.Model == null ? string.Empty : uut.Model;
            // The pattern is wrapped as ^(?:pattern)$, so it must match the whole model and an
            // alternation stays inside the anchors. For example, "ab|cd" matches "AB" or "cd" but
            // not "abc".
            return Regex.IsMatch(model, "^(?:" + pattern + ")$", RegexOptions.IgnoreCase);
        }

        /// <summary>
        /// True when the model and options of the unit under test match a 'Model = ... Options = ...' filter
        /// (see <see cref="ModelOptionMatcher"/>); false with no unit under test.
        /// </summary>
        protected bool MatchModelInfo(string modelOptionExpression)
        {
            AssetDescriptor uut = UnitUnderTest;
            if (uut == null) return false;
            // A null model is passed as empty. The options are copied into a new ArrayList, so the
            // matcher works on its own list.
            return ModelOptionMatcher.MatchModelInfo(modelOptionExpression, uut.Model ?? string.Empty, new ArrayList(uut.Options));
        }

        /// <summary>
        /// The unit under test of the test environment of the evaluation's requestor (else of the expression's owner).
        /// </summary>
        private AssetDescriptor UnitUnderTest
        {
            get
            {
                // The requestor of the evaluation takes precedence. The owner is used only when
                // there is no requestor.
                ITestEnvironmentService environment = TmDefaultServiceProvider.GetService(
                    EvaluationRequestor ?? Owner, typeof(ITestEnvironmentService)) as ITestEnvironmentService;
                return environment == null ? null : environment.UnitUnderTest as AssetDescriptor;
            }
        }
    }
}

using System;
using System.Text.RegularExpressions;
using System.Collections;
using System.ComponentModel.Design;
using System.Runtime.Serialization.Formatters.Soap;

using Agilent.TMDeveloper.ComponentModel;
using Agilent.TMDeveloper.ComponentModel.Exceptions;

namespace Agilent.TMAdapters.Services.Station
{
	/// <summary>
	/// Summary description for ModelOptionFilter.
	/// </summary>
	public class ModelOptionFilter
	{
		#region Fields
		private readonly IServiceProvider m_serviceProvider;
		private IAssetDescriptorService m_assetDescriptorService;
		private IAssetInformationService m_assetInformationService;
		private IDriverSessionService m_equipmentService;
		private ITestEnvironmentService m_testEnvironmentService;
	    #endregion
		#region Construction
		/// <summary>
		/// Initializes a new instance of the <see cref="ModelOptionFilter"/> class. 
		/// </summary>
		/// <param name="serviceProvider">The service provider.</param>
		public ModelOptionFilter(IServiceProvider serviceProvider)
		{
			m_serviceProvider = serviceProvider;
		}
        /// <summary>
		/// Initializes a new instance of the <see cref="ModelOptionFilter"/> class.
		/// </summary>
		public ModelOptionFilter()
		{

		}
		#endregion
		#region	Properties
        /// <summary>
        /// Gets the asset information service.
        /// </summary>
        /// <value>The asset information service.</value>
		private IAssetInformationService AssetInformationService
		{
			get
			{
                // Services resolve lazily: first from the given provider, then from
                // TmDefaultServiceProvider. A non-null result is cached; a null one is looked up
                // again on the next access. With the parameterless constructor only the default
                // provider is asked.
                if ((m_assetInformationService == null) && (m_serviceProvider != null))
                    m_assetInformationService = (IAssetInformationService)m_serviceProvider.GetService(typeof(IAssetInformationService));
                if (m_assetInformationService == null)
                    m_assetInformationService = (IAssetInformationService)Agilent.TMFramework.ComponentModel.Utility.TmDefaultServiceProvider.GetService(typeof(IAssetInformationService));
                return m_assetInformationService;
 			}
		}
        /// <summary>
        /// Gets the asset descriptor service.
        /// </summary>
        /// <value>The asset descriptor service.</value>
        private IAssetDescriptorService AssetDescriptorService
		{
			get
			{
                if ((m_assetDescriptorService == null) && (m_serviceProvider != null))
                    m_assetDescriptorService = (IAssetDescriptorService)m_serviceProvider.GetService(typeof(IAssetDescriptorService));
                if (m_assetDescriptorService == null)
                    m_assetDescriptorService = (IAssetDescriptorService)Agilent.TMFramework.ComponentModel.Utility.TmDefaultServiceProvider.GetService(typeof(IAssetDescriptorService));
                return m_assetDescriptorService;
			}
		}
        /// <summary>
        /// Gets the equipment service.
        /// </summary>
        /// <value>The equipment service.</value>
		private IDriverSessionService EquipmentService
		{
			get
			{
                if ((m_equipmentService == null) && (m_serviceProvider != null))
                    m_equipmentService = (IDriverSessionService)m_serviceProvider.GetService(typeof(IDriverSessionService));
                if (m_equipmentService == null)
                    m_equipmentService = (IDriverSessionService)Agilent.TMFramework.ComponentModel.Utility.TmDefaultServiceProvider.GetService(typeof(IDriverSessionService));
                return m_equipmentService;
			}
		}
        /// <summary>
        /// Gets the test environment service.
        /// </summary>
        /// <value>The test environment service.</value>
		private ITestEnvironmentService TestEnvironmentService
		{
			get
			{
                if ((m_testEnvironmentService == null) && (m_serviceProvider != null))
                    m_testEnvironmentService = (ITestEnvironmentService)m_serviceProvider.GetService(typeof(ITestEnvironmentService));
                if (m_testEnvironmentService == null)
                    m_testEnvironmentService = (ITestEnvironmentService)Agilent.TMFramework.ComponentModel.Utility.TmDefaultServiceProvider.GetService(typeof(ITestEnvironmentService));
                return m_testEnvironmentService;
			}
		}
        #endregion

		#region	Methods
        /// <summary>
        /// Matches the equipment.
        /// </summary>
        /// <param name="multiEquipmentExpression">The multi equipment expression.</param>
        /// <param name="error">if set to <c>true</c> [error].</param>
        /// <param name="errorString">The error string.</param>
        /// <returns></returns>
		public bool MatchEquipment(string multiEquipmentExpression, out bool error, out string errorString)
		{
			// The expression must be non-empty: its last character is read before any check, so an
			// empty string throws IndexOutOfRangeException.
			error = false;
			errorString = string.Empty;
               			
			//Handle the Single Option Expression with anchoring parens
			if (multiEquipmentExpression[multiEquipmentExpression.Length - 1] == ')')
			{
				
				// find the Index of the paren containing the ending paren.
				int ContainingParenIndex = FindContainingParen(multiEquipmentExpression);
				// FindContainingParen gives the index of the '(' that balances the final ')'.
				// Non-zero means text precedes that group: "Model=a or (Model=b)" gives 11, and
				// the left part "Model=a or " and the group contents are evaluated separately.
				// Zero means the group spans the whole expression or no balancing '(' was found;
				// the wrapper regex below tells the two apart.
				if (ContainingParenIndex != 0)
				{
					// there is a containing paren that does not start at 0. Process the first half
					//  left expression, and the right expression separately.  The separation will be using
					// .. spaces for readability.
					// Simply put the separator can be
					//	"expression, or expression" --1. after trailing of expression
					//  "expression or expression" -----2. expression followed by or
					//	"expression and expressions" ---3. expression follower by and

					Match LeftExpressionList = System.Text.RegularExpressions.Regex.Match(multiEquipmentExpression.Substring(0, ContainingParenIndex)
						,"^(.*[^ ]) *((?<=(?: |\\)))(?:and|or)|,) *$", RegexOptions.IgnoreCase);
					// Group 2 is the operator ending the left part: "," or "or"/"and" after a
					// space or ')'. If the left part ends in none of these, the match fails, K is
					// empty and the error branch runs.
					string K = LeftExpressionList.Groups[2].Value.ToLower().Replace(" ", "");
					if ((K.Equals(",")||(K.Equals("or"))))
					{
						// && binds tighter than ||, so the right group is evaluated only when the
						// left part is false without error. The substring drops both parens: for
						// "Model=a or (Model=b)" it is Substring(12, 20 - 11 - 2 = 7), which gives
						// "Model=b".
						return (this.MatchEquipment(LeftExpressionList.Groups[1].Value, out error, out errorString) || !error &&
							//And reeval the right part of the expression.
							this.MatchEquipment( multiEquipmentExpression.Substring(ContainingParenIndex + 1,
							multiEquipmentExpression.Length - ContainingParenIndex - 2), out error, out errorString));
					}
					else if (K.Equals("and"))
					{
						// && short-circuits: a false left part skips the right group, so error and
						// errorString then come from the left part alone.
						return (this.MatchEquipment(LeftExpressionList.Groups[1].Value, out error, out errorString) &&
							this.MatchEquipment( multiEquipmentExpression.Substring(ContainingParenIndex + 1,
							multiEquipmentExpression.Length - ContainingParenIndex - 2), out error, out errorString));
					}
					else
					{
						error = true;
						errorString = string.Format("Unable to parse the equipment expression {0} for pattern " + 
							"'expression and|or expression. Unable to determine logical operator",
							multiEquipmentExpression);
						return false;
					}

				}
				else // the expression is in the form "( expressions [,|or|and] expression ) or ( expression)
				{  // that is the whole expression is enclosed with a paren
					// Strips the outer parens and the spaces just inside them; fails when the
					// expression does not start with '(', as with an unbalanced ')' at the end.
					Match EndingParenExpr = System.Text.RegularExpressions.Regex.Match(multiEquipmentExpression
						, "^\\( *(.*?) *\\)$", RegexOptions.IgnoreCase);
					if (EndingParenExpr.Success)
					{
						return this.MatchEquipment(
							multiEquipmentExpression.Substring(EndingParenExpr.Groups[1].Index,
							EndingParenExpr.Groups[1].Length), out error, out errorString);
					}
					else
					{
						error = true;
						errorString = string.Format("The equipment expression {0} contains an ending paren but does " +
							"not match '(filter expression for one equipment)'", multiEquipmentExpression);
						return false;
					}

				}
			}
			else // There is no ending paren, handle the single equipment expression. 
			{
				// Without a closing paren at the end, the whole text is one equipment filter with
				// no and/or splitting.
				return this.MatchSingleEquipment(multiEquipmentExpression, out error, out errorString);
			}
		}
        /// <summary>
        /// Finds the containing paren.
        /// </summary>
        /// <param name="Expression">The expression.</param>
        /// <returns></returns>
		private static int FindContainingParen(string Expression)
		{
			// Scans right to left, counting ')' as +1 and '(' as -1; the first position where the
			// count returns to zero is the '(' matching the final ')'. For "ab(c)" the count is 1
			// at index 4 and 0 at index 2, so the result is 2.
			int BalanceCounter = 0;

			// Callers check the final ')' first; an empty string throws IndexOutOfRangeException
			// here rather than ArgumentException.
			if (Expression[Expression.Length - 1] != ')')
				throw new ArgumentException("Invalid argument for, FindContainigParen. " + 
					"The argument string does not have ending paren:  " + '"' + Expression + '"');
			for (int i = Expression.Length - 1; i >=0; i--)
			{
				if (Expression[i] == '(') BalanceCounter--;
				else if (Expression[i] == ')') BalanceCounter++;
				if (BalanceCounter == 0)
				{
					return i;
				}
			}
			// Reached when no balancing '(' exists, giving the same value as a match at index 0.
			return 0; 
		}
        /// <summary>
        /// Matches the single equipment.
        /// </summary>
        /// <param name="equipmentExpression">The equipment expression.</param>
        /// <param name="error">if set to <c>true</c> [error].</param>
        /// <param name="errorString">The error string.</param>
        /// <returns></returns>
		public bool MatchSingleEquipment(string equipmentExpression, out bool error, out string errorString)
		{
			error = false;
			errorString = string.Empty;

			//1. Check the Name = <EquipmentName or asterisks> [,]  Model.*> [,] Presence = <present|not present|(present|not present)>
			Match EqulipmentExpressionWithPressence = Regex.Match(equipmentExpression, 
				"^Name *= *?(?<name>[a-zA-Z0-9\\*\\?]+)?[, ]*(?<modeloption>Model.+?)[, ]*Presence? *= *(?:(?<presence>.+)) *$",
				RegexOptions.IgnoreCase);
			// The order of the four checks matters. Each form with Presence comes before the one
			// without, because "Model.+" would otherwise take "Presence = ..." into the
			// model-option text. Name forms look the equipment up by name; Model-only forms use
			// the unit under test. The keyword may be written "Presenc" or "Presence".
			if (EqulipmentExpressionWithPressence.Success)
			{
				// The name may hold '*' and '?' as typed; it is passed unchanged to
				// GetAssetDescriptor.
				string equipmentName = EqulipmentExpressionWithPressence.Groups["name"].Value;
				AssetDescriptor ad = this.AssetDescriptorService.GetAssetDescriptor(this,equipmentName, typeof(AssetDescriptor), true)
					as AssetDescriptor;
				ManufacturerInformation mi = ad.ManufacturerInformation;
				string equipmemtModel = mi.Model;
				ArrayList equipmentOptions = new ArrayList(mi.Options.ToArray());
				string modelAndOption = EqulipmentExpressionWithPressence.Groups["modeloption"].Value.ToLower();
				// "not present", in any case or spacing, inverts the model-option result; any
				// other presence text keeps it. A true match with "Not Present" returns false.
				return MatchModelInfo(modelAndOption, equipmemtModel, equipmentOptions
					, out error, out errorString ) != EqulipmentExpressionWithPressence.Groups["presence"].Value.ToLower().Replace(" ", "").Equals("notpresent");
			}
			
			//2. Check the Name = <EquipmentName or *>, Model.+ without presence
			Match EqulipmentExpressionWithoutPressence = Regex.Match(equipmentExpression, 
				"^Name *= *?(?<name>[a-zA-Z0-9\\*\\?]+)?[, ]*(?<modeloption>Model.+) *$" , RegexOptions.IgnoreCase);
			if (EqulipmentExpressionWithoutPressence.Success)
			{
				string equipmentName = EqulipmentExpressionWithoutPressence.Groups["name"].Value;
				AssetDescriptor ad = this.AssetDescriptorService.GetAssetDescriptor(this, equipmentName, typeof(AssetDescriptor), true)
					as AssetDescriptor;
				ManufacturerInformation mi = ad.ManufacturerInformation;
				string equipmemtModel = mi.Model;
				ArrayList equipmentOptions = new ArrayList(mi.Options.ToArray());
				string modelAndOption = EqulipmentExpressionWithoutPressence.Groups["modeloption"].Value.ToLower();
				return MatchModelInfo(modelAndOption, equipmemtModel, equipmentOptions
					, out error, out errorString );
			}
			
			//3 Check the Unit Under Test with presence
			Match UUTWithPressence = Regex.Match(equipmentExpression, 
				"^(?<modeloption>Model.+?)[, ]*Presence? *= *(?:(?<presence>.+)) *$", RegexOptions.IgnoreCase);
			if (UUTWithPressence.Success)
			{
				// Forms without Name test the unit under test from TestEnvironmentService.
				AssetDescriptor ad = TestEnvironmentService.UnitUnderTest as AssetDescriptor;
				if (ad == null)
				{
					error = true;
					errorString = string.Format("The UnitUnderTest in TestEnvironmentService is null. " +
						"It should be set to evaluate the filter expression {0}.", equipmentExpression);
					// A missing unit under test throws AssetResourceAcquisitionException instead
					// of returning false.
					throw new AssetResourceAcquisitionException(errorString);
				}
				
				ManufacturerInformation mi = ad.ManufacturerInformation;
				string equipmemtModel = mi.Model;
				ArrayList equipmentOptions = new ArrayList(mi.Options.ToArray());
				string modelAndOption = UUTWithPressence.Groups["modeloption"].Value.ToLower();
				return MatchModelInfo(modelAndOption, equipmemtModel, equipmentOptions
					, out error, out errorString ) != UUTWithPressence.Groups["presence"].Value.ToLower().Replace(" ", "").Equals("notpresent");
			}
		
			//4 Check the Unit Under Test only without the presence
			Match UUTWithoutPressence = Regex.Match(equipmentExpression
				,"^(?<modeloption>Model.+) *$", RegexOptions.IgnoreCase);
			if (UUTWithoutPressence.Success)
			{
				AssetDescriptor ad = TestEnvironmentService.UnitUnderTest as AssetDescriptor;
				if (ad == null)
				{
					error = true;
					errorString = string.Format("The UnitUnderTest in TestEnvironmentService is null. " +
						"It should be set to evaluate the filter expression {0}.", equipmentExpression);
					throw new AssetResourceAcquisitionException(errorString);
				}
				ManufacturerInformation mi = ad.ManufacturerInformation;
				string equipmemtModel = mi.Model;
				ArrayList equipmentOptions = new ArrayList(mi.Options.ToArray());
				string modelAndOption = UUTWithoutPressence.Groups["modeloption"].Value.ToLower();
				return MatchModelInfo(modelAndOption, equipmemtModel, equipmentOptions
					, out error, out errorString );
			}


			// error and return false
			error = true;
			// Reached when none of the four forms match.
			errorString = string.Format("The equipment expression {0} did not match the pattern " + 
				"'Name = <equipName> Model = <model> Option = <option> Presence = <presence>'. Note the " +
				"separation between Keywords can be a ',' too and the keywords are not case sensitive.", 
				equipmentExpression);
			return false;
		}
		/// <summary>
		/// Matches the model info.
		/// </summary>
		/// <param name="ModelOptionExpr">The model option expr.</param>
		/// <param name="Model">The model.</param>
		/// <param name="Options">The options.</param>
		/// <param name="error">if set to <c>true</c> [error].</param>
		/// <param name="errorString">The error string.</param>
		/// <returns></returns>
		public static bool MatchModelInfo(string ModelOptionExpr, string Model, ArrayList Options
			, out bool error, out string errorString )
		{
			error = false;
			errorString = string.Empty;
			// The model, the expression and the options are all lowercased, so the exact Contains
			// comparisons in MatchOptions ignore case.
			string LowerModelOptionExpr = ModelOptionExpr.ToLower();
			string CurrentModel = Model.ToLower();
			ArrayList CurrentOptions = new ArrayList();  
			for (int i = 0; i < Options.Count; i++)
			{
				// Every option must be a non-null string; anything else throws on the cast or on
				// ToLower.
				CurrentOptions.Add(((string)Options[i]).ToLower());
			}
			Match ModelAndOption = Regex.Match(LowerModelOptionExpr, 
				"^model *= *?(?<model>[a-z0-9\\*\\?]+)?[, ]*options? *= *(?:(?<option>.+)|(?<option>all options)) *$",
				RegexOptions.IgnoreCase);
			if (ModelAndOption.Success)
			{
				string SpecifiedModel = ModelAndOption.Groups["model"].Value.ToLower();
				string SpecifiedOption = ModelAndOption.Groups["option"].Value;
				// The typed model becomes an anchored regex: '*' matches any run, and '?' and 'x'
				// match any single character. Because the text is lowercased first, 'X' is a
				// wildcard too; "34x1*" becomes "^34.1.*$". The model group allows only letters,
				// digits, '*' and '?', so no other regex metacharacter reaches the pattern.
				SpecifiedModel = "^" + SpecifiedModel.Replace("*", ".*").Replace("?", ".").Replace("x", ".") + "$";
				if (Regex.Match(CurrentModel, SpecifiedModel, RegexOptions.IgnoreCase).Success)
				{
					// "all options", in any case or spacing, accepts the equipment whatever
					// options it has.
					if (SpecifiedOption.ToLower().Replace(" ", "").Equals("alloptions"))
					{
						return true;
					}
					else
					{
						// The option text comes from the lowercased expression, matching the
						// lowercased option list.
						return ModelOptionFilter.MatchOptions(
							SpecifiedOption, CurrentOptions, out error, out errorString);
					}
				}
			}
			else
			{
				// This form has no Option keyword: the model alone decides and any options are
				// accepted.
				ModelAndOption = Regex.Match(LowerModelOptionExpr, 
					"^model *= *?(?<model>[a-z0-9\\*\\?]+)?$", RegexOptions.IgnoreCase);
				if (ModelAndOption.Success)
				{
					string SpecifiedModel = ModelAndOption.Groups["model"].Value.ToLower();
					string SpecifiedOption = "all options";
					SpecifiedModel = "^" + SpecifiedModel.Replace("*", ".*").Replace("?", ".").Replace("x", ".") + "$";
					if (Regex.Match(CurrentModel, SpecifiedModel, RegexOptions.IgnoreCase).Success)
					{
						if (SpecifiedOption.ToLower().Replace(" ", "").Equals("alloptions"))
						{
							return true;
						}
						else
						{
							return ModelOptionFilter.MatchOptions(
								SpecifiedOption, CurrentOptions, out error, out errorString);
						}
					}
				}
				else
				{
					error = true;
					errorString = string.Format("The model-option expression {0} did not match '" + 
						"Model = <model> Option = <option>'. . Note the separation between Keywords can " + 
						"be a ',' too and the keywords are not case sensitive.", ModelOptionExpr);
				}
			}
			// Reached on a model mismatch, which is not an error, and on an unparsable expression,
			// where error is set.
			return false;
		}
		/// <summary>
		/// Matches the options.
		/// </summary>
		/// <param name="OptionExpression">The option expression.</param>
		/// <param name="matchingOptions">The matching options.</param>
		/// <param name="error">if set to <c>true</c> [error].</param>
		/// <param name="errorString">The error string.</param>
		/// <returns></returns>
		public static bool MatchOptions(string OptionExpression, ArrayList matchingOptions, out bool error, out string errorString)
		{
			// Same grammar as MatchEquipment: the expression must be non-empty, a trailing paren
			// group is split off or unwrapped, and the rest is split at its last operator.
			error = false;
			errorString = string.Empty;
		    //Handle the Single Option Expression with anchoring parens
			if (OptionExpression[OptionExpression.Length - 1] == ')')
			{
				
				// find the Index of the paren containing the ending paren.
				int ContainingParenIndex = FindContainingParen(OptionExpression);
				if (ContainingParenIndex != 0)
				{
					// there is a containing paren that does not start at 0. Process the first half
					//  left expression, and the right expression separately.  The separation will be using
					// .. spaces for readability.
					// Simply put the separator can be
					//	"expression, or expression" --1. after trailing of expression
					//  "expression or expression" -----2. expression followed by or
					//	"expression and expressions" ---3. expression follower by and

					Match LeftExpressionList = System.Text.RegularExpressions.Regex.Match(OptionExpression.Substring(0, ContainingParenIndex)
						,"^(.*[^ ]) *((?<=(?: |\\)))(?:and|or)|,) *$", RegexOptions.IgnoreCase);
					string K = LeftExpressionList.Groups[2].Value.ToLower().Replace(" ", "");
					if ((K.Equals(",")||(K.Equals("or"))))
					{
						// As in MatchEquipment, the right group runs only when the left part is
						// false without error.
						return (MatchOptions(LeftExpressionList.Groups[1].Value, matchingOptions, out error, out errorString) || !error &&
							//And reeval the right part of the expression.
							MatchOptions( OptionExpression.Substring(ContainingParenIndex + 1,
							OptionExpression.Length - ContainingParenIndex - 2), matchingOptions, out error, out errorString));
					}
					else if (K.Equals("and"))
					{
						return (MatchOptions(LeftExpressionList.Groups[1].Value, matchingOptions, out error, out errorString) &&
							MatchOptions( OptionExpression.Substring(ContainingParenIndex + 1,
							OptionExpression.Length - ContainingParenIndex - 2), matchingOptions, out error, out errorString));
					}
					else
					{
                        error = true;
						errorString = string.Format("Unable to parse the option expression {0} for pattern " + 
							"'expression and|or expression. Unable to determine logical operator", OptionExpression);
						return false;
					}

				}
				else // the expression is in the form "( expressions [,|or|and] expression ) or ( expression)
				{  // that is the whole expression is enclosed with a paren
					Match EndingParenExpr = System.Text.RegularExpressions.Regex.Match(OptionExpression
						, "^\\( *(.*?) *\\)$", RegexOptions.IgnoreCase);
					if (EndingParenExpr.Success)
					{
						return MatchOptions(
							OptionExpression.Substring(EndingParenExpr.Groups[1].Index,
							EndingParenExpr.Groups[1].Length), matchingOptions, out error, out errorString);
					}
					else
					{
						error = true;
						errorString = string.Format("The options expression {0} contains an ending paren but does " +
							"not match '(filter expression for one equipment)'", OptionExpression);
						return false;
					}

				}
			}
						
			// Splits off the last option name (letters and digits only) and its operator. The left
			// part is evaluated recursively, so operators group from the left with no precedence:
			// "a or b and c" is (a or b) and c.
			Match SingleOption = System.Text.RegularExpressions.Regex.Match(OptionExpression
				, "^(.*[^ ]) *((?<=(?: |\\)))(?:and|or)|,) *([a-z0-9]+)$", RegexOptions.IgnoreCase);
			if (SingleOption.Success)
			{
				string K = SingleOption.Groups[2].Value.ToLower().Replace(" ", "");
				if (K.Equals(",")||(K.Equals("or")))
				{
					return (MatchOptions(SingleOption.Groups[1].Value, matchingOptions, out error, out errorString) ||
						matchingOptions.Contains(SingleOption.Groups[3].Value));
				}
				else if (K.Equals("and"))
				{
					return (MatchOptions(SingleOption.Groups[1].Value, matchingOptions, out error, out errorString) &&
						matchingOptions.Contains(SingleOption.Groups[3].Value));
				}
				else
				{
					error = true;
					errorString = string.Format("Unable to parse the option expression {0} for pattern " + 
						"'expression and|or expression. Unable to determine logical operator", OptionExpression);
				    return false;
				}
			}
			// A single name is compared whole and exactly against the list. Text with other
			// characters, such as "opt-1", is not split; it just fails to match, without error.
			return matchingOptions.Contains(OptionExpression);
		}
        #endregion
	}
}

using System;

using Agilent.TMDeveloper.ComponentModel;
using Agilent.TMDeveloper.ComponentModel.Exceptions;

namespace Agilent.TMAdapters.Services.Station
{
	/// <summary>
	/// Base of the compiled connection filters. Besides the globals (Requestor, the requestor's
	/// children and the assets), a filter can match equipment by model and options.
	/// </summary>
	public abstract class ConnectionExpressionEvaluator : ExpressionEvaluator
	{
		/// <summary>
		/// Matches the equipment expression (e.g. "Name=Source Model=E44*" or "Model=N5* Options=001")
		/// with the <see cref="ModelOptionFilter"/> of the filter provider evaluating the filter.
		/// </summary>
		/// <param name="equipmentExpression">The equipment expression</param>
		/// <returns>True if the equipment matches</returns>
		public bool MatchEquipment(string equipmentExpression)
		{
			bool error;
			string errorString;
			// EvaluationRequestor is passed through an "as" cast, so a requestor that is not an
			// IServiceProvider reaches the filter as null.
			bool result = new ModelOptionFilter(EvaluationRequestor as IServiceProvider)
				.MatchEquipment(equipmentExpression, out error, out errorString);
			// An expression error becomes a ConnectionException. Callers therefore handle a bad
			// equipment expression like any other filter error.
			if (error)
			{
				throw new ConnectionException(errorString);
			}
			return result;
		}
	}
}

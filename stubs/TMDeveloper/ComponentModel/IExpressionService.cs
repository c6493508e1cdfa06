// Stand-in for the test executive's framework (not the maker's code): the service that compiles filter expressions.
using System;
using System.Collections;
using System.Collections.Generic;

namespace Agilent.TMDeveloper.ComponentModel
{
    public interface IExpressionService
    {
        /// <summary>Compiles an expression into a class derived from evaluatorType (an ExpressionEvaluator), with each global as a member of its name.</summary>
        IExpressionEvaluator CreateExpressionEvaluator(object owner, string expression, CodeLanguage language,
            Hashtable globals, Type evaluatorType);

        /// <summary>Compiles each expression of the dictionary, as the single form does; the result has the same keys.</summary>
        IDictionary<string, IExpressionEvaluator> CreateExpressionEvaluator(object owner, IDictionary<string, string> expressions,
            CodeLanguage language, Hashtable globals, Type evaluatorType);
    }
}

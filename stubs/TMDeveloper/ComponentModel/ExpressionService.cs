// Stand-in for the test executive's framework (not the maker's code): compiles C# filter expressions with CSharpCodeProvider into classes derived from the given evaluator type.
using System;
using System.CodeDom.Compiler;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using System.Text;
using Microsoft.CSharp;

namespace Agilent.TMDeveloper.ComponentModel
{
    public class ExpressionService : IExpressionService
    {
        private static readonly Dictionary<string, Type> s_compiled = new Dictionary<string, Type>();
        private static int s_count;

        public IExpressionEvaluator CreateExpressionEvaluator(object owner, string expression, CodeLanguage language,
            Hashtable globals, Type evaluatorType)
        {
            Dictionary<string, string> expressions = new Dictionary<string, string>();
            expressions.Add(string.Empty, expression);
            return CreateExpressionEvaluator(owner, expressions, language, globals, evaluatorType)[string.Empty];
        }

        public IDictionary<string, IExpressionEvaluator> CreateExpressionEvaluator(object owner, IDictionary<string, string> expressions,
            CodeLanguage language, Hashtable globals, Type evaluatorType)
        {
            if (!typeof(ExpressionEvaluator).IsAssignableFrom(evaluatorType))
                throw new ArgumentException(evaluatorType + " is not an " + typeof(ExpressionEvaluator).FullName, "evaluatorType");
            globals = globals ?? new Hashtable();

            // One member per global, typed by the global's value (a ResourceTypeKind stands for its Type).
            SortedDictionary<string, Type> members = new SortedDictionary<string, Type>(StringComparer.Ordinal);
            foreach (DictionaryEntry global in globals)
            {
                string name = global.Key as string;
                if (name != null && CodeGenerator.IsValidLanguageIndependentIdentifier(name))
                    members[name] = GlobalType(global.Value);
            }

            Dictionary<string, Type> types = new Dictionary<string, Type>();
            List<string> toCompile = new List<string>();
            lock (s_compiled)
            {
                foreach (KeyValuePair<string, string> pair in expressions)
                {
                    Type type;
                    if (s_compiled.TryGetValue(CacheKey(pair.Value, members, evaluatorType), out type))
                        types[pair.Key] = type;
                    else
                        toCompile.Add(pair.Key);
                }
                if (toCompile.Count > 0)
                    Compile(expressions, toCompile, members, evaluatorType, types);
            }

            Dictionary<string, IExpressionEvaluator> result = new Dictionary<string, IExpressionEvaluator>();
            foreach (KeyValuePair<string, string> pair in expressions)
            {
                ExpressionEvaluator evaluator = (ExpressionEvaluator)Activator.CreateInstance(types[pair.Key]);
                evaluator.Initialize(owner, globals);
                result.Add(pair.Key, evaluator);
            }
            return result;
        }

        private static void Compile(IDictionary<string, string> expressions, List<string> keys,
            SortedDictionary<string, Type> members, Type evaluatorType, Dictionary<string, Type> types)
        {
            StringBuilder code = new StringBuilder("namespace TmExpressions {\n");
            Dictionary<string, string> classNames = new Dictionary<string, string>();
            HashSet<Assembly> assemblies = new HashSet<Assembly>();
            AddAssembly(assemblies, typeof(ExpressionEvaluator));
            AddAssembly(assemblies, evaluatorType);
            foreach (Type memberType in members.Values)
                AddAssembly(assemblies, memberType);

            foreach (string key in keys)
            {
                string className = "Expression" + (++s_count);
                classNames[key] = className;
                code.Append("public sealed class ").Append(className).Append(" : global::")
                    .Append(TypeName(evaluatorType)).Append(" {\n");
                foreach (KeyValuePair<string, Type> member in members)
                {
                    string typeName = "global::" + TypeName(member.Value);
                    code.Append("public ").Append(typeName).Append(" @").Append(member.Key)
                        .Append(" { get { return (").Append(typeName).Append(")GetGlobal(\"").Append(member.Key).Append("\"); } }\n");
                }
                code.Append("protected override bool EvaluateExpression() { return (")
                    .Append(expressions[key]).Append("\n); }\n}\n");
            }
            code.Append("}\n");

            CompilerParameters parameters = new CompilerParameters();
            parameters.GenerateInMemory = true;
            parameters.GenerateExecutable = false;
            foreach (Assembly assembly in assemblies)
                parameters.ReferencedAssemblies.Add(assembly.Location);

            CompilerResults results;
            using (CSharpCodeProvider provider = new CSharpCodeProvider())
                results = provider.CompileAssemblyFromSource(parameters, code.ToString());
            if (results.Errors.HasErrors)
            {
                StringBuilder message = new StringBuilder("The expression could not be compiled:");
                foreach (CompilerError error in results.Errors)
                {
                    if (!error.IsWarning)
                        message.Append(' ').Append(error.ErrorText);
                }
                throw new ArgumentException(message.ToString());
            }

            foreach (string key in keys)
            {
                Type type = results.CompiledAssembly.GetType("TmExpressions." + classNames[key], true);
                s_compiled[CacheKey(expressions[key], members, evaluatorType)] = type;
                types[key] = type;
            }
        }

        private static Type GlobalType(object value)
        {
            ResourceTypeKind resource = value as ResourceTypeKind;
            Type type = resource != null ? resource.Type : value == null ? typeof(object) : value.GetType();
            while (!type.IsVisible || type.IsGenericType)
                type = type.BaseType ?? typeof(object);
            return type;
        }

        private static string TypeName(Type type)
        {
            return type.FullName.Replace('+', '.');
        }

        private static void AddAssembly(HashSet<Assembly> assemblies, Type type)
        {
            for (Type t = type; t != null; t = t.BaseType)
            {
                if (!assemblies.Add(t.Assembly) || string.IsNullOrEmpty(t.Assembly.Location))
                    continue;
                foreach (AssemblyName reference in t.Assembly.GetReferencedAssemblies())
                {
                    try
                    {
                        Assembly referenced = Assembly.Load(reference);
                        if (!string.IsNullOrEmpty(referenced.Location))
                            assemblies.Add(referenced);
                    }
                    catch (Exception)
                    {
                        // A reference that can't be loaded can't be used by the expression either.
                    }
                }
            }
            assemblies.RemoveWhere(a => a.IsDynamic || string.IsNullOrEmpty(a.Location) || a == typeof(object).Assembly);
        }

        private static string CacheKey(string expression, SortedDictionary<string, Type> members, Type evaluatorType)
        {
            StringBuilder key = new StringBuilder(evaluatorType.AssemblyQualifiedName).Append('\n').Append(expression);
            foreach (KeyValuePair<string, Type> member in members)
                key.Append('\n').Append(member.Key).Append(':').Append(member.Value.AssemblyQualifiedName);
            return key.ToString();
        }
    }
}

// Stand-in for the test executive's framework (not the maker's code): the base of compiled filter expressions; evaluator types handed to the expression service derive from it.
using System;
using System.Collections;
using Agilent.TMFramework.ComponentModel.Utility;

namespace Agilent.TMDeveloper.ComponentModel
{
    public abstract class ExpressionEvaluator : IExpressionEvaluator
    {
        private object m_owner;
        private Hashtable m_globals = new Hashtable();
        private object m_evaluationRequestor;

        /// <summary>The object that asked for the expression.</summary>
        protected object Owner
        {
            get { return m_owner; }
        }

        /// <summary>The requestor of the running evaluation (the argument of Evaluate).</summary>
        protected object EvaluationRequestor
        {
            get { return m_evaluationRequestor; }
        }

        internal void Initialize(object owner, Hashtable globals)
        {
            m_owner = owner;
            m_globals = globals ?? new Hashtable();
        }

        public bool Evaluate(object requestor)
        {
            m_evaluationRequestor = requestor;
            return EvaluateExpression();
        }

        /// <summary>The compiled expression.</summary>
        protected abstract bool EvaluateExpression();

        /// <summary>The value of a global; a ResourceTypeKind of kind ASSET is the asset of that name, asked of the requestor's asset descriptor service.</summary>
        protected object GetGlobal(string name)
        {
            object value = m_globals[name];
            ResourceTypeKind resource = value as ResourceTypeKind;
            if (resource == null)
                return value;
            if (resource.Kind != ResourceKind.ASSET)
                throw new NotSupportedException("Globals of kind " + resource.Kind + " are not supported");
            object requestor = m_evaluationRequestor ?? m_owner;
            IAssetDescriptorService service =
                (IAssetDescriptorService)TmDefaultServiceProvider.GetService(requestor, typeof(IAssetDescriptorService));
            if (service == null)
                throw new InvalidOperationException("No asset descriptor service for the global " + name);
            return service.GetAssetDescriptor(requestor, name, resource.Type, true);
        }
    }
}

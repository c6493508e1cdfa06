#region Using Directives

using System;
using System.IO;
using System.Reflection;
using System.Collections;
using System.Collections.Generic;
using System.ComponentModel;
using System.ComponentModel.Design;
using System.ComponentModel.Design.Serialization;
using System.Diagnostics.CodeAnalysis;
using System.Drawing.Design;
using System.Globalization;
using System.Resources;
using System.Text;
using System.Windows.Forms;
using System.Windows.Forms.Design;
using System.Xml;
using System.Xml.Schema;
using Agilent.TMDeveloper.ComponentModel;
using Agilent.TMDeveloper.ComponentModel.Connections;
using Agilent.TMDeveloper.ComponentModel.Exceptions;
using Agilent.TMDeveloper.ComponentModel.Serialization;
using Agilent.TMDeveloper.ComponentModel.Services.Utility;
using Agilent.TMDeveloper.ComponentModel.Utility;
using Agilent.TMAdapters.Services.Station.Design;
using Agilent.TMAdapters.Standard.Properties;
using Agilent.TMComponents.Connections;
using Agilent.TMFramework.ComponentModel;
using Agilent.TMFramework.ComponentModel.StateMachine;
using Agilent.TMFramework.ComponentModel.Utility;
using Agilent.TMFramework.ComponentModel.Visualization;
using Agilent.TMComponents.Standard;
using Resources = Agilent.TMAdapters.Standard.Properties.Resources;
using Path = Agilent.TMDeveloper.ComponentModel.Connections.Path;
using State = Agilent.TMDeveloper.ComponentModel.Connections.State;
using System.Diagnostics;

#endregion

namespace Agilent.TMAdapters.Services.Station
{
    #region Base Connection Provider

    /// <summary>
    /// Base Implementation of Connection Service.
    /// </summary>
    [SuppressMessage("Microsoft.Maintainability", "CA1500:VariableNamesShouldNotMatchFieldNames",
        Justification = "This sealed class only has access to its private members")]
    public class BaseConnectionProvider : Agilent.TMFramework.ComponentModel.Services.Utility.ServiceAdapter, IConnectionService, IConnectionQAProvider
    {
        #region Constructors

        /// <summary>
        /// Maps each requestor to its SubConnectionProvider. A component without its own entry is
        /// served by a registered ancestor, found by Locator prefix.
        /// </summary>
        private class ProviderCollection
        {
            private readonly Dictionary<object, SubConnectionProvider> providerCollection =
                new Dictionary<object, SubConnectionProvider>();

            /// <summary>
            /// An exact key wins. Otherwise any key whose Locator is a strict prefix of the
            /// requestor's is returned, and if several match, Dictionary order decides.
            /// </summary>
            public SubConnectionProvider this[object requestor]
            {
                get
                {
                    if (providerCollection.ContainsKey(requestor))
                    {
                        return providerCollection[requestor];
                    }

                    foreach (KeyValuePair<object, SubConnectionProvider> pair in providerCollection)
                    {
                        ITmComponent requestorComponent = requestor as ITmComponent;
                        ITmComponent component = pair.Key as ITmComponent;

                        if (component != null && requestorComponent != null)
                        {
                            if (!requestorComponent.Locator.Equals(component.Locator) &&
                                requestorComponent.Locator.StartsWith(component.Locator))
                            {
                                return pair.Value;
                            }
                        }
                    }

                    // No exact or ancestor match. Callers that dereference the result must check
                    // Contains first.
                    return null;
                }
            }

            public void Add(object requestor, SubConnectionProvider provider)
            {
                // Dictionary.Add throws on a duplicate requestor; Initialize adds only when no
                // exact entry exists.
                providerCollection.Add(requestor, provider);
            }

            public void Remove(object requestor)
            {
                providerCollection.Remove(requestor);
            }

            /// <summary>
            /// Requires an entry for the requestor or an ancestor; otherwise the indexer yields
            /// null and this throws NullReferenceException.
            /// </summary>
            public void ClearConnections(object requestor)
            {
                this[requestor].ClearConnections();
            }

            public void ClearConnections()
            {
                foreach (KeyValuePair<object, SubConnectionProvider> pair in providerCollection)
                {
                    pair.Value.ClearConnections();
                }
            }

            /// <summary>
            /// Returns keys whose Locator starts with the requestor's, including an entry for the
            /// requestor itself. Keys that are not ITmComponent are never returned.
            /// </summary>
            public ArrayList GetChildProviderKeys(object requestor)
            {
                ArrayList keys = new ArrayList();

                foreach (object key in providerCollection.Keys)
                {
                    ITmComponent requestorComponent = requestor as ITmComponent;
                    ITmComponent component = key as ITmComponent;

                    if (component != null && requestorComponent != null)
                    {
                        if (component.Locator.StartsWith(requestorComponent.Locator))
                        {
                            keys.Add(key);
                        }
                    }
                }

                return keys;
            }

            public bool Contains(object requestor)
            {
                return Contains(requestor, false, false);
            }

            public bool Contains(object requestor, bool onObject)
            {
                return Contains(requestor, onObject, false);
            }

            /// <summary>
            /// onObject true means an exact key only, and it never throws. onObject false also
            /// accepts an ancestor, and with throwException a miss raises NoInitializeCallMade.
            /// </summary>
            public bool Contains(object requestor, bool onObject, bool throwException)
            {
                if (providerCollection.ContainsKey(requestor))
                {
                    return true;
                }

                if (!onObject)
                {
                    foreach (object key in providerCollection.Keys)
                    {
                        ITmComponent requestorComponent = requestor as ITmComponent;
                        ITmComponent component = key as ITmComponent;

                        if (component != null && requestorComponent != null)
                        {
                            if (!requestorComponent.Locator.Equals(component.Locator) &&
                                requestorComponent.Locator.StartsWith(component.Locator))
                            {
                                return true;
                            }
                        }
                    }

                    if (throwException)
                    {
                        throw new ConnectionException(string.Format(CultureInfo.CurrentCulture,
                            Resources.NoInitializeCallMade, requestor is ITmComponent
                                ? ((ITmComponent) requestor).Locator
                                : requestor.GetType().Name));
                    }
                }

                return false;
            }

            /// <summary>
            /// Drops every sub provider without clearing their connections.
            /// </summary>
            internal void Clear()
            {
                providerCollection.Clear();
            }
        }

        /// <summary>
        /// Per-requestor view of the connection data: containers loaded from the configuration, the
        /// modules handed out, and the bookkeeping for grouped failures.
        /// </summary>
        internal class SubConnectionProvider : IConnectionService, IServiceProvider
            , IAssetDescriptorService, IFilterProvider, ILogicalAssetReplacer
        {
            private readonly ConnectionRootSerializer connectionRootSerializer;

            private readonly AssetContainer m_assetContainer;
            private readonly BaseConnectionProvider m_baseConnectionProvider;
            private readonly object m_currentRequestor;
            private readonly ModuleContainer m_moduleContainer;
            private readonly StateContainer m_stateContainer;
            private readonly SerializationManager serializationManager;

            private IContainer m_children;
            internal bool m_domSerialized;
            private IContainer m_stateChildren;
            private IAssetDescriptorService m_assetDescriptorService;
            private IComponentService m_componentService;
            private Agilent.TMDeveloper.ComponentModel.Utility.PolicyData m_Policies;
            private bool m_disableIgnore;
            private string m_connectionFailMessage = string.Empty;
            private string m_failMessage = string.Empty;
            /// <summary>
            /// Names of paths in the current group-failure state that have reported either a
            /// failure or a validation. It is cleared once the group has been fully reported.
            /// </summary>
            private readonly ArrayList verifiedPaths = new ArrayList();

            public SubConnectionProvider(object requestor, BaseConnectionProvider provider)
            {
                // The serialization manager holds this instance so that CreateInstance fills this
                // provider's module, asset and state containers.
                serializationManager = new SerializationManager(this);
                connectionRootSerializer = new ConnectionRootSerializer();

                m_moduleContainer = new ModuleContainer(this);
                m_assetContainer = new AssetContainer(this);
                m_stateContainer = new StateContainer(this);
                m_currentRequestor = requestor;
                m_baseConnectionProvider = provider;
            }

            /// <summary>
            /// Holds only the modules already handed out by GetConnection or Prompt, not every
            /// configured module.
            /// </summary>
            [PublishAction(PublishActions.Ignore)]
            [RuntimeBrowsable(false)]
            protected IContainer ChildComponents
            {
                get
                {
                    if (m_children == null)
                    {
                        m_children = new TmContainer(this);
                    }
                    return m_children;
                }
            }

            /// <summary>
            /// Holds the IConnectionState objects created in StateReached, reused by
            /// AcquisitionName.
            /// </summary>
            [PublishAction(PublishActions.Ignore)]
            [RuntimeBrowsable(false)]
            protected IContainer ChildStates
            {
                get
                {
                    if (m_stateChildren == null)
                    {
                        m_stateChildren = new TmContainer(this);
                    }
                    return m_stateChildren;
                }
            }

            /// <summary>
            /// The first access to any of the four containers loads and deserializes
            /// ConfigDocument. ConfigFile, ConfigDocument and DataDirectory must already be set.
            /// </summary>
            public ModuleContainer ModuleContainer
            {
                get
                {
                    if (!m_domSerialized)
                    {
                        InitializeDom();
                    }

                    return m_moduleContainer;
                }
            }

            public AssetContainer AssetContainer
            {
                get
                {
                    if (!m_domSerialized)
                    {
                        InitializeDom();
                    }

                    return m_assetContainer;
                }
            }

            public StateContainer StateContainer
            {
                get
                {
                    if (!m_domSerialized)
                    {
                        InitializeDom();
                    }
                    return m_stateContainer;
                }
            }

            /// <summary>
            /// Filled during deserialization through SerializationManager.GetInstance and
            /// CreateInstance, then completed by DeduceExcludedPaths in InitializeDom.
            /// </summary>
            private readonly ExclusionsSet m_exclusionsSet = new ExclusionsSet();

            public ExclusionsSet ExclusionsSet
            {
                get
                {
                    if (!m_domSerialized)
                    {
                        InitializeDom();
                    }
                    return m_exclusionsSet;
                }
            }

            /// <summary>
            /// All sub providers of one base provider share this single store, so clearing it
            /// affects every requestor.
            /// </summary>
            public virtual ConnectionStateStore ConnectionStateStore
            {
                get { return m_baseConnectionProvider.ConnectionStateStore; }
            }

            public XmlDocument ConfigDocument { get; set; }

            #region IAssetDescriptorService Members

            /// <summary>
            /// Queries the Service for AssetDescriptor object given the Name or the Identifier of the AssetDescriptor
            /// </summary>
            /// <param name="requestor">The requestor asking for the AssetDescriptor. Matters which Service was called to 
            /// get he Service implementation</param>
            /// <param name="nameKey">The name or identifier of the AssetDescriptor object that is expected</param>
            /// <param name="expectedType">The expected type of the AssetDescriptor object to be returned by the Service.
            /// If null is passed then we just support Seacrh Locator Order AssetDescriptor implementation</param>
            /// <returns>The object that is expected, cast to the expectedType</returns>
            /// <exception cref="Agilent.TMDeveloper.ComponentModel.Exceptions.InvalidCastException">If the object of the 
            /// name key cannot be cast into type of expectedType</exception>
            /// <exception cref="Agilent.TMDeveloper.ComponentModel.Exceptions.UnrecognizedNameException">
            /// If an object of the name or id was not found</exception>
            public object GetAssetDescriptor(object requestor, string nameKey, Type expectedType)
            {
                // Same lookup with throwException forced to true.
                return ((IAssetDescriptorService)this).GetAssetDescriptor(requestor, nameKey, expectedType, true);
            }

            /// <summary>
            /// Queries the Service for AssetDescriptor object given the Name or the Identifier of the AssetDescriptor
            /// </summary>
            /// <param name="requestor">The requestor asking for the AssetDescriptor. Matters which Service was called to 
            /// get he Service implementation</param>
            /// <param name="nameKey">The name or identifier of the AssetDescriptor object that is expected</param>
            /// <param name="expectedType">The expected type of the AssetDescriptor object to be returned by the Service.
            /// If null is passed then we just support Seacrh Locator Order AssetDescriptor implementation</param>
            /// <param name="throwException">Determines whether or not an exception needs to be thrown if AssetDescriptor not found.</param>
            /// <returns>The object that is expected, cast to the expectedType</returns>
            /// <exception cref="Agilent.TMDeveloper.ComponentModel.Exceptions.InvalidCastException">If the object of the 
            /// name key cannot be cast into type of expectedType</exception>
            /// <exception cref="Agilent.TMDeveloper.ComponentModel.Exceptions.UnrecognizedNameException">
            /// If an object of the name or id was not found</exception>
            object IAssetDescriptorService.GetAssetDescriptor(object requestor, string nameKey, Type expectedType, bool throwException)
            {
                //If the request is from a an object that was contained by a connection module to the connection
                //provider or from a filter to the connection provider, then we got to make sure that we "look"
                //in the right place in the hierarchy. If not, the Search Locator Order Asset Descriptor service
                //will reject the object saying its not a child to the actual requestor

                if (requestor is ConnectionAsset || requestor is ModelOptionFilter)
                {
                    // Requests from an asset or a filter are redirected to the original requestor,
                    // or to this provider when there is none. The name is passed through without
                    // the asset alias lookup below.
                    if (m_currentRequestor != null)
                    {
                        return AssetDescriptorService.GetAssetDescriptor(m_currentRequestor, nameKey, expectedType, throwException);
                    }
                    else
                    {
                        return AssetDescriptorService.GetAssetDescriptor(this, nameKey, expectedType, throwException);
                    }
                }

                // Reading AssetContainer can trigger the first load of the configuration. A known
                // asset swaps in its acquisition name and type, e.g. asset "Dmm" with
                // AcquisitionName "Meter1" is looked up as "Meter1".
                ConnectionAsset connAsset = AssetContainer.GetAsset(nameKey);
                string newNameKey = nameKey;
                Type newExpectedType = expectedType ?? typeof(AssetDescriptor);

                if (connAsset != null)
                {
                    newNameKey = connAsset.AcquisitionName;
                    if (connAsset.AssetType != null)
                    {
                        newExpectedType = connAsset.AssetType;
                    }
                }

                // If the requestor is set to the SubConnectionProvider then we substitute with the 
                // m_currentRequestor object, else the original requestor.
                if (requestor.Equals(this) && m_currentRequestor != null)
                {
                    return AssetDescriptorService.GetAssetDescriptor(m_currentRequestor, newNameKey
                                                                                      , newExpectedType, throwException);
                }
                else
                {
                    return AssetDescriptorService.GetAssetDescriptor(requestor, newNameKey, newExpectedType, throwException);
                }
            }

            #endregion

            private string m_configFile = string.Empty;

            private string m_directory = string.Empty;

            /// <summary>
            /// Base directory for prompt graphics, HTML and additional configuration files;
            /// Initialize fills it.
            /// </summary>
            public string DataDirectory
            {
                get { return m_directory; }
                set { m_directory = value; }
            }

            public string ConfigFile
            {
                get { return m_configFile; }
                set { m_configFile = value; }
            }

            #region IFilterProvider Members

            /// <summary>
            /// Applies the filter on the given collection and returns the matching object. If no 
            /// filterable object matches then returns null.
            /// </summary>
            /// <param name="collection">The collection of IFilterableConnectionElement which needs to be filtered
            /// on the basis of the Filter expression.</param>
            /// <returns>The object that matches the filter. If no object matches then returns null.</returns>
            object IFilterProvider.ApplyFilter(ICollection collection)
            {
                return ApplyFilter(collection);
            }

            /// <summary>
            /// Validates the given Expression evaluator as a filter and returns true/false based
            /// on the evaluation.
            /// </summary>
            /// <param name="filterExpression">The evaluator object on which evaluation needs to be done.</param>
            /// <returns>True if acceptable otherwise false.</returns>
            public bool ValidateFilter(IExpressionEvaluator filterExpression)
            {
                // A null evaluator is rejected. A valid one is evaluated with this provider as its
                // context.
                if (filterExpression == null)
                {
                    throw new ConnectionException("Filter Expression is null. Cannot validate null expression.");
                }

                return filterExpression.Evaluate(this);
            }

            /// <summary>
            /// Makes a Expression evaluator object of the filter string passed.
            /// </summary>
            /// <param name="filterStrings">The filter string that is part of the connection data.</param>
            /// <returns>The Expression evaluator object.</returns>
            [SuppressMessage("Microsoft.Design", "CA1011:ConsiderPassingBaseTypesAsParameters",
              Justification = "It is done to support instance of type HybridDictionary")]
            public IDictionary<string, IExpressionEvaluator> MakeExpression(IDictionary<string, string> filterStrings)
            {
                // Resolved through this provider's GetService, which falls through to the
                // requestor's services for this type.
                IExpressionService es = ((IServiceProvider)this).GetService(typeof(IExpressionService)) as IExpressionService;

                if (es == null)
                {
                    throw new ConnectionException("Expression Service could not be obtained");
                }

                // Names visible inside a filter: "Requestor", each child component's site name,
                // and each asset's site name. Assets are bound only as a type and kind, not as an
                // instance.
                Hashtable objectDictionary = new Hashtable();
                objectDictionary.Add("Requestor", m_currentRequestor);

                ITmRuntime runNode = m_currentRequestor as ITmRuntime;

                if (runNode != null)
                {
                    // Hashtable.Add throws on a repeated key, so a child component and an asset
                    // must not share a site name, and neither may be named "Requestor".
                    foreach (IComponent child in runNode.ChildComponents)
                    {
                        objectDictionary.Add(child.Site.Name, child);
                    }
                }

                foreach (ConnectionAsset asset in this.AssetContainer.Components)
                {
                    objectDictionary.Add(asset.Site.Name,
                                         new ResourceTypeKind(
                                             asset.AssetType == null ? typeof(AssetDescriptor) : asset.AssetType,
                                             ResourceKind.ASSET));
                }

                try
                {
                    // The base provider, not this sub provider, owns the evaluators.
                    return es.CreateExpressionEvaluator(this.m_baseConnectionProvider
                        , filterStrings, CodeLanguage.CSharp, objectDictionary
                        , typeof(ConnectionExpressionEvaluator));
                }
                catch (Exception e)
                {
                    throw new ConnectionException(string.Format(CultureInfo.InvariantCulture,
                        "Invalid Filter format: {0}", e.Message), e);
                }
            }

            /// <summary>
            /// Makes a Expression evaluator object of the filter string passed.
            /// </summary>
            /// <param name="filterString">The filter string that is part of the connection data.</param>
            /// <returns>The Expression evaluator object.</returns>
            public IExpressionEvaluator MakeExpression(string filterString)
            {
                IExpressionService es = ((IServiceProvider)this).GetService(typeof(IExpressionService)) as IExpressionService;

                if (es == null)
                {
                    throw new ConnectionException("Expression Service could not be obtained");
                }

                // An empty filter becomes the constant "true" with no names bound, so a module
                // without a filter always passes. Null is not treated as empty.
                Hashtable objectDictionary = new Hashtable();

                // If no expression string is given then we are validating a connection module which has no filter defined from
                // the configuration data. In such a case we need to make the filter expression always true.
                if (filterString == string.Empty)
                {
                    filterString = "true";

                    try
                    {
                        return es.CreateExpressionEvaluator(this.m_baseConnectionProvider
                            , filterString, CodeLanguage.CSharp, objectDictionary
                            , typeof(ConnectionExpressionEvaluator));
                    }
                    catch (Exception e)
                    {
                        throw new ConnectionException(string.Format(CultureInfo.InvariantCulture,
                        "Invalid Filter format: {0}", e.Message), e);
                    }
                }
                else
                {
                    objectDictionary.Add("Requestor", m_currentRequestor);

                    ITmRuntime runNode = m_currentRequestor as ITmRuntime;
                    if (runNode != null)
                    {
                        foreach (IComponent child in runNode.ChildComponents)
                        {
                            objectDictionary.Add(child.Site.Name, child);
                        }
                    }

                    foreach (ConnectionAsset asset in this.AssetContainer.Components)
                    {
                        objectDictionary.Add(asset.Site.Name,
                                             new ResourceTypeKind(
                                                 asset.AssetType == null ? typeof(AssetDescriptor) : asset.AssetType,
                                                 ResourceKind.ASSET));
                    }

                    try
                    {
                        return es.CreateExpressionEvaluator(this.m_baseConnectionProvider
                            , filterString, CodeLanguage.CSharp, objectDictionary
                            , typeof(ConnectionExpressionEvaluator));
                    }
                    catch (Exception e)
                    {
                        throw new ConnectionException(string.Format(CultureInfo.InvariantCulture,
                        "Invalid Filter format: {0}", e.Message), e);
                    }
                }
            }

            #endregion

            /// <summary>
            /// Formats summary asset data into string
            /// </summary>
            public string FormatAsset(string text)
            {
                int changes;

                return FormatAsset(text, out changes, false);
            }

            /// <summary>
            /// Replaces placeholders such as "{Dmm:M}" or "{Dmm.Info.Model}" with asset data.
            /// numberOfChanges counts the replacements made.
            /// </summary>
            public string FormatAsset(string text, out int numberOfChanges, bool throwException)
            {
                StringBuilder summaryString = new StringBuilder();
                numberOfChanges = 0;

                // Null input gives an empty string; "" gives "" through the normal loop.
                if (text == null) return string.Empty;

                string input = text;
                int index;
                int previousIndex = -1;

                do
                {
                    // previousIndex points at the last '}' handled, so the search resumes one
                    // character after it. On the first pass it goes from -1 to 0.
                    previousIndex++;
                    // Example "Use {Dmm:M} now": '{' at 4 and '}' at 10. "Use " is copied, Dmm's
                    // model replaces the braces, then " now" is copied on the next pass.
                    index = input.IndexOf("{", previousIndex, input.Length - previousIndex);

                    if (index >= 0)
                    {
                        summaryString.Append(input.Substring(previousIndex, index - previousIndex));
                        previousIndex = input.IndexOf("}", index, input.Length - index);

                        string cause = "Unknown";
                        // Number of characters quoted in the error for the missing-'}' case,
                        // clipped at the end of the text.
                        int length = 11;

                        if (previousIndex == -1)
                        {
                            // Setting previousIndex to the length ends the loop once the tail has
                            // been copied.
                            previousIndex = input.Length;
                            cause = "Missing end '}'";
                            length = 11;

                            // No close, so just ignore the starting '{[asset]' character
                            summaryString.Append(input.Substring(index + 1, input.Length - index - 1));

                            if (throwException)
                            {
                                throw new FormatException(string.Format(CultureInfo.CurrentCulture,
                                    Resources.IncorrectPromptSubstitutionFormat,
                                    input.Substring(index, Math.Min(length, input.Length - index)), index, cause));
                            }
                        }
                        else
                        {
                            //We need to find nested occurences of {} in the code
                            int nextNestedOpen = input.IndexOf("{", index + 1, input.Length - index - 1);
                            int colon = input.IndexOf(":", index, previousIndex - index);
                            int dot = input.IndexOf(".", index, previousIndex - index);

                            //We need to check for incorrect expressions
                            //If we encounter any other unprocessable {} pair or no symbols between them, we will just ignore them
                            if (previousIndex == -1 || (nextNestedOpen > 0 && nextNestedOpen < previousIndex)
                                || (colon == -1 && dot == -1)
                                || (colon > 0 && dot > 0)
                                || ((colon > 0 && (colon == index + 1 || colon == previousIndex - 1)
                                    || ((dot > 0 && (dot == index + 1 || dot == previousIndex - 1))))))
                            {
                                // The checks do not stop at the first hit, so the last matching
                                // cause and length are the ones reported.
                                if (nextNestedOpen > 0 && nextNestedOpen < previousIndex)
                                {
                                    cause = "Parsed a start '{' before the end '}'";
                                    length = (previousIndex - index) + 1;
                                }
                                if (colon == -1 && dot == -1)
                                {
                                    cause = "No Colon ':' or dot '.' found between a start '{' and end '}'";
                                    length = (previousIndex - index) + 1;
                                }
                                if (colon > 0 && dot > 0)
                                {
                                    cause = "Both Colon ':' and dot '.' are found between a start '{' and end '}'";
                                    length = (previousIndex - index) + 1;
                                }
                                if ((colon > 0 && colon == index + 1) || (dot > 0 && dot == index + 1))
                                {
                                    cause = "No asset name could be found, between a start '{' and end '}'";
                                    length = (previousIndex - index) + 1;
                                }
                                if (colon > 0 && colon == previousIndex - 1)
                                {
                                    cause = "No format character to substitue could be found, between a start '{' and end '}'";
                                    length = (previousIndex - index) + 1;
                                }
                                if (dot > 0 && dot == previousIndex - 1)
                                {
                                    cause = "No asset property to substitue could be found, between a start '{' and end '}'";
                                    length = (previousIndex - index) + 1;
                                }

                                // A rejected pair is copied verbatim, braces included, unless
                                // throwException ends the call.
                                summaryString.Append(input.Substring(index, previousIndex - index + 1));

                                if (throwException)
                                {
                                    throw new FormatException(string.Format(CultureInfo.CurrentCulture,
                                        Resources.IncorrectPromptSubstitutionFormat,
                                        input.Substring(index, length), index, cause));
                                }
                            }
                            else
                            {
                                //We are within the asset parameters
                                int splitter = (colon > 0 ? colon : dot);
                                // The asset name is trimmed; the part after the separator loses
                                // every space, e.g. "{ Dmm : M S }" gives "Dmm" and "MS".
                                string assetName = input.Substring(index + 1, splitter - index - 1).Trim();
                                string fieldOrFormatChar =
                                    input.Substring(splitter + 1, previousIndex - splitter - 1).Replace(" ", "");
                                string formattedString = string.Empty;

                                // With throwException false an unknown asset yields null and the
                                // placeholder stays in the text unchanged.
                                AssetDescriptor assetDescriptor = 
                                    ((IAssetDescriptorService)this)
                                    .GetAssetDescriptor(m_currentRequestor, assetName,
                                        typeof(AssetDescriptor), throwException) as AssetDescriptor;

                                if (assetDescriptor == null)
                                {
                                    summaryString.Append(input.Substring(index, previousIndex - index + 1));
                                    // continue in a do-while jumps to the loop condition, so
                                    // scanning resumes after this '}'.
                                    continue;
                                }

                                numberOfChanges++;

                                if (colon > 0)
                                {
                                    if (assetDescriptor.ManufacturerInformation == null)
                                    {
                                        //Asset not fully defined. Cannot figure out manufacturer information
                                        if (!throwException)
                                        {
                                            summaryString.Append(input.Substring(index, previousIndex - index + 1));
                                            continue;
                                        }

                                        throw new AssetInformationNotFoundException(string.Format(CultureInfo.CurrentCulture,
                                            Resources.AssetInformationNotFound, assetName.Replace(" ", "")));
                                    }

                                    // Format characters are case-sensitive: only "MS", "M" and "S"
                                    // are recognized.
                                    switch (fieldOrFormatChar.Replace(" ", ""))
                                    {
                                        case "MS":
                                            // E.g. Model "X1" and Serial "42" give "X1(42)".
                                            formattedString = assetDescriptor.ManufacturerInformation.Model
                                                + "(" + assetDescriptor.ManufacturerInformation.Serial + ")";
                                            break;
                                        case "M":
                                            formattedString = assetDescriptor.ManufacturerInformation.Model;
                                            break;
                                        case "S":
                                            formattedString = assetDescriptor.ManufacturerInformation.Serial;
                                            break;
                                        default:
                                            // Undoes the count taken above, because nothing was
                                            // substituted.
                                            numberOfChanges--;
                                            summaryString.Append(input.Substring(index, previousIndex - index + 1));
                                            if (throwException)
                                            {
                                                throw new FormatException(string.Format(CultureInfo.CurrentCulture,
                                                    Resources.IncorrectPromptSubstitutionFormat,
                                                    input.Substring(index, previousIndex - index + 1), index,
                                                    "Format Character '" + fieldOrFormatChar + "' not supported"));
                                            }
                                            continue;
                                    }
                                }
                                else
                                {
                                    object property;

                                    try
                                    {
                                        // The dotted chain is resolved member by member, ignoring
                                        // case.
                                        property = EvaluateExpression(assetDescriptor, fieldOrFormatChar.Replace(" ", ""));
                                    }
                                    catch (Exception e)
                                    {
                                        if (throwException)
                                        {
                                            throw new UnrecognizedNameException(string.Format(CultureInfo.CurrentCulture,
                                                                                Resources.AssetPropertyNotFound,
                                                                                fieldOrFormatChar.Replace(" ", ""),
                                                                                assetName.Replace(" ", ""),
                                                                                assetDescriptor.GetType()), e);
                                        }
                                        continue;
                                    }

                                    // A null property value is replaced by an empty string.
                                    if (property != null)
                                    {
                                        formattedString = property.ToString();
                                    }
                                }

                                summaryString.Append(formattedString);
                            }
                        }
                    }
                    else
                    {
                        summaryString.Append(input.Substring(previousIndex, input.Length - previousIndex));
                    }
                } while (index >= 0 && index < input.Length - 1 && previousIndex < input.Length);

                return summaryString.ToString();
            }

            #region IFilterProvider members

            /// <summary>
            /// Applies a filter to the given collection of IFilterableConnectionElements
            /// and returns the one which is valid depending on the rules evaluated in
            /// ValidateFilter method.
            /// </summary>
            /// <param name="collection">The collection of object which is the IFilterableConnectionElement.</param>
            /// <returns>The first IFilterableConnectionElement to pass the eveluator.</returns>
            public virtual object ApplyFilter(ICollection collection)
            {
                // Returns the first element in collection order whose filter passes. Elements that
                // are not filterable are skipped, and each filter expression is rebuilt on every
                // call.
                foreach (object element in collection)
                {
                    IFilterableConnectionElement e = element as IFilterableConnectionElement;

                    if (e == null)
                    {
                        continue;
                    }

                    if (ValidateFilter(e.GetFilterExpression(this)))
                    {
                        return element;
                    }
                }

                // No matching objects found!
                return null;
            }

            #endregion

            /// <summary>
            /// Evaluates the member chains of objects.
            /// </summary>
            /// <param name="o">The object on which reflection occurs.</param>
            /// <param name="expression">The dot seperated chain that serves as the name for the Reflection</param>
            /// <returns>The value of the expression returned by reflection</returns>
            private object EvaluateExpression(object o, string expression)
            {
                // Splits at the first dot and recurses, e.g. "Info.Model" reads Info and then
                // Model from its result. A trailing dot, as in "Info.", returns Info.
                int dotLocation = expression.IndexOf('.');
                string prefixString = string.Empty;
                string suffixString = string.Empty;
                
                if (dotLocation < 0)
                {
                    prefixString = expression;
                }
                else
                {
                    prefixString = expression.Substring(0, dotLocation);
                    suffixString = expression.Substring(dotLocation + 1, expression.Length - dotLocation - 1);
                }

                // Currently we support only asset format string, so we do not check for the
                // o value being an asset object.

                object newParent = o.GetType().InvokeMember(prefixString,
                    BindingFlags.IgnoreCase | BindingFlags.Instance | BindingFlags.Public
                    | BindingFlags.InvokeMethod | BindingFlags.GetField | BindingFlags.GetProperty, null, o,
                    new object[] { });

                if (suffixString == string.Empty)
                {
                    return newParent;
                }

                return EvaluateExpression(newParent, suffixString);
            }

            /// <summary>
            /// An HTML prompt is copied to a substituted temporary file beside the original. A text
            /// prompt has its text substituted and its graphic path resolved.
            /// </summary>
            internal PromptInfo UpdatePrompt(PromptInfo unformattedPrompt)
            {
                PromptInfo prompt;

                if (unformattedPrompt.IsHtml)
                {
                    string fileName = GetFileName(unformattedPrompt.HtmlFile, DataDirectory, ConfigFile);

                    // Opened before the try, so if opening fails there is nothing to close. Once
                    // open, the reader is closed in the finally even if writing fails.
                    TextReader fileReader = File.OpenText(fileName);
                    // The counter lives on the base provider so that sub providers never pick the
                    // same TempHtml number within one base provider.
                    int incr = m_baseConnectionProvider.m_tempHtmlFileCount;
                    string tempFile = System.IO.Path.GetFullPath(System.IO.Path.Combine(System.IO.Path.GetDirectoryName(fileName)
                                                                    , "TempHtml" + incr + ".htm"));
                    TextWriter filewriter = null;

                    try
                    {
                        // StreamWriter(path) overwrites any existing file with that name.
                        filewriter = new StreamWriter(tempFile);
                        filewriter.Write(FormatAsset(fileReader.ReadToEnd()));
                    }
                    finally
                    {
                        if (filewriter != null)
                        {
                            filewriter.Close();
                        }
                        fileReader.Close();
                    }

                    // Recorded only after a successful write; Dispose deletes every recorded file.
                    m_baseConnectionProvider.m_tempHtmlFiles.Add(tempFile);

                    prompt = new PromptInfo(true, tempFile, string.Empty, string.Empty);
                    // Advanced only on success, so a failed attempt's number is used again next
                    // time.
                    m_baseConnectionProvider.m_tempHtmlFileCount++;
                }
                else
                {
                    if (unformattedPrompt.GraphicFile != null && unformattedPrompt.GraphicFile != string.Empty)
                    {
                        string fileName = GetFileName(unformattedPrompt.GraphicFile, DataDirectory, ConfigFile);

                        prompt = new PromptInfo(false, string.Empty, fileName, FormatAsset(unformattedPrompt.Text));
                    }
                    else
                    {
                        prompt = new PromptInfo(false, string.Empty, string.Empty, FormatAsset(unformattedPrompt.Text));
                    }
                }

                return prompt;
            }

            #region ILogicalAssetReplacer Members

            /// <summary>
            /// A non-logical asset is returned as its own single replacement. A logical one maps to
            /// every physical element bound to the same asset name in every other path, connected
            /// or not.
            /// </summary>
            string[] ILogicalAssetReplacer.LogicalAssetReplacements(Path path, PathEnd end)
            {
                if (!((ILogicalAssetReplacer)this).IsLogicalAsset(end.AssetName))
                {
                    return new string[] { end.AssetName };
                }

                ArrayList assetNames = new ArrayList();

                Path[] paths = GetAllPaths();
                PathElement element;

                foreach (Path activePath in paths)
                {
                    if (!ReferenceEquals(activePath, path))
                    {
                        foreach (PathEnd activeEnd in activePath.Ends)
                        {
                            if (activeEnd.AssetName == end.AssetName)
                            {
                                element = GetPathElementConnectedTo(activePath.GetActivePathElements(), activeEnd);

                                // An active path must expose an element connected to the matching
                                // end.
                                if(element == null)
                                {
                                    throw new ConnectionException("PathElement not set correctly");
                                }

                                assetNames.Add(element.AssetName);
                            }
                        }
                    }
                }

                return (string[])assetNames.ToArray(typeof(string));
            }

            /// <summary>
            /// The asset name must exist in AssetContainer; otherwise GetAsset yields null and this
            /// throws NullReferenceException.
            /// </summary>
            bool ILogicalAssetReplacer.IsLogicalAsset(string assetName)
            {
                return AssetContainer.GetAsset(assetName).IsLogicalAsset;
            }

            /// <summary>
            /// Only paths currently connected by their module count. The first match wins, and with
            /// none the logical name is returned unchanged.
            /// </summary>
            string ILogicalAssetReplacer.ReplaceLogicalAsset(Path path, PathEnd end)
            {
                if (!((ILogicalAssetReplacer)this).IsLogicalAsset(end.AssetName))
                {
                    return end.AssetName;
                }

                Path[] paths = GetAllPaths();
                PathElement element;

                foreach (Path activePath in paths)
                {
                    if (!ReferenceEquals(activePath, path) && ReferenceEquals(activePath.Module.ConnectedPath, activePath))
                    {
                        foreach (PathEnd activeEnd in activePath.Ends)
                        {
                            if (activeEnd.AssetName == end.AssetName)
                            {
                                element = GetPathElementConnectedTo(activePath.GetActivePathElements(), activeEnd);

                                if(element == null)
                                {
                                    throw new ConnectionException("PathElement not set correctly");
                                }
                                
                                return element.AssetName;
                            }
                        }
                    }
                }
                return end.AssetName;
            }

            #endregion

            /// <summary>
            /// The three interfaces implemented here are served directly. Anything else is asked of
            /// the requestor, then its site, then the base provider's site, in that order.
            /// </summary>
            object IServiceProvider.GetService(Type serviceType)
            {
                if (serviceType == typeof(IAssetDescriptorService) ||
                    serviceType == typeof(IFilterProvider) || 
                    serviceType == typeof(ILogicalAssetReplacer))
                {
                    return this;
                }
                else
                {
                    if (m_currentRequestor != null)
                    {
                        // A requestor that is an IServiceProvider answers itself, even when it
                        // also has a site.
                        if (m_currentRequestor is IServiceProvider)
                        {
                            return ((IServiceProvider)m_currentRequestor).GetService(serviceType);
                        }
                        else if(m_currentRequestor is IComponent
                            && ((IComponent)m_currentRequestor).Site != null)
                        {
                            return ((IComponent)m_currentRequestor).Site.GetService(serviceType);
                        }
                        else
                        {
                            return m_baseConnectionProvider.Site.GetService(serviceType);
                        }
                    }
                    else
                    {
                        return m_baseConnectionProvider.Site.GetService(serviceType);
                    }
                }
            }

            #region Private Property

            /// <summary>
            /// Resolved for the requestor this sub provider serves, not per call. A null result is
            /// retried on the next access.
            /// </summary>
            private IComponentService ComponentService
            {
                get
                {
                    if (m_componentService == null)
                    {
                        m_componentService = TmDefaultServiceProvider.GetService<IComponentService>(m_currentRequestor);
                    }
                    return m_componentService;
                }
            }

            private IAssetDescriptorService AssetDescriptorService
            {
                get
                {
                    if (m_assetDescriptorService == null)
                    {
                        m_assetDescriptorService = TmDefaultServiceProvider.GetService<IAssetDescriptorService>(m_currentRequestor);
                    }
                    return m_assetDescriptorService;
                }
            }

            #endregion Private Property

            /// <summary>
            /// Only modules already handed out are cleared, and only those for which
            /// State.CanTransitionTo allows the value passed here.
            /// </summary>
            public virtual void ClearConnections()
            {
                foreach (IComponent module in this.ChildComponents.Components)
                {
                    ITmComponent moduleWithInterface = module as ITmComponent;
                    if (moduleWithInterface != null)
                    {
                        if (Agilent.TMFramework.ComponentModel.StateMachine.State.CanTransitionTo(moduleWithInterface, 300))
                        {
                            ((ITmComponent)module).Clear();
                        }
                    }
                }
            }

            /// <summary>
            /// Clears the store shared by every sub provider of the base provider.
            /// </summary>
            public virtual void ClearState()
            {
                this.ConnectionStateStore.Clear();
            }

            /// <summary>
            /// Processes the additional files listed under the root element before deserializing
            /// this document, recursively. Coded builders run and child documents load first.
            /// </summary>
            private void LoadFile(XmlDocument xmlDom, string fileName)
            {
                ITmComponent component = m_currentRequestor as ITmComponent;

                // A missing document or root is reported with the requestor's Locator, or its type
                // name.
                if (xmlDom == null || xmlDom.DocumentElement == null)
                {
                    throw new ConnectionException(string.Format(CultureInfo.CurrentCulture,
                        Resources.ConnectionFileNotFound, fileName, component != null
                            ? component.Locator
                            : m_currentRequestor.GetType().Name));
                }

                XmlNodeList list = xmlDom.DocumentElement.GetElementsByTagName(AdditionalConfigurationFile);

                foreach (XmlNode childNode in list)
                {
                    // Only direct children of the root count; nested elements with the same tag
                    // are ignored.
                    if (!ReferenceEquals(childNode.ParentNode, xmlDom.DocumentElement))
                    {
                        continue;
                    }

                    if (childNode.Attributes[Type] != null)
                    {
                        // System.Type.GetType needs an assembly-qualified name unless the type
                        // lives in the calling assembly or mscorlib.
                        Type builderType = System.Type.GetType(childNode.Attributes[Type].Value);

                        if (builderType != null)
                        {
                            // The builder needs a public parameterless constructor.
                            object builder = Activator.CreateInstance(builderType);

                            MethodInfo builderMethod = builderType.GetMethod(childNode.Attributes[MethodName].Value);

                            try
                            {
                                // The builder method gets the base provider as its only argument.
                                // It can therefore register coded states and modules through
                                // AddStates and AddModules, which InitializeDom merges.
                                builderMethod.Invoke(builder
                                                     , new object[] { m_baseConnectionProvider });
                            }
                            catch (Exception)
                            {
                                // Any failure, including a method name that was not found, is
                                // reported as CodedConfigMethodFailed.
                                throw new ConnectionException(string.Format(CultureInfo.CurrentCulture
                                    , Resources.CodedConfigMethodFailed
                                    , childNode.Attributes[MethodName].Value));
                            }
                        }
                        else
                        {
                            throw new TypeLoadException(string.Format(CultureInfo.CurrentCulture
                                , Resources.CodedConfigTypeNotLoaded, childNode.Attributes[Type].Value));
                        }
                    }

                    // A FileName entry is first looked up as a resource when the main
                    // configuration is embedded. Otherwise it is resolved on disk.
                    if (childNode.Attributes[FileName] != null)
                    {
                        string childFile = childNode.Attributes[FileName].Value;

                        bool embedded = false;
                        // m_currentRequestor must not be null: its assembly is the default source
                        // of resources.
                        Assembly assembly = m_currentRequestor.GetType().Assembly;

                        // This is to support handling of additional files seperately. 
                        // The additional files will be appended to the main one!
                        if (IsConfigEmbedded(ConfigFile))
                        {
                            // We can check to see if the an assembly is specified in the additional configuration file.
                            // This is to let the user specify the assembly indirectly in the configuration. Also this
                            // will enable large embedded adapters who are supposed to think that all embedded files come
                            // from one assembly to host resources from any assembly given the finer control on assemblies.
                            if (childNode.Attributes[Assembly] != null &&
                                childNode.Attributes[Assembly].Value != string.Empty)
                            {
                                bool assemblyFound = false;

                                foreach (Assembly currentAssembly in AppDomain.CurrentDomain.GetAssemblies())
                                {
                                    // Matched by simple name; the first loaded assembly with that
                                    // name is used.
                                    if (currentAssembly.GetName().Name == childNode.Attributes[Assembly].Value)
                                    {
                                        assembly = currentAssembly;
                                        assemblyFound = true;
                                        break;
                                    }
                                }
                                if (!assemblyFound)
                                {
                                    Trace.WriteLineIf(TmTraceSwitch.ConnectionSwitch.TraceWarning, new TmTraceEntry
                                        (this, TmTraceSwitch.ConnectionSwitch, TmTraceLevel.Warning
                                         , "Could not find the Assembly with name {0} in loaded assemblies. Using current requestors assembly {1}"
                                         , childNode.Attributes[Assembly].Value, assembly.GetName().Name));
                                }
                            }

                            // The resource is opened here only to test that it exists, and is
                            // reopened below for loading.
                            Stream childStream = assembly.GetManifestResourceStream
                                (m_baseConnectionProvider.ReplaceResourceFileName(childFile
                                                                                  , m_baseConnectionProvider.GetConfigFile(ConfigFile)));
                            if (childStream != null)
                            {
                                childStream.Close();
                                embedded = true;
                            }
                        }

                        if (!embedded)
                        {
                            // Tries the file name inside DataDirectory first, then the path as
                            // written; see GetFileName.
                            childFile = GetFileName(childFile, DataDirectory, ConfigFile);
                        }

                        XmlDocument childDom = new XmlDocument();
                        // A null XmlResolver keeps Load from fetching external DTDs or entities.
                        childDom.XmlResolver = null;

                        if (embedded)
                        {
                            Stream childStream = assembly.GetManifestResourceStream
                                (m_baseConnectionProvider.ReplaceResourceFileName(childFile, m_baseConnectionProvider.GetConfigFile(ConfigFile)));

                            if (childStream == null)
                            {
                                throw new ConnectionException
                                    ("Could not find the part of the Imported Connection file.");
                            }

                            childDom.Load(childStream);
                            childStream.Close();
                        }
                        else
                        {
                            childDom.Load(childFile);
                        }

                        LoadFile(childDom, childFile);
                    }
                }

                try
                {
                    // Deserializing additional files first so the ExclusionsSet will be populated before the Main file is parsed (i.e. additional files are processed first).
                    connectionRootSerializer.Deserialize(serializationManager, xmlDom);

                    // ErrorInfo collects everything ReportError was given during deserialization.
                    // Any text there counts as failure even when nothing was thrown.
                    if (serializationManager.ErrorInfo != string.Empty)
                    {
                        throw new ConnectionException(string.Format(CultureInfo.InvariantCulture,
                            "Error in DeSerializing the Connection file {0} : {1}"
                            , ConfigFile, serializationManager.ErrorInfo));
                    }
                }
                catch (Exception e)
                {
                    // Also rewraps the exception thrown just above, so every failure reaches
                    // callers as one ConnectionException.
                    throw new ConnectionException(string.Format(CultureInfo.InvariantCulture,
                        "Error in DeSerializing the Connection file {0} : {1}", ConfigFile,
                        serializationManager.ErrorInfo), e);
                }
            }

            private void InitializeDom()
            {
                LoadFile(ConfigDocument, ConfigFile);

                // Set before the loops below, because they read StateContainer and
                // ModuleContainer, whose getters would otherwise call InitializeDom again.
                m_domSerialized = true;

                // Coded states are merged into this sub provider, and an empty AcquisitionName
                // defaults to the key they were added under.
                foreach (KeyValuePair<string, State> pair in m_baseConnectionProvider.codedStates)
                {
                    StateContainer.Add(pair.Value, pair.Key);
                    
                    if (String.IsNullOrEmpty(pair.Value.AcquisitionName))
                    {
                        pair.Value.AcquisitionName = pair.Key;
                    }
                }
                // Cleared after merging, so coded states and modules reach only the first sub
                // provider that loads after they were added.
                m_baseConnectionProvider.codedStates.Clear();

                foreach (KeyValuePair<string, ConnectionModule> pair in m_baseConnectionProvider.codedModules)
                {
                    ModuleContainer.Add(pair.Value, pair.Key);
                    
                    if (String.IsNullOrEmpty(pair.Value.AcquisitionName))
                    {
                        pair.Value.AcquisitionName = pair.Key;
                    }
                }

                m_baseConnectionProvider.codedModules.Clear();

                // Once the connection config format is serailized then we need
                // to deduce all the paths that are not mentioned in individual
                // exclusion sets and populate the exclusions set for those paths.
                ExclusionsSet.DeduceExcludedPaths(GetAllPaths());
            }

            /// <summary>
            /// Returns the first element connected to the end, or null when none is.
            /// </summary>
            private PathElement GetPathElementConnectedTo(PathElementCollection pathElementCollection, PathEnd end)
            {
                foreach (PathElement element in pathElementCollection)
                {
                    if (element.IsConnectedTo(end))
                    {
                        return element;
                    }
                }

                return null;
            }

            /// <summary>
            /// Created on first use; subclasses supply their own set through CreatePolicies.
            /// </summary>
            protected PolicyData Policies
            {
                get
                {
                    if (m_Policies == null)
                    {
                        m_Policies = CreatePolicies();
                    }
                    return m_Policies as PolicyData;
                }
            }

            protected virtual Agilent.TMDeveloper.ComponentModel.Utility.PolicyData CreatePolicies()
            {
                return new PolicyData(this);
            }
            
            /// <summary>
            /// Builds a temporary PolicyData only to list its policy descriptors.
            /// </summary>
            public static PropertyDescriptorCollection GetAllPolicies(IServiceProvider sp)
            {
                return PolicyData.GetAllPolicies(new PolicyData(sp));
            }

            #region IConnectionService Members

            /// <summary>
            /// Returns a connection object as requested.
            /// It returns the object where its name is the same as that of the ConnectionName.
            /// The generic get connection method. Connection Type should be of type System.Type
            /// when called through this method.
            /// </summary>
            /// <param name="requestor">The requestor of the Connection Service. This is used to
            /// get the facilities like checking the object locator and for creation of the
            /// object</param>
            /// <param name="connectionName">The name of the object that is being requested.</param>
            /// <param name="connectionType">The type of the object that is expected. If null then 
            /// object of any type. Returns the object of the given name provided it can be casted
            /// to the given type.</param>
            /// <param name="throwException">If true, an exception is thrown if the connection resource is
            /// not found. If false then a null is returned if the connection resource is not found.</param>
            /// <returns>Returns the object of the given name provided it can be casted to the
            /// given type.</returns>
            /// <exception cref="UnrecognizedNameException">If object of the requested name and
            /// type was not found.</exception>
            /// <exception cref="ConnectionException">An object already exists with this name and of a different
            /// type</exception>
            public object GetConnection(object requestor, string connectionName, Type connectionType, bool throwException)
            {
                // Forwards to the three-argument overload, which signals a missing name by
                // throwing. The base provider catches that when throwException is false.
                return GetConnection(requestor, connectionName, connectionType);
            }

            /// <summary>
            /// Returns a connection object as requested.
            /// It returns the object where its name is the same as that of the ConnectionName.
            /// The generic get connection method. Connection Type should be of type System.Type
            /// when called through this method.
            /// </summary>
            /// <param name="requestor">The requestor of the Connection Service. This is used to
            /// get the facilities like checking the object locator and for creation of the
            /// object</param>
            /// <param name="connectionName">The name of the object that is being requested.</param>
            /// <param name="connectionType">The type of the object that is expected. If null then 
            /// object of any type. Returns the object of the given name provided it can be casted
            /// to the given type.</param>
            /// <returns>Returns the object of the given name provided it can be casted to the
            /// given type.</returns>
            /// <exception cref="UnrecognizedNameException">If object of the requested name and
            /// type was not found.</exception>
            /// <exception cref="ConnectionException">An object already exists with this name and of a different
            /// type</exception>
            public object GetConnection(object requestor, string connectionName, Type connectionType)
            {
                // Spaces are removed from the name, so "Main Switch" and "MainSwitch" are the same
                // connection.
                connectionName = connectionName.Replace(" ", "");

                // A module already handed out is returned again, with its Locator recomputed for
                // the current requestor.
                if (ChildComponents.Components[connectionName] != null)
                {
                    if (connectionType.IsAssignableFrom(ChildComponents.Components[connectionName].GetType()))
                    {
                        object result = ChildComponents.Components[connectionName];

                        if (result is ITmComponent && requestor is ITmComponent)
                        {
                            ((ITmComponent) result).Locator = LocatorManipulator.CombineLocators
                                (((ITmComponent) requestor).Locator, connectionName);
                        }
                        else if (result is ITmComponent)
                        {
                            ((ITmComponent) result).Locator = LocatorManipulator.CombineLocators
                                (LocatorManipulator.LocatorRoot, connectionName);
                        }

                        return result;
                    }

                    throw new IncompatibleTypeException(String.Format(CultureInfo.CurrentCulture
                                                                      , Resources.ConnectionObjectTypeInCompatible
                                                                      , connectionName
                                                                      , ChildComponents.Components[connectionName].GetType()
                                                                      , connectionType));
                }

                // Reading ModuleContainer can trigger the first load of the configuration.
                ConnectionModule module = ModuleContainer.GetModule(connectionName, this);
                
                if (module == null)
                {
                    throw new ConnectionResourceAcquisitionException(string.Format(CultureInfo.CurrentCulture
                                        , Resources.ConnectionObjectNotFound, connectionName));
                }

                if (connectionType.IsAssignableFrom(module.GetType()))
                {
                    module.Site = null;
                    ChildComponents.Add(module, connectionName);
                    
                    if (requestor is ITmComponent)
                    {
                        module.Locator = LocatorManipulator.CombineLocators
                            (((ITmComponent)requestor).Locator, connectionName);
                    }
                    else
                    {
                        module.Locator = LocatorManipulator.CombineLocators
                                        (LocatorManipulator.LocatorRoot, connectionName);
                    }
                    // Handlers are attached only on the first hand-out; later requests take the
                    // branch above, so they are never attached twice.
                    module.NotifyConnection += ConnectionComplete;
                    module.StatusChanged += ModuleStatusChanged;
                    module.GetConnectionObject += GetConnectionRequest;
                    module.RequestPrompt += PromptRequest;

                    // Return any type of  connection module object.
                    return module;
                }

                // A module of the wrong type is not added to ChildComponents.
                throw new IncompatibleTypeException(String.Format(CultureInfo.CurrentCulture
                                                                  , Resources.ConnectionTypeInCompatible
                                                                  , module.GetType()
                                                                  , connectionName
                                                                  , connectionType));
            }

            /// <summary>
            /// Force the prompt to be shown, it can be a dialog or a continue initialization
            /// The state name is used in this process. The given state is taken to be the
            /// new current state.
            /// </summary>
            /// <param name="requestor">The requestor of the Connection Service. This is used to
            /// get the facilities like checking the object locator and for creation of the
            /// object</param>
            /// <param name="promptName">The name of the Prompt that is being requested. The Connection
            /// prompt is fetched using the state name in the connection data.</param>
            /// <exception cref="UnrecognizedNameException">If an object of the requested name and 
            /// type for the prompt state was not found.</exception>
            public void Prompt(object requestor, string promptName)
            {
                // Same lookup as GetConnection, with the type fixed to ISimpleConnection and
                // Connect called on the result.
                promptName = promptName.Replace(" ", "");

                if (ChildComponents.Components[promptName] != null)
                {
                    if (typeof(ISimpleConnection).IsAssignableFrom(ChildComponents.Components[promptName].GetType()))
                    {
                        object component = ChildComponents.Components[promptName];

                        if (component is ITmComponent && requestor is ITmComponent)
                        {
                            ((ITmComponent)component).Locator
                                = LocatorManipulator.CombineLocators(((ITmComponent)requestor).Locator
                                , promptName);
                        }
                        else if (component is ITmComponent)
                        {
                            ((ITmComponent)component).Locator
                                = LocatorManipulator.CombineLocators(LocatorManipulator.LocatorRoot, promptName);
                        }

                        ((ISimpleConnection)component).Connect();
                        return;
                    }

                    throw new IncompatibleTypeException(String.Format(CultureInfo.CurrentCulture
                                      , Resources.ConnectionObjectTypeInCompatible, promptName
                                      , ChildComponents.Components[promptName].GetType(), typeof(ISimpleConnection)));
                }

                ConnectionModule module = ModuleContainer.GetModule(promptName, this);

                if (module == null)
                {
                    throw new ConnectionResourceAcquisitionException(string.Format(CultureInfo.CurrentCulture
                                , Resources.ConnectionObjectNotFound, promptName));
                }

                // A configured module that is not an ISimpleConnection is neither added nor
                // connected, and no exception is raised.
                if (typeof(ISimpleConnection).IsAssignableFrom(module.GetType()))
                {
                    module.Site = null;
                    ChildComponents.Add(module, promptName);

                    if (requestor is ITmComponent)
                    {
                        module.Locator = LocatorManipulator.CombineLocators(((ITmComponent)requestor).Locator, promptName);
                    }
                    else
                    {
                        module.Locator = LocatorManipulator.CombineLocators(LocatorManipulator.LocatorRoot, promptName);
                    }
                    module.NotifyConnection += ConnectionComplete;
                    module.StatusChanged += ModuleStatusChanged;
                    module.GetConnectionObject += GetConnectionRequest;
                    module.RequestPrompt += PromptRequest;

                    ((ISimpleConnection)module).Connect();
                }
            }

            /// <summary>
            /// Forces the switching from one connection state to the next. THis method aids
            /// in the forcing transition pattern in the operational state machine.
            /// This also plans to support the testmodule designer by the use of the ConnectionStateChange
            /// event.
            /// </summary>
            /// <param name="requestor">The requestor of the Connection Service. This is used to get
            /// the facilities like checking the object locator and for creation of the object.</param>
            /// <param name="initialStateName">The name of state that is to be forced.</param>
            public void Initialize(object requestor, string initialStateName)
            {
                // Spaces are removed from the state name before lookup.
                initialStateName = initialStateName.Replace(" ", "");

                // We need to clear all the connection objects that may be connected
                // from a previous connection process for this module.
                this.ClearConnections();

                // An empty name keeps the current state name but drops its paths and failure data
                // from the store.
                if (initialStateName == string.Empty)
                {
                    initialStateName = this.ConnectionStateStore.CurrentTestConnectionState;
                    this.ClearState();
                    this.ConnectionStateStore.SetState(requestor, initialStateName, null);
                    return;
                }

                this.ClearState();

                // An unknown name throws after connections and state have already been cleared.
                State state = StateContainer.GetState(initialStateName, this);
                if (state == null)
                {
                    throw new ConnectionStateException(string.Format(CultureInfo.CurrentCulture
                                            , Resources.ConnectionStateNotFound, initialStateName));
                }

                // Initialize always clears first, so SetNameOnly and ActionOnlyOverrideFile log a
                // warning and then act like ForceChange and ActionOnly. None does nothing more.
                switch (state.DirectTransition)
                {
                    case DirectTransitionEnum.ForceChange:
                        this.ConnectionStateStore.SetState(requestor, initialStateName, null);
                        return;
                    case DirectTransitionEnum.SetNameOnly:
                        Trace.WriteLineIf(TmTraceSwitch.ConnectionSwitch.TraceWarning, new TmTraceEntry
                            (this, TmTraceSwitch.ConnectionSwitch, TmTraceLevel.Warning
                             , "The State {0} is used for Initialize and hence it performed initialization activity including Clear. But the Configuration file has asked for SetNameOnly"
                             , initialStateName));
                        this.ConnectionStateStore.SetState(requestor, initialStateName, null);
                        return;
                    case DirectTransitionEnum.ActionOnly:
                        StateReached(state);
                        return;
                    case DirectTransitionEnum.ActionOnlyOverrideFile:
                        Trace.WriteLineIf(TmTraceSwitch.ConnectionSwitch.TraceWarning, new TmTraceEntry
                            (this, TmTraceSwitch.ConnectionSwitch, TmTraceLevel.Warning
                             , "The State {0} is used for Initialize and hence it performed initialization activity including Clear. But the Configuration file has asked for ActionOnly"
                             , initialStateName));
                        StateReached(state);
                        return;
                    default:
                        return;
                }
            }

            /// <summary>
            /// Forces the switching from one connection state to the next. This method aids
            /// in the forcing transition pattern in the operational state machine.
            /// This also plans to support the testmodule designer by the use of the ConnectionStateChange
            /// event.
            /// </summary>
            /// <param name="requestor">The requestor of the Connection Service. This is used to
            /// get the facilities like checking the object locator and for creation of the
            /// object</param>
            /// <param name="stateName">The name of state tha is to be forced.</param>
            public void ChangeToState(object requestor, string stateName)
            {
                stateName = stateName.Replace(" ", "");

                State state = StateContainer.GetState(stateName, this);

                if (state == null)
                {
                    throw new ConnectionStateException(string.Format(CultureInfo.CurrentCulture,
                                            Resources.ConnectionStateNotFound, stateName));
                }

                // None clears only. ForceChange clears and sets the name. SetNameOnly sets the
                // name without clearing. ActionOnly clears and runs the state.
                // ActionOnlyOverrideFile runs the state without clearing.
                switch (state.DirectTransition)
                {
                    case DirectTransitionEnum.None:
                        this.ClearConnections();
                        this.ClearState();
                        return;
                    case DirectTransitionEnum.ForceChange:
                        this.ClearConnections();
                        this.ClearState();
                        this.ConnectionStateStore.SetState(requestor, stateName, null);
                        return;
                    case DirectTransitionEnum.SetNameOnly:
                        this.ConnectionStateStore.SetState(requestor, stateName, null);
                        return;
                    case DirectTransitionEnum.ActionOnly:
                        this.ClearConnections();
                        this.ClearState();
                        StateReached(state);
                        return;
                    case DirectTransitionEnum.ActionOnlyOverrideFile:
                        StateReached(state);
                        return;
                    default:
                        return;
                }
            }

            /// <summary>
            /// Event raised when there occurs a change in the status of a Connection Path inside
            /// connection module.
            /// </summary>
            public event ConnectionStatusChangeEventHandler StatusChanged;

            /// <summary>
            /// This method is called by the connection module and the connection module sends a 
            /// sender of itself as the first parameter.
            /// </summary>
            /// <param name="requestor">The sender of the method. The connection module object.</param>
            public void ConnectionFailed(object requestor)
            {
                ConnectionFailed(requestor, string.Empty, false);
            }

            private bool m_connectionDisableIgnore = false;
            private bool m_connectionFailed = false;

            /// <summary>
            /// This method is called by the connection module and the connection module sends a 
            /// sender, failMessage and the DisableIgnore as its parameter
            /// </summary>
            /// <param name="requestor">The sender of the method. The connection module object. 
            /// The sender object can be a Connection Module or a Path Object</param>
            /// <param name="failMessage">The fail message sent by connection module to be displayed 
            /// in the Connection Failure Dialog Box.</param>
            /// <param name="disableIgnore">Determines whether the Ignore Button in the Connection 
            /// Failure Dialog Box should be enabled or not</param>
            public void ConnectionFailed(object requestor, string failMessage, bool disableIgnore)
            {
                // A Path sender can join a grouped failure. Any other sender is treated as a
                // whole-module failure with no path.
                if (requestor is Path)
                {
                    ConnectionFailImpl(requestor as Path, failMessage, disableIgnore);
                }
                else
                {
                    ConnectionFailImpl(null, failMessage, disableIgnore);
                }
            }

            private void PromptRequest(object sender, ConnectionModule.RequestPromptEventArgs e)
            {
                // A path flagged as a state runs the full state sequence instead of showing just
                // its own prompt.
                if (e.IsState)
                {
                    StateReached(e.ConnectedPath);
                    return;
                }

                PromptInfo info = e.Prompt.GetPrompt(this);

                if (info == null)
                {
                    // A missing prompt is silent only when the path asked for no prompt; otherwise
                    // it is traced and thrown.
                    if (e.NoPrompt)
                        return;

                    Exception exception = new ConnectionResourceAcquisitionException
                        (string.Format(CultureInfo.CurrentCulture
                                       , Resources.ConnectionDirectPromptNotFound, ((IComponent)sender).Site.Name));

                    Trace.WriteLineIf(TmTraceSwitch.ConnectionSwitch.TraceError,
                                      new TmTraceEntry(this, TmTraceSwitch.ConnectionSwitch, TmTraceLevel.Error, exception));

                    throw exception;
                }

                PromptInfo promptInfo = UpdatePrompt(info);

                // Direct prompts are shown without failure mode, without a fail message, and with
                // Ignore left enabled.
                m_baseConnectionProvider.ConnectionPromptDialogController.ShowPrompt(promptInfo, false, "", false);
            }

            [SuppressMessage("Microsoft.Design", "CA1062:Validate arguments of public methods",
                Justification = "It is validated, but this check is not detected by analysis")]
            private void ModuleStatusChanged(object sender, ConnectionStatusChangeEventArgs e)
            {
                // A sender without a site is named by ToString.
                string senderName = sender.ToString();
                if (sender is IComponent &&
                    ((IComponent)sender).Site != null)
                {
                    senderName = ((IComponent)sender).Site.Name;
                }
                Trace.WriteLineIf(TmTraceSwitch.ConnectionSwitch.TraceStatus,
                                  new TmTraceEntry(sender, TmTraceSwitch.ConnectionSwitch, TmTraceLevel.Status,
                                                   "Status of Path {0} in Module {1} changed from {2} to {3}",
                                                   e.ConnectionPathName, senderName, e.PreviousStatus,
                                                   e.Status));

                if (StatusChanged != null)
                {
                    StatusChanged(sender, e);
                }
            }

            private object GetConnectionRequest(object sender, ConnectionModule.GetConnectionEventArgs e)
            {
                // A module asking for another connection becomes its requestor, so the new
                // module's Locator is built under the asking module's Locator.
                return ((IConnectionService)this).GetConnection(sender, e.ConnectionName, e.ConnectionType);
            }

            /// <summary>
            /// True for an empty collection.
            /// </summary>
            private bool CheckIfAllVerified(PathNameCollection statePaths)
            {
                foreach (string pathName in statePaths)
                {
                    if (!verifiedPaths.Contains(pathName))
                    {
                        return false;
                    }
                }

                return true;
            }

            /// <summary>
            /// Shows the failure collected over a group: the accumulated message and Ignore setting
            /// move into the prompt fields, and the accumulators are reset.
            /// </summary>
            private void PromptConnectionFail(Path connectedPath)
            {
                m_failMessage = m_connectionFailMessage;
                m_disableIgnore = m_connectionDisableIgnore;
                verifiedPaths.Clear();
                m_connectionFailMessage = string.Empty;
                m_connectionDisableIgnore = false;
                m_connectionFailed = false;

                this.ConnectionStateStore.Failure = true;
                // The current state is rerun in failure mode. Without one, only a path with a
                // dialog or continue-dialog prompt can show the failure.
                State testConnectionState = this.StateContainer.GetState(this.ConnectionStateStore.CurrentTestConnectionState, this);
                if (testConnectionState != null)
                {
                    StateReached(testConnectionState);
                }
                else
                {
                    if (connectedPath.Prompt != null)
                    {
                        if (connectedPath.Prompt.Kind == PromptKind.ContinueDialog
                            || connectedPath.Prompt.Kind == PromptKind.Dialog)
                        {
                            StateReached(connectedPath);
                        }
                        else
                        {
                            throw new ConnectionStateException(string.Format(CultureInfo.CurrentCulture,
                                Resources.ConnectionStateNotFound, this.ConnectionStateStore.CurrentTestConnectionState));
                        }
                    }
                    else
                    {
                        throw new ConnectionStateException(string.Format(CultureInfo.CurrentCulture,
                                Resources.ConnectionStateNotFound, this.ConnectionStateStore.CurrentTestConnectionState));
                    }
                }

                // The fail message and Ignore setting are used only by prompts raised during this
                // call.
                m_failMessage = string.Empty;
                m_disableIgnore = false;
            }

            /// <summary>
            /// In a GroupFailure state, failures are collected until every path of the state has
            /// reported, by failing or validating. Everything else is handled at once.
            /// </summary>
            private void ConnectionFailImpl(Path connectedPath, string failMessage, bool disableIgnore)
            {
                if (connectedPath != null)
                {
                    State currTestConnectionState = this.StateContainer.GetState
                        (this.ConnectionStateStore.CurrentTestConnectionState, this);
                    if (currTestConnectionState != null
                        && currTestConnectionState.GroupFailure)
                    {
                        // Example with paths P1, P2 and P3: P1 fails with "a", P2 validates, P3
                        // fails with "b". Only after P3 is a single failure raised, with "a" and
                        // "b" on separate lines.
                        if (!CheckIfAllVerified(currTestConnectionState.Paths))
                        {
                            m_connectionFailed = true;
                            if (m_connectionFailMessage == string.Empty)
                            {
                                m_connectionFailMessage = failMessage;
                            }
                            else
                            {
                                m_connectionFailMessage += System.Environment.NewLine + failMessage;
                            }
                            if (disableIgnore)
                            {
                                // Once any path in the group asks to disable Ignore, it stays
                                // disabled for the combined failure.
                                m_connectionDisableIgnore = true;
                            }
                            verifiedPaths.Add(connectedPath.Name);

                            if (!CheckIfAllVerified(currTestConnectionState.Paths))
                            {
                                return;
                            }

                            // This re-enters through ConnectionFailed. Every path is verified by
                            // then, so the grouped branch is skipped and the combined failure
                            // takes the path below.
                            EventCompletionConnectionFail(connectedPath);
                            return;
                        }
                    }
                }

                // Any grouped failure still pending is discarded before a direct failure is
                // handled.
                verifiedPaths.Clear();
                m_connectionFailMessage = string.Empty;
                m_connectionDisableIgnore = false;
                m_connectionFailed = false;

                m_failMessage = failMessage;
                m_disableIgnore = disableIgnore;

                if (connectedPath == null)
                {
                    // A module-level failure marks all current action paths Failed, then reruns
                    // the current state so its failure prompt appears.
                    PopulateConnectionFailed(null);

                    if ((StateContainer.GetState(ConnectionStateStore.CurrentTestConnectionState, this)) == null)
                    {
                        throw new ConnectionIdentifierNotFoundException(string.Format(CultureInfo.CurrentCulture
                            , Resources.ConnectionStateNotFound, ConnectionStateStore.CurrentTestConnectionState));
                    }

                    StateReached(StateContainer.GetState
                        (this.ConnectionStateStore.CurrentTestConnectionState, this));
                }
                else
                {
                    // A single-path failure sets the failure flag without raising the Failed
                    // status event or marking other paths.
                    this.ConnectionStateStore.Failure = true;

                    State testConnectionState = this.StateContainer.GetState
                        (this.ConnectionStateStore.CurrentTestConnectionState, this);
                    if (testConnectionState != null)
                    {
                        StateReached(testConnectionState);
                    }
                    else
                    {
                        if (connectedPath.Prompt != null)
                        {
                            if (connectedPath.Prompt.Kind == PromptKind.ContinueDialog ||
                                connectedPath.Prompt.Kind == PromptKind.Dialog)
                            {
                                StateReached(connectedPath);
                            }
                            else
                            {
                                throw new ConnectionStateException
                                    (string.Format(CultureInfo.CurrentCulture, Resources.ConnectionStateNotFound,
                                                   this.ConnectionStateStore.CurrentTestConnectionState));
                            }
                        }
                        else
                        {
                            throw new ConnectionStateException(string.Format(CultureInfo.CurrentCulture,
                                                                             Resources.ConnectionStateNotFound,
                                                                             this.ConnectionStateStore.
                                                                                 CurrentTestConnectionState));
                        }
                    }
                }

                // Reset so later prompts do not show this failure's message.
                m_failMessage = string.Empty;
                m_disableIgnore = false;
            }

            [SuppressMessage("Microsoft.Design", "CA1062:Validate arguments of public methods",
                Justification = "It is validated, but this check is not detected by analysis")]
            private void ConnectionComplete(object sender, ConnectionModule.NotifyConnectionEventArgs e)
            {
                // Failed, Disconnect and Validated notifications are handled in that order and
                // each ends here; only a plain connect continues.
                if (e.Failed)
                {
                    ConnectionFailImpl(e.ConnectedPath, e.FailMessage, e.DisableIgnore);
                    return;
                }
                
                if (e.Disconnect)
                {
                    DisConnect(sender, e.ConnectedPath);
                    return;
                }

                // A validation counts toward a pending group failure; outside a GroupFailure state
                // it has no effect.
                if (e.Validated)
                {
                     State currTestConnectionState = this.StateContainer.GetState
                        (this.ConnectionStateStore.CurrentTestConnectionState, this);
                    if (currTestConnectionState != null
                        && currTestConnectionState.GroupFailure)
                     {
                         verifiedPaths.Add(e.ConnectedPath.Name);

                         if (CheckIfAllVerified(currTestConnectionState.Paths))
                         {
                             EventCompletionConnectionFail(e.ConnectedPath);
                         }
                     }
                    return;
                }
                        
                // With no current state name, any first connection is accepted. Otherwise the
                // container must allow moving from the current state to this path.
                if (this.ConnectionStateStore.CurrentTestConnectionState != string.Empty &&
                    !this.StateContainer.IsValidTransition(e.ConnectedPath.Name,
                        this.ConnectionStateStore.CurrentTestConnectionState, this))
                {
                    throw new ConnectionInvalidTransitionException(string.Format(CultureInfo.CurrentCulture,
                        Resources.ConnectionTransitionInvalid, e.ConnectedPath.Name,
                        this.ConnectionStateStore.CurrentTestConnectionState));
                }

                // Exclusions from the configuration come first, followed by those supplied by the
                // module.
                Path[] exclusionPaths = CollectExclusivePaths(e.ConnectedPath, e.ExclusionPaths);

                this.ConnectionStateStore.AddPath((ConnectionModule)sender, e.ConnectedPath, exclusionPaths);

                // If the connection path added is not marked connected then it should be
                // marked as pending connection as this is only the indicator of the start of the state
                // for path state the state name is the path name.
                if (e.ConnectedPath.Status == default(ConnectionStatus)
                    || e.ConnectedPath.Status == ConnectionStatus.NotConnected)
                {
                    ((ConnectionModule)sender).SetStatus(ConnectionStatus.PendingConnected
                        , e.ConnectedPath, 0);
                }

                // A path with its own prompt acts as a state. Without one, a state is reached only
                // once the connected paths complete it. Prompt must not be null here.
                if (e.ConnectedPath.Prompt.GetPrompt(this) != null)
                {
                    StateReached(e.ConnectedPath);
                }
                else
                {
                    State testConnectionState;
                    if (this.StateContainer.CheckForFullState
                            (e.ConnectedPath, this.ConnectionStateStore.ConnectionPaths
                            , this.ConnectionStateStore.CurrentTestConnectionState,
                             this, out testConnectionState))
                    {
                        StateReached(testConnectionState);
                    }
                }
            }

            /// <summary>
            /// Concatenates the configured exclusions and the module's, in that order, e.g. 2 + 1
            /// gives 3 paths. The result is null only when both are null, and it is always a new
            /// array.
            /// </summary>
            protected virtual Path[] CollectExclusivePaths(Path connectionPath, Path[] moduleExclusions)
            {
                Path[] exclusionPaths = GetPaths(ExclusionsSet.GetAllExcludedPaths(connectionPath.Name));
                Path[] paths;

                if (exclusionPaths != null && moduleExclusions != null)
                {
                    paths = new Path[exclusionPaths.Length + moduleExclusions.Length];

                    Array.Copy(exclusionPaths, 0, paths, 0, exclusionPaths.Length);
                    Array.Copy(moduleExclusions, 0, paths, exclusionPaths.Length, moduleExclusions.Length);
                }
                else if (moduleExclusions == null && exclusionPaths == null)
                {
                    paths = null;
                }
                else if (moduleExclusions == null)
                {
                    paths = new Path[exclusionPaths.Length];
                    Array.Copy(exclusionPaths, 0, paths, 0, exclusionPaths.Length);
                }
                else
                {
                    paths = new Path[moduleExclusions.Length];
                    Array.Copy(moduleExclusions, 0, paths, 0, moduleExclusions.Length);
                }

                return paths;
            }

            [SuppressMessage("Microsoft.Design", "CA1062:Validate arguments of public methods",
                Justification = "It is validated, but this check is not detected by analysis")]
            protected virtual void DisConnect(object module, Path connectionPath)
            {
                // Disconnecting a path that is not connected does nothing.
                if (!ConnectionStateStore.IsPathConnected(connectionPath))
                {
                    return;
                }

                DisconnectPrompt prompt = connectionPath.DisconnectPrompt;

                if (prompt == null || prompt.Kind == PromptKind.None)
                {
                    // A path with a manual step must have a disconnect prompt. Without one,
                    // nothing is shown.
                    if (connectionPath.HasManual)
                    {
                        Exception exception = new ConnectionResourceAcquisitionException
                            (string.Format(CultureInfo.CurrentCulture, Resources.DisconnectionPromptNotFound,
                                           connectionPath, ((TmComponent)module).ReportingName));

                        Trace.WriteLineIf(TmTraceSwitch.ConnectionSwitch.TraceError,
                                          new TmTraceEntry(this, TmTraceSwitch.ConnectionSwitch, TmTraceLevel.Error, exception));

                        throw exception;
                    }
                }
                else
                {
                    PromptInfo basePrompt = prompt.GetPrompt(this);
                    PromptInfo promptInfo = UpdatePrompt(basePrompt);

                    m_baseConnectionProvider.ConnectionPromptDialogController.ShowPrompt(promptInfo, false, "", false);
                }

                ConnectionStateStore.RemovePath((ConnectionModule)module, connectionPath);

                ((ConnectionModule)module).SetStatus(ConnectionStatus.NotConnected, connectionPath, 0);
 
                // With no prompt the state name becomes empty. Afterwards the disconnected state's
                // name is read from PreviousTestConnectionState.
                this.ConnectionStateStore.SetState(m_currentRequestor, prompt == null ? string.Empty : prompt.State, null);

                Trace.WriteLineIf(TmTraceSwitch.ConnectionSwitch.TraceStatus
                                  , new TmTraceEntry(this, TmTraceSwitch.ConnectionSwitch, TmTraceLevel.Status,
                                                     "The State {0} was disconnected."
                                                     , this.ConnectionStateStore.PreviousTestConnectionState));

                if (StatusChanged != null)
                {
                    StatusChanged(this, new ConnectionStatusChangeEventArgs
                                            (ConnectionStatus.Connected, ConnectionStatus.NotConnected,
                                             this.ConnectionStateStore.PreviousTestConnectionState
                                             , this.ConnectionStateStore.RetryCount, false));
                }

                // A disconnect prompt that names a state reports that state as reached.
                if (prompt != null && prompt.State != string.Empty)
                {
                    Trace.WriteLineIf(TmTraceSwitch.ConnectionSwitch.TraceStatus
                                        , new TmTraceEntry(this, TmTraceSwitch.ConnectionSwitch, TmTraceLevel.Status,
                                            "The State {0} was reached due to disconnection of State {1}."
                                            , this.ConnectionStateStore.CurrentTestConnectionState
                                            , this.ConnectionStateStore.PreviousTestConnectionState));

                    if (StatusChanged != null)
                    {
                        StatusChanged(this, new ConnectionStatusChangeEventArgs
                                                (ConnectionStatus.Connected, ConnectionStatus.Connected,
                                                    this.ConnectionStateStore.CurrentTestConnectionState
                                                    , this.ConnectionStateStore.RetryCount, false));
                    }
                }
            }

            /// <summary>
            /// connModules runs parallel to connPaths and may hold nulls. The index advances for
            /// every path so the two stay aligned.
            /// </summary>
            private void CallPreConnect(object requestor, out ConnectionModule[] connModules, out Path[] connPaths)
            {
                int count = 0;

                connPaths = this.ConnectionStateStore.GetCurrentActionPaths(out connModules);
                if (connPaths != null)
                {
                    count = 0;
                    foreach (Path connPath in connPaths)
                    {
                        if (connModules[count] != null)
                        {
                            // While a failure is being retried, only modules whose status is
                            // Failed are called.
                            if (this.ConnectionStateStore.Failure)
                            {
                                if (connModules[count].Status == ConnectionStatus.Failed)
                                {
                                    connModules[count].PreConnect(requestor, connPath);
                                }
                            }
                            else
                            {
                                connModules[count].PreConnect(requestor, connPath);
                            }
                        }
                        count++;
                    }
                }
            }

            private void CallPostConnect(object requestor, ConnectionModule[] connModules, Path[] connPaths)
            {
                int count = 0;

                if (connPaths != null)
                {
                    count = 0;
                    foreach (Path connPath in connPaths)
                    {
                        if (connModules[count] != null)
                        {
                            if (this.ConnectionStateStore.Failure)
                            {
                                if (connModules[count].Status == ConnectionStatus.Failed)
                                {
                                    connModules[count].PostConnect(requestor, connPath);
                                }
                            }
                            else
                            {
                                connModules[count].PostConnect(requestor, connPath);
                            }
                        }
                        count++;
                    }
                }
            }

            /// <summary>
            /// With no prompt found, a missing prompt is an error only when one was expected;
            /// otherwise nothing is shown.
            /// </summary>
            private void ShowPrompt(string testConnectionStateName, PromptInfo pI, bool hasPrompt)
            {
                if (pI == null)
                {
                    if (hasPrompt)
                    {
                        Exception exception = null;

                        // In failure mode the message names the previous state, which is the one
                        // the prompt was looked up against.
                        if (this.ConnectionStateStore.Failure)
                        {
                            exception = new ConnectionResourceAcquisitionException
                                (string.Format(CultureInfo.CurrentCulture,
                                               Resources.ConnectionPromptNotFound, testConnectionStateName,
                                               this.ConnectionStateStore.PreviousTestConnectionState));
                        }
                        else
                        {
                            exception = new ConnectionResourceAcquisitionException
                                (string.Format(CultureInfo.CurrentCulture,
                                               Resources.ConnectionPromptNotFound, testConnectionStateName,
                                               this.ConnectionStateStore.CurrentTestConnectionState));
                        }

                        Trace.WriteLineIf(TmTraceSwitch.ConnectionSwitch.TraceError,
                                          new TmTraceEntry(this, TmTraceSwitch.ConnectionSwitch, TmTraceLevel.Error, exception));
                        throw exception;
                    }
                }
                else
                {
                    // A state other than the current one always prompts. Re-entering the same
                    // state prompts while RetryCount <= MaxNumberOfRetries, e.g. a limit of 2
                    // allows counts 0, 1 and 2.
                    if (testConnectionStateName != this.ConnectionStateStore.CurrentTestConnectionState
                        || Policies.MaxNumberOfRetries >= this.ConnectionStateStore.RetryCount)
                    {
                        PromptInfo promptInfo = UpdatePrompt(pI);

                        m_baseConnectionProvider.ConnectionPromptDialogController.ShowPrompt
                            (promptInfo, this.ConnectionStateStore.Failure, m_failMessage
                            , m_disableIgnore || Policies.DisableIgnore);
                    }
                    else if(Policies.MaxRetryError)
                    {
                        throw new MaxTriesException();
                    }
                }
            }

            [SuppressMessage("Microsoft.Design", "CA1062:Validate arguments of public methods",
                Justification = "It is validated, but this check is not detected by analysis")]
            protected virtual void StateReached(Path testConnectionState)
            {
                Path[] connPathList;

                // Order: record the state's paths, PreConnect, prompt if the store requires
                // action, PostConnect, then mark the state complete.
                string connName = StateName(testConnectionState, out connPathList);

                this.ConnectionStateStore.SetCurrentStatePaths(connPathList);

                ConnectionModule[] connModules;
                Path[] connPaths;

                CallPreConnect(testConnectionState, out connModules, out connPaths);
              
                if (ShouldShowPrompt(testConnectionState))
                {
                    ShowPrompt(connName, testConnectionState.Prompt.GetPrompt(this), true);
                }
              
                CallPostConnect(testConnectionState, connModules, connPaths);
               
                StateConnectionComplete(testConnectionState);
            }

            [SuppressMessage("Microsoft.Design", "CA1062:Validate arguments of public methods",
                Justification = "It is validated, but this check is not detected by analysis")]
            protected virtual void StateReached(State testConnectionState)
            {
                Type stateType = null;
                Path[] connPathList;

                string connName = StateName(testConnectionState, out connPathList);

                // Invoking the base connection state reada method
                if (testConnectionState.Type != string.Empty)
                {
                    stateType = System.Type.GetType(testConnectionState.Type);

                    if (stateType != null && typeof(IConnectionState).IsAssignableFrom(stateType))
                    {
                        object result;

                        if (ChildStates.Components[testConnectionState.AcquisitionName] != null)
                        {
                            result = ChildStates.Components[testConnectionState.AcquisitionName];
                        }
                        else
                        {
                            result = ComponentService.CreateComponent(m_currentRequestor, stateType
                                , ChildStates, testConnectionState.AcquisitionName);
                        }

                        ((IConnectionState)result).StateReached(this, testConnectionState);
                    }
                }

                this.ConnectionStateStore.SetCurrentStatePaths(connPathList);
                ConnectionModule[] connModules;
                Path[] connPaths;
                CallPreConnect(testConnectionState, out connModules, out connPaths);
                if (ShouldShowPrompt(testConnectionState))
                {
                    PromptInfo pI = null;
                    PromptInfo newPI = null;
                    bool hasPrompt = false;

                    // In failure mode the prompt is chosen relative to the previous state name,
                    // otherwise relative to the current one.
                    if (this.ConnectionStateStore.Failure)
                    {
                        hasPrompt = testConnectionState.GetPrompt(this.ConnectionStateStore.PreviousTestConnectionState, this, out pI);
                    }
                    else
                    {
                        hasPrompt = testConnectionState.GetPrompt(this.ConnectionStateStore.CurrentTestConnectionState, this, out pI);
                    }

                    string promptString = string.Empty;
                    // Fragment text from each path is appended on its own line. E.g. Text
                    // "Connect" with fragments "A" and "B" gives "Connect", a blank line, "A",
                    // "B".
                    foreach (Path path in GetPaths(testConnectionState.Paths.PathNames))
                    {
                        if (path.PromptFragmentText != string.Empty)
                        {
                            promptString = promptString + System.Environment.NewLine + path.PromptFragmentText;
                        }
                    }

                    // Fragments are added only to non-HTML prompts that exist; otherwise the
                    // prompt is used as found.
                    if (promptString != string.Empty && pI != null && pI.IsHtml != true)
                    {
                        if (pI.Text == string.Empty)
                        {
                            newPI = new PromptInfo(pI.IsHtml, pI.HtmlFile, pI.GraphicFile, promptString);
                        }
                        else
                        {
                            newPI = new PromptInfo(pI.IsHtml, pI.HtmlFile, pI.GraphicFile, pI.Text
                                                                           + System.Environment.NewLine + promptString);
                        }
                    }
                    else
                    {
                        newPI = pI;
                    }

                    ShowPrompt(connName, newPI, hasPrompt);
                }
                CallPostConnect(testConnectionState, connModules, connPaths);

                StateConnectionComplete(testConnectionState);
            }

            /// <summary>
            /// Asks the shared store whether this state and its paths still need an action for the
            /// requestor.
            /// </summary>
            protected virtual bool ShouldShowPrompt(object testConnectionState)
            {
                Path[] connPathList;

                string connName = (testConnectionState is State)
                                      ? StateName((State)testConnectionState, out connPathList)
                                      : StateName((Path)testConnectionState, out connPathList);

                return ConnectionStateStore.IsActionRequired(m_currentRequestor, connName, connPathList);
            }

            private string StateName(State testConnectionState, out Path[] connPathList)
            {
                // A state without paths is treated as a single path named after the state itself.
                if (testConnectionState.Paths == null || testConnectionState.Paths.Count == 0)
                {
                    connPathList = GetPaths(new string[] { testConnectionState.AcquisitionName });
                }
                else
                {
                    connPathList = GetPaths(testConnectionState.Paths.PathNames);
                }

                return testConnectionState.AcquisitionName;
            }

            private string StateName(Path testConnectionState, out Path[] connPathList)
            {
                connPathList = new Path[] { testConnectionState };
                return testConnectionState.Name;
            }

            [SuppressMessage("Microsoft.Design", "CA1062:Validate arguments of public methods",
                Justification = "It is validated, but this check is not detected by analysis")]
            protected virtual void StateConnectionComplete(object testConnectionState)
            {
                Path[] connPathList;

                string connName = (testConnectionState is State)
                                      ? StateName((State) testConnectionState, out connPathList)
                                      : StateName((Path) testConnectionState, out connPathList);

                // Computed before SetState, which moves CurrentTestConnectionState. Re-reaching
                // the current state outside failure mode changes no statuses and raises no events.
                bool isChanging = connName != this.ConnectionStateStore.CurrentTestConnectionState
                                  || this.ConnectionStateStore.Failure;

                // Removing the paths connected in the previous transition.
                ConnectionModule[] connModules;
                // Paths left behind by the previous transition are set NotConnected first.
                Path[] connPaths = ConnectionStateStore.GetRemovedPaths(out connModules);

                int count = 0;
                if (connPaths != null)
                {
                    foreach (Path connPath in connPaths)
                    {
                        if (connModules[count] != null)
                        {
                            connModules[count].SetStatus(ConnectionStatus.NotConnected,
                                                         connPath, 0);
                        }
                        count++;
                    }
                }

                connPaths = ConnectionStateStore.GetCurrentStatePaths(out connModules);

                // When current state reached, ConnectionStateStore will point to the Paths 
                // encounted in the Current State reached. But it will point to the Path
                // associated with the Current State which is the Paths in the Previous State.
                this.ConnectionStateStore.SetState(m_currentRequestor, connName, connPathList);

                // The failure flag is captured and cleared before statuses are set, so anything
                // reached from here starts outside failure mode.
                bool wasFailure = this.ConnectionStateStore.Failure;
                bool failed = false;

                this.ConnectionStateStore.Failure = false;

                if (isChanging)
                {
                    if (connPaths != null)
                    {
                        count = 0;
                        foreach (Path connPath in connPaths)
                        {
                            if (connModules[count] != null)
                            {
                                // In failure mode, a Failed module becomes Connected or Ignored.
                                // Any other module marks the pass as failed and is updated only in
                                // a GroupFailure state.
                                if (wasFailure)
                                {
                                    if (connModules[count].Status == ConnectionStatus.Failed)
                                    {
                                        if (m_baseConnectionProvider.ConnectionPromptDialogController.ConnectionIgnored)
                                        {
                                            connModules[count].SetStatus(ConnectionStatus.NotConnectedIgnored, connPath, this.ConnectionStateStore.RetryCount);
                                        }
                                        else
                                        {
                                            connModules[count].SetStatus(ConnectionStatus.Connected, connPath, this.ConnectionStateStore.RetryCount);
                                        }
                                    }
                                    else
                                    {
                                        failed = true;
                                        State testConnState = testConnectionState as State;
                                        if (testConnState != null && testConnState.GroupFailure)
                                        {
                                            if (m_baseConnectionProvider.ConnectionPromptDialogController.ConnectionIgnored)
                                            {
                                                connModules[count].SetStatus(ConnectionStatus.NotConnectedIgnored, connPath, this.ConnectionStateStore.RetryCount);
                                            }
                                            else
                                            {
                                                connModules[count].SetStatus(ConnectionStatus.Connected, connPath, this.ConnectionStateStore.RetryCount);
                                            }
                                        }
                                    }
                                }
                                else
                                {
                                    if (m_baseConnectionProvider.ConnectionPromptDialogController.ConnectionIgnored)
                                    {
                                        connModules[count].SetStatus(ConnectionStatus.NotConnectedIgnored, connPath, this.ConnectionStateStore.RetryCount);
                                    }
                                    else
                                    {
                                        connModules[count].SetStatus(ConnectionStatus.Connected, connPath, this.ConnectionStateStore.RetryCount);
                                    }
                                }
                            }
                            count++;
                        }
                    }
                    if (wasFailure && failed && m_connectionFailed)
                    {
                        // m_connectionFailed is set only together with adding a verified path, and
                        // both are reset together, so the list is not empty here.
                        if (verifiedPaths[0] != null)
                        {
                            Path path = null;
                            // The failure is shown against the first current path that took part
                            // in the group.
                            foreach (Path curPath in connPaths)
                            {
                                if (verifiedPaths.Contains(curPath.Name))
                                {
                                    path = curPath;
                                    break;
                                }
                            }
                            PromptConnectionFail(path);
                        }
                    }
                    // Whether the user chose Ignore is read from the dialog controller after the
                    // prompt.
                    if (m_baseConnectionProvider.ConnectionPromptDialogController.ConnectionIgnored)
                    {
                        Trace.WriteLineIf(TmTraceSwitch.ConnectionSwitch.TraceStatus
                                            , new TmTraceEntry(this, TmTraceSwitch.ConnectionSwitch, TmTraceLevel.Status,
                                                "The State {0} was reached but it was Ignored from the Connection Prompt Dialog. The retry count on this state is {1}."
                                                , this.ConnectionStateStore.CurrentTestConnectionState, this.ConnectionStateStore.RetryCount));

                        if (StatusChanged != null)
                        {
                            StatusChanged(this, new ConnectionStatusChangeEventArgs
                                                    (ConnectionStatus.Connected, ConnectionStatus.NotConnectedIgnored,
                                                        this.ConnectionStateStore.CurrentTestConnectionState
                                                        , this.ConnectionStateStore.RetryCount, false));
                        }
                    }
                    else
                    {
                        Trace.WriteLineIf(TmTraceSwitch.ConnectionSwitch.TraceStatus
                                            , new TmTraceEntry(this, TmTraceSwitch.ConnectionSwitch, TmTraceLevel.Status,
                                                "The State {0} was reached and is Connected after the Connection Prompt. The retry count on this state is {1}."
                                                , this.ConnectionStateStore.CurrentTestConnectionState, this.ConnectionStateStore.RetryCount));

                        if (StatusChanged != null)
                        {
                            StatusChanged(this, new ConnectionStatusChangeEventArgs
                                                    (ConnectionStatus.Connected, ConnectionStatus.Connected,
                                                        this.ConnectionStateStore.CurrentTestConnectionState
                                                        , this.ConnectionStateStore.RetryCount, false));
                        }
                    }
                }
            }

            /// <summary>
            /// Called when every path of a group has reported. Any failure is raised once with the
            /// combined message; otherwise the group bookkeeping is reset.
            /// </summary>
            private void EventCompletionConnectionFail(Path connectedPath)
            {
                if (m_connectionFailed)
                {
                    if (m_connectionFailMessage != string.Empty)
                    {
                        ConnectionFailed(connectedPath, m_connectionFailMessage, m_connectionDisableIgnore);
                    }
                    else
                    {
                        ConnectionFailed(connectedPath);
                    }
                }
                else
                {
                    verifiedPaths.Clear();
                }
            }

            protected virtual void PopulateConnectionFailed(Path connPath)
            {
                // The Failed status event is raised before the paths are marked and before the
                // flag is set.
                Trace.WriteLineIf(TmTraceSwitch.ConnectionSwitch.TraceStatus, new TmTraceEntry(this
                    , TmTraceSwitch.ConnectionSwitch, TmTraceLevel.Status, "The State {0} that was just connection has been reported to be Failed. The retry count on this state is {1}."
                    , this.ConnectionStateStore.CurrentTestConnectionState, this.ConnectionStateStore.RetryCount));

                if (StatusChanged != null)
                {
                    StatusChanged(this, new ConnectionStatusChangeEventArgs(ConnectionStatus.Connected,
                                                                            ConnectionStatus.Failed,
                                                                            this.ConnectionStateStore.
                                                                                CurrentTestConnectionState
                                                                            ,
                                                                            this.ConnectionStateStore.RetryCount,
                                                                            false));
                }

                ConnectionModule[] connModules;
                Path[] connPaths = ConnectionStateStore.GetCurrentActionPaths(out connModules);
                if (connPaths != null)
                {
                    int count = 0;
                    foreach (Path path in connPaths)
                    {
                        // The reporting path itself is skipped. The index still advances so
                        // modules stay aligned with paths.
                        if (ReferenceEquals(path, connPath))
                        {
                            count++;
                        }
                        else
                        {
                            if (connModules[count] != null)
                            {
                                connModules[count].SetStatus(ConnectionStatus.Failed, path, 0);
                            }
                            count++;
                        }
                    }
                }

                this.ConnectionStateStore.Failure = true;
            }

            /// <summary>
            /// Searches only modules already handed out. Results follow module and path order, not
            /// the order of pathNames, and unknown names are silently dropped.
            /// </summary>
            public Path[] GetPaths(string[] pathNames)
            {
                ArrayList arr = new ArrayList();
                ArrayList pathNamesList = new ArrayList(pathNames);

                foreach (ConnectionModule module in this.ChildComponents.Components)
                {
                    foreach (Path path in module.GetPaths())
                    {
                        if (pathNamesList.Contains(path.Name))
                        {
                            arr.Add(path);
                        }
                    }
                }
                Path[] paths = (Path[])arr.ToArray(typeof(Path));

                return paths;
            }

            /// <summary>
            /// Covers every configured module, once per AcquisitionName, using the module GetModule
            /// selects for that name.
            /// </summary>
            public Path[] GetAllPaths()
            {
                ArrayList arr = new ArrayList();
                ArrayList moduleNames = new ArrayList();

                foreach (ConnectionModule module in this.ModuleContainer.Components)
                {
                    // Several container entries may share an AcquisitionName; the paths of each
                    // name are collected only once.
                    if (!moduleNames.Contains(module.AcquisitionName))
                    {
                        moduleNames.Add(module.AcquisitionName);

                        ConnectionModule connModule;

                        connModule = this.ModuleContainer.GetModule(module.AcquisitionName, this);

                        foreach (Path path in connModule.GetPaths())
                        {
                            arr.Add(path);
                        }
                    }
                }

                Path[] paths = (Path[])arr.ToArray(typeof(Path));

                return paths;
            }

            #endregion IConnectionService Members

            #region Private Classes

            // The serialization manager is designed to support the Connection Data
            // and it using a TmConnectionRoot component to serialize itself. The 
            // requirement is such that the manager must be a part of the comonent's
            // site. So this is designed to be that site.

            #region SerializationManager

            [SuppressMessage("Microsoft.Maintainability", "CA1506:AvoidExcessiveClassCoupling",
                Justification = "It is fine, since we are within an implementation where everything is done here.")]
            public class SerializationManager : IDesignerSerializationManager
            {
                /// <summary>
                /// Minimal serialization manager for ConnectionRootSerializer; most members are
                /// intentionally inert.
                /// </summary>
                private readonly BaseConnectionProvider.SubConnectionProvider m_connectionProvider;

                public SerializationManager(SubConnectionProvider connectionProvider)
                {
                    m_connectionProvider = connectionProvider;
                }

                public event ResolveNameEventHandler ResolveName;
                public event EventHandler SerializationComplete;

                public void AddSerializationProvider(IDesignerSerializationProvider provider)
                {
                }

                public string GetName(Object value)
                {
                    return null;
                }

                private readonly ContextStack m_context = new ContextStack();

                public ContextStack Context
                {
                    get
                    {
                        return m_context;
                    }
                }

                public void SetName(Object instance, String name)
                {
                }

                public Object GetSerializer(Type objectType, Type serializerType)
                {
                    return ConnectionRootSerializer.GetSerializer(objectType, serializerType);
                }

                /// <summary>
                /// Only "ExclusionsSet" resolves. The field is returned, not the property, because
                /// the property would start InitializeDom again during deserialization.
                /// </summary>
                public Object GetInstance(String name)
                {
                    if (name == "ExclusionsSet")
                        return m_connectionProvider.m_exclusionsSet;
                    return null;
                }

                private IDictionary<string, IFilterableConnectionElement> m_filterableConnectionElement
                    = new Dictionary<string, IFilterableConnectionElement>();

                private void AddFilter(string name, IFilterableConnectionElement element)
                {
                    if (element != null)
                    {
                        m_filterableConnectionElement.Add(name, element);
                    }
                }

                public void UpdateFilterExpressions()
                {
                }

                /// <summary>
                /// Fills the raw container fields, not the properties, for the same reason as
                /// GetInstance. arguments must not be null.
                /// </summary>
                public Object CreateInstance(Type type, ICollection arguments, string name, bool addToContainer)
                {
                    object[] parameters = new object[arguments.Count];
                    arguments.CopyTo(parameters, 0);

                    // We havce to return an existing object from the container instead!
                    if (type == null)
                    {
                        // A null type means an existing module is referenced by name, not a new
                        // one created.
                        return m_connectionProvider.m_moduleContainer[name];
                    }

                    object result = Activator.CreateInstance(type, parameters);

                    if (addToContainer)
                    {
                        if (result is ConnectionModule)
                        {
                            // The first instance registered under a name wins. A later duplicate
                            // is still constructed but is then discarded.
                            if (m_connectionProvider.m_moduleContainer.Contains(name))
                            {
                                return m_connectionProvider.m_moduleContainer[name];
                            }
                            m_connectionProvider.m_moduleContainer.Add((ConnectionModule) result, name);
                        }
                        else if (result is ConnectionAsset)
                        {
                            if (m_connectionProvider.m_assetContainer.Contains(name))
                            {
                                return m_connectionProvider.m_assetContainer[name];
                            }
                            m_connectionProvider.m_assetContainer.Add((ConnectionAsset) result, name);
                        }
                        else if (result is State)
                        {
                            if (m_connectionProvider.m_stateContainer.Contains(name))
                            {
                                return m_connectionProvider.m_stateContainer[name];
                            }
                            m_connectionProvider.m_stateContainer.Add((State) result, name);
                        }
                        else
                        {
                            // No name accepted. Hence setting the name here.

                            // We dont have any IComponent which can be added into this container 
                            // but we want to see whether a "Name" property exists.

                            PropertyDescriptor p = TypeDescriptor.GetProperties(result)["Name"];

                            if (p != null)
                            {
                                // Objects outside the containers receive their name through a
                                // "Name" property when they have one.
                                p.SetValue(result, name);
                            }

                            // Add exclusions to this instance
                            if (result is ExclusivePaths)
                            {
                                m_connectionProvider.m_exclusionsSet.Add((ExclusivePaths) result);
                            }
                        }
                    }
                    else
                    {
                        // We dont have any IComponent which can be added into this container 
                        // but we want to see whether a "Name" property exists.

                        PropertyDescriptor p = TypeDescriptor.GetProperties(result)["Name"];

                        if (p != null)
                        {
                            p.SetValue(result, name);
                        }
                    }

                    return result;
                }

                public PropertyDescriptorCollection Properties
                {
                    get
                    {
                        return new PropertyDescriptorCollection(new PropertyDescriptor[] { });
                    }
                }

                /// <summary>
                /// Resolution order: the exact name; then "type, assembly" without version; then a
                /// loaded assembly whose FullName equals the remainder; then one with the same
                /// simple name. E.g. "N.T,A,Version=v" tries "N.T,A" second.
                /// </summary>
                public Type GetType(String typeName)
                {
                    Type type = System.Type.GetType(typeName);

                    string[] typeElements = typeName.Split(new char[] {','});
                    string typeClassName = typeElements[0];
                    string typeStrongName = typeElements.Length >= 2 ? typeElements[1] : string.Empty;
                    string typeAssemblyFullName = typeElements.Length > 2
                                                      ? string.Join(",", typeElements, 1, typeElements.Length - 1)
                                                      : string.Empty;
                    string typeVersionOnlyName = typeElements.Length >= 2
                                                     ? string.Join(",", typeElements, 0, 2)
                                                     : string.Empty;

                    if (type == null && typeVersionOnlyName != string.Empty)
                    {
                        type = System.Type.GetType(typeVersionOnlyName);
                    }

                    if (type == null)
                    {
                        // Try to see if the assembly full name is given and match with the assembly.
                        foreach (Assembly assembly in AppDomain.CurrentDomain.GetAssemblies())
                        {
                            if (assembly.FullName == typeAssemblyFullName)
                            {
                                type = assembly.GetType(typeClassName);
                                if (type != null)
                                {
                                    return type;
                                }
                            }
                        }

                        // Try to see if the assembly has the same name and (possibly different version) and match with the assembly.
                        foreach (Assembly assembly in AppDomain.CurrentDomain.GetAssemblies())
                        {
                            if (assembly.GetName().Name == typeStrongName)
                            {
                                type = assembly.GetType(typeClassName);
                                if (type != null)
                                {
                                    return type;
                                }
                            }
                        }
                    }

                    return type;
                }

                public Object GetService(Type serviceType)
                {
                    return null;
                }

                private string m_errorInfo = string.Empty;

                public string ErrorInfo
                {
                    get { return m_errorInfo; }
                }

                public void ReportError(Object errorInformation)
                {
                    // Messages are appended without a separator; LoadFile treats any text here as
                    // a failure.
                    m_errorInfo += errorInformation;
                }

                public void RemoveSerializationProvider(IDesignerSerializationProvider provider)
                {
                    if (SerializationComplete != null)
                    {
                        return;
                    }
                }

                private readonly XmlDocument xmlDocument = new XmlDocument();

                public XmlDocument XmlDocument
                {
                    get { return xmlDocument; }
                }

                private string m_fileName = string.Empty;

                public string FileName
                {
                    get
                    {
                        return m_fileName;
                    }
                    set
                    {
                        // Every assignment resets the document to an empty Connections root in the
                        // connection namespace and pushes it onto Context again.
                        m_fileName = value;

                        xmlDocument.LoadXml("<?xml version=\"1.0\" encoding=\"utf-8\" ?>" +
                                            "<Connections xmlns=\"urn:Agilent.TMDeveloper.ComponentModel.Services.Station:Connection\"></Connections>");
                        Context.Push(xmlDocument);
                    }
                }

                public void Write()
                {
                    XmlTextWriter writer = new XmlTextWriter(m_fileName, null);
                    // Indented output for a readable saved file.
                    writer.Formatting = Formatting.Indented;
                    xmlDocument.WriteTo(writer);
                    writer.Flush();
                    writer.Close();
                }
            }

            #endregion SerializationManager

            #region PolicyData

            [SuppressMessage("Microsoft.Maintainability", "CA1506:AvoidExcessiveClassCoupling",
                Justification = "It is fine, since we are within a IConnetionService implementation.")]
            public class PolicyData : Agilent.TMDeveloper.ComponentModel.Utility.PolicyData
            {
                public PolicyData(object owner)
                    : base(owner)
                {
                }

                /// <summary>
                /// The default int.MaxValue effectively means the retry limit is never reached.
                /// </summary>
                [Description("Defines the maximum number of connection failure retries allowed.")]
                [DefaultValue(int.MaxValue)]
                [PolicyKey("Connection.MaxNumberOfRetries")]
                public int MaxNumberOfRetries
                {
                    get { return (int) GetPolicy("MaxNumberOfRetries"); }
                }

                [Description
                    ("Defines whether the disable button in the Connection Failure prompt should be enabled or not.")]
                [DefaultValue(false)]
                [PolicyKey("Connection.DisableIgnore")]
                public bool DisableIgnore
                {
                    get { return (bool) GetPolicy("DisableIgnore"); }
                }

                [Description("Defines whether an exception should be thrown when the maximum number of connection failure retries was reached and still fails.")]
                [DefaultValue(false)]
                [PolicyKey("Connection.MaxRetryError")]
                public bool MaxRetryError
                {
                    get
                    {
                        return (bool)GetPolicy("MaxRetryError");
                    }
                }
            }

            #endregion PolicyData

            #endregion Private Classes
        }

        #endregion Base Connection Provider

        #region Directory Converter

        /// <summary>
        /// Suffix used by the directory converter for the DataDirectory property.
        /// </summary>
        private class ConnectionDataDirectoryConverter : AdapterDirectoryNameConverter
        {
            protected override string GetSuffix()
            {
                return "EquipmentConfiguration";
            }
        }

        /// <summary>
        /// Suffix used by the converter for the ConfigurationFile property.
        /// </summary>
        private class DataFileConverter : AdapterDirectoryNameConverter
        {
            protected override string GetSuffix()
            {
                return @"EquipmentConfiguration\ConnectionData.xml";
            }
        }

        #endregion Directory Converter

        #region Fields

        private const string m_defaultConfigurationFile = @"{TmDeveloperData}\EquipmentConfiguration\ConnectionData.xml";
        private const string m_defaultDataDirectory = "";
        private readonly ConnectionStateStore m_connectionStateStore;

        #endregion Fields

        /// <summary>
        /// Complete Constructor.
        /// </summary>
        public BaseConnectionProvider()
            : base()
        {
            // One store for the whole provider, shared by every sub provider.
            this.m_connectionStateStore = new ConnectionStateStore();
        }

        /// <summary>
        /// The object where the store of different states of connection are stored.
        /// </summary>
        [DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
        [Browsable(false)]
        public virtual ConnectionStateStore ConnectionStateStore
        {
            get
            {
                return this.m_connectionStateStore;
            }
        }

        /// <summary>
        /// Disposal of implementaton specific resources.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            // Deletes the temporary HTML prompts. A file that is already gone or still locked is
            // skipped.
            if (disposing)
            {
                foreach (string fileName in m_tempHtmlFiles)
                {
                    try
                    {
                        File.Delete(fileName);
                    }
                    catch
                    {
                        // Ignore exception as the file may be empty
                    }
                }

                // The controller exists only if it was ever requested.
                if (m_connectionPromptDialogController != null)
                {
                    m_connectionPromptDialogController.Dispose();
                }
            }

            base.Dispose(disposing);
        }

        /// <summary>
        /// Numbers TempHtml files for the lifetime of this provider; it is never decreased.
        /// </summary>
        private int m_tempHtmlFileCount = 0;

        private readonly ArrayList m_tempHtmlFiles = new ArrayList();
        private readonly ProviderCollection providerCollection = new ProviderCollection();
        private string m_configLocation = string.Empty;

        #region Events

        /// <summary>
        /// Raised when the Initalized method is called.
        /// </summary>
        public event ConnectionInitializedEventHandler ConnectionInitialized;

        #endregion
        #region Public Methods

        /// <summary>
        /// Clears all the different states of connection present in the store.
        /// </summary>
        public virtual void ClearState()
        {
            this.ConnectionStateStore.Clear();
        }

        /// <summary>
        /// Clears all connections connected by this connection provider.
        /// </summary>
        public virtual void ClearAllConnections()
        {
            // Clears the handed-out modules of every sub provider.
            providerCollection.ClearConnections();
        }

        /// <summary>
        /// Clears all provider and connections currently cached by this provider
        /// </summary>
        public virtual void ClearAllProviders()
        {
            // Forgets all sub providers without clearing their connections or the state store, so
            // the next Initialize rebuilds them.
            providerCollection.Clear();
        }

        #endregion Public Methods

        /// <summary>
        /// Re-raised with the original sender so listeners see which module or sub provider
        /// changed.
        /// </summary>
        private void BaseConnectionProvider_StatusChanged(object sender, ConnectionStatusChangeEventArgs e)
        {
            if (StatusChanged != null)
            {
                StatusChanged(sender, e);
            }
        }

        #region Private Methods

        private static bool IsConfigEmbedded(string configFileName)
        {
            return configFileName.StartsWith(FileResourceIdentifier);
        }

        private static bool ContainsFileStringInConfig(string configFileName)
        {
            return configFileName.StartsWith(FileFileIdentifier);
        }

        private string GetConfigFile(string configFileName)
        {
            if (configFileName.IndexOf
                ("urn:Agilent.TMDeveloper.ComponentModel.Services.Station:Connection") != -1)
            {
                return configFileName;
            }

            if (IsConfigEmbedded(configFileName))
            {
                return configFileName.Remove(0, FileResourceIdentifier.Length);
            }
            
            if (ContainsFileStringInConfig(configFileName))
            {
                return configFileName.Remove(0, FileFileIdentifier.Length);
            }

            return configFileName;
        }

        /// <summary>
        /// Inline and embedded configurations use the current directory; file paths use their own
        /// directory after decoding.
        /// </summary>
        private static string GetConfigFileDirectory(string configFileName)
        {
            if (configFileName.IndexOf
                ("urn:Agilent.TMDeveloper.ComponentModel.Services.Station:Connection") != -1)
            {
                // If it is defined by a schema, get the directory of the requesting assembly
                return CommonDirectories.CurrentDirectory;
            }

            if (IsConfigEmbedded(configFileName))
            {
                return CommonDirectories.CurrentDirectory;
            }
            
            if (ContainsFileStringInConfig(configFileName))
            {
                return System.IO.Path.GetDirectoryName(configFileName.Remove(0, FileFileIdentifier.Length));
            }

            return System.IO.Path.GetDirectoryName(CommonDirectories.DecodeDirectoryName(configFileName));
        }

        private string ReplaceResourceFileName(string fileName, string origResourceName)
        {
            if (fileName.StartsWith(FileResourceIdentifier))
            {
                return fileName.Remove(0, FileResourceIdentifier.Length);
            }
            else
            {
                int index = origResourceName.LastIndexOf('.');

                string assemblyName = origResourceName.Remove(index, origResourceName.Length - index);
                index = assemblyName.LastIndexOf('.');

                return assemblyName.Remove
                    (index + 1, assemblyName.Length - index - 1) + fileName;
            }
        }

        #endregion Private Methods

        private static string FileFileIdentifier = "file://";
        private static string FileResourceIdentifier = "res://";

        #region Implementation of IConnectionService

        /// <summary>
        /// Returns a connection object as requested.
        /// It returns the object where its name is the same as that of the ConnectionName.
        /// The generic get connection method. Connection Type should be of type System.Type
        /// when called through this method.
        /// </summary>
        /// <param name="requestor">The requestor of the Connection Service. This is used to
        /// get the facilities like checking the object locator and for creation of the
        /// object</param>
        /// <param name="connectionName">The name of the object that is being requested.</param>
        /// <param name="connectionType">The type of the object that is expected. If null then 
        /// object of any type. Returns the object of the given name provided it can be casted
        /// to the given type.</param>
        /// <param name="throwException">If true, an exception is thrown if the connection resource is
        /// not found. If false then a null is returned if the connection resource is not found.</param>
        /// <returns>Returns the object of the given name provided it can be casted to the
        /// given type.</returns>
        object IConnectionService.GetConnection(object requestor, string connectionName, System.Type connectionType, bool throwException)
        {
            try
            {
                // With throwException set, a requestor that was never initialized raises
                // NoInitializeCallMade here.
                bool result = providerCollection.Contains(requestor, false, throwException);
                if (result)
                {
                    return providerCollection[requestor].GetConnection(requestor, connectionName, connectionType, throwException);
                }
                else
                {
                    return null;
                }
            }
            catch (Exception)
            {
                // When throwException is false, every failure, including a name not found in the
                // sub provider, becomes null; `throw;` keeps the original stack.
                if (throwException)
                {
                    throw;
                }
                return null;
            }
        }

        /// <summary>
        /// Returns a connection object as requested.
        /// It returns the object where its name is the same as that of the ConnectionName.
        /// The generic get connection method. Connection Type should be of type System.Type
        /// when called through this method.
        /// </summary>
        /// <param name="requestor">The requestor of the Connection Service. This is used to
        /// get the facilities like checking the object locator and for creation of the
        /// object</param>
        /// <param name="connectionName">The name of the object that is being requested.</param>
        /// <param name="connectionType">The type of the object that is expected. If null then 
        /// object of any type. Returns the object of the given name provided it can be casted
        /// to the given type.</param>
        /// <returns>Returns the object of the given name provided it can be casted to the
        /// given type.</returns>
        /// <exception cref="UnrecognizedNameException">If object of the requested name and
        /// type was not found.</exception>
        object IConnectionService.GetConnection(object requestor, string connectionName, System.Type connectionType)
        {
            return ((IConnectionService)this).GetConnection(requestor, connectionName, connectionType, true);
        }

        /// <summary>
        /// Force the prompt to be shown, it can be a dialog or a continue initialization
        /// The state name is used in this process. The given state is taken to be the
        /// new current state.
        /// </summary>
        /// <param name="requestor">The requestor of the Connection Service. This is used to
        /// get the facilities like checking the object locator and for creation of the
        /// object</param>
        /// <param name="promptName">The name of the Prompt that is being requested. The Connection
        /// prompt is fetched using the state name in the connection data.</param>
        void IConnectionService.Prompt(object requestor, string promptName)
        {
            // Called only to throw NoInitializeCallMade for an unknown requestor; the result is
            // not needed.
            providerCollection.Contains(requestor, false, true);
            providerCollection[requestor].Prompt(requestor, promptName);
        }

        /// <summary>
        /// Forces the switching from one connection state to the next. THis method aids
        /// in the forcing transition pattern in the operational state machine.
        /// This also plans to support the testmodule designer by the use of the ConnectionStateChange
        /// event.
        /// </summary>
        /// <param name="requestor">The requestor of the Connection Service. This is used to get
        /// the facilities like checking the object locator and for creation of the object.</param>
        /// <param name="initialStateName">The name of state that is to be forced.</param>
        void IConnectionService.Initialize(object requestor, string initialStateName)
        {
            // Captured before anything below can change ConfigurationFile, since that setter
            // resets m_domLoaded.
            bool isDomLoaded = m_domLoaded;
            // A file set through the property persists. One taken from a ConnectionData attribute
            // is forgotten here and must be supplied again by the requestor.
            if (!m_configFileDirectlyInitialized)
            {
                m_configurationFile = string.Empty;
            }

            // An empty state name for a requestor that already has a provider does nothing else:
            // no event is raised and nothing is loaded.
            if (initialStateName == string.Empty)
            {
                if (providerCollection.Contains(requestor))
                    return;
            }

            //Looking if there are any data attributes associated with the type and using this information
            //if we are not initialized.
            if (!providerCollection.Contains(requestor, false) || 
                (providerCollection.Contains(requestor, false) && providerCollection.Contains(requestor, true)))
            {
                foreach (Attribute attrib in requestor.GetType().GetCustomAttributes(typeof(ConnectionDataAttribute), false))
                {
                    ConnectionDataAttribute attribute = attrib as ConnectionDataAttribute;
                    // Only attributes whose System matches ConfigurationLocation apply; the
                    // default matches an attribute with an empty System.
                    if (attribute != null && attribute.System == ConfigurationLocation)
                    {
                        System.Uri uri = new Uri(attribute.Url);
                        // A "res" URL is stored whole. Any other URL is reduced to its local path
                        // with leading backslashes trimmed. Both go through the ConfigurationFile
                        // setter.
                        if (uri.Scheme == "res")
                        {
                            this.ConfigurationFile = attribute.Url;
                            this.m_configFileDirectlyInitialized = false;
                        }
                        else
                        {
                            this.ConfigurationFile = uri.LocalPath.TrimStart('\\');
                            this.m_configFileDirectlyInitialized = false;
                        }
                    }
                }
            }

            // Raised before any configuration is loaded.
            if (ConnectionInitialized != null)
            {
                ConnectionInitialized(this, new ConnectionInitializedEventArgs(requestor, initialStateName));
            }

            // With no state name and a plain file that does not exist, there is no data to load.
            // The state name is kept, the store is cleared, and the requestor's connections are
            // dropped.
            if (initialStateName == string.Empty &&
                (m_configurationFile.IndexOf(
                    "urn:Agilent.TMDeveloper.ComponentModel.Services.Station:Connection") == -1 &&
                    !IsConfigEmbedded(this.ConfigurationFile)) &&
                !File.Exists(CommonDirectories.DecodeDirectoryName(m_configurationFile)))
            {
                initialStateName = this.ConnectionStateStore.CurrentTestConnectionState;
                ClearState();
                this.ConnectionStateStore.SetState(this, initialStateName, null);

                if (providerCollection.Contains(requestor))
                {
                    providerCollection.ClearConnections(requestor);
                }

                return;
            }
            // This below "If" statement needs to be executed when the connection
            // State is reset by the "Reset Connection Manager" button in the OperationalStateMachine.
            // This forced the re-checking of the whether the file had changed or not. If the connection
            // data has configured the data to be in a file the the requestor's assembly is used to resolve
            // the file name if its relative. If the requestor is common and used a general module with which
            // the connection file is embedded as resource then the connection data never gets re-initialized
            // by the new requestor sent in the Initialize method hence the modules are not picked up. Because
            // this method has been made resilient with respect to refreshing he xml file when needed the call
            // has been added here so that initialization does occur.

            // Note that getting the xml file again wont harm as before this call was the sole responsibility
            // of this method and all optimization had to be done in the same method. Now the only thing that is
            // different is the method is called before Initialization and all checks are in the called method
            // itself.
            if (isDomLoaded)
            {
                GetXmlDocument(requestor);
            }

            // An existing sub provider is reused when it belongs to the requestor itself, when no
            // state name is given, or when it has already loaded. Only its handed-out modules are
            // cleared.
            if (providerCollection.Contains(requestor) &&
                (providerCollection.Contains(requestor, true) 
                    || initialStateName == string.Empty || providerCollection[requestor].m_domSerialized))
            {
                providerCollection.ClearConnections(requestor);
            }
            else
            {
                // Before creating a new sub provider, descendants are dropped if they share the
                // requestor's Locator, have not loaded yet, or a state name was given.
                ArrayList arr = providerCollection.GetChildProviderKeys(requestor);
                foreach (object key in arr)
                {
                    ITmComponent comp = key as ITmComponent;
                    ITmComponent current = requestor as ITmComponent;

                    if (comp != null && current != null && comp.Locator == current.Locator)
                    {
                        providerCollection.Remove(key);
                    }
                    else if (!providerCollection[key].m_domSerialized || initialStateName != string.Empty)
                    {
                        providerCollection.Remove(key);
                    }
                }

                // Cannot collide: an exact entry always takes the reuse branch above.
                providerCollection.Add(requestor, new SubConnectionProvider(requestor, this));

                // These three must be set before any container is touched, because the containers
                // load lazily from ConfigDocument.
                providerCollection[requestor].ConfigFile = this.ConfigurationFile;
                providerCollection[requestor].ConfigDocument = GetXmlDocument(requestor);
                // An empty DataDirectory falls back to the configuration file's directory.
                if (this.DataDirectory == string.Empty)
                {
                    providerCollection[requestor].DataDirectory = GetConfigFileDirectory(this.ConfigurationFile);
                }
                else
                {
                    providerCollection[requestor].DataDirectory = CommonDirectories.DecodeDirectoryName
                                                                      (this.DataDirectory);
                }
                providerCollection[requestor].StatusChanged += BaseConnectionProvider_StatusChanged;
            }

            // Finds the exact entry just added, or in the reuse branch possibly an ancestor's
            // provider.
            providerCollection[requestor].Initialize(requestor, initialStateName);
        }

        /// <summary>
        /// Forces the switching from one connection state to the next. This method aids
        /// in the forcing transition pattern in the operational state machine.
        /// This also plans to support the testmodule designer by the use of the ConnectionStateChange
        /// event.
        /// </summary>
        /// <param name="requestor">The requestor of the Connection Service. This is used to
        /// get the facilities like checking the object locator and for creation of the
        /// object</param>
        /// <param name="stateName">The name of state tha is to be forced.</param>
        void IConnectionService.ChangeToState(object requestor, string stateName)
        {
            providerCollection.Contains(requestor, false, true);
            providerCollection[requestor].ChangeToState(requestor, stateName);
        }

        /// <summary>
        /// Event raised when there occurs a change in the status of a Connection Path inside
        /// connection module.
        /// </summary>
        public event ConnectionStatusChangeEventHandler StatusChanged;

        /// <summary>
        /// This method is called by the connection module and the connection module sends a 
        /// sender of itself as the first parameter.
        /// </summary>
        /// <param name="requestor">The sender of the method. The connection module object.</param>
        void IConnectionService.ConnectionFailed(object requestor)
        {
            providerCollection.Contains(requestor, false, true);
            ((IConnectionService)this).ConnectionFailed(requestor, string.Empty, false);
        }

        /// <summary>
        /// This method is called by the connection module and the connection module sends a 
        /// sender, failMessage and the DisableIgnore as its parameter
        /// </summary>
        /// <param name="requestor">The sender of the method. The connection module object. 
        /// The sender object can be a Connection Module or a Path Object</param>
        /// <param name="failMessage">The fail message sent by connection module to be displayed 
        /// in the Connection Failure Dialog Box.</param>
        /// <param name="disableIgnore">Determines whether the Ignore Button in the Connection 
        /// Failure Dialog Box should be enabled or not</param>
        void IConnectionService.ConnectionFailed(object requestor, string failMessage, bool disableIgnore)
        {
            providerCollection.Contains(requestor, false, true);
            providerCollection[requestor].ConnectionFailed(requestor, failMessage, disableIgnore);
        }
        #endregion IConnectionService Members

        #region IServiceProvider Members

        /// <summary>
        /// The Connection Prompt Dialog Controller that is used to control the behaviour of the Prompt.
        /// </summary>
        [Description("The Connection Prompt Dialog controller that controls the " +
            "basic properties of the Connection Prompt like Type, Title etc and also provides the history " +
            "of the connection prompts")]
        [RefreshProperties(RefreshProperties.All)]
        [DesignerSerializationVisibility(DesignerSerializationVisibility.Content)]
        public ConnectionPromptDialogController ConnectionPromptDialogController
        {
            get
            {
                // Created on first access with the Site current at that moment.
                if (m_connectionPromptDialogController == null)
                {
                    m_connectionPromptDialogController = new ConnectionPromptDialogController(this, this.Site);
                }

                return m_connectionPromptDialogController;
            }
        }
        
        /// <summary>
        /// Name of the File in which the data is to be found.
        /// </summary>
        [Description("The name of the location that should be used to identify the connection " +
                "data .")]
        [RefreshProperties(RefreshProperties.All)]
        [DefaultValue("")]
        public string ConfigurationLocation
        {
            get
            {
                return this.m_configLocation;
            }
            set
            {
                this.m_configLocation = value;
            }
        }

        private ConnectionPromptDialogController m_connectionPromptDialogController;

        /// <summary>
        /// Name of the directory in which the html and files for the prompts are available
        /// </summary>
        [Description("The absolute or relative folder where the grpahic/html files realted to " +
            "connection prompts will be located; an empty string (default) causes the ConfigurationFile directory to be used. " +
            "The directory is created if it does not exist.")]
        [RefreshProperties(RefreshProperties.All)]
        [DefaultValue("")]
        [Editor(typeof(FolderNameEditor), typeof(UITypeEditor))]
        [TypeConverter(typeof(ConnectionDataDirectoryConverter))]
        public string DataDirectory
        {
            get
            {
                return m_dataDirectory;
            }
            set
            {
                m_dataDirectory = CommonDirectories.CheckPath(value, false);
            }
        }

        private string m_configurationFile = @"{TmDeveloperData}\EquipmentConfiguration\ConnectionData.xml";
        private string m_dataDirectory = "";

        /// <summary>
        /// Name of the file in which the data is to be found.
        /// </summary>
        [Description("The name of the file containing connection data; must be a valid file name that follows the conneciton schema.")]
        [RefreshProperties(RefreshProperties.All)]
        [DefaultValue("{TmDeveloperData}\\EquipmentConfiguration\\ConnectionData.xml")]
        [TypeConverter(typeof(DataFileConverter))]
        [Editor(typeof(FileNameEditor), typeof(UITypeEditor))]
        public string ConfigurationFile
        {
            get
            {
                return m_configurationFile;
            }
            set
            {
                // Assigning the current value leaves the state store and the loaded document
                // untouched.
                if (value.Equals(m_configurationFile))
                {
                    return;
                }
                if (value.IndexOf("urn:Agilent.TMDeveloper.ComponentModel.Services.Station:Connection") != -1)
                {
                    m_configurationFile = value;
                }
                else if (IsConfigEmbedded(value))
                {
                    m_configurationFile = value;
                }
                else
                {
                    // Check File name only if the config file is not verified by a schema.
                    m_configurationFile = CommonDirectories.CheckPath(value, true);
                }

                if (!this.Site.DesignMode && !IsConfigEmbedded(m_configurationFile) && m_configurationFile.IndexOf
                    ("urn:Agilent.TMDeveloper.ComponentModel.Services.Station:Connection") == -1)
                {
                    // Outside design mode a plain file must open for exclusive read and write. A
                    // missing, read-only or locked file throws here.
                    FileStream s = File.Open(CommonDirectories.DecodeDirectoryName(m_configurationFile), FileMode.Open, FileAccess.ReadWrite, FileShare.None);
                    s.Close();
                }

                // The store is cleared but keeps the current state name, and the next
                // GetXmlDocument call reloads.
                string curState = this.ConnectionStateStore.CurrentTestConnectionState;
                this.ConnectionStateStore.Clear();
                this.ConnectionStateStore.SetState(this, curState, null);
                m_domLoaded = false;
                m_configFileDirectlyInitialized = true;
            }
        }

        /// <summary>
        /// Gets the ConnectionProvider associated with the object passed.
        /// </summary>
        /// <param name="requestor">The Requestor for whom the ConnectionProvider object needs to be fetched.</param>
        /// <returns>The ConnectionProvider object. If none then null is returned.</returns>
        public IFilterProvider GetFilterProvider(object requestor)
        {
            // Also answers for descendants of an initialized requestor; returns null when none
            // covers it.
            if (providerCollection.Contains(requestor))
            {
                return providerCollection[requestor];
            }
            else
            {
                return null;
            }
        }

        /// <summary>
        /// Gets the XmlSchemaCollection object of type XmlSchemaCollection containing a collection of schemas used to validate loaded xml data.
        /// </summary>
        protected virtual XmlSchemaCollection SchemaCollection
        {
            get
            {
                // Built once from the schema embedded in this assembly under the name below, which
                // must be present.
                if (this.IsSchemaCollectionInitialized)
                {
                    return this.m_schemaCollection;
                }
                else
                {
                    // Build schema collection
                    const string BaseConnectionSchemaName = "Agilent.TMAdapters.Standard.StationAdapters.BaseConnectionProvider.xsd";
                    Stream schemaEntry = System.Reflection.Assembly.GetExecutingAssembly().GetManifestResourceStream(BaseConnectionSchemaName);
                    this.m_schemaCollection.Add("urn:Agilent.TMDeveloper.ComponentModel.Services.Station:Connection", new XmlTextReader(schemaEntry));
                    this.IsSchemaCollectionInitialized = true;
                    return this.m_schemaCollection;
                }
            }
        }

        /// <summary>
        /// Method to indicate whether we already built the SchemaCollection.
        /// </summary>
        protected bool IsSchemaCollectionInitialized
        {
            get;
            private set;
        }

        #endregion IServiceProvider Members

        #region Private Fields

        private readonly Dictionary<string, ConnectionModule> codedModules = new Dictionary<string, ConnectionModule>();
        private readonly Dictionary<string, State> codedStates = new Dictionary<string, State>();
        private bool m_configFileDirectlyInitialized;
        private bool m_domLoaded;

        private XmlDocument m_baseXmlDom = new XmlDocument();

        private readonly XmlSchemaCollection m_schemaCollection = new XmlSchemaCollection();

        #endregion Private Fields

        /// <summary>
        /// Method adding coded states 
        /// </summary>
        public void AddStates(string name, State state)
        {
            codedStates.Add(name, state);
        }

        /// <summary>
        /// Method adding coded Modules 
        /// </summary>
        public void AddModules(string name, ConnectionModule module)
        {
            codedModules.Add(name, module);
        }

        /// <summary>
        /// Event raised when the base zml has been loaded.
        /// </summary>
        [SuppressMessage("Microsoft.Design", "CA1062:Validate arguments of public methods",
            Justification = "It is validated, but this check is not detected by analysis")]
        public event EventHandler XmlDomLoaded;

        /// <summary>
        /// Returns the Xml document as loaded from the location according to the schema.
        /// </summary>
        protected internal virtual XmlDocument GetXmlDocument(object requestor)
        {
            // Cached until ConfigurationFile is set again.
            if (m_domLoaded)
            {
                return m_baseXmlDom;
            }

            m_baseXmlDom = new XmlDocument();
            m_baseXmlDom.XmlResolver = null;

            XmlValidatingReader validatingReader;
            if (m_configurationFile.IndexOf
                ("urn:Agilent.TMDeveloper.ComponentModel.Services.Station:Connection") != -1)
            {
                // This overload parses the string itself as XML, so inline configuration is
                // validated as text, not as a path.
                validatingReader = new XmlValidatingReader(m_configurationFile, XmlNodeType.Document, null);
            }
            else if (IsConfigEmbedded(this.ConfigurationFile))
            {
                Stream baseStream = requestor.GetType().Assembly.GetManifestResourceStream
                                       (GetConfigFile(this.ConfigurationFile));

                if (baseStream != null)
                {
                    validatingReader = new XmlValidatingReader(baseStream, XmlNodeType.Document, null);
                }
                else
                {
                    throw new ConnectionException("The connection file could not be found");
                }
            }
            else
            {
                validatingReader = new XmlValidatingReader(new XmlTextReader(CommonDirectories.DecodeDirectoryName(m_configurationFile)));
            }

            // The validator keeps its XmlResolver: without one it does not look the schema up in Schemas.
            // The DTD is ignored instead, so that no external DTD or entity is read.
            ((XmlTextReader)validatingReader.Reader).DtdProcessing = DtdProcessing.Ignore;
            // Validates the whole document against the connection schema. ValidationCallBack
            // throws, so reading stops at the first problem.
            validatingReader.ValidationType = ValidationType.Schema;
            validatingReader.Schemas.Add(SchemaCollection);
            validatingReader.ValidationEventHandler += ValidationCallBack;

            try
            {
                // The pass only validates; the content is loaded again below for the DOM.
                while (validatingReader.Read())
                {
                }
            }
            finally
            {
                validatingReader.Close();
            }

            if (m_configurationFile.IndexOf
                ("urn:Agilent.TMDeveloper.ComponentModel.Services.Station:Connection") != -1)
            {
                // Inline configuration is loaded from the string itself.
                m_baseXmlDom.LoadXml(m_configurationFile);
            }
            else if (IsConfigEmbedded(this.ConfigurationFile))
            {
                Stream baseStream = requestor.GetType().Assembly.GetManifestResourceStream
                                        (GetConfigFile(this.ConfigurationFile));

                m_baseXmlDom.Load(baseStream);
            }
            else
            {
                m_baseXmlDom.Load(CommonDirectories.DecodeDirectoryName(m_configurationFile));
            }

            // Coded builders and child files are checked before the document counts as loaded. A
            // failure leaves m_domLoaded false, so the next call reloads.
            ValidateCodedMethod(requestor, m_baseXmlDom);

            //Raise 'Loaded' event on this object
            m_domLoaded = true;

            if (XmlDomLoaded != null)
            {
                XmlDomLoaded(this, new EventArgs());
            }

            return m_baseXmlDom;
        }

        /// <summary>
        /// Tries the bare file name in the data directory first, then a rooted path as given, then
        /// the relative path under the data directory. E.g. "img\p.png" with "D" tries "D\p.png",
        /// then "D\img\p.png".
        /// </summary>
        internal static string GetFileName(string innerDataFileName, string dataDirectory, string configFile)
        {
            // A null name gives an empty string; an empty data directory falls back to the
            // configuration's directory.
            if (innerDataFileName == null)
            {
                return string.Empty;
            }

            string filePart = System.IO.Path.GetFileName(innerDataFileName);

            if (dataDirectory == string.Empty)
            {
                dataDirectory = GetConfigFileDirectory(configFile);
            }

            string fileName = System.IO.Path.GetFullPath(System.IO.Path.Combine(dataDirectory, filePart));
            if (File.Exists(fileName))
            {
                return fileName;
            }

            if (System.IO.Path.IsPathRooted(innerDataFileName))
            {
                return innerDataFileName;
            }

            return System.IO.Path.GetFullPath(System.IO.Path.Combine(dataDirectory, innerDataFileName));
        }

        #region Public Methods

        /// <summary>
        /// Gets all the States defined in the state container containing the states.
        /// </summary>
        /// <param name="requestor"></param>
        /// <returns></returns>
        public ICollection GetStates(object requestor)
        {
            // Returns null for a requestor that was never initialized; the overloads below assume
            // an initialized requestor.
            return providerCollection.Contains(requestor)
                       ? providerCollection[requestor].StateContainer.Components
                       : null;
        }

        /// <summary>
        /// Gets all Assets defined in the asset container containing the assets.
        /// </summary>
        /// <param name="requestor"></param>
        /// <returns></returns>
        public ICollection GetAssets(object requestor)
        {
            return providerCollection.Contains(requestor)
                       ? providerCollection[requestor].AssetContainer.Components : null;
        }

        /// <summary>
        /// Gets all the Modules defined in the module container for the provided name.
        /// </summary>
        /// <param name="requestor"></param>
        /// <param name="moduleName"></param>
        /// <returns></returns>
        public ICollection GetModules(object requestor, string moduleName)
        {
            return providerCollection.Contains(requestor)
                       ? providerCollection[requestor].ModuleContainer.GetModule(moduleName) : null;
        }

        /// <summary>
        /// Gets all States defined in the state container for a given state name.
        /// </summary>
        /// <param name="requestor"></param>
        /// <param name="stateName"></param>
        /// <returns></returns>
        public ICollection GetStates(object requestor, string stateName)
        {
            // Throws NullReferenceException when no provider covers the requestor.
            return providerCollection[requestor].StateContainer.GetState(stateName);
        }

        /// <summary>
        /// Gets an Asset defined in the asset container given the name of the asset.
        /// </summary>
        /// <param name="requestor"></param>
        /// <param name="assetName"></param>
        /// <returns></returns>
        public ConnectionAsset GetAsset(object requestor, string assetName)
        {
            return providerCollection[requestor].AssetContainer.GetAsset(assetName);
        }

        /// <summary>
        /// Gets all the modules defined in the module container.
        /// </summary>
        /// <param name="requestor"></param>
        /// <returns></returns>
        public ICollection GetModules(object requestor)
        {
            return providerCollection[requestor].ModuleContainer.Components;
        }

        /// <summary>
        /// Gets the Exclusions Set.
        /// </summary>
        /// <param name="requestor"></param>
        /// <returns></returns>
        public ExclusionsSet GetExclusions(object requestor)
        {
            return providerCollection[requestor].ExclusionsSet;
        }

        /// <summary>
        /// Gets all the Paths specified in all modules of this connection service provider.
        /// </summary>
        /// <param name="requestor"></param>
        /// <returns>A Path[] array object containing the connection paths.</returns>
        public Path[] GetAllPaths(object requestor)
        {
            return providerCollection[requestor].GetAllPaths();
        }

        /// <summary>
        /// Validates the coded methods that are not specified in the xml document.
        /// This method takes in the main xml document, it searches for the 
        /// connection methods specified in this document are invokes them once
        /// a connection object of the given type has been created. Subsequently
        /// this method recusively goes into each xml file specified in the method
        /// attributes which are not empty and invokes all methods once it created
        /// an instance of the object. Note that the coded instance of the object
        /// is discarded after this validation.
        /// </summary>
        /// <param name="requestor">The object that is doing the requesting.</param>
        /// <param name="xmlDom">The Xml Document loaded from the connection</param>
        public virtual void ValidateCodedMethod(object requestor, XmlDocument xmlDom)
        {
            // Mirrors LoadFile without invoking anything: builder types must load, be
            // constructible, and have the named method. Child files must pass the schema and are
            // checked recursively.
            XmlNodeList list = xmlDom.DocumentElement.GetElementsByTagName(AdditionalConfigurationFile);

            foreach (XmlNode childNode in list)
            {
                if (!ReferenceEquals(childNode.ParentNode, xmlDom.DocumentElement))
                {
                    continue;
                }

                if (childNode.Attributes[Type] != null)
                {
                    Type builderType = System.Type.GetType(childNode.Attributes[Type].Value);

                    if (builderType != null)
                    {
                        // The builder is constructed, so its constructor runs, even though the
                        // instance is discarded.
                        object builder = Activator.CreateInstance(builderType);

                        MethodInfo builderMethod = builderType.GetMethod(childNode.Attributes[MethodName].Value);

                        if (builder == null || builderType.
                            GetMethod(childNode.Attributes[MethodName].Value) == null)
                        {
                            throw new ConnectionException(string.Format(CultureInfo.CurrentCulture
                                , Resources.CodedConfigMethodFailed
                                , childNode.Attributes[MethodName].Value));
                        }
                    }
                    else
                    {
                        throw new TypeLoadException(string.Format(CultureInfo.CurrentCulture
                            , Resources.CodedConfigTypeNotLoaded, childNode.Attributes[Type].Value));
                    }
                }

                if (childNode.Attributes[FileName] != null)
                {
                    string childFile = childNode.Attributes[FileName].Value;

                    XmlValidatingReader validatingReader = null;

                    bool embedded = false;
                    Assembly assembly = requestor.GetType().Assembly;

                    // A rooted child path is used as written, skipping both the resource lookup
                    // and directory resolution.
                    if (!System.IO.Path.IsPathRooted(childFile))
                    {
                        // This is to support handling of additional files seperately. 
                        // The additional files will be appended to the main one!
                        if (IsConfigEmbedded(this.ConfigurationFile))
                        {
                            // We can check to see if the an assembly is specified in the additional configuration file.
                            // This is to let the user specify the assembly indirectly in the configuration. Also this
                            // will enable large embedded adapters who are supposed to think that all embedded files come
                            // from one assembly to host resources from any assembly given the finer control on assemblies.
                            if (childNode.Attributes[Assembly] != null &&
                                childNode.Attributes[Assembly].Value != string.Empty)
                            {
                                bool assemblyFound = false;

                                foreach (Assembly currentAssembly in AppDomain.CurrentDomain.GetAssemblies())
                                {
                                    if (currentAssembly.GetName().Name == childNode.Attributes[Assembly].Value)
                                    {
                                        assembly = currentAssembly;
                                        assemblyFound = true;
                                        break;
                                    }
                                }
                                if (!assemblyFound)
                                {
                                    Trace.WriteLineIf(TmTraceSwitch.ConnectionSwitch.TraceWarning, new TmTraceEntry
                                        (this, TmTraceSwitch.ConnectionSwitch, TmTraceLevel.Warning
                                         , "Could not find the Assembly with name {0} in loaded assemblies. Using current requestors assembly {1}"
                                         , childNode.Attributes[Assembly].Value, assembly.GetName().Name));
                                }
                            }

                            // The resource stream feeds validation directly; it is reopened below
                            // to load the DOM.
                            Stream childStream = assembly.GetManifestResourceStream
                                (ReplaceResourceFileName(childFile, GetConfigFile(this.ConfigurationFile)));
                            if (childStream != null)
                            {
                                validatingReader = new XmlValidatingReader
                                    (childStream, XmlNodeType.Document, null);
                                embedded = true;
                            }
                        }

                        if (validatingReader == null)
                        {
                            // Relative child files are combined with the configuration or data
                            // directory as written, without GetFileName's bare-file-name probe.
                            if (this.DataDirectory == string.Empty)
                            {
                                childFile = System.IO.Path.GetFullPath(System.IO.Path.Combine(GetConfigFileDirectory
                                                                              (ConfigurationFile), childFile));
                            }
                            else
                            {
                                childFile = System.IO.Path.GetFullPath(System.IO.Path.Combine(CommonDirectories.DecodeDirectoryName
                                                                              (this.DataDirectory), childFile));
                            }
                        }
                    }

                    if (validatingReader == null)
                    {
                        validatingReader = new XmlValidatingReader(new XmlTextReader(childFile));
                    }

                    // The validator keeps its XmlResolver: without one it does not look the schema up in Schemas.
                    // The DTD is ignored instead, so that no external DTD or entity is read.
                    ((XmlTextReader)validatingReader.Reader).DtdProcessing = DtdProcessing.Ignore;
                    validatingReader.ValidationType = ValidationType.Schema;
                    validatingReader.Schemas.Add(SchemaCollection);
                    validatingReader.ValidationEventHandler += ValidationCallBack;

                    try
                    {
                        while (validatingReader.Read())
                        {
                        }
                    }
                    finally
                    {
                        validatingReader.Close();
                    }

                    XmlDocument childDom = new XmlDocument();
                    childDom.XmlResolver = null;
                    if (embedded)
                    {
                        Stream childStream = assembly.GetManifestResourceStream
                                     (ReplaceResourceFileName(childFile, GetConfigFile(this.ConfigurationFile)));

                        childDom.Load(childStream);
                        childStream.Close();
                    }
                    else
                    {
                        childDom.Load(childFile);
                    }

                    ValidateCodedMethod(requestor, childDom);
                }
            }
        }

        /// <summary>
        /// Every validation event, warning or error, is traced and then thrown, which ends the
        /// read.
        /// </summary>
        private  void ValidationCallBack(Object sender, ValidationEventArgs args)
        {
            Trace.WriteLineIf(TmTraceSwitch.ConnectionSwitch.TraceInfo, new TmTraceEntry(this, TmTraceSwitch.ConnectionSwitch
                , TmTraceLevel.Info, args.Exception, "Connection File Xml Validation error: " + args.Message));
            throw new XmlSchemaException(args.Message, args.Exception);
        }

        /// <summary>
        /// Element and attribute names used in the connection XML.
        /// </summary>
        protected static readonly string AdditionalConfigurationFile = "AdditionalConfigurationFile";
        protected static readonly string Assembly = "Assembly";
        protected static readonly string Asset = "Asset";
        protected static readonly string ConnectionObject = "ConnectionObject";
        protected static readonly string ConnectionPath = "ConnectionPath";
        protected static readonly string ConnectionPaths = "ConnectionPaths";
        protected static readonly string DirectTransition = "DirectTransition";
        protected static readonly string DisconnectPrompt = "DisconnectPrompt";
        protected static readonly string ExclusiveConnectionPaths = "ExclusiveConnectionPaths";
        protected static readonly string FileName = "FileName";
        protected static readonly string GraphicFile = "GraphicFile";
        protected static readonly string HtmlFile = "HtmlFile";
        protected static readonly string Identifier = "Identifier";
        protected static readonly string Index = "Index";
        protected static readonly string MethodName = "MethodName";
        protected static readonly string Name = "Name";
        protected static readonly string NoPrompt = "NoPrompt";
        protected static readonly string PreviousState = "PreviousState";
        protected static readonly string Prompt = "Prompt";
        protected static readonly string RestrictTransition = "RestrictTransition";
        protected static readonly string State = "State";
        protected static readonly string Text = "Text";
        protected static readonly string TransitionFrom = "TransitionFrom";
        /// <summary>
        /// Inside this class the expressions Type, Assembly, State and Name refer to these strings,
        /// which is why type lookups are written as System.Type.GetType.
        /// </summary>
        protected static readonly string Type = "Type";

        #endregion Public Methods
    }

    #endregion Base Connection Provider
}

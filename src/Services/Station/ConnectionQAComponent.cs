/*
 * Builds an XML quality report for a connection configuration supplied by an
 * IConnectionQAProvider. GenerateReport clears all per-run collections and seeds an Issues element
 * with one zero-count entry per IssueEnums name. It then walks states, DirectPromptConnection
 * modules and all paths, building detached XML elements and recording problems through AddIssue as
 * it goes. Name-to-element maps (stateRelation, connectionPathRelation) remember which elements
 * belong to each state or path, so WriteToDocument can flag them with IssuePresent once every
 * issue is known. Only at the end are the prompt, state and path elements attached under a
 * ConnectionReport root, followed by the issue summary; ReportSwitch bits decide which issue
 * categories are recorded.
 */
namespace Agilent.TMAdapters.Services.Station {
    using System;
    using System.Collections;
    using System.Xml;
    using System.IO;
    using Agilent.TMDeveloper.ComponentModel.Connections;
    using Agilent.TMDeveloper.ComponentModel.Exceptions;
    using Agilent.TMDeveloper.ComponentModel.Services.Utility;
    using Agilent.TMDeveloper.ComponentModel;
    using Agilent.TMComponents.Connections;
    using Agilent.TMComponents.Connections.MultiPathBaseConnection;

    /// <summary>
    ///A Design Time Connection Component that generates a Quality Report
    ///of the Connection Information defined in an xml parsable by 
    ///<seealso cref="BaseConnectionProvider"/>
    /// </summary>
    public class ConnectionQAComponent {

        /// <summary>
        /// Gets the Xmlized report generated.
        /// </summary>
        public XmlDocument ReportDocument {
            // Null until the first GenerateReport call. Each call replaces it with a new document,
            // so a reference kept from an earlier call still holds that earlier report.
            get { return reportXmlDom; }
        }
        /// <summary>
        /// ConnectionPath elements built for every path the provider returns, in provider order;
        /// appended to the root only when ReportConnectionPaths is true.
        /// </summary>
        private readonly ArrayList connectionPathList = new System.Collections.ArrayList();
        /// <summary>
        /// Maps a path name to an ArrayList of every element that refers to that path: state path
        /// entries, prompt Source elements and exclusion entries. WriteToDocument stamps
        /// IssuePresent on each list whose name is in pathWithIssues.
        /// </summary>
        private readonly Hashtable connectionPathRelation = new System.Collections.Hashtable();
        /// <summary>
        /// Module acquisition name to a Module element built the first time a path of that module
        /// is written; every path gets a deep clone, because an XmlNode can have only one parent.
        /// </summary>
        private readonly Hashtable moduleElementList = new System.Collections.Hashtable();
        private readonly ArrayList moduleNames = new System.Collections.ArrayList();
        /// <summary>
        /// Path names that received an issue with a non-null target element, each listed once.
        /// </summary>
        private readonly ArrayList pathWithIssues = new System.Collections.ArrayList();
        /// <summary>
        /// Top-level Prompt elements in the order they were written; they are emitted under the
        /// root whatever the report flags are.
        /// </summary>
        private readonly ArrayList promptElementList = new System.Collections.ArrayList();
        /// <summary>
        /// TestConnectionState elements, one per reported state entry, appended to the root only
        /// when ReportTestConnectionState is true.
        /// </summary>
        private readonly ArrayList stateElementList = new System.Collections.ArrayList();
        /// <summary>
        /// Acquisition names already met in the state loop, used to drop repeated entries outside
        /// design mode.
        /// </summary>
        private readonly ArrayList stateNames = new System.Collections.ArrayList();
        /// <summary>
        /// State name to the elements that refer to it: the state's prompt Source, transition
        /// prompt Sources that lead into it, and Transitions elements of states that list it as a
        /// previous state.
        /// </summary>
        private readonly Hashtable stateRelation = new System.Collections.Hashtable();
        /// <summary>
        /// State names that received an issue with a non-null target element, each listed once.
        /// </summary>
        private readonly ArrayList stateWithIssues = new System.Collections.ArrayList();
        private bool m_reportConnectionPaths = true;

        /// <summary>
        /// The Issues summary element; null between Clear and its creation in GenerateReport, so
        /// AddIssue must not run before that point.
        /// </summary>
        private XmlElement issueElementList;
        private bool m_reportTestConnectionState = true;

        /// <summary>
        /// Defaults to All; each issue category is recorded only when its bit is set here.
        /// </summary>
        private ReportSwitch m_reportSwitch = ReportSwitch.All;
        /// <summary>
        /// Suffix for temporary formatted HTML files. Clear does not reset it, so numbering
        /// continues across reports made by the same instance.
        /// </summary>
        private int tempHtmlFileCount;
        private IConnectionQAProvider provider;
        private XmlDocument reportXmlDom;

        /// <summary>
        /// Passed to every provider call. Only the BaseConnectionProvider overload of
        /// GenerateReport sets it, so on a fresh instance given an IConnectionQAProvider directly
        /// it is null.
        /// </summary>
        private object requestor;

        /// <summary>
        /// Element and attribute names written to the report. Several constant names differ from
        /// the text they hold: State writes TestConnectionState, Index writes ChannelIndex,
        /// Identifier writes ChannelIdentifier, NumberOfChanges writes NumberOfSubstitutions and
        /// ValidatedFilter writes ValidFilter. Inside the class, State in an expression such as
        /// CreateElement(State) is this string, while in declarations and casts it names the State
        /// type.
        /// </summary>
        private const string Asset = "Asset";
        private const string Assets = "Assets";
        private const string ConnectionPath = "ConnectionPath";
        private const string ConnectionPaths = "ConnectionPaths";
        private const string Count = "Count";
        private const string ExcludedConnectionPaths = "ExcludedConnectionPaths";
        private const string FormattedFile = "FormattedFile";
        private const string GraphicFile = "GraphicFile";
        private const string Html = "HtmlFile";
        private const string Identifier = "ChannelIdentifier";
        private const string Index = "ChannelIndex";
        private const string InputFile = "InputFile";
        private const string Issue = "Issue";
        private const string Issues = "Issues";
        private const string Kind = "Kind";
        private const string Module = "Module";
        private const string Name = "Name";
        private const string NumberOfChanges = "NumberOfSubstitutions";
        private const string OriginalFile = "OriginalFile";
        private const string PreviousState = "PreviousState";
        private const string Prompt = "Prompt";
        private const string Source = "Source";
        private const string SourceType = "SourceType";
        private const string State = "TestConnectionState";
        private const string Text = "Text";
        private const string Transitions = "Transitions";
        private const string Type = "Type";
        private const string ValidatedFilter = "ValidFilter";

        /// <summary>
        ///     Resets the collections.
        /// </summary>
        private void Clear() {
            // Per-report collections are emptied so a second GenerateReport on the same instance
            // starts from nothing; moduleElementList must be emptied because its cached elements
            // belong to the old document.
            this.promptElementList.Clear();
            this.connectionPathList.Clear();
            this.moduleElementList.Clear();
            this.stateElementList.Clear();
            // Left null here and recreated by GenerateReport right after Clear returns.
            this.issueElementList = null;

            this.stateNames.Clear();
            this.moduleNames.Clear();
            this.stateRelation.Clear();
            this.connectionPathRelation.Clear();
            this.stateWithIssues.Clear();
            this.pathWithIssues.Clear();
            // A new document per report. Elements created by the previous document cannot be
            // appended to this one, which is why every cache above is emptied first.
            this.reportXmlDom = new XmlDocument();
        }

        /// <summary>
        ///Generates a Report ensuring that the connection configuration file has no errors/ warnings.
        ///<see cref="IConnectionQAProvider">Class providing the connection file information</see>
        /// </summary>
        /// <param name="prov"> Provider of filtered instances for states, modules etc.</param>
        /// <returns> XmlDocument </returns>
        public XmlDocument GenerateReport(IConnectionQAProvider prov) {
            // Clear must come first: it replaces reportXmlDom, and every element built below has
            // to be created by the new document.
            this.Clear();

            this.provider = prov;
            // The Issues element must exist and hold one entry per issue kind before any AddIssue
            // call, because AddIssue looks up the entry for its kind among these children.
            this.issueElementList = this.reportXmlDom.CreateElement(Issues);

            this.CreateIssueElements();

            // Each state entry from the provider is checked for name, filter, type, prompt,
            // transitions, sub-state overlap and paths, and produces one detached
            // TestConnectionState element.
            foreach (State tSt in this.provider.GetStates(this.requestor)) {
                XmlElement tSE;
                State finalState;

                // If the acquisition name is empty then the state will not be considered
                // an issue will be registered
                if (tSt.AcquisitionName == string.Empty) {
                    // With an empty name there is no element to mark, so AddIssue gets a null
                    // element and the issue appears only in the summary, named by the site name.
                    if ((this.ReportSwitch & ReportSwitch.State) == ReportSwitch.State) {
                        this.AddIssue(
                            tSt.Site.Name, true, null, IssueEnums.EmptyAcquisitionName,
                            "The State identified by Reference Name " + tSt.Site.Name + " has " +
                            "Empty Acquisition Name");
                    }
                    continue;
                }

                // Duplicated acquisition names are skipped outside design mode.
                if (this.stateNames.Contains(tSt.AcquisitionName) && !tSt.Site.DesignMode) {
                    continue;
                }
                // Example: two entries named Ready. Outside design mode the second is skipped by
                // the check above; in design mode both produce their own TestConnectionState
                // element, while the name is stored here only once.
                if (!this.stateNames.Contains(tSt.AcquisitionName)) {
                    this.stateNames.Add(tSt.AcquisitionName);
                }

                // Else we progress to writing out the State information. 
                tSE = this.reportXmlDom.CreateElement(State);
                tSE.SetAttribute(Name, tSt.AcquisitionName);
                finalState = null;
                // Design mode only validates this entry's own filter expression so syntax and
                // asset errors surface; at run time the filter provider chooses among all entries
                // that share the acquisition name.
                try {
                    if (tSt.Site.DesignMode) {
                        this.provider.GetFilterProvider(this.requestor).ValidateFilter(tSt.GetFilterExpression(this.provider.GetFilterProvider(this.requestor)));
                    } else {
                        finalState =
                            (State)
                            this.provider.GetFilterProvider(this.requestor).ApplyFilter(this.provider.GetStates(
                                this.requestor, tSt.AcquisitionName));
                    }
                } catch (AssetResourceAcquisitionException assEx) {
                    // Filter errors add an issue but do not stop the state; finalState stays null
                    // and the fallback below takes over.
                    if ((this.ReportSwitch & ReportSwitch.AssetExistence) == ReportSwitch.AssetExistence) {
                        this.AddIssue(
                            tSt.AcquisitionName, true, tSE, IssueEnums.FilterAssetNotDefined,
                            assEx.Message);
                    }
                } catch (ConnectionException connEx) {
                    if ((this.ReportSwitch & ReportSwitch.SyntaxError) == ReportSwitch.SyntaxError) {
                        this.AddIssue(
                            tSt.AcquisitionName, true, tSE, IssueEnums.FilterSyntaxError, connEx.Message);
                    }
                }
                // In design mode the filter is still applied to see whether any entry matches, but
                // the finally block always sets finalState to this entry, so the report describes
                // the entry itself. NoValidState is raised here only when ApplyFilter throws; a
                // null result raises nothing, because finalState is then non-null at the check
                // below.
                if (tSt.Site.DesignMode) {
                    try {
                        finalState =
                            (State)
                            this.provider.GetFilterProvider(this.requestor).ApplyFilter(this.provider.GetStates(
                                this.requestor, tSt.AcquisitionName));
                    } catch (Exception) {
                        if ((this.ReportSwitch & ReportSwitch.State) == ReportSwitch.State) {
                            this.AddIssue(
                                tSt.AcquisitionName, true, tSE, IssueEnums.NoValidState,
                                "None of the entry for the state " + tSt.AcquisitionName +
                                " satisfied the filter conditions");
                        }
                    } finally {
                        finalState = tSt;
                    }
                }
                // Null here happens at run time when ApplyFilter returned null or threw one of the
                // filter exceptions caught above; the issue is recorded and the declared entry is
                // used so the rest of the state can still be written.
                if (finalState == null) {
                    if ((this.ReportSwitch & ReportSwitch.State) == ReportSwitch.State) {
                        this.AddIssue(
                            tSt.AcquisitionName, true, tSE, IssueEnums.NoValidState,
                            "None of the entry for the state " + tSt.AcquisitionName +
                            " satisfied the filter conditions");
                    }
                    finalState = tSt;
                }
                // Records the filter of the entry actually reported, which at run time may be a
                // different entry with the same name than tSt.
                tSE.SetAttribute(ValidatedFilter, finalState.Filter);

                // Verified assignables to IConnectionState interface type.
                try {
                    // An empty Type skips the check. Type.GetType resolves a name that is not
                    // assembly-qualified only against the calling assembly and the core library,
                    // so a null result covers both unknown and unqualified names.
                    if (finalState.Type != string.Empty) {
                        Type t = System.Type.GetType(finalState.Type);
                        if (t == null) {
                            if ((this.ReportSwitch & ReportSwitch.State) == ReportSwitch.State) {
                                this.AddIssue(
                                    finalState.AcquisitionName, true, tSE,
                                    IssueEnums.StateTypeResolutionFailure,
                                    "The State type " + finalState.Type + " defined in the TestConnectionState " +
                                    finalState.AcquisitionName + " could not be resolved.");
                            }
                        } else if (typeof(IConnectionState).IsAssignableFrom(t)) {
                            // Constructing an instance proves the type can be built; any exception
                            // thrown by CreateInstance falls to the catch below and is reported as
                            // a resolution failure.
                            object obj = Activator.CreateInstance(t);
                            if ((obj == null) && ((this.ReportSwitch & ReportSwitch.State) == ReportSwitch.State)) {
                                this.AddIssue(
                                    finalState.AcquisitionName, true, tSE,
                                    IssueEnums.StateConstructionFailure,
                                    "The state type " + finalState.Type + " defined in the TestConnectionState " +
                                    finalState.AcquisitionName + " could not be constructed");
                            }
                        } else {
                            if ((this.ReportSwitch & ReportSwitch.State) == ReportSwitch.State) {
                                this.AddIssue(
                                    finalState.AcquisitionName, true, tSE,
                                    IssueEnums.StateTypeResolutionFailure,
                                    "The State type " + finalState.Type + " defined in the TestConnectionState " +
                                    finalState.AcquisitionName + " did not implement " +
                                    typeof(IConnectionState).FullName + " interface");
                            }
                        }
                    }
                } catch (Exception e) {
                    // Covers exceptions from GetType and CreateInstance; the exception message is
                    // placed into the issue text.
                    if ((this.ReportSwitch & ReportSwitch.State) == ReportSwitch.State) {
                        this.AddIssue(
                            finalState.AcquisitionName, true, tSE,
                            IssueEnums.StateTypeResolutionFailure,
                            "The State type " + finalState.Type + " defined in the TestConnectionState " +
                            finalState.AcquisitionName + " did not implement " + e.Message +
                            " interface");
                    }
                }
                // Always true in this method; it makes AddIssue calls made on behalf of this state
                // record the name in stateWithIssues.
                bool isState = true;
                // The state's Prompt element is top-level, not a child of tSE; its Source element
                // links back to the state through stateRelation so IssuePresent can still be set
                // on it.
                XmlElement tSPE = this.reportXmlDom.CreateElement(Prompt);
                XmlElement pSEl = this.reportXmlDom.CreateElement(Source);
                pSEl.SetAttribute(SourceType, SourceTypeEnum.TestConnectionState.ToString());
                pSEl.InnerText = finalState.AcquisitionName;
                tSPE.AppendChild(pSEl);
                // Registering the Source under the state name lets any issue later recorded for
                // this state mark the Source element too.
                if (this.stateRelation.Contains(finalState.AcquisitionName)) {
                    (this.stateRelation[finalState.AcquisitionName] as ArrayList).Add(pSEl);
                } else {
                    this.stateRelation.Add(
                        finalState.AcquisitionName, new ArrayList(new[] { pSEl }));
                }
                // A missing prompt is an issue only when NoPrompt is false. When NoPrompt is true
                // the prompt is still handed to WritePromptElement, which decides what gets
                // listed.
                if (this.IsNull(finalState.Prompt) && !finalState.NoPrompt) {
                    if ((this.ReportSwitch & ReportSwitch.Prompt) == ReportSwitch.Prompt) {
                        this.AddIssue(
                            finalState.AcquisitionName, true, tSE, IssueEnums.NoDefaultPromptInState,
                            "No default prompt is defined for the State " + finalState.AcquisitionName);
                    }
                } else {
                    this.WritePromptElement(finalState.Prompt, ref tSPE, finalState.AcquisitionName, finalState.NoPrompt, isState);
                }
                // Transitions and ConnectionPaths are children of the state element and are filled
                // in place by the methods that receive them.
                XmlElement tRE = this.reportXmlDom.CreateElement(Transitions);
                tSE.AppendChild(tRE);
                this.WriteTransitions(finalState, ref tRE);
                // Uses the path names of the reported entry, so the overlap check works on the
                // same paths that are written under ConnectionPaths.
                this.CheckForSubState(finalState.AcquisitionName, tSE, finalState.Paths.PathNames, isState);

                XmlElement tStPE = this.reportXmlDom.CreateElement(ConnectionPaths);
                tSE.AppendChild(tStPE);
                this.WriteConnectionPaths(finalState, ref tStPE);
                // Kept detached here and attached only by WriteToDocument, and only when
                // ReportTestConnectionState is true.
                this.stateElementList.Add(tSE);
            }
            // Module checks follow the state pattern, but only DirectPromptConnection modules add
            // report elements; other modules appear only as the Module child of their paths.
            foreach (ConnectionModule currentModule in this.provider.GetModules(this.requestor)) {
                // Empty module names are reported under the Path flag with a null element, so they
                // appear only in the summary.
                if (currentModule.AcquisitionName == string.Empty) {
                    if ((this.ReportSwitch & ReportSwitch.Path) == ReportSwitch.Path) {
                        this.AddIssue(
                            currentModule.Site.Name, false, null, IssueEnums.EmptyAcquisitionName,
                            "The connection module identified by " + currentModule.Site.Name +
                            " has empty acquisition name");
                    }
                    continue;
                }
                ConnectionModule finalConnectionModule = null;
                // Issues here pass a null element, so filter errors on modules appear only in the
                // summary and no module name is added to pathWithIssues.
                try {
                    if (currentModule.Site.DesignMode) {
                        this.provider.GetFilterProvider(this.requestor).ValidateFilter(currentModule.GetFilterExpression(this.provider.GetFilterProvider(this.requestor)));
                    } else {
                        finalConnectionModule =
                            this.provider.GetFilterProvider(this.requestor).ApplyFilter(this.provider.GetModules(
                                this.requestor, currentModule.AcquisitionName)) as ConnectionModule;
                    }
                } catch (ConnectionException conEx) {
                    if ((this.ReportSwitch & ReportSwitch.SyntaxError) == ReportSwitch.SyntaxError) {
                        this.AddIssue(
                            currentModule.AcquisitionName, false, null, IssueEnums.FilterSyntaxError, conEx.Message);
                    }
                } catch (AssetResourceAcquisitionException assEx) {
                    if ((this.ReportSwitch & ReportSwitch.AssetExistence) == ReportSwitch.AssetExistence) {
                        this.AddIssue(
                            currentModule.AcquisitionName, false, null, IssueEnums.FilterAssetNotDefined,
                            assEx.Message);
                    }
                }
                // As with states, the finally block always replaces the filter result with the
                // declared module in design mode, and exceptions from ApplyFilter are ignored.
                if (currentModule.Site.DesignMode) {
                    try {
                        finalConnectionModule =
                            this.provider.GetFilterProvider(this.requestor).ApplyFilter(this.provider.GetModules(
                                this.requestor, currentModule.AcquisitionName)) as ConnectionModule;
                    } catch (Exception) {
                    } finally {
                        finalConnectionModule = currentModule;
                    }
                }
                // At run time a null or failed filter result falls back to the declared module
                // without an issue, unlike states.
                if (finalConnectionModule == null) {
                    finalConnectionModule = currentModule;
                }
                // The Source element carries SourceType Module and the module name; it is not
                // registered in any relation map, so IssuePresent is never set on it.
                if (finalConnectionModule is DirectPromptConnection) {
                    XmlElement tPE = this.reportXmlDom.CreateElement(Prompt);
                    XmlElement tPeEl = this.reportXmlDom.CreateElement(Source);
                    tPeEl.SetAttribute(SourceType, SourceTypeEnum.Module.ToString());
                    tPeEl.InnerText = finalConnectionModule.AcquisitionName;
                    tPE.AppendChild(tPeEl);
                    Prompt pO = (finalConnectionModule as DirectPromptConnection).Prompt;
                    if (pO.Kind != PromptKind.None) {
                        pO.GetPrompt(this.provider.GetFilterProvider(this.requestor));
                    }
                    // A missing prompt is an issue only when the module's NoPrompt flag is false.
                    if (this.IsNull(pO) && !(finalConnectionModule as DirectPromptConnection).NoPrompt) {
                        if ((this.ReportSwitch & ReportSwitch.Prompt) == ReportSwitch.Prompt) {
                            this.AddIssue(
                                finalConnectionModule.AcquisitionName, false, tPE,
                                IssueEnums.NoPromptInDirectPromptModule,
                                "No prompt is defined for the Direct PromptConnection " +
                                finalConnectionModule.AcquisitionName);
                        }
                    } else {
                        // state is false and the name is the module's, so issues raised inside
                        // WritePromptElement with this name go to pathWithIssues.
                        this.WritePromptElement(
                            (finalConnectionModule as DirectPromptConnection).Prompt, ref tPE,
                            finalConnectionModule.AcquisitionName,
                            false, false);
                    }
                    // Appended after WritePromptElement; promptElementList holds tPE by reference,
                    // so this child still reaches the report whenever tPE itself was listed.
                    XmlElement mE = this.reportXmlDom.CreateElement(Module);
                    tPE.AppendChild(mE);
                    mE.SetAttribute(Name, finalConnectionModule.AcquisitionName);
                    // Uses the assembly-qualified type name, whereas Module elements written under
                    // paths use the plain full type name.
                    mE.SetAttribute(Type, finalConnectionModule.GetType().AssemblyQualifiedName);
                }
            }
            // Every path from the provider is reported, whether or not any state refers to it.
            foreach (Agilent.TMDeveloper.ComponentModel.Connections.Path cP in this.provider.GetAllPaths(this.requestor)) {
                XmlElement cPE = this.reportXmlDom.CreateElement(ConnectionPath);
                cPE.SetAttribute(Name, cP.Name);
                this.WriteConnectionPath(cP, ref cPE);
                this.connectionPathList.Add(cPE);
            }
            // All issues are known by now, so WriteToDocument can mark related elements and
            // assemble the final tree.
            this.WriteToDocument();
            return this.reportXmlDom;
        }

        /// <summary>
        /// Flags two kinds of overlap for one state: another active state whose non-empty path set
        /// lies inside this state's paths, and any of this state's paths that carries its own
        /// prompt. paths holds the path names of the state being checked.
        /// </summary>
        private void CheckForSubState(string stateName, XmlElement element, string[] paths, bool isState) {
            foreach (State st in this.provider.GetStates(this.requestor)) {
                // Skips the state being checked by name, which also skips every other entry that
                // shares the name.
                if (isState && (st.AcquisitionName == stateName)) {
                    continue;
                }
                // States whose filter selects nothing, or whose filter throws, are not compared.
                try {
                    if (this.provider.GetFilterProvider(this.requestor).ApplyFilter(new[] { st }) == null) {
                        continue;
                    }
                } catch {
                    continue;
                }
                // hasIssue ends true only if st has at least one path and every one of them is in
                // paths. Example: with paths {P1, P2, P3}, a state with {P1, P2} is flagged, one
                // with {P1, P4} is not, and one with no paths is not.
                bool hasIssue = false;
                foreach (string spath in st.Paths.PathNames) {
                    hasIssue = true;
                    if (Array.IndexOf(paths, spath) < 0) {
                        hasIssue = false;
                        break;
                    }
                }
                if (hasIssue && (this.ReportSwitch & ReportSwitch.State) == ReportSwitch.State) {
                    this.AddIssue(
                        stateName, isState, element, IssueEnums.SubStateIsAState,
                        string.Format("The State {0} has paths whose subset can also reach the state {1}. This will cause unknown runtime behavior based on the order in which the Paths are connected.", stateName, st.AcquisitionName));
                }
            }
            // A path of this state with a non-None prompt counts as a state of its own, except a
            // static prompt with no content: HTML with an empty file name, or non-HTML with
            // neither graphic file nor text.
            foreach (Agilent.TMDeveloper.ComponentModel.Connections.Path p in this.provider.GetAllPaths(this.requestor)) {
                if ((Array.IndexOf(paths, p.Name) >= 0) && p.Prompt.Kind != PromptKind.None && (this.ReportSwitch & ReportSwitch.State) == ReportSwitch.State) {
                    if ((p.Prompt.Kind == PromptKind.Static) &&
                        ((p.Prompt.IsHtml && p.Prompt.HtmlFile == string.Empty) ||
                        (!p.Prompt.IsHtml && p.Prompt.GraphicFile == string.Empty && p.Prompt.Text == string.Empty))) {
                        continue;
                    }
                    this.AddIssue(
                        stateName, isState, element, IssueEnums.SubStateIsAState,
                        string.Format("The State {0} has a path {1} which has prompt information. This defines this individual Path to be a State by itself. This will cause unknown runtime behavior based on the order in which the Paths are connected.", stateName, p.Name));
                }
            }
        }

        /// <summary>
        /// Prepares the provider for a standalone run: a Test requestor gets a random locator,
        /// TM:/Test followed by a non-negative random int, bP is initialized with that requestor
        /// and an empty string, and the report is built from bP. bP must implement both
        /// IConnectionService and IConnectionQAProvider; otherwise the as casts yield null and the
        /// calls throw.
        /// </summary>
        public XmlDocument GenerateReport(BaseConnectionProvider bP) {
            this.requestor = new Test();
            var rand = new Random();
            (this.requestor as Test).Locator = "TM:/Test" + rand.Next();
            (bP as IConnectionService).Initialize(this.requestor, string.Empty);

            return this.GenerateReport(bP as IConnectionQAProvider);
        }

        /// <summary>
        /// Linear search over all provider paths on each lookup; returns the first path with
        /// exactly that name, or null.
        /// </summary>
        private Agilent.TMDeveloper.ComponentModel.Connections.Path FindPath(string name) {
            foreach (Agilent.TMDeveloper.ComponentModel.Connections.Path p in this.provider.GetAllPaths(this.requestor)) {
                if (p.Name == name) {
                    return p;
                }
            }
            return null;
        }

        /// <summary>
        /// Treats a prompt as absent when its kind is None or the filter yields no prompt. A
        /// ConnectionException or AssetResourceAcquisitionException counts as present, so such
        /// prompts go on to WritePromptElement, where the same errors become issues.
        /// </summary>
        private bool IsNull(Prompt pI) {
            try {
                if ((pI.Kind == PromptKind.None) || (pI.GetPrompt(this.provider.GetFilterProvider(this.requestor)) == null)) {
                    return true;
                }
            } catch (ConnectionException) {
            } catch (AssetResourceAcquisitionException) {
            }
            return false;
        }

        /// <summary>
        /// Lists a state's path names under connectionPathsElement and checks that each path exists
        /// and is not excluded by another path of the same group.
        /// </summary>
        private void WriteConnectionPaths(State tCS, ref XmlElement connectionPathsElement) {
            // A state with no paths is accepted only when a path carries the state's own name;
            // that single name then serves as the group. Example: state Ready with no paths and a
            // path named Ready gives a one-entry group.
            if ((tCS.Paths.Count == 0) && (this.FindPath(tCS.AcquisitionName) == null)) {
                if ((this.ReportSwitch & ReportSwitch.State) == ReportSwitch.State) {
                    this.AddIssue(
                        tCS.AcquisitionName, true, connectionPathsElement, IssueEnums.ConnectionPathGroupNotFound,
                        "The Connection Path group for the TestConnectionState " + tCS.AcquisitionName +
                        " is not defined and the TestConnectionState name does not correspond to any connection path either");
                }
                return;
            }
            Agilent.TMDeveloper.ComponentModel.Connections.PathNameCollection pCol;
            if (tCS.Paths.Count == 0) {
                pCol = new Agilent.TMDeveloper.ComponentModel.Connections.PathNameCollection();
                pCol.Add(tCS.AcquisitionName);
            } else {
                pCol = tCS.Paths;
            }
            // pathNames grows as the loop runs, so exclusions are checked only against names
            // already visited, the current one included.
            var pathNames = new ArrayList();
            foreach (string pName in pCol) {
                pathNames.Add(pName);
                XmlElement cPE = this.reportXmlDom.CreateElement(ConnectionPath);
                connectionPathsElement.AppendChild(cPE);
                cPE.InnerText = pName;
                // The entry is registered under the path name so an issue on that path later marks
                // it.
                if (this.connectionPathRelation.Contains(pName)) {
                    (this.connectionPathRelation[pName] as ArrayList).Add(cPE);
                } else {
                    this.connectionPathRelation.Add(
                        pName, new ArrayList(new[] { cPE }));
                }
                // A missing path is reported on its own entry and skips the exclusion check.
                Agilent.TMDeveloper.ComponentModel.Connections.Path cP = this.FindPath(pName);
                if (cP == null) {
                    if ((this.ReportSwitch & ReportSwitch.State) == ReportSwitch.State) {
                        this.AddIssue(
                            tCS.AcquisitionName, true, cPE, IssueEnums.PathNotFound,
                            "The Connection path " + pName + " defined in the State " + tCS.AcquisitionName +
                            " could not be found in any valid module definition in the Configuration");
                    }
                    continue;
                }
                // Example: group [A, B]. If GetAllExcludedPaths(B) returns A, processing B finds A
                // in pathNames and flags B's entry. If only GetAllExcludedPaths(A) returns B,
                // nothing is raised, because A is checked before B is added.
                string[] exPaths = this.provider.GetExclusions(this.requestor).GetAllExcludedPaths(pName);
                foreach (string excludedPath in exPaths) {
                    if (pathNames.Contains(excludedPath)) {
                        if ((this.ReportSwitch & ReportSwitch.State) == ReportSwitch.State) {
                            this.AddIssue(
                                tCS.AcquisitionName, true, cPE, IssueEnums.ExcludedPathEntryInGroup,
                                "Mutually Excluded paths " + pName + " and " + excludedPath + " are in the same " +
                                "same ConnectionPath group defined in TestConnection State " + tCS.AcquisitionName);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Fills a top-level ConnectionPath element for one path: channel data, disconnect and
        /// connect prompts, module, assets and exclusions, recording issues against the path name.
        /// </summary>
        private void WriteConnectionPath(Agilent.TMDeveloper.ComponentModel.Connections.Path cP, ref XmlElement connectionPathElement) {
            connectionPathElement.SetAttribute(Name, cP.Name);

            // The channel identifier is written only for multi-path paths with a non-empty
            // identifier.
            if (cP is MultiPathPath && (cP as MultiPathPath).Identifier != string.Empty) {
                connectionPathElement.SetAttribute(Identifier, (cP as MultiPathPath).Identifier);
            }
            // The channel index comes from the owning multi-channel module's path collection.
            if (cP.Module is MultiChannelBaseConnection) {
                connectionPathElement.SetAttribute(
                    Index,
                    XmlConvert.ToString((cP.Module as MultiChannelBaseConnection).Paths.GetChannel(cP)));
            }
            // A missing disconnect prompt is an issue only when another path in the same module
            // has one, so modules that use none are not flagged.
            if (this.IsNull(cP.DisconnectPrompt)) {
                bool hasOne = false;
                foreach (Agilent.TMDeveloper.ComponentModel.Connections.Path p in cP.Module.GetPaths()) {
                    if (!this.IsNull(p.DisconnectPrompt)) {
                        hasOne = true;
                        break;
                    }
                }
                if (hasOne && (this.ReportSwitch & ReportSwitch.Prompt) == ReportSwitch.Prompt) {
                    this.AddIssue(
                        cP.Name, false, connectionPathElement, IssueEnums.DisconnectPromptNotFound,
                        "No Disconnect prompt is defined for the connection path " + cP.Name + " in Module " +
                        cP.Module.AcquisitionName + " while another connection path in the same module has a disconnect prompt");
                }
            } else {
                // The disconnect Prompt element is top-level; its Source is registered under the
                // path name so issues on the path mark it.
                XmlElement dPE = this.reportXmlDom.CreateElement(Prompt);
                XmlElement dSE = this.reportXmlDom.CreateElement(Source);
                dSE.SetAttribute(SourceType, SourceTypeEnum.DisconnectPath.ToString());
                dSE.InnerText = cP.Name;
                dPE.AppendChild(dSE);
                if (this.connectionPathRelation.Contains(cP.Name)) {
                    (this.connectionPathRelation[cP.Name] as ArrayList).Add(dSE);
                } else {
                    this.connectionPathRelation.Add(
                        cP.Name, new ArrayList(new[] { dSE }));
                }
                this.WritePromptElement(cP.DisconnectPrompt, ref dPE, cP.Name, true, false);
                // A disconnect prompt may name a state; when that name is set but no state entry
                // with it exists, the disconnect Prompt element is flagged.
                if ((cP.DisconnectPrompt.State != string.Empty) &&
                    (this.provider.GetStates(this.requestor, cP.DisconnectPrompt.State).Count == 0) &&
                    ((this.ReportSwitch & ReportSwitch.State) == ReportSwitch.State)) {
                    this.AddIssue(
                        cP.Name, false, dPE, IssueEnums.DisconnectPromptStateNotFound,
                        "The State " + cP.DisconnectPrompt.State + " defined in the Disconnect prompt for Path " +
                        cP.Name + " does not match any State defined in the file");
                }
            }
            // The connect prompt is written only when present; a missing one raises no issue here.
            if (!this.IsNull(cP.Prompt)) {
                XmlElement pE = this.reportXmlDom.CreateElement(Prompt);
                XmlElement pSE = this.reportXmlDom.CreateElement(Source);
                pSE.SetAttribute(SourceType, SourceTypeEnum.Path.ToString());
                pSE.InnerText = cP.Name;
                pE.AppendChild(pSE);
                if (this.connectionPathRelation.Contains(cP.Name)) {
                    (this.connectionPathRelation[cP.Name] as ArrayList).Add(pSE);
                } else {
                    this.connectionPathRelation.Add(
                        cP.Name, new ArrayList(new[] { pSE }));
                }
                this.WritePromptElement(cP.Prompt, ref pE, cP.Name, true, false);
            }
            // The first path of a module builds and caches its Module element; every path, the
            // first included, receives a deep clone.
            if (cP.Module != null) {
                if (this.moduleElementList.Contains(cP.Module.AcquisitionName)) {
                    connectionPathElement.AppendChild(
                        (this.moduleElementList[cP.Module.AcquisitionName] as XmlNode).CloneNode(
                            true));
                } else {
                    XmlElement mE = this.reportXmlDom.CreateElement(Module);
                    mE.SetAttribute(Name, cP.Module.AcquisitionName);
                    // Uses the full type name without the assembly, unlike the assembly-qualified
                    // name on DirectPromptConnection module elements.
                    mE.SetAttribute(Type, cP.Module.GetType().ToString());
                    mE.SetAttribute(ValidatedFilter, cP.Module.Filter);
                    this.moduleElementList.Add(
                        cP.Module.AcquisitionName, mE);
                    connectionPathElement.AppendChild(mE.CloneNode(true));
                }
            }
            // The Assets child is appended before it is filled, so it appears, possibly empty,
            // even when no path element collection is chosen.
            XmlElement aE = this.reportXmlDom.CreateElement(Assets);
            connectionPathElement.AppendChild(aE);
            PathElementCollection validPec = null;
            string[] allAssets = null;
            // The outer try catches errors from the run-time ApplyFilter; in design mode each
            // collection has its own try, so one failing collection does not stop checks on the
            // rest.
            try {
                if (cP.Module.Site.DesignMode) {
                    // Design mode checks every collection for unconnected port ends and filter
                    // errors, and keeps the first one whose filter validates as the source of the
                    // reported assets.
                    foreach (PathElementCollection val in cP.PathElements) {
                        try {
                            // Unconnected ends are turned into strings with each PathEnd's
                            // ToString and joined with semicolons into the resource message.
                            PathEnd[] pe = val.CheckForUnConnectedEnds();
                            if (pe.Length > 0) {
                                string[] peEnd = new string[pe.Length];
                                for (int i = 0; i < pe.Length; i++) {
                                    peEnd[i] = pe[i].ToString();
                                }

                                if ((this.ReportSwitch & ReportSwitch.Path) == ReportSwitch.Path) {
                                    this.AddIssue(
                                        cP.Name, false, connectionPathElement, IssueEnums.PathAssetInputError,
                                        string.Format(
                                            Standard.Properties.Resources.UnConnectedPortEnds,
                                            string.Join(";", peEnd)));
                                }
                            }
                            // ValidateFilter runs for every collection so errors are reported for
                            // all of them, but only the first passing one is kept.
                            if (this.provider.GetFilterProvider(this.requestor).ValidateFilter(val.GetFilterExpression(this.provider.GetFilterProvider(this.requestor))) && validPec == null) {
                                validPec = val;
                            }
                        } catch (ConnectionException connEx) {
                            if ((this.ReportSwitch & ReportSwitch.SyntaxError) == ReportSwitch.SyntaxError) {
                                this.AddIssue(
                                    cP.Name, false, connectionPathElement, IssueEnums.FilterSyntaxError,
                                    connEx.Message);
                            }
                        } catch (AssetResourceAcquisitionException assEx) {
                            if ((this.ReportSwitch & ReportSwitch.AssetExistence) == ReportSwitch.AssetExistence) {
                                this.AddIssue(
                                    cP.Name, false, connectionPathElement, IssueEnums.FilterAssetNotDefined,
                                    assEx.Message);
                            }
                        }
                    }
                } else {
                    // At run time the filter provider picks one collection; a null or mismatched
                    // result is handled below.
                    validPec =
                        this.provider.GetFilterProvider(this.requestor).ApplyFilter(cP.PathElements) as
                        PathElementCollection;
                }
            } catch (ConnectionException connEx) {
                if ((this.ReportSwitch & ReportSwitch.SyntaxError) == ReportSwitch.SyntaxError) {
                    this.AddIssue(cP.Name, false, connectionPathElement, IssueEnums.FilterSyntaxError, connEx.Message);
                }
            } catch (AssetResourceAcquisitionException assEx) {
                if ((this.ReportSwitch & ReportSwitch.AssetExistence) == ReportSwitch.AssetExistence) {
                    this.AddIssue(
                        cP.Name, false, connectionPathElement, IssueEnums.FilterAssetNotDefined, assEx.Message);
                }
            }
            // Separates a path whose collections all failed the filter from a path that defines
            // none.
            if (validPec == null) {
                if (cP.PathElements.Count > 0) {
                    if ((this.ReportSwitch & ReportSwitch.Path) == ReportSwitch.Path) {
                        this.AddIssue(
                            cP.Name, false, connectionPathElement, IssueEnums.PathAssetInputError,
                            "None of the defined PathElements for the Path " + cP.Name + " in Module " +
                            cP.Module.AcquisitionName +
                            " satisfy the filter condition.");
                    }
                } else {
                    if ((this.ReportSwitch & ReportSwitch.Path) == ReportSwitch.Path) {
                        this.AddIssue(
                            cP.Name, false, connectionPathElement, IssueEnums.PathAssetInputError,
                            "No PathElements are defined for the Path " + cP.Name + " in Module " +
                            cP.Module.AcquisitionName);
                    }
                }
            } else {
                // Assets are taken only from the chosen collection.
                allAssets = validPec.GetAllAssets();
                // An empty asset list is an issue only when some path in the same module has
                // assets in its first collection; only PathElements[0] of each sibling path is
                // consulted.
                if ((allAssets == null) || (allAssets.Length == 0)) {
                    bool shouldHaveAssets = false;

                    foreach (Agilent.TMDeveloper.ComponentModel.Connections.Path p in cP.Module.GetPaths()) {
                        if (p.PathElements.Count <= 0) {
                            continue;
                        }
                        string[] passets = p.PathElements[0].GetAllAssets();
                        if ((passets != null) && (passets.Length > 0)) {
                            shouldHaveAssets = true;
                            break;
                        }
                    }
                    if (shouldHaveAssets & ((this.ReportSwitch & ReportSwitch.Path) == ReportSwitch.Path)) {
                        this.AddIssue(
                            cP.Name, false, connectionPathElement, IssueEnums.AssetsNotFound,
                            "No assets are defined for the connection path " + cP.Name + " in Module " +
                            cP.Module.AcquisitionName);
                    }
                } else {
                    // Each asset gets its own Asset element, and its checks run in order: no asset
                    // entry, unresolved asset type, then no station instance; only the first
                    // failing check is reported.
                    foreach (string aString in allAssets) {
                        XmlElement aE2 = this.reportXmlDom.CreateElement(Asset);
                        aE.AppendChild(aE2);
                        aE2.SetAttribute(Name, aString);
                        try {
                            ConnectionAsset conAsset = this.provider.GetAsset(this.requestor, aString);
                            if (conAsset == null) {
                                if ((this.ReportSwitch & ReportSwitch.Path) == ReportSwitch.Path) {
                                    this.AddIssue(
                                        cP.Name, false, aE2, IssueEnums.PathAssetTypeNotDefined,
                                        "Asset type for asset " + aString + " not defined in the xml file");
                                }
                            } else if (conAsset.AssetType == null) {
                                if ((this.ReportSwitch & ReportSwitch.Path) == ReportSwitch.Path) {
                                    this.AddIssue(
                                        cP.Name, false, aE2, IssueEnums.PathAssetTypeResolutionFailure,
                                        "Asset type resolution failure for Asset " + aString + ".");
                                }
                            } else if ((conAsset.Asset == null) &&
                                     ((this.ReportSwitch & ReportSwitch.AssetExistence) ==
                                      ReportSwitch.AssetExistence)) {
                                this.AddIssue(
                                    cP.Name, false, aE2, IssueEnums.PathAssetNotDefined,
                                    "Asset " + aString + " specified in Path " + cP.Name +
                                    " is not defined in the Station");
                            }
                        } catch (TypeLoadException tLEx) {
                            // GetAsset can throw TypeLoadException while resolving the asset type;
                            // it is reported under the AssetExistence flag, not the Path flag used
                            // for the null-type case above.
                            if ((this.ReportSwitch & ReportSwitch.AssetExistence) == ReportSwitch.AssetExistence) {
                                this.AddIssue(
                                    cP.Name, false, aE2, IssueEnums.PathAssetTypeResolutionFailure,
                                    "Asset type resolution failure for Asset " + aString + " with type " +
                                    tLEx.Message);
                            }
                        } catch (AssetResourceAcquisitionException assEx) {
                            if ((this.ReportSwitch & ReportSwitch.AssetExistence) == ReportSwitch.AssetExistence) {
                                this.AddIssue(
                                    cP.Name, false, aE2, IssueEnums.PathAssetNotDefined, assEx.Message);
                            }
                        }
                    }
                }
            }
            // Lists every path that cannot be connected together with cP: all other paths of an
            // exclusive module, then the provider's explicit exclusions. added keeps each name
            // once across both sources.
            XmlElement eE = this.reportXmlDom.CreateElement(ExcludedConnectionPaths);
            connectionPathElement.AppendChild(eE);
            var added = new ArrayList();
            // In an exclusive module every other path is excluded; cP itself is skipped by name.
            if (cP.Module.Exclusive) {
                foreach (Agilent.TMDeveloper.ComponentModel.Connections.Path p in cP.Module.GetPaths()) {
                    if (cP.Name.Equals(p.Name) || added.Contains(p.Name)) {
                        continue;
                    }
                    XmlElement eE2 = this.reportXmlDom.CreateElement(ConnectionPath);
                    added.Add(p.Name);
                    eE.AppendChild(eE2);
                    eE2.InnerText = p.Name;
                    if (this.connectionPathRelation.Contains(p.Name)) {
                        (this.connectionPathRelation[p.Name] as ArrayList).Add(eE2);
                    } else {
                        this.connectionPathRelation.Add(
                            p.Name, new ArrayList(new[] { eE2 }));
                    }
                }
            }
            // Explicit exclusions not already listed are added and registered under their own
            // name; a name that matches no path is flagged, but its entry is still written.
            foreach (string excPath in this.provider.GetExclusions(this.requestor).GetAllExcludedPaths(cP.Name)) {
                if (added.Contains(excPath)) {
                    continue;
                }
                added.Add(excPath);
                XmlElement eE2 = this.reportXmlDom.CreateElement(ConnectionPath);
                eE.AppendChild(eE2);
                if (this.connectionPathRelation.Contains(excPath)) {
                    (this.connectionPathRelation[excPath] as ArrayList).Add(eE2);
                } else {
                    this.connectionPathRelation.Add(
                        excPath, new ArrayList(new[] { eE2 }));
                }
                Agilent.TMDeveloper.ComponentModel.Connections.Path exc = this.FindPath(excPath);
                if (exc == null) {
                    if ((this.ReportSwitch & ReportSwitch.Path) == ReportSwitch.Path) {
                        this.AddIssue(
                            cP.Name, false, eE2, IssueEnums.PathNotFound,
                            "The connection path " + excPath +
                            " specified in the Exclusion Path list that contains " + cP.Name +
                            " could not be found in the configuration");
                    }
                }
                eE2.InnerText = excPath;
            }
        }

        /// <summary>
        /// Writes one PreviousState entry per transition into this state and checks each against
        /// the filter and the defined states. Previous state names in stateRelation point to
        /// transitionsElement, so an issue on a previous state marks this state's Transitions
        /// element.
        /// </summary>
        private void WriteTransitions(State tCS, ref XmlElement transitionsElement) {
            var states = new ArrayList();
            foreach (StateTransition sT in tCS.StateTransitions) {
                // Repeated previous-state entries are skipped outside design mode, like repeated
                // states in GenerateReport; in design mode each entry is written.
                if (states.Contains(sT.PreviousState) && !tCS.Site.DesignMode) {
                    continue;
                }
                if (!states.Contains(sT.PreviousState)) {
                    states.Add(sT.PreviousState);
                }
                StateTransition finalSTransition = null;
                XmlElement pSE = this.reportXmlDom.CreateElement(PreviousState);
                transitionsElement.AppendChild(pSE);
                pSE.InnerText = sT.PreviousState;
                // Design mode validates only this entry's filter; at run time GetStateTransition
                // picks the matching transition for the previous state.
                try {
                    if (tCS.Site.DesignMode) {
                        this.provider.GetFilterProvider(this.requestor).ValidateFilter(sT.GetFilterExpression(this.provider.GetFilterProvider(this.requestor)));
                    } else {
                        finalSTransition = tCS.GetStateTransition(sT.PreviousState, this.provider.GetFilterProvider(this.requestor));
                    }
                } catch (ConnectionException connEx) {
                    // After a filter error the relation is still recorded, so issues on the
                    // previous state mark this Transitions element, and then the entry is skipped.
                    if ((this.ReportSwitch & ReportSwitch.SyntaxError) == ReportSwitch.SyntaxError) {
                        this.AddIssue(
                            tCS.AcquisitionName, true, pSE, IssueEnums.FilterSyntaxError, connEx.Message);
                    }
                    if (this.stateRelation.Contains(sT.PreviousState)) {
                        (this.stateRelation[sT.PreviousState] as ArrayList).Add(
                            transitionsElement);
                    } else {
                        this.stateRelation.Add(
                            sT.PreviousState, new ArrayList(new[] { transitionsElement }));
                    }
                    continue;
                } catch (AssetResourceAcquisitionException assEx) {
                    if ((this.ReportSwitch & ReportSwitch.AssetExistence) == ReportSwitch.AssetExistence) {
                        this.AddIssue(
                            tCS.AcquisitionName, true, pSE, IssueEnums.FilterAssetNotDefined, assEx.Message);
                    }
                    if (this.stateRelation.Contains(sT.PreviousState)) {
                        (this.stateRelation[sT.PreviousState] as ArrayList).Add(
                            transitionsElement);
                    } else {
                        this.stateRelation.Add(
                            sT.PreviousState, new ArrayList(new[] { transitionsElement }));
                    }
                    continue;
                }
                // In design mode the lookup is attempted after validation, and any exception
                // simply leaves finalSTransition null.
                if (tCS.Site.DesignMode) {
                    try {
                        finalSTransition = tCS.GetStateTransition(
                            sT.PreviousState,
                            this.provider.GetFilterProvider(this.requestor));
                    } catch (Exception) {
                    }
                }
                // Null means no transition entry for this previous state passes the filter; the
                // issue is placed on the PreviousState element.
                if (finalSTransition == null) {
                    if ((this.ReportSwitch & ReportSwitch.State) == ReportSwitch.State) {
                        this.AddIssue(
                            tCS.AcquisitionName, true, pSE, IssueEnums.TransitionFromStateNotFound,
                            "The transition from " + sT.PreviousState + " to State " + tCS.AcquisitionName +
                            " not defined with current filter conditions though there are entries" +
                            " in the state for the transition.");
                    }
                    continue;
                }
                // Registered under the chosen transition's previous state, which is the same name
                // as sT.PreviousState for a matching lookup.
                if (this.stateRelation.Contains(finalSTransition.PreviousState)) {
                    (this.stateRelation[finalSTransition.PreviousState] as ArrayList).Add(
                        transitionsElement);
                } else {
                    this.stateRelation.Add(
                        finalSTransition.PreviousState, new ArrayList(new[] { transitionsElement }));
                }
                // The transition prompt's Source text joins both names with To and is registered
                // under the target state. Example: a transition from Idle into Ready gives
                // IdleToReady.
                if (finalSTransition.Prompt != null) {
                    XmlElement tPE = this.reportXmlDom.CreateElement(Prompt);
                    XmlElement tSPE = this.reportXmlDom.CreateElement(Source);
                    tSPE.SetAttribute(SourceType, SourceTypeEnum.Transition.ToString());
                    tSPE.InnerText = finalSTransition.PreviousState + "To" + tCS.AcquisitionName;
                    tPE.AppendChild(tSPE);
                    if (this.stateRelation.Contains(tCS.AcquisitionName)) {
                        (this.stateRelation[tCS.AcquisitionName] as ArrayList).Add(tSPE);
                    } else {
                        this.stateRelation.Add(
                            tCS.AcquisitionName, new ArrayList(new[] { tSPE }));
                    }
                    // A missing transition prompt is an issue only when its NoPrompt flag is
                    // false.
                    if (this.IsNull(finalSTransition.Prompt) && !finalSTransition.NoPrompt) {
                        if ((this.ReportSwitch & ReportSwitch.Prompt) == ReportSwitch.Prompt) {
                            this.AddIssue(
                                tCS.AcquisitionName, true, pSE, IssueEnums.NoPromptInStateTransition,
                                "No prompt is defined for the State Transition from " + finalSTransition.PreviousState +
                                " to " + tCS.AcquisitionName);
                        }
                    } else {
                        this.WritePromptElement(finalSTransition.Prompt, ref tPE, tCS.AcquisitionName, finalSTransition.NoPrompt, true);
                    }
                }
                // Checks that the previous state itself exists under the current filter; a null
                // from ApplyFilter flags the PreviousState element.
                if (this.provider.GetFilterProvider(this.requestor).ApplyFilter(
                    this.provider.GetStates(this.requestor, finalSTransition.PreviousState)) ==
                    null && ((this.ReportSwitch & ReportSwitch.State) == ReportSwitch.State)) {
                    this.AddIssue(
                        tCS.AcquisitionName, true, pSE, IssueEnums.TransitionFromStateNotFound,
                        "The transition from " + finalSTransition.PreviousState + " listed in " + tCS.AcquisitionName +
                        " is not defined in the Connection Configuration");
                }
            }
        }

        /// <summary>
        /// Shorthand that always lists the finished element.
        /// </summary>
        private void WritePromptElement(Prompt p, ref XmlElement promptElement, string name, bool optionalExistance, bool state) {
            this.WritePromptElement(p, ref promptElement, name, optionalExistance, state, true);
        }

        /// <summary>
        /// Fills promptElement, which must already hold a Source child whose SourceType and text
        /// are copied and quoted in issue messages. add controls whether the element is listed at
        /// the end; the early exit for a None kind or unresolved prompt lists it regardless.
        /// </summary>
        private void WritePromptElement(Prompt p, ref XmlElement promptElement, string name, bool optionalExistance, bool state, bool add) {
            PromptInfo finalP = null;
            string promptFilter = string.Empty;
            try {
                // Filtered prompts are expanded in full when there is no requestor, the requestor
                // is not a component, or its site is in design mode; a component requestor with a
                // null site or a site outside design mode lets the filter provider pick one.
                if (p.Kind == PromptKind.Filtered) {
                    if (this.requestor == null ||
                        !(requestor is System.ComponentModel.IComponent) ||
                        ((requestor as System.ComponentModel.IComponent).Site != null &&
                         (requestor as System.ComponentModel.IComponent).Site.DesignMode)
                        ) {
                        // haveOne leaves v true only for the first filtered prompt whose filter
                        // validates. Example: three prompts validating false, true, true give v =
                        // false, true, false.
                        var haveOne = false;
                        foreach (FilteredPromptInfo fP in p.FilteredPrompts) {
                            // Each filtered variant gets its own Prompt element with a copy of the
                            // caller's Source, so every variant appears separately in the report.
                            XmlElement filteredPromptElement = this.reportXmlDom.CreateElement(Prompt);
                            XmlElement fpSE = this.reportXmlDom.CreateElement(Source);
                            fpSE.SetAttribute(
                                SourceType, promptElement[Source].Attributes[SourceType].Value);
                            fpSE.InnerText = promptElement[Source].InnerText;
                            filteredPromptElement.AppendChild(fpSE);
                            bool v = false;
                            try {
                                v = this.provider.GetFilterProvider(this.requestor).ValidateFilter(fP.GetFilterExpression((this.provider.GetFilterProvider(this.requestor))));
                                if (!haveOne && v != false) {
                                    haveOne = true;
                                } else {
                                    v = false;
                                }
                            } catch (AssetResourceAcquisitionException assEx) {
                                if ((this.ReportSwitch & ReportSwitch.AssetExistence) == ReportSwitch.AssetExistence) {
                                    this.AddIssue(
                                        name, state, promptElement, IssueEnums.FilterAssetNotDefined, assEx.Message);
                                }
                            } catch (ConnectionException connEx) {
                                if ((this.ReportSwitch & ReportSwitch.SyntaxError) == ReportSwitch.SyntaxError) {
                                    this.AddIssue(
                                        name, state, promptElement, IssueEnums.FilterSyntaxError, connEx.Message);
                                }
                            }
                            // The variant is rewritten as a static prompt and passed back in; add
                            // = v means only the selected variant is listed once it resolves.
                            var dPrompt = new Prompt(
                                PromptKind.Static, fP.IsHtml, fP.HtmlFile,
                                fP.GraphicFile, fP.Text);
                            this.WritePromptElement(dPrompt, ref filteredPromptElement, name, optionalExistance, state, v);
                        }
                        // The caller's own promptElement is not listed on this branch; only the
                        // per-variant elements are.
                        return;
                    }
                    // ApplyFilter picks one filtered prompt; its filter string is later written as
                    // the ValidFilter attribute.
                    finalP =
                        this.provider.GetFilterProvider(this.requestor).ApplyFilter(p.FilteredPrompts) as
                        PromptInfo;
                    if (finalP != null) {
                        promptFilter = (finalP as FilteredPromptInfo).Filter;
                    }
                } else if (p.Kind == PromptKind.Static) {
                    finalP = p.GetPrompt(this.provider.GetFilterProvider(this.requestor));
                }
            } catch (AssetResourceAcquisitionException assEx) {
                if ((this.ReportSwitch & ReportSwitch.AssetExistence) == ReportSwitch.AssetExistence) {
                    this.AddIssue(name, state, promptElement, IssueEnums.FilterAssetNotDefined, assEx.Message);
                }
            } catch (ConnectionException connEx) {
                if ((this.ReportSwitch & ReportSwitch.SyntaxError) == ReportSwitch.SyntaxError) {
                    this.AddIssue(name, state, promptElement, IssueEnums.FilterSyntaxError, connEx.Message);
                }
            }
            // None kinds and prompts that did not resolve are listed as they are, with no content
            // and no ValidFilter attribute.
            if ((p.Kind == PromptKind.None) || (finalP == null)) {
                this.promptElementList.Add(promptElement);
                return;
            }
            // Empty for static prompts; for a run-time filtered prompt it holds the chosen
            // variant's filter.
            promptElement.SetAttribute(ValidatedFilter, promptFilter);
            if (finalP.IsHtml) {
                XmlElement htmlElement = this.reportXmlDom.CreateElement(Html);
                promptElement.AppendChild(htmlElement);
                XmlElement ofE = this.reportXmlDom.CreateElement(OriginalFile);
                htmlElement.AppendChild(ofE);
                // The file name is resolved against the provider's data directory and
                // configuration file.
                string fileName = BaseConnectionProvider.GetFileName(
                    finalP.HtmlFile, this.provider.DataDirectory, this.provider.ConfigurationFile);
                ofE.InnerText = fileName;
                if (File.Exists(fileName)) {
                    int noOfSubstitutions = 0;
                    XmlElement ffE = this.reportXmlDom.CreateElement(FormattedFile);
                    htmlElement.AppendChild(ffE);
                    string text = File.ReadAllText(fileName);
                    // The formatted copy is written next to the source file as TempHtml plus the
                    // counter with .htm. Example: the first HTML prompt formatted by this instance
                    // becomes TempHtml0.htm, the next TempHtml1.htm; the StreamWriter replaces any
                    // existing file of that name.
                    string instFileName = System.IO.Path.GetFullPath(
                        System.IO.Path.Combine(
                            System.IO.Path.GetDirectoryName(fileName), "TempHtml" + this.tempHtmlFileCount + ".htm"));
                    this.tempHtmlFileCount++;
                    TextWriter wr = new StreamWriter(instFileName);
                    try {
                        // The three-argument FormatAsset also yields the substitution count. On
                        // success text is emptied, so the finally block appends the one-argument
                        // format of an empty string; after a caught error it appends the
                        // one-argument format of the whole text.
                        wr.Write(
                            this.provider.GetFilterProvider(this.requestor).FormatAsset(text, out noOfSubstitutions, true));
                        text = string.Empty;
                    } catch (FormatException forEx) {
                        if ((this.ReportSwitch & ReportSwitch.SyntaxError) == ReportSwitch.SyntaxError) {
                            // Prompt format issues pass an empty name, so only the FormattedFile
                            // element is tagged and no state or path enters the issue lists.
                            this.AddIssue(
                                string.Empty, true, ffE, IssueEnums.PromptSyntaxError,
                                "Error in the prompt defined in " + promptElement[Source].Attributes[SourceType].Value +
                                " " + promptElement[Source].InnerText + ". Error: " + forEx.Message);
                        }
                    } catch (AssetResourceAcquisitionException assEx) {
                        if ((this.ReportSwitch & ReportSwitch.AssetExistence) == ReportSwitch.AssetExistence) {
                            this.AddIssue(
                                string.Empty, true, ffE, IssueEnums.PromptAssetNotDefined,
                                "Error in the prompt defined in " + promptElement[Source].Attributes[SourceType].Value +
                                " " + promptElement[Source].InnerText + ". Error: " + assEx.Message);
                        }
                    } catch (UnrecognizedNameException usrEx) {
                        if ((this.ReportSwitch & ReportSwitch.AssetTypeRelated) == ReportSwitch.AssetTypeRelated) {
                            this.AddIssue(
                                string.Empty, true, ffE, IssueEnums.PromptAssetPropertyNotDefined,
                                "Error in the prompt defined in " + promptElement[Source].Attributes[SourceType].Value +
                                " " + promptElement[Source].InnerText + ". Error : " + usrEx.Message);
                        }
                    } finally {
                        wr.Write(
                            this.provider.GetFilterProvider(this.requestor).FormatAsset(text));
                    }
                    wr.Close();
                    // FormattedFile records the count and the path of the formatted copy, so the
                    // report points at the substituted file next to the original.
                    ffE.SetAttribute(
                        NumberOfChanges, XmlConvert.ToString(noOfSubstitutions));
                    ffE.InnerText = instFileName;
                } else {
                    // A missing HTML file leaves only the OriginalFile element, which is flagged
                    // under the FileAccess bit.
                    if ((this.ReportSwitch & ReportSwitch.FileAccess) == ReportSwitch.FileAccess) {
                        this.AddIssue(
                            string.Empty, true, ofE, IssueEnums.HtmlFileNotFound,
                            "The Html file " + fileName + " defined for the prompt in " +
                            promptElement[Source].Attributes[SourceType].Value + " " +
                            promptElement[Source].InnerText + " could not be found");
                    }
                }
            } else {
                int noOfSubstitutions = 0;
                XmlElement textElement = this.reportXmlDom.CreateElement(Text);
                string processedText = string.Empty;
                try {
                    // The three-argument call supplies the substitution count and is where format
                    // and asset errors are caught.
                    processedText = this.provider.GetFilterProvider(this.requestor).FormatAsset(finalP.Text, out noOfSubstitutions, true);
                } catch (FormatException forEx) {
                    if ((this.ReportSwitch & ReportSwitch.SyntaxError) == ReportSwitch.SyntaxError) {
                        this.AddIssue(
                            string.Empty, true, textElement, IssueEnums.PromptSyntaxError,
                            "Error in the prompt defined in " + promptElement[Source].Attributes[SourceType].Value +
                            " " + promptElement[Source].InnerText + ". Error: " + forEx.Message);
                    }
                } catch (AssetResourceAcquisitionException assEx) {
                    if ((this.ReportSwitch & ReportSwitch.AssetExistence) == ReportSwitch.AssetExistence) {
                        this.AddIssue(
                            string.Empty, true, textElement, IssueEnums.PromptAssetNotDefined,
                            "Error in the prompt defined in " + promptElement[Source].Attributes[SourceType].Value +
                            " " + promptElement[Source].InnerText + ". Error: " + assEx.Message);
                    }
                } catch (UnrecognizedNameException usrEx) {
                    if ((this.ReportSwitch & ReportSwitch.AssetTypeRelated) == ReportSwitch.AssetTypeRelated) {
                        this.AddIssue(
                            string.Empty, true, textElement, IssueEnums.PromptAssetPropertyNotDefined,
                            usrEx.Message +
                            "Error in the prompt defined in " + promptElement[Source].Attributes[SourceType].Value +
                            " " + promptElement[Source].InnerText + ". Error: " + usrEx.Message);
                    }
                } finally {
                    // processedText always comes from the one-argument FormatAsset in this finally
                    // block, replacing the three-argument result; the count still comes from the
                    // earlier call.
                    processedText = this.provider.GetFilterProvider(this.requestor).FormatAsset(finalP.Text);
                }
                textElement.SetAttribute(NumberOfChanges, XmlConvert.ToString(noOfSubstitutions));
                textElement.InnerText = processedText;
                promptElement.AppendChild(textElement);
                // A graphic file is optional; when given it is resolved like the HTML file and
                // flagged if it does not exist.
                if (finalP.GraphicFile != string.Empty) {
                    XmlElement gFEl = this.reportXmlDom.CreateElement(GraphicFile);
                    promptElement.AppendChild(gFEl);
                    string graphicFile = BaseConnectionProvider.GetFileName(
                        finalP.GraphicFile, this.provider.DataDirectory, this.provider.ConfigurationFile);
                    gFEl.InnerText = graphicFile;
                    if (File.Exists(graphicFile) == false &&
                        ((this.ReportSwitch & ReportSwitch.FileAccess) == ReportSwitch.FileAccess)) {
                        this.AddIssue(
                            string.Empty, true, gFEl, IssueEnums.GraphicFileNotFound,
                            "The Graphic file " + graphicFile + " defined for the prompt in " +
                            promptElement[Source].Attributes[SourceType].Value + " " + promptElement[Source].InnerText +
                            " was not found");
                    }
                }
            }
            // Variants that were not selected during filtered expansion arrive with add false and
            // are dropped here.
            if (add) {
                this.promptElementList.Add(promptElement);
            }
        }

        /// <summary>
        /// Assembles the final report once every issue has been recorded.
        /// </summary>
        private void WriteToDocument() {
            // Marks every element registered for a name that had an issue;
            // XmlConvert.ToString(true) gives the lowercase text true.
            foreach (string name in this.stateWithIssues) {
                if (this.stateRelation.Contains(name)) {
                    foreach (XmlElement tSE in this.stateRelation[name] as ArrayList) {
                        tSE.SetAttribute(
                            "IssuePresent", XmlConvert.ToString(true));
                    }
                }
            }
            foreach (string name in this.pathWithIssues) {
                if (this.connectionPathRelation.Contains(name)) {
                    foreach (XmlElement tPE in this.connectionPathRelation[name] as ArrayList) {
                        tPE.SetAttribute(
                            "IssuePresent", XmlConvert.ToString(true));
                    }
                }
            }
            // LoadXml replaces the document content with an empty ConnectionReport root; the
            // detached elements built earlier were created by this same document, so they can
            // still be appended.
            this.reportXmlDom.LoadXml("<ConnectionReport />");
            // Set as an attribute on the root element only; the child elements were created
            // without a namespace.
            this.reportXmlDom.DocumentElement.SetAttribute("xmlns", "urn:Agilent.TMAdapters.Services.Station:ConnectionQAReport");
            XmlElement pE = this.reportXmlDom.CreateElement("SearchDirectory");
            // SearchDirectory falls back to the configuration file's folder when no data directory
            // is set; otherwise the data directory is decoded.
            if (this.provider.DataDirectory == string.Empty) {
                pE.InnerText = System.IO.Path.GetDirectoryName(this.provider.ConfigurationFile);
            } else {
                pE.InnerText = CommonDirectories.DecodeDirectoryName(this.provider.DataDirectory);
            }
            this.reportXmlDom.DocumentElement.AppendChild(pE);
            // Order in the report: search directory, all prompts, states if
            // ReportTestConnectionState, paths if ReportConnectionPaths, then the issue summary,
            // which is always included.
            foreach (XmlNode prompt in this.promptElementList) {
                this.reportXmlDom.DocumentElement.AppendChild(prompt);
            }
            if (this.ReportTestConnectionState) {
                foreach (XmlNode tSE in this.stateElementList) {
                    this.reportXmlDom.DocumentElement.AppendChild(tSE);
                }
            }
            if (this.ReportConnectionPaths) {
                foreach (XmlNode cPE in this.connectionPathList) {
                    this.reportXmlDom.DocumentElement.AppendChild(cPE);
                }
            }
            this.reportXmlDom.DocumentElement.AppendChild(this.issueElementList);
        }

        /// <summary>
        /// Records one issue: tags the target element, notes the owning state or path name, and
        /// adds a text entry under the summary Issue element of that kind.
        /// </summary>
        private void AddIssue(string name, bool state, XmlElement xE, IssueEnums iE, string issueText) {
            // With a null element only the summary entry is added and the name is not recorded, so
            // no IssuePresent flag can follow. An empty name tags the element but records no
            // owner.
            if (xE != null) {
                if (name != string.Empty) {
                    if (state) {
                        if (!this.stateWithIssues.Contains(name)) {
                            this.stateWithIssues.Add(name);
                        }
                    } else {
                        if (!this.pathWithIssues.Contains(name)) {
                            this.pathWithIssues.Add(name);
                        }
                    }
                }
                // Issue kinds accumulate on the element as a comma-separated list. Example: an
                // element tagged FilterSyntaxError that then gets NoValidState becomes
                // FilterSyntaxError,NoValidState; repeated kinds are kept.
                string curText = iE.ToString();
                if (xE.Attributes[Issue] != null) {
                    curText = xE.Attributes[Issue].Value + "," + iE.ToString();
                }
                xE.SetAttribute(Issue, curText);
            }
            XmlElement tE = this.reportXmlDom.CreateElement(Text);
            XmlElement elem = null;
            // Finds the summary entry by its Kind attribute; CreateIssueElements made one per
            // IssueEnums name, so a match exists once GenerateReport has set up the Issues
            // element.
            foreach (XmlNode t in this.issueElementList.ChildNodes) {
                if (t.Attributes[Kind].Value == iE.ToString()) {
                    elem = t as XmlElement;
                    break;
                }
            }
            elem.AppendChild(tE);
            // Count is stored as text, parsed and incremented. Example: 0 becomes 1 on the first
            // issue of a kind.
            int currCount = XmlConvert.ToInt32(elem.Attributes[Count].Value);

            elem.SetAttribute(Count, XmlConvert.ToString(currCount + 1));
            tE.InnerText = issueText;
        }

        /// <summary>
        /// Adds one Issue element per IssueEnums name with Count 0, in the order Enum.GetNames
        /// returns, so every kind appears in the summary even when it has no issues.
        /// </summary>
        private void CreateIssueElements() {
            foreach (string iE in Enum.GetNames(typeof(IssueEnums))) {
                XmlElement issueElement = this.reportXmlDom.CreateElement(Issue);
                issueElement.SetAttribute(Kind, iE);
                int noOfIssues = 0;
                issueElement.SetAttribute(Count, XmlConvert.ToString(noOfIssues));
                this.issueElementList.AppendChild(issueElement);
            }
        }

        private bool ValidateFilterString(string filterExpression) {
            return true;
        }

        /// <summary>
        /// Getter and Setter for specifying intension to generate TestConnectionState Report
        /// This is true by default
        /// </summary>
        public bool ReportTestConnectionState {
            get {
                // Read only by WriteToDocument, so it must be set before GenerateReport to affect
                // that report; state checks and their issues run either way.
                return this.m_reportTestConnectionState;
            }
            set {
                this.m_reportTestConnectionState = value;
            }
        }

        /// <summary>
        /// Getter and Setter for specifying intension to generate Connection Paths Report
        /// This is true by default
        /// </summary>
        public bool ReportConnectionPaths {
            // Like ReportTestConnectionState but for the top-level ConnectionPath elements; path
            // checks still run and their issues still reach the summary.
            get { return this.m_reportConnectionPaths; }
            set { this.m_reportConnectionPaths = value; }
        }

        /// <summary>
        /// Getter and Setter for specifying report issues.
        /// </summary>
        public ReportSwitch ReportSwitch {
            // A flags value: each check tests (ReportSwitch & flag) == flag, so combining flags
            // with | enables several categories. It must be set before GenerateReport to affect
            // that report.
            get { return this.m_reportSwitch; }
            set { this.m_reportSwitch = value; }
        }
    }
}

using System;
using System.Collections;
using System.ComponentModel;

using Agilent.TMDeveloper.ComponentModel.Utility;
using Agilent.TMDeveloper.ComponentModel.Data;
using Agilent.TMDeveloper.ComponentModel.Services.Data;
using Agilent.TMDeveloper.ComponentModel.Services.Runtime;
using Agilent.TMDeveloper.ComponentModel.Services.Station;
using Agilent.TMDeveloper.ComponentModel.Services.Utility;
using Agilent.TMAdapters.Services.Data;
using Agilent.TMAdapters.Services.Runtime;
using Agilent.TMAdapters.Services.Station;
using Agilent.TMAdapters.Services.Station.Design;

namespace Agilent.TMDeveloper.ComponentModel
{
    /// <summary>
    /// The test executive's standard set of services.
    /// </summary>
    public class StandardServiceManager : BaseServiceManager
    {
    // These additional services require the use of services defined in other component assemblies. Therefore,
        // they are defined in TMStandard, even though all other services are defined in TMComponent.

        #region BaseConnectionProvider

        /// <summary>
        /// Gets the BaseConnectionProvider instance used by this instance.
        /// </summary>
        [DesignerSerializationVisibility(DesignerSerializationVisibility.Content)]
        [TypeConverter(typeof(FrameworkItemTypeConverter))]
        public virtual BaseConnectionProvider BaseConnectionProvider
        {
            get
            {
                // The "as" cast gives null, not an exception, when the equipment manager holds a
                // connection provider of some other type.
                return this.EquipmentManager.ConnectionProvider as BaseConnectionProvider;
            }
        }

        /// <summary>
        /// Gets the ConnectionPromptDialogController instance used by the BaseConnectionProvider instance used by this instance.
        /// </summary>
        [DesignerSerializationVisibility(DesignerSerializationVisibility.Content)]
        [TypeConverter(typeof(FrameworkItemTypeConverter))]
        public virtual ConnectionPromptDialogController ConnectionPromptDialogController
        {
            get
            {
                    // The provider read here is the one PreConfigureService attaches when an
                    // EquipmentManager is pre-configured.
                    return (this.EquipmentManager.ConnectionProvider as BaseConnectionProvider).ConnectionPromptDialogController;
            }
        }
        #endregion

        #region CalibrationDataAdapter

        /// <summary>
        /// Gets the CalibrationDataFileSystemAdapter instance used by this instance.
        /// </summary>
        [DesignerSerializationVisibility(DesignerSerializationVisibility.Content)]
        [TypeConverter(typeof(FrameworkItemTypeConverter))]
        public virtual CalibrationDataFileSystemAdapter CalibrationDataFileSystemAdapter
        {
            get
            {
                // The key must match the one PreConfigureService uses when it adds this adapter to
                // the CalibrationDataManager. A different adapter type stored under the key makes
                // the cast give null.
                return this.CalibrationDataManager.Adapters["FileSystemAdapter"] as CalibrationDataFileSystemAdapter;
            }
        }
        #endregion
        #region TmDataAdapter

        /// <summary>
        /// Gets the DrivingDataFileSystemAdapter instance used by this instance.
        /// </summary>
        [DesignerSerializationVisibility(DesignerSerializationVisibility.Content)]
        [TypeConverter(typeof(FrameworkItemTypeConverter))]
        public virtual DrivingDataFileSystemAdapter DrivingDataFileSystemAdapter
        {
            get
            {
                    // This is the same key as the calibration adapter, but it is looked up in the
                    // TmDataManager's own collection, so the two do not clash.
                    return this.TmDataManager.Adapters["FileSystemAdapter"] as DrivingDataFileSystemAdapter;
            }
        }
        #endregion

        #region ResultsAdapter

        /// <summary>
        /// Gets the ResultsCsvFileAdapter instance used by this instance.
        /// </summary>
        [DesignerSerializationVisibility(DesignerSerializationVisibility.Content)]
        [TypeConverter(typeof(FrameworkItemTypeConverter))]
        public virtual ResultsCsvFileAdapter ResultsCsvFileAdapter
        {
            get
            {
                    // "ResultsCsvFile" and "ResultsXmlFile" are the keys PreConfigureService adds
                    // these adapters under.
                    return this.ResultsManager.Adapters["ResultsCsvFile"] as ResultsCsvFileAdapter;
            }
        }

        /// <summary>
        /// Gets the ResultsXmlFileAdapter instance used by this instance.
        /// </summary>
        [DesignerSerializationVisibility(DesignerSerializationVisibility.Content)]
        [TypeConverter(typeof(FrameworkItemTypeConverter))]
        public virtual ResultsXmlFileAdapter ResultsXmlFileAdapter
        {
            get
            {
                return this.ResultsManager.Adapters["ResultsXmlFile"] as ResultsXmlFileAdapter;
            }
        }
        #endregion

        #region ResourceNameAdapter

        /// <summary>
        /// Gets the ResourceNameXmlFileAdapter instance used by this instance.
        /// </summary>
        [DesignerSerializationVisibility(DesignerSerializationVisibility.Content)]
        [TypeConverter(typeof(FrameworkItemTypeConverter))]
        public virtual ResourceNameXmlFileAdapter ResourceNameXmlFileAdapter
        {
            get
            {

                // Only the XML adapter is exposed here. The CSV adapter added beside it under
                // "CsvFileAdapter" has to be reached by its key in the manager's collection.
                return this.ResourceNameManager.Adapters["XmlFileAdapter"] as ResourceNameXmlFileAdapter;
            }
        }
        #endregion

        #region LoggingAdapter

        /// <summary>
        /// Gets the LoggingXmlFileAdapter instance used by this instance.
        /// </summary>
        [DesignerSerializationVisibility(DesignerSerializationVisibility.Content)]
        [TypeConverter(typeof(FrameworkItemTypeConverter))]
        public virtual LoggingXmlFileAdapter LoggingXmlFileAdapter
        {
            get
            {
                // The logging adapter is registered with the ResultsManager, not with a manager of
                // its own, so it is looked up there.
                return this.ResultsManager.Adapters["LoggingXmlFile"] as LoggingXmlFileAdapter;
            }
        }
        #endregion

        #region Constructors

        /// <summary>
        /// Initializes a new instance of the StandardServiceManager class.
        /// </summary>
        public StandardServiceManager()
            : base()
        {

        }

        /// <summary>
        /// Initializes a new instance of the StandardServiceManager class using the specified container.
        /// </summary>
        /// <param name="container"></param>
        public StandardServiceManager(IContainer container)
            : base(container)
        {
        }

        /// <summary>
        /// Initializes a new instance of the StandardServiceManager class using the specified parent service provider.
        /// </summary>
        /// <param name="parentProvider"></param>
        public StandardServiceManager(IServiceProvider parentProvider)
            : base(parentProvider)
        {
        }
        #endregion

        #region Configuration and Service Creation
        #region CreatePolicies method

        /// <summary>
        /// Returns the PolicyData instance for this manager.
        /// </summary>
        protected PolicyData Policies
        {
            get
            {
                // The instance is created on first read through the virtual CreatePolicies, so a
                // subclass override decides it. If CreatePolicies returns null, it is called again
                // on every read.
                if (m_Policies == null)
                {
                    m_Policies = CreatePolicies();
                }

                // If an override returns a PolicyData that is not a
                // StandardServiceManager.PolicyData, this gives null. Because the field is then
                // set, the override is not asked again.
                return m_Policies as PolicyData;
            }
        }
        /// <summary>
        /// The field is typed as the base PolicyData so it can hold whatever an override of
        /// CreatePolicies returns.
        /// </summary>
        TMDeveloper.ComponentModel.Utility.PolicyData m_Policies = null;

        /// <summary>
        /// Creates and return a new PolicyData for this manager.
        /// </summary>
        /// <returns>Returns a newly constructed StandardServiceManager.PolicyData object for this instance.</returns>
        protected virtual TMDeveloper.ComponentModel.Utility.PolicyData CreatePolicies()
        {
            // PolicyData here is the nested StandardServiceManager.PolicyData, which hides the
            // base type of the same name.
            return new PolicyData(this);
        }
        #endregion
        #region GetAllPolicies method

        /// <summary>
        /// Gets the PropertyDescriptors collection of all the policies supports by this StandardServiceManager.
        /// </summary>
        /// <returns>Returns a PropertyDescriptorCollection comprised of all policies supported by this StandardServiceManager.</returns>
        public static PropertyDescriptorCollection GetAllPolicies(IServiceProvider sp)
        {
            // The owner is the given provider rather than a manager instance, so this can be
            // called without constructing a StandardServiceManager.
            return TMDeveloper.ComponentModel.Utility.PolicyData.GetAllPolicies(new PolicyData(sp));
        }

        /// <summary>
        /// Gets the PropertyDescriptors collection of all the policies supports by this StandardServiceManager.
        /// </summary>
        /// <returns>Returns a PropertyDescriptorCollection comprised of all policies supported by this StandardServiceManager.</returns>
        public PropertyDescriptorCollection GetAllPolicies()
        {
            // Each class's static GetAllPolicies below is given this manager as its service
            // provider.
            IServiceProvider sp = (IServiceProvider)this;

            // The table is keyed by DisplayName, so the order of the calls below sets precedence.
            // The first class to supply a name keeps its descriptor, and later ones with that name
            // are dropped.
            Hashtable table = new Hashtable();

            // Services consult various policies

            MergePolicies(table, CompositeMeasurement.GetAllPolicies(sp));
            MergePolicies(table, Test.GetAllPolicies(sp));
            MergePolicies(table, MeasurementModule.GetAllPolicies(sp));
            MergePolicies(table, Agilent.TMDeveloper.ComponentModel.Data.DrivingData.GetAllPolicies(sp));

            MergePolicies(table, Sequence.GetAllPolicies(sp));
            MergePolicies(table, Sequence.TmExecutableSequenceItem.GetAllPolicies(sp));
            MergePolicies(table, Sequence.TmExecutableIteratingSequenceItem.GetAllPolicies(sp));
            MergePolicies(table, TestStatusManager.GetAllPolicies(sp));


            // This class's own policies come through the static overload, which builds a separate
            // PolicyData instead of using Policies.
            MergePolicies(table, Agilent.TMDeveloper.ComponentModel.StandardServiceManager.GetAllPolicies(sp));
            MergePolicies(table, EquipmentManager.GetAllPolicies(sp));

            MergePolicies(table, BaseConnectionProvider.SubConnectionProvider.GetAllPolicies(sp));

            // Hashtable enumeration order is not defined, so the returned collection does not
            // follow the merge order.
            PropertyDescriptor[] props = new PropertyDescriptor[table.Count];
            table.Values.CopyTo(props, 0);

            return new PropertyDescriptorCollection(props);
        }

        void MergePolicies(Hashtable table, PropertyDescriptorCollection props)
        {
            // If two properties have the same DisplayName (a.k.a. the Category + Name), it's a duplicate,
            // and we will only keep the first one we find.

            foreach (PropertyDescriptor prop in props)
            {

                // Hashtable.Add throws ArgumentException on an existing key, so duplicates have to
                // be skipped before adding.
                if (!table.Contains(prop.DisplayName))
                {

                    table.Add(prop.DisplayName, prop);
                }
            }
        }
        #endregion

        #region CreateService method

        /// <summary>
        /// Creates a service. This method is called by GetService to create services on-demand at runtime.
        /// </summary>
        /// <param name="type"></param>
        /// <returns></returns>
        protected override object CreateService(Type type)
        {
            return base.CreateService(type);
        }
        #endregion
        #region PreConfigureService method

        /// <summary>
        /// Override for pre-creation procusers used to alter the state of a service before
        /// creation of its runtime instance. Primarily used for component policy enforcers.
        /// </summary>
        /// <param name="service"></param>
        protected override void PreConfigureService(object service)
        {
            // The base runs its own pre-configuration before the adapters below are attached.
            base.PreConfigureService(service);

            // Any failure here is swallowed and does not reach the caller. The service can be left
            // with only some of its adapters, and the adapter properties above may then find
            // nothing under their keys.
            try
            {
                // "is" also matches subclasses, and only the first matching branch runs.
                if (service is EquipmentManager)
                {
                    // Every EquipmentManager gets a new BaseConnectionProvider here, replacing any
                    // provider it already had. The BaseConnectionProvider and
                    // ConnectionPromptDialogController properties read it back.
                    BaseConnectionProvider newService = new BaseConnectionProvider();
                    (service as EquipmentManager).ConnectionProvider = newService;
                }
                else if (service is CalibrationDataManager)
                {
                    CalibrationDataFileSystemAdapter newService = new CalibrationDataFileSystemAdapter();
                    (service as CalibrationDataManager).Adapters.Add(newService, "FileSystemAdapter");
                }
                else if (service is TmDataManager)
                {
                    DrivingDataFileSystemAdapter newService = new DrivingDataFileSystemAdapter();
                    (service as TmDataManager).Adapters.Add(newService, "FileSystemAdapter");
                    // Only the file system adapter has a property on this class; this one is
                    // reached by its key in the collection.
                    StandardDrivingDataAdapter newServiceStandard = new StandardDrivingDataAdapter();
                    (service as TmDataManager).Adapters.Add(newServiceStandard, "StandardDrivingDataAdapter");
                }
                else if (service is ResourceNameManager)
                {
                    // The adapter is held as the base ResourceNameAdapter; the
                    // ResourceNameXmlFileAdapter property casts it back when it reads it by key.
                    ResourceNameAdapter newService = new ResourceNameXmlFileAdapter();
                    (service as ResourceNameManager).Adapters.Add(newService, "XmlFileAdapter");
                    ResourceNameAdapter newServiceCsv = new ResourceNameCsvFileAdapter();
                    (service as ResourceNameManager).Adapters.Add(newServiceCsv, "CsvFileAdapter");

                }
                else if (service is ResultsManager)
                {
                    ResultsCsvFileAdapter newServiceCsv = new ResultsCsvFileAdapter();
                    ResultsXmlFileAdapter newServiceXml = new ResultsXmlFileAdapter();
                    // All the Add calls share one catch, so if one throws, the adapters after it
                    // are not added.
                    ResultsManager m = (service as ResultsManager);
                    m.Adapters.Add(newServiceXml, "ResultsXmlFile");
                    m.Adapters.Add(newServiceCsv, "ResultsCsvFile");

                    LoggingXmlFileAdapter lg = new LoggingXmlFileAdapter();
                    m.Adapters.Add(lg, "LoggingXmlFile");
                }
            }
            catch (Exception e)
            {
                // The failure is written only when the station switch enables Info; otherwise
                // nothing records it.
                if (TmTraceSwitch.StationSwitch.TraceInfo)
                {
                    System.Diagnostics.Trace.Write(new TmTraceEntry(
                        this, TmTraceSwitch.StationSwitch, TmTraceLevel.Info, e,
                        "An exception was thrown while attempting to pre-configure the service, " + service.GetType().Name + "."));
                }
            }
        }
        #endregion
        #region PostConfigureService method

        /// <summary>
        /// Override for post-creation used to initialize a newly created service instance.
        /// </summary>
        /// <param name="service"></param>
        protected override void PostConfigureService(object service)
        {
            base.PostConfigureService(service);

        }
        #endregion
        #endregion

        #region PolicyData class

        /// <summary>
        /// Provides policies for the StandardServiceManager.
        /// </summary>
        public class PolicyData : TMDeveloper.ComponentModel.Utility.PolicyData
        {
            /// <summary>
            /// Constructs an instance of this PolicyData class.
            /// </summary>
            /// <param name="owner"></param>
            public PolicyData(object owner)
                : base(owner)
            {
            }

            /// <summary>
            /// Defines whether any breakpoints if set should be acknowledged and stopped.
            /// </summary>
            [Description("Defines whether any breakpoints if set should be acknowledged and stopped.")
            , TMDeveloper.ComponentModel.Utility.PolicyKey("Application.BreakPointsEnabled")
            , System.ComponentModel.DefaultValue(false)
            ]
            public bool BreakPointsEnabled
            {
                get
                {
                    // The cast unboxes, so a stored value that is null or not a boxed bool throws
                    // instead of giving a default.
                    return (bool)GetPolicy("BreakPointsEnabled");
                }
            }

            /// <summary>
            /// Defines whether tracking information should be published or not at each 
            /// component level.
            /// </summary>
            [Description("Defines whether tracking information should be published or not at each component level.")
            , System.ComponentModel.DefaultValue(true)
            , TMDeveloper.ComponentModel.Utility.PolicyKey("Application.PublishTracking")
            ]
            public bool PublishTracking
            {
                get
                {
                    // The same unboxing rule applies as for BreakPointsEnabled.
                    return (bool)GetPolicy("PublishTracking");
                }
            }
        }
        #endregion
    }

}

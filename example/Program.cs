/*
 * A console test executive that puts its data folder and four services in place, creates a
 * StandardServiceManager, and runs the job named by the second argument against managers taken
 * from that StandardServiceManager. The jobs publish results, load or store driving data, store or
 * fetch calibrations, resolve resource names, connect paths, print a QA report or list policies.
 * CommonDirectories.TmDeveloperData and TmDefaultServiceProvider.Default are set before the
 * StandardServiceManager is constructed. The exit code is 2 for a missing or unknown command, 1
 * when a job throws and 0 otherwise.
 */
using System;
using System.Collections;
using System.ComponentModel;
using System.ComponentModel.Design;
using System.IO;
using Path = System.IO.Path;
using System.Reflection;
using Agilent.TMAdapters.Services.Data;
using Agilent.TMAdapters.Services.Station;
using Agilent.TMComponents.Standard;
using Agilent.TMDeveloper.ComponentModel;
using Agilent.TMDeveloper.ComponentModel.Connections;
using Agilent.TMDeveloper.ComponentModel.Data;
using Agilent.TMDeveloper.ComponentModel.Services.Data;
using Agilent.TMDeveloper.ComponentModel.Services.Runtime;
using Agilent.TMDeveloper.ComponentModel.Services.Utility;
using Agilent.TMDeveloper.ComponentModel.Utility;
using Agilent.TMFramework.ComponentModel;
using Agilent.TMFramework.ComponentModel.Utility;

namespace Agilent.TMAdapters.Example
{
    /// <summary>Driving data of a frequency sweep, as a test program would define it.</summary>
    public class SweepData : DrivingData
    {
        public string Title { get; set; }
        /// <summary>
        /// Driving sets this to the Freq of the first row, and leaves it 0 when no rows are given.
        /// </summary>
        public double StartFreq { get; set; }

        /// <summary>
        /// Hides the base Row with new, and Driving casts each object returned by AddRow to this
        /// type.
        /// </summary>
        public new class Row : TmDataComponent.Row
        {
            [Parametric(ParametricKind.Independent)]
            public double Freq { get; set; }

            [Parametric(ParametricKind.Dependent)]
            public double Power { get; set; }
        }
    }

    /// <summary>A gain calibration, as a test program would define it.</summary>
    public class GainCal : CalibrationData
    {
        /// <summary>
        /// Calibration sets this from the REF argument, args[5].
        /// </summary>
        public double RefLevel { get; set; }

        /// <summary>
        /// Calibration fills one row per F:G argument and casts each AddRow result to this type.
        /// </summary>
        public new class Row : TmDataComponent.Row
        {
            public double Frequency { get; set; }
            public double Gain { get; set; }
        }
    }

    /// <summary>Plays the test executive: starts the StandardServiceManager and runs one job per command.</summary>
    public static class Program
    {
        /// <summary>
        /// The per-command arguments are not counted, so a command with too few arguments fails
        /// with an IndexOutOfRangeException and exits with 1 rather than printing this text.
        /// </summary>
        private const string Usage =
@"usage: TMAdapters.Example.exe DATA_FOLDER COMMAND [ARGS]
  results NAME=VALUE...              publish the results of one test and print the files written
  driving load NAME                  load driving data NAME (SweepData) and print it
  driving store NAME TITLE F:P...    store driving data NAME with rows of frequency F and power P
  calibration store SOC LABEL REF F:G...   store a GainCal for SOC/LABEL
  calibration fetch SOC LABEL        fetch the newest GainCal for SOC/LABEL
  resolve KIND NAME                  resolve a resource name (KIND: ASSET, ConnectionObject, ...)
  connect CONFIG INITIAL STATE...    initialize a test on CONFIG in state INITIAL, then connect the paths of each STATE
  qa CONFIG                          print the QA report of a connection configuration
  policies                           list the policies";

        public static int Main(string[] args)
        {
            // Only the folder and the command are checked here, as args[0] and args[1].
            if (args.Length < 2)
            {
                Console.Error.WriteLine(Usage);
                return 2;
            }
            // A relative folder is resolved against the current directory, so "data" run from
            // C:\work becomes C:\work\data.
            CommonDirectories.TmDeveloperData = Path.GetFullPath(args[0]);
            // Provides the four services to the default service provider. Station later sites the
            // connection provider in a container built on this provider, and ComponentService
            // builds the state classes that a configuration names.
            ServiceContainer host = new ServiceContainer();
            host.AddService(typeof(IExpressionService), new ExpressionService());
            host.AddService(typeof(ITestEnvironmentService), new TestEnvironmentService());
            host.AddService(typeof(IAssetDescriptorService), new AssetDescriptorService());
            host.AddService(typeof(IComponentService), new ComponentService());
            TmDefaultServiceProvider.Default = host;
            StandardServiceManager services = new StandardServiceManager();
            try
            {
                switch (args[1])
                {
                    case "results": Results(services, args); break;
                    case "driving": Driving(services, args); break;
                    case "calibration": Calibration(services, args); break;
                    case "resolve": Resolve(services, args); break;
                    case "connect": Connect(services, args); break;
                    case "qa": Qa(services, args); break;
                    case "policies": Policies(services); break;
                    default: Console.Error.WriteLine(Usage); return 2;
                }
                return 0;
            }
            catch (Exception e)
            {
                // Only the exception's type name and message are printed, without its stack trace.
                Console.Error.WriteLine(e.GetType().Name + ": " + e.Message);
                return 1;
            }
        }

        /// <summary>
        /// Builds the tree TM &gt; App1 &gt; Seq1 &gt; Test1 and adds each NAME=VALUE argument as a
        /// child field of Test1.
        /// </summary>
        private static void Results(StandardServiceManager services, string[] args)
        {
            ResultsManager manager = (ResultsManager)((IServiceProvider)services).GetService(typeof(ResultsManager));
            // Logging is switched on before the trace below is written.
            services.LoggingXmlFileAdapter.IsLogging = true;
            ResultField root = new ResultField("TM", "");
            ResultField sequence = root.Add(new ResultField("App1", "Application")).Add(new ResultField("Seq1", "Sequence"));
            ResultField test = sequence.Add(new TmExecutableResultField("Test1", "Test", DateTime.Now));
            for (int i = 2; i < args.Length; i++)
            {
                // The split is limited to two parts, so "a=b=c" gives name "a" and value "b=c",
                // and a bare "a" gets the value "".
                string[] pair = args[i].Split(new[] { '=' }, 2);
                test.Add(new ResultField(pair[0], "", pair.Length > 1 ? pair[1] : ""));
            }
            manager.WriteTrace("Example", "Results", TmTraceLevel.Info, "publishing Test1", null, "App1.Seq1.Test1");
            manager.Publish(root);
            // The logging adapter is disposed once Publish returns and before the results folder
            // is read.
            services.LoggingXmlFileAdapter.Dispose();

            // The adapter's directory may hold a placeholder such as {TmDeveloperData} that has to
            // be decoded first. Every file in the folder is printed, including files left there by
            // earlier runs.
            string folder = CommonDirectories.DecodeDirectoryName(services.ResultsXmlFileAdapter.Directory);
            foreach (string file in Directory.GetFiles(folder))
            {
                Console.WriteLine("== " + file);
                Console.WriteLine(File.ReadAllText(file));
            }
        }

        private static void Driving(StandardServiceManager services, string[] args)
        {
            // The driving data adapter is pointed at a single folder under the data folder, given
            // in the same placeholder form.
            TmDataManager manager = (TmDataManager)((IServiceProvider)services).GetService(typeof(TmDataManager));
            ((StandardDrivingDataAdapter)manager.Adapters["StandardDrivingDataAdapter"]).Directories =
                new[] { @"{TmDeveloperData}\StandardDrivingData" };
            // "load" reads args[3] as a SweepData. Any other word stores it, taking NAME from
            // args[3], TITLE from args[4] and the F:P pairs from args[5] on.
            if (args[2] == "load")
            {
                Print(manager.GetData(new Test { Locator = "TM:/Example" }, args[3], typeof(SweepData)));
                return;
            }
            SweepData data = new SweepData { Title = args[4] };
            for (int i = 5; i < args.Length; i++)
            {
                // "1000:-10" gives Freq 1000 and Power -10. A pair without a colon makes pair[1]
                // throw, and double.Parse uses the current culture's number format.
                string[] pair = args[i].Split(':');
                SweepData.Row row = (SweepData.Row)data.AddRow();
                row.Freq = double.Parse(pair[0]);
                row.Power = double.Parse(pair[1]);
            }
            // The loop breaks after the first row, so it only reads that row's Freq.
            foreach (SweepData.Row first in data) { data.StartFreq = first.Freq; break; }
            // SetData is passed a null test, and its bool result picks the message.
            Console.WriteLine(manager.SetData(null, args[3], data) ? "stored " + args[3] : "not stored");
        }

        private static void Calibration(StandardServiceManager services, string[] args)
        {
            CalibrationDataManager manager = (CalibrationDataManager)((IServiceProvider)services).GetService(typeof(CalibrationDataManager));
            // "fetch" takes SOC from args[3] and LABEL from args[4]. Any other word stores a
            // GainCal stamped with the current time.
            if (args[2] == "fetch")
            {
                Print(manager.GetData(null, new CalibrationDataRequest(args[3], args[4], typeof(GainCal))));
                return;
            }
            GainCal cal = new GainCal { SubjectOfCalibration = args[3], Label = args[4], TimeStamp = DateTime.Now, RefLevel = double.Parse(args[5]) };
            for (int i = 6; i < args.Length; i++)
            {
                string[] pair = args[i].Split(':');
                GainCal.Row row = (GainCal.Row)cal.AddRow();
                row.Frequency = double.Parse(pair[0]);
                row.Gain = double.Parse(pair[1]);
            }
            // Prints the decoded calibration folder only when SetData reports success.
            Console.WriteLine(manager.SetData(null, cal, StorageFlags.None) ? "stored in " + CommonDirectories.DecodeDirectoryName(services.CalibrationDataFileSystemAdapter.Directory) : "not stored");
        }

        private static void Resolve(StandardServiceManager services, string[] args)
        {
            ResourceNameManager manager = (ResourceNameManager)((IServiceProvider)services).GetService(typeof(ResourceNameManager));
            // Enum.Parse is case-sensitive here, so a KIND that does not match a member name
            // exactly throws ArgumentException and the program exits with 1.
            ResourceKind kind = (ResourceKind)Enum.Parse(typeof(ResourceKind), args[2]);
            Console.WriteLine(args[3] + " -> " + manager.Resolve(kind, null, args[3]));
        }

        /// <summary>
        /// Loads the configuration through Station, reports each status change, initializes the
        /// test in the INITIAL state, then visits each later STATE in order.
        /// </summary>
        private static void Connect(StandardServiceManager services, string[] args)
        {
            BaseConnectionProvider provider = Station(services, args[2]);
            provider.StatusChanged += (sender, e) => Console.WriteLine(
                "  " + (e.IsPath ? "path " : "state ") + e.ConnectionPathName + ": " + e.Status);
            Test test = new Test { Locator = "TM:/Example" };
            Console.WriteLine("initialize in " + args[3]);
            ((IConnectionService)provider).Initialize(test, args[3]);
            for (int i = 4; i < args.Length; i++)
            {
                Console.WriteLine("to " + args[i]);
                // Each path of each State returned is tried on every configured module. A module
                // is connected only if it has that path, so a path found on two modules is
                // connected on both.
                foreach (State state in provider.GetStates(test, args[i]))
                    foreach (string pathName in state.Paths)
                        foreach (ConnectionModule configured in provider.GetModules(test))
                        {
                            // Each module is looked up again by its AcquisitionName through the
                            // connection service, and that result is connected rather than the
                            // configured object.
                            ConnectionModule module = (ConnectionModule)((IConnectionService)provider)
                                .GetConnection(test, configured.AcquisitionName, typeof(ConnectionModule));
                            if (module.GetPath(pathName) != null)
                                module.Connect(pathName);
                        }
            }
        }

        private static void Qa(StandardServiceManager services, string[] args)
        {
            // Prints the report as raw XML, with its OuterXml holding the whole document.
            Console.WriteLine(new ConnectionQAComponent().GenerateReport(Station(services, args[2])).OuterXml);
        }

        /// <summary>The connection provider on the configuration, sited among the host's services.</summary>
        private static BaseConnectionProvider Station(StandardServiceManager services, string configurationFile)
        {
            BaseConnectionProvider provider = services.BaseConnectionProvider;
            // The container is not kept after the provider is added to it under the name
            // ConnectionProvider.
            new TmContainer(TmDefaultServiceProvider.Default).Add(provider, "ConnectionProvider");
            // The configuration file is set only after the provider has been sited, and a relative
            // path is made absolute first.
            provider.ConfigurationFile = Path.GetFullPath(configurationFile);
            return provider;
        }

        /// <summary>Creates the state classes that a configuration names.</summary>
        private sealed class ComponentService : IComponentService
        {
            /// <summary>
            /// The requestor, container and name are ignored. Activator needs a public
            /// parameterless constructor and throws MissingMethodException for a type without one.
            /// </summary>
            public object CreateComponent(object requestor, Type componentType, IContainer container, string name)
            {
                return Activator.CreateInstance(componentType);
            }
        }

        private static void Policies(StandardServiceManager services)
        {
            foreach (PropertyDescriptor policy in services.GetAllPolicies())
            {
                // The policy key comes from PolicyKeyAttribute, and "none" is printed when no
                // DefaultValueAttribute is present.
                PolicyKeyAttribute key = (PolicyKeyAttribute)policy.Attributes[typeof(PolicyKeyAttribute)];
                DefaultValueAttribute value = (DefaultValueAttribute)policy.Attributes[typeof(DefaultValueAttribute)];
                Console.WriteLine(key.Key + " (default " + (value == null ? "none" : value.Value) + ")");
            }
        }

        /// <summary>Prints a data component's public properties and its rows.</summary>
        private static void Print(object data)
        {
            Console.WriteLine(data.GetType().Name);
            // DeclaredOnly limits the output to properties declared on the runtime type itself, so
            // a SweepData prints Title and StartFreq but none of the properties inherited from
            // DrivingData.
            foreach (PropertyInfo property in data.GetType().GetProperties(BindingFlags.Public | BindingFlags.Instance | BindingFlags.DeclaredOnly))
                Console.WriteLine("  " + property.Name + " = " + property.GetValue(data, null));
            // The data object is enumerated to reach its rows, and each row's own declared
            // properties are printed on one line.
            foreach (object row in (IEnumerable)data)
            {
                Console.Write("  row:");
                foreach (PropertyInfo property in row.GetType().GetProperties(BindingFlags.Public | BindingFlags.Instance | BindingFlags.DeclaredOnly))
                    Console.Write(" " + property.Name + "=" + property.GetValue(row, null));
                Console.WriteLine();
            }
        }
    }
}

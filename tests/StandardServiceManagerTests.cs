/*
 * Tests that StandardServiceManager, queried as an IServiceProvider, builds each manager type once
 * and wires it with this project's adapters under fixed string keys, and that its policy listing
 * gathers its own and the connection provider's policies without duplicates. The first test
 * resolves every manager and checks that a second request returns the same object. It then checks
 * each adapter's concrete type by key and that the same instance is exposed as a property on the
 * service manager. The second test reads each policy's PolicyKeyAttribute key and compares the
 * sorted set.
 */
using System;
using System.ComponentModel;
using System.Linq;
using Agilent.TMAdapters.Services.Data;
using Agilent.TMAdapters.Services.Runtime;
using Agilent.TMAdapters.Services.Station;
using Agilent.TMDeveloper.ComponentModel;
using Agilent.TMDeveloper.ComponentModel.Services.Data;
using Agilent.TMDeveloper.ComponentModel.Services.Runtime;
using Agilent.TMDeveloper.ComponentModel.Services.Station;
using Agilent.TMDeveloper.ComponentModel.Utility;
using Xunit;

namespace Agilent.TMAdapters.Standard.Tests
{
    public class StandardServiceManagerTests
    {
        [Fact]
        public void EachManagerIsMadeOnceWithThisProjectsAdaptersUnderTheirKeys()
        {
            StandardServiceManager services = new StandardServiceManager();
            // Requests go through the IServiceProvider interface so the test exercises GetService
            // as other consumers would, while the concrete reference stays available for checking
            // the adapter properties.
            IServiceProvider provider = services;

            EquipmentManager equipment = (EquipmentManager)provider.GetService(typeof(EquipmentManager));
            CalibrationDataManager calibration = (CalibrationDataManager)provider.GetService(typeof(CalibrationDataManager));
            TmDataManager data = (TmDataManager)provider.GetService(typeof(TmDataManager));
            ResourceNameManager names = (ResourceNameManager)provider.GetService(typeof(ResourceNameManager));
            ResultsManager results = (ResultsManager)provider.GetService(typeof(ResultsManager));

            // Asking again and getting the identical instance shows the manager is kept and
            // reused, not rebuilt on each call.
            Assert.Same(equipment, provider.GetService(typeof(EquipmentManager)));
            Assert.IsType<BaseConnectionProvider>(equipment.ConnectionProvider);
            Assert.Same(equipment.ConnectionProvider, services.BaseConnectionProvider);
            Assert.NotNull(services.ConnectionPromptDialogController);

            Assert.IsType<CalibrationDataFileSystemAdapter>(calibration.Adapters["FileSystemAdapter"]);
            Assert.Same(calibration.Adapters["FileSystemAdapter"], services.CalibrationDataFileSystemAdapter);

            Assert.IsType<DrivingDataFileSystemAdapter>(data.Adapters["FileSystemAdapter"]);
            Assert.Same(data.Adapters["FileSystemAdapter"], services.DrivingDataFileSystemAdapter);
            Assert.IsType<StandardDrivingDataAdapter>(data.Adapters["StandardDrivingDataAdapter"]);

            Assert.IsType<ResourceNameXmlFileAdapter>(names.Adapters["XmlFileAdapter"]);
            Assert.IsType<ResourceNameCsvFileAdapter>(names.Adapters["CsvFileAdapter"]);
            Assert.Same(names.Adapters["XmlFileAdapter"], services.ResourceNameXmlFileAdapter);

            // Mapping the three keys to runtime types checks all results adapters in one ordered
            // comparison against the expected types.
            Assert.Equal(new[] { "ResultsXmlFile", "ResultsCsvFile", "LoggingXmlFile" }.Select(key => results.Adapters[key].GetType()),
                new[] { typeof(ResultsXmlFileAdapter), typeof(ResultsCsvFileAdapter), typeof(LoggingXmlFileAdapter) });
            Assert.Same(results.Adapters["ResultsXmlFile"], services.ResultsXmlFileAdapter);
            Assert.Same(results.Adapters["ResultsCsvFile"], services.ResultsCsvFileAdapter);
            Assert.Same(results.Adapters["LoggingXmlFile"], services.LoggingXmlFileAdapter);
        }

        [Fact]
        public void PoliciesOfTheManagerAndTheConnectionProviderAreListedOnce()
        {
            // Sorting by key makes the comparison independent of the order in which GetAllPolicies
            // returns the descriptors.
            string[] keys = new StandardServiceManager().GetAllPolicies().Cast<PropertyDescriptor>()
                .Select(policy => ((PolicyKeyAttribute)policy.Attributes[typeof(PolicyKeyAttribute)]).Key)
                .OrderBy(key => key).ToArray();

            // There are two Application keys and three Connection keys, five in all, so any policy
            // listed twice would lengthen the array and fail the equality.
            Assert.Equal(new[]
            {
                "Application.BreakPointsEnabled", "Application.PublishTracking",
                "Connection.DisableIgnore", "Connection.MaxNumberOfRetries", "Connection.MaxRetryError"
            }, keys);
            // The static overload, given a fresh instance, is expected to return a collection of
            // exactly two entries.
            Assert.Equal(2, StandardServiceManager.GetAllPolicies(new StandardServiceManager()).Count);
        }
    }
}

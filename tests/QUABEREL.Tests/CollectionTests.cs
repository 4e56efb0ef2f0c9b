using System.Collections.Generic;
using System.Reflection;
using CSnmp;
using Microsoft.Extensions.DependencyInjection;
using Quaberel.DataCollectionIntelligence.Manufacturers;
using Quaberel.DataCollectionIntelligence.Models;
using Quaberel.DataCollectionIntelligence.Snmp;
using Quaberel.Scan.Snmp;
using QUABEREL.Config;
using QUABEREL.Printer;
using Xunit;

namespace QUABEREL.Tests
{
    /// <summary>The collection library read through Api against the printers of stubs/printers.</summary>
    [Collection("Printers")]
    public class CollectionTests
    {
        /// <summary>
        /// Builds an Api for one address with SNMP v2, a 1000 ms timeout and no retries, so an
        /// address that never answers fails after one wait. Parts analysis is on unless a test
        /// turns it off.
        /// </summary>
        private static Api Api(string ip, Task task, SnmpParameters parameters = null)
        {
            var api = new Api { printerip = ip, task = task, G_bAccountPartsAnalyse = true };
            api.ApplyParameters(parameters ?? new SnmpParameters { snmpVersion = SnmpVersion.Ver2, timeout = 1000, retries = 0 });
            return api;
        }

        /// <summary>
        /// SNMP v3 settings with SHA1 authentication and AES128 privacy; only the authentication
        /// password varies between calls.
        /// </summary>
        private static SnmpParameters V3(string password) => new SnmpParameters { snmpVersion = SnmpVersion.Ver3, timeout = 1000, retries = 0, username = "quaberel", authentication = AuthenticationDigests.SHA1, password1 = password, protocol = PrivacyProtocols.AES128, password2 = "privpass123" };

        [Fact]
        public void GetOidReadsWhatEachTaskAsksOfTheColourLaser()
        {
            AuditInfo discovery = Api("127.0.0.11", Task.DiscoveryScan).GetOid();
            Assert.Equal(new[] { "Kyocera", "Kyocera", "ECOSYS P6235cdn", "VCF9Z00123", "00:26:73:A1:B2:C3", "KM-COLOR-01", "Floor 2, copy room", "it@example.org" },
                new[] { discovery.IdentificationFunction, discovery.PrinterManufacturer.value, discovery.PrinterModel.value, discovery.PrinterSerialNumber.value, discovery.MacAddress.value, discovery.PrinterName.value, discovery.PrinterLocation.value, discovery.PrinterContact.value });
            // A discovery scan leaves the toner levels at defaultValue and the engine count at 0,
            // so each task reads only its own values.
            Assert.Equal(discovery.defaultValue, discovery.Black.value);
            Assert.Equal(0, discovery.EngineCount.value);

            AuditInfo consumable = Api("127.0.0.11", Task.ConsumableScan).GetOid();
            Assert.Equal(48213, consumable.EngineCount.value);
            Assert.Equal(48213, consumable.TotalPrint.value);

            AuditInfo supplies = Api("127.0.0.11", Task.SuppliesScan).GetOid();
            Assert.Equal(new[] { 70, 50, 30, 10 }, new[] { supplies.Black.value, supplies.Cyan.value, supplies.Magenta.value, supplies.Yellow.value });
            Assert.Equal("Yes", supplies.ColorSupport.value);
            // A supplies scan does not fill the parts.
            Assert.Equal(supplies.defaultValue, supplies.PartDrumBlack.value);

            AuditInfo parts = Api("127.0.0.11", Task.PartsScan).GetOid();
            Assert.Equal(new[] { 75, 60, 40, 88, 92 }, new[] { parts.PartDrumBlack.value, parts.PartDevBlack.value, parts.PartWastBlack.value, parts.PartFuserKit.value, parts.PartTransferKit.value });
            // With G_bAccountPartsAnalyse off, a parts scan leaves the parts at defaultValue.
            Api withoutParts = Api("127.0.0.11", Task.PartsScan);
            withoutParts.G_bAccountPartsAnalyse = false;
            Assert.Equal(parts.defaultValue, withoutParts.GetOid().PartDrumBlack.value);

            AuditInfo status = Api("127.0.0.11", Task.StatusScan).GetOid();
            Assert.Equal("Ready", status.FrontPanel.value);
            Assert.Equal("Yellow toner low", status.Alert.value);
        }

        [Fact]
        public void TheV3PrinterAnswersTheRightPasswordsOnly()
        {
            Assert.Equal("HP", Api("127.0.0.13", Task.SuppliesScan, V3("authpass123")).GetOid().PrinterManufacturer.value);
            Assert.Equal(35, Api("127.0.0.13", Task.SuppliesScan, V3("authpass123")).GetOid().Black.value);
            // A wrong authentication password yields an empty manufacturer rather than an
            // exception.
            Assert.Equal("", Api("127.0.0.13", Task.SuppliesScan, V3("wrongpass1")).GetOid().PrinterManufacturer.value);
        }

        [Fact]
        public void NoManufacturerWithoutPrinterMibOrAnswer()
        {
            // Neither address yields a manufacturer, and neither case throws.
            Assert.Equal("", Api("127.0.0.14", Task.DiscoveryScan).GetOid().PrinterManufacturer.value);
            Assert.Equal("", Api("127.0.0.10", Task.DiscoveryScan).GetOid().PrinterManufacturer.value);
        }

        [Fact]
        public void BrotherReadsItsMaintenanceBlockAfterTheSupplies()
        {
            var auditInfo = new AuditInfo();
            var brother = new Brother();
            brother.GetSupply(Api("127.0.0.12", Task.SuppliesScan), auditInfo);
            // GetSupply alone leaves Black at defaultValue for this printer; the levels come from
            // GetBrother.
            Assert.Equal(auditInfo.defaultValue, auditInfo.Black.value);
            brother.GetBrother(Api("127.0.0.12", Task.SuppliesScan), auditInfo, 0);
            Assert.Equal(new[] { 50, 80, 90, 70, 60 }, new[] { auditInfo.Black.value, auditInfo.PartDrumBlack.value, auditInfo.PartTransfertBelt.value, auditInfo.PartFuserKit.value, auditInfo.PartGroupLaser.value });
        }

        [Fact]
        public void RunSupplyScanReadsTheLevelsAgainThroughTheMakersHandler()
        {
            SeldaTia seldaTia = Program.CreateSeldaTia(new AppTrace("QUABERELTests"), Task.SuppliesScan, argument => string.Empty);
            var devices = new List<AuditInfo> { new AuditInfo { Ip = "127.0.0.11", IdentificationFunction = "Kyocera" }, new AuditInfo { Ip = "127.0.0.12", IdentificationFunction = "Brother" } };
            // The private auditInfo list is replaced so RunSupplyScan writes into these entries.
            // Its last argument picks the entry, 0 or 1.
            typeof(SeldaTia).GetField("auditInfo", BindingFlags.NonPublic | BindingFlags.Instance).SetValue(seldaTia, devices);

            seldaTia.RunSupplyScan(new SeldaTiaIP { ip = "127.0.0.11", version = 2, community = "public", timeout = 1000, collectionIndex = 3 }, Task.SuppliesScan, 0);
            seldaTia.RunSupplyScan(new SeldaTiaIP { ip = "127.0.0.12", version = 1, community = "public", timeout = 1000 }, Task.SuppliesScan, 1);

            // collectionIndex 3 is copied from the SeldaTiaIP onto the device.
            Assert.Equal(new[] { 70, 50, 30, 10, 3 }, new[] { devices[0].Black.value, devices[0].Cyan.value, devices[0].Magenta.value, devices[0].Yellow.value, devices[0].collectionIndex });
            Assert.Equal(new[] { 50, -1, 80 }, new[] { devices[1].Black.value, devices[1].Cyan.value, devices[1].PartDrumBlack.value });
        }

        [Fact]
        public void SnmpApiFactoryResolvesTheRegisteredApi()
        {
            var services = new ServiceCollection();
            // With no IApi registered, GetApi throws InvalidOperationException.
            Assert.Throws<System.InvalidOperationException>(() => new SnmpApiFactory(services.BuildServiceProvider()).GetApi());
            services.AddTransient<IApi, Api>();
            var factory = new SnmpApiFactory(services.BuildServiceProvider());
            // The newest factory becomes SnmpApiFactory.Instance.
            Assert.Same(factory, SnmpApiFactory.Instance);
            Assert.IsType<Api>(factory.GetApi());
        }
    }
}

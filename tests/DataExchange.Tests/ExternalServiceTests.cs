/*
 * Tests the host's external service the two ways the engine reaches it: directly through the
 * IExternalService the fixture's engine service holds, and by name through that service's
 * GetService. A call by name passes "IExternalService." plus the member name, with property
 * accessors written as get_X and set_X, and takes its arguments as an object array. Each test
 * checks one of two things: values the shared Host fixture set up, or side effects left in the
 * kept logger entries and in the fixture's mail store. Some tests change shared state (SafeMode,
 * the registered string resource service) and put it back before they end.
 */
using System;
using System.Data;
using DataExchange.Integration;
using DataExchange.Interfaces;
using DataExchange.Types;
using Torretra.Core.Logger;
using Torretra.Core.Services;
using Xunit;

namespace DataExchange.Tests
{
    /// <summary>
    /// The external service, called as the engine calls it: directly and through GetService by name.
    /// </summary>
    [Collection("Host")]
    public class ExternalServiceTests
    {
        private readonly HostFixture host;

        private readonly IExternalService external;

        /// <summary>
        /// The external service is read once from the fixture's engine service, so direct and named
        /// calls in one test go to the same host.
        /// </summary>
        public ExternalServiceTests(HostFixture host)
        {
            this.host = host;
            this.external = host.Service.ExternalService;
        }

        [Fact]
        public void SettingsParsingAndConfigurationsAnswerFromTheHost()
        {
            // GetAppSetting answers with the raw setting string, so the expected value is the text
            // "false" and not a bool.
            Assert.Equal("false", this.external.GetAppSetting("DESlaveMode"));
            Assert.Equal("false", this.GetService("IExternalService.GetAppSetting", "DESilentMode"));
            // A setting that does not exist is expected to give null, not an empty string or an
            // exception.
            Assert.Null(this.external.GetAppSetting("NoSuchSetting"));
            // The %DE_TEST_FOLDER% token is expected to be replaced and the rest of the text kept,
            // so "%DE_TEST_FOLDER%/in" gives "/srv/de/in".
            Assert.Equal("/srv/de/in", this.external.ParseString("%DE_TEST_FOLDER%/in"));
            Assert.Equal("/srv/de/out", this.GetService("IExternalService.ParseString", "%DE_TEST_FOLDER%/out"));

            // When configurations is null, the expectations show that the host's own
            // configurations are used. They include Configuration_POS but not Configuration_X, so
            // a list naming either one is enabled and a list naming only Configuration_X is not.
            Assert.True(this.external.IsConfigurationListEnabled("Configuration_X, Configuration_POS", null));
            Assert.False(this.external.IsConfigurationListEnabled("Configuration_X", null));
            // An explicit array replaces the host's configurations, so Configuration_X now counts
            // as enabled. GetService returns object, so the expected value is a boxed true.
            Assert.Equal(true, this.GetService("IExternalService.IsConfigurationListEnabled", "Configuration_X", new[] { "Configuration_X" }));
            Assert.False(this.external.CosInstalled);
            Assert.Equal(false, this.GetService("IExternalService.get_CosInstalled"));
        }

        [Fact]
        public void SafeModeRoundTrips()
        {
            // Setting the value directly and then reading it by name, and the reverse below, shows
            // that both paths share one SafeMode value. The test ends on false, which leaves the
            // shared host as it was.
            this.external.SafeMode = true;
            Assert.Equal(true, this.GetService("IExternalService.get_SafeMode"));
            this.GetService("IExternalService.set_SafeMode", false);
            Assert.False(this.external.SafeMode);
        }

        [Fact]
        public void LogEntriesGoToTheHostLoggerByType()
        {
            this.external.WriteToLog(ExternalLogType.MSG, this, "direct message");
            // The log type is passed by name as an int rather than as the enum, so the named path
            // must accept the number.
            this.GetService("IExternalService.WriteToLog", (int)ExternalLogType.WARN, this, "named warning");
            // Only the exception's message is expected in the entry, because the console logger
            // writes nothing else for an exception.
            this.external.WriteToLog(ExternalLogType.EXCEPTION, this, new InvalidOperationException("logged failure"));

            // The entries of the "Default" logger persist across tests, so the checks use Contains
            // rather than an exact count. Each expected line is "LEVEL [Default]
            // ExternalServiceTests: text", because the sender is this test class.
            string[] entries = ((ConsoleLogger)CLoggerManager.GetLogger()).Entries;
            Assert.Contains("MSG [Default] ExternalServiceTests: direct message", entries);
            Assert.Contains("WARN [Default] ExternalServiceTests: named warning", entries);
            Assert.Contains("EXCEPTION [Default] ExternalServiceTests: logged failure", entries);
        }

        [Fact]
        public void ExportSendsDataSetsToSapAndErrorsAsMail()
        {
            // Exporting a DataSet is only expected to return an int. Its value is not checked.
            Assert.IsType<int>(this.GetService("IExternalService.ExportData", new DataSet("Invoice")));

            // Subject and Body are format strings. The expected mail below shows {0} filled with
            // "Exchange failure" in the subject and with "Error" in the body, and {7} with "Line".
            this.external.ExportData(new ErrorEmail { To = "ops@example.org", Subject = "Alert: {0}", Body = "{0}/{7}" });
            // The mail is expected as its To and Subject lines followed by the body, joined by new
            // lines.
            string mail = string.Join(Environment.NewLine, "To: ops@example.org", "Subject: Alert: Exchange failure", "Error/Line");
            Assert.Contains(mail, this.host.Mail.Mails);

            // Without a string resource service no mail is sent.
            ServiceManager.Services.RemoveService(this.host.StringResources);
            // The service is added back in finally so that later tests in the collection still
            // find it, even if the export throws.
            try
            {
                // A new ExternalService instance is used for the export while the string resource
                // service is missing.
                new ExternalService().ExportData(new ErrorEmail { To = "nobody@example.org", Subject = "{0}", Body = "{0}" });
            }
            finally
            {
                ServiceManager.Services.AddService(this.host.StringResources);
            }

            // The check looks for the recipient address only, since no mail for this address
            // should exist at all.
            Assert.DoesNotContain(this.host.Mail.Mails, sent => sent.Contains("nobody@example.org"));
        }

        [Fact]
        public void ChannelsRegisterAndUnregisterOnce()
        {
            // Each channel Guid can be unregistered once: the first call gives true and a repeat
            // gives false.
            Guid client = this.external.RegisterClientChannel("client", "tcp");
            Assert.True(this.external.UnRegisterClientChannel(client));
            Assert.False(this.external.UnRegisterClientChannel(client));

            // The named call returns object, so the Guid is unboxed before it is passed back by
            // name.
            Guid server = (Guid)this.GetService("IExternalService.RegisterServerChannel", "server", "tcp", 9000);
            Assert.Equal(true, this.GetService("IExternalService.UnRegisterServerChannel", server));
            Assert.Equal(false, this.GetService("IExternalService.UnRegisterServerChannel", server));
        }

        [Fact]
        public void SqlCallsUseTheDefaultConnectionAndFailWithoutServer()
        {
            // This member name is not one of IExternalService's members. Called with no arguments,
            // it is expected to give the default connection string, whose catalog is DE.
            Assert.Contains("Initial Catalog=DE", (string)this.GetService("IExternalService.GetSqlConnectionStringByName"));

            // With no SQL server reachable the call is expected to give null. A null query is
            // expected to become "SELECT t.* FROM t (nolock)", built from the table name, as the
            // logged failure shows.
            Assert.Null(this.external.GetSqlDataTable("t", null, "Connection_HOS"));
            Assert.Contains(((ConsoleLogger)CLoggerManager.GetLogger()).Entries,
                entry => entry.Contains("Loading table [t] failed! Connection Name : [Connection_HOS]; Query : [SELECT t.* FROM t (nolock)]"));
        }

        private object GetService(string name, params object[] arguments)
        {
            // The array is passed as the whole argument list, not wrapped as one element, and the
            // type argument is always null.
            return this.host.Service.GetService(name, null, arguments);
        }
    }
}

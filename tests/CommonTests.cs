/*
 * Tests shared helpers. These cover the two JSON converters that turn role-name arrays into a
 * flags value, reading Description attributes, picking a matching exception out of a faulted task,
 * email checks, and the HttpClientProvider rule that a platform must be set before a client is
 * handed out.
 */
using System;
using System.ComponentModel;
using System.Net.Http;
using System.Threading.Tasks;
using Common;
using Common.Enums;
using Common.Exceptions;
using Common.Extensions;
using Newtonsoft.Json;
using Xunit;

namespace Connector.Tests
{
    // In the stand-ins' collection, so that the service root is set before HttpClientProvider reads it.
    [Collection("stand-ins")]
    public class CommonTests
    {
        /// <summary>
        /// Uses ArrayToFlagsConverter, which reads an array of role names into one flags value and
        /// writes it back as the array of names.
        /// </summary>
        private class RolesHolder
        {
            [JsonConverter(typeof(ArrayToFlagsConverter<Roles>))]
            public Roles Roles { get; set; }
        }

        /// <summary>
        /// Uses FlagsConverter, which reads a name array into one combined value; only reading is
        /// tested here.
        /// </summary>
        private class SummedRolesHolder
        {
            [JsonConverter(typeof(FlagsConverter<Roles>))]
            public Roles Roles { get; set; }
        }

        private enum Described
        {
            [Description("First one")] First,
            Second
        }

        [Fact]
        public void ArrayToFlagsConverterReadsAndWritesRoleNames()
        {
            var holder = JsonConvert.DeserializeObject<RolesHolder>("{\"Roles\":[\"mspadmin\",\"SpUser\"]}");
            Assert.Equal(Roles.mspadmin | Roles.SpUser, holder.Roles);
            // Writing gives the same names in the same order, so the round trip is exact.
            Assert.Equal("{\"Roles\":[\"mspadmin\",\"SpUser\"]}", JsonConvert.SerializeObject(holder));

            Assert.Equal(Roles.none, JsonConvert.DeserializeObject<RolesHolder>("{\"Roles\":[]}").Roles);
            // A new holder has the default Roles.none, which is written as an empty array rather
            // than a name.
            Assert.Equal("{\"Roles\":[]}", JsonConvert.SerializeObject(new RolesHolder()));
        }

        [Fact]
        public void RoleConvertersRefuseAnotherEnumType()
        {
            using var reader = new JsonTextReader(new System.IO.StringReader("[\"Active\"]"));
            // Assert.Throws matches the exact type, so each converter must throw plain Exception,
            // not a subclass, when asked for a type other than Roles.
            Assert.Throws<Exception>(() => new ArrayToFlagsConverter<Roles>()
                .ReadJson(reader, typeof(FenleLio.Connector.Common.Enums.RelayTunnelState), null, JsonSerializer.CreateDefault()));
            Assert.Throws<Exception>(() => new FlagsConverter<Roles>()
                .ReadJson(reader, typeof(FenleLio.Connector.Common.Enums.RelayTunnelState), null, JsonSerializer.CreateDefault()));
        }

        [Fact]
        public void FlagsConverterCombinesRoleValues()
        {
            // Two names must combine to the single value 264.
            Assert.Equal((Roles)264, JsonConvert.DeserializeObject<SummedRolesHolder>("{\"Roles\":[\"SpUser\",\"CustomerUser\"]}").Roles);
            Assert.Equal(Roles.none, JsonConvert.DeserializeObject<SummedRolesHolder>("{\"Roles\":[]}").Roles);
        }

        [Fact]
        public void GetDescriptionReadsTheAttributeOfOneMember()
        {
            Assert.Equal("First one", Described.First.GetDescription());
            Assert.Null(Described.Second.GetDescription());
            // A combined flags value is not one declared member, so it has no attribute and gives
            // null.
            Assert.Null((Roles.mspadmin | Roles.SpUser).GetDescription());
        }

        [Fact]
        public void HandleExceptionFindsTheFirstMatchingInnerException()
        {
            var source = new TaskCompletionSource<bool>();
            var first = new InvalidOperationException();
            var later = new ArgumentException();
            // The faulted task carries both exceptions in this order, so each call below has to
            // search its inner exceptions by type.
            source.SetException(new Exception[] { first, later });

            Exception handled = null;
            // The handler is called with the first inner exception of the requested type, and here
            // it runs before the call returns.
            source.Task.HandleException<InvalidOperationException>(e => handled = e);
            Assert.Same(first, handled);
            source.Task.HandleException<ArgumentException>(e => handled = e);
            Assert.Same(later, handled);

            handled = null;
            // A task that completed without fault never calls the handler.
            Task.FromResult(true).HandleException<Exception>(e => handled = e);
            Assert.Null(handled);
        }

        [Fact]
        public void EmailValidationTakesTopLevelDomainsOfAnyLength()
        {
            // A long top-level domain such as "info" is accepted.
            Assert.True(FenleLio.WindowsConnector.Application.Helpers.ValidationHelper.IsEmailValid("first.last@mail.example.info"));
            // A domain with no dot is rejected.
            Assert.False(FenleLio.WindowsConnector.Application.Helpers.ValidationHelper.IsEmailValid("first.last@example"));
        }

        [Fact]
        public void HttpClientProviderNeedsAPlatformAndSendsItAsUserAgent()
        {
            var provider = new HttpClientProvider(new HttpClientHandler());
            // Reading Client a second time still throws, so a failed first read leaves no client
            // behind.
            Assert.Throws<NotSpecifiedPlatformException>(() => provider.Client);
            Assert.Throws<NotSpecifiedPlatformException>(() => provider.Client);

            provider.RuntimePlatform = "MacOS";
            // The platform string is sent unchanged as the User-Agent header.
            Assert.Equal("MacOS", provider.Client.DefaultRequestHeaders.UserAgent.ToString());
        }
    }
}

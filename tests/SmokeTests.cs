using System.Net;
using System.Threading.Tasks;
using Xunit;

namespace ZenviVik.Tests
{
    [Collection("Service")]
    public class SmokeTests
    {
        private readonly ServiceFixture _service;

        public SmokeTests(ServiceFixture service) => _service = service;

        [Fact]
        public async Task HomePageShowsVersion()
        {
            var (status, body, _) = await _service.Send("GET", "/");
            Assert.Equal(HttpStatusCode.OK, status);
            Assert.Contains("<em>v2.0.0.0</em>", body);
        }
    }
}

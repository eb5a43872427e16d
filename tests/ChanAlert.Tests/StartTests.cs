using ChanAlert.App;
using Xunit;

namespace ChanAlert.Tests
{
    [Collection("standins")]
    public class StartTests
    {
        public StartTests(StandIns s) { }

        [Fact]
        public void LicenceStandInRefusesTheCard()
        {
            var r = NetAuth.Verify("TEST-CARD-0001");
            Assert.False(r.Ok);
            Assert.True(r.HardFail);
            Assert.Contains("卡号不对", r.Message);
        }
    }
}

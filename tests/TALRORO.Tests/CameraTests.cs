/*
 * Runs the camera-licence calls against the local cloud server, which is expected to refuse every
 * licence to add or allocate, to describe an unpaid free plan and to know no camera. Each test
 * logs on a fresh account through the shared fixture's NewUser and checks the result's status code
 * and Description.
 */
using TALRORO.APILibrary.API;
using TALRORO.Common;
using TALRORO.WindowsPhoneDataEntities.MOD;
using Xunit;

namespace TALRORO.Tests
{
    /// <summary>
    /// Camera licences are purchased: the stand-in refuses every one and describes an unpaid
    /// free plan.
    /// </summary>
    [Collection("Cloud")]
    public class CameraTests
    {
        private readonly CloudFixture cloud;

        public CameraTests(CloudFixture cloud)
        {
            this.cloud = cloud;
        }

        [Fact]
        public void AddingALicenceIsRefused()
        {
            cloud.NewUser();
            FuncResult<bool> result = CloudFixture.Call(new APIAddLicense("KEY-1234"));
            Assert.False(result.Result);
            Assert.Equal(2, result.status);
            Assert.Equal("The licence key is not valid.", result.Description);

            // Without Customer and with a session the server never issued, the client cannot log
            // on again, so the call ends with status 1.
            WellaNoSystem.Instance.Customer = null;
            WellaNoSystem.Instance.SessionID = "ended";
            FuncResult<bool> noSession = CloudFixture.Call(new APIAddLicense("KEY-1234"));
            Assert.Equal(1, noSession.status);
            Assert.Equal("You are not logged on.", noSession.Description);
        }

        [Fact]
        public void AllocatingALicenceFails()
        {
            cloud.NewUser();
            FuncResult<bool> result = CloudFixture.Call(new APIAllocateLicense("KEY-1234", "Front Door", "127.0.0.1", "hw-1", "", "", "", ""));
            Assert.False(result.Result);
            Assert.Equal(4, result.status);
            Assert.Equal("The camera could not be associated with a licence.", result.Description);
            // With only the key given, allocation fails earlier with status 2 instead of 4, so
            // missing camera details are checked before the licence itself.
            Assert.Equal(2, CloudFixture.Call(new APIAllocateLicense("KEY-1234", "", "", "", "", "", "", "")).status);
        }

        [Fact]
        public void TheAccountIsAnUnpaidFreePlan()
        {
            string user = cloud.NewUser();
            CameraAccountCameraSettings plan = CloudFixture.Call(new APIGetCameraAccountCameraSettings(true)).ObjValue;
            Assert.Equal(user, plan.UserName);
            // The plan's values arrive as text, so the asserts compare strings such as "true" and
            // "0.00".
            Assert.Equal("true", plan.IsFreePlan);
            Assert.Equal("0", plan.MaximumCameraLicenses);
            Assert.Equal("0.00", plan.CashBalance);
        }

        [Fact]
        public void NoCameraHasProperties()
        {
            cloud.NewUser();
            FuncResult<CameraProperty> result = CloudFixture.Call(new APIGetCameraProperty("/cameras/front"));
            Assert.False(result.Result);
            Assert.Equal(4, result.status);
            Assert.Equal("There is no camera at this path.", result.Description);
            // An empty path gets its own message instead of the no-camera one.
            Assert.Equal("A camera path is required.", CloudFixture.Call(new APIGetCameraProperty("")).Description);
        }
    }
}

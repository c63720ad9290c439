/*
 * Loads SyteLor's config.json in four states: no file, a token with no device id, a device id and
 * user with no token, and a full login. Each of the three incomplete states must give its own
 * non-empty Problem, and the full login must be Ready with the user, device and name filled in.
 * The file is deleted again at the end, whether or not the checks pass.
 */
using PedsBuilder.Services;

namespace PedsBuilder.Tests;

public class SyteLorConfigTests
{
    [Fact]
    public void EachMissingPieceHasItsOwnProblem_AndAFullLoginIsReady()
    {
        var path = AppPaths.SyteLorConfig;
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        try
        {
            // With no file, Load still returns a config that carries a Problem.
            File.Delete(path);
            var noFile = SyteLorConfig.Load();

            File.WriteAllText(path, """{"auth":{"token":"42.sig"}}""");
            var noDevice = SyteLorConfig.Load();

            File.WriteAllText(path, """{"deviceId":"dev-1","auth":{"user":{"email":"t@example.com"}}}""");
            var noToken = SyteLorConfig.Load();

            var problems = new[] { noFile.Problem, noDevice.Problem, noToken.Problem };
            Assert.All(problems, p => Assert.NotEqual("", p));
            // The three problems differ from each other, so each missing piece is named on its
            // own.
            Assert.Equal(3, problems.Distinct().Count());
            Assert.False(noToken.Ready);
            // Though that file holds "dev-1", a config loaded without a token reports an empty
            // DeviceId.
            Assert.Equal("", noToken.DeviceId);

            var full = StubServer.SignIn();
            Assert.True(full.Ready);
            // The user id 42 matches the number before the dot in the token "42.sig".
            Assert.Equal(42, full.UserId);
            Assert.Equal("dev-1", full.DeviceId);
            Assert.Equal("Tester", full.Name);
        }
        finally { File.Delete(path); }
    }
}

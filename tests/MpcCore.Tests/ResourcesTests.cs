/*
 * Checks that VerifyAll passes and that IconPng starts with eight expected bytes.
 */
namespace Mpc.Core.Tests;

public class ResourcesTests
{
    [Fact]
    public void StartUpCheckPassesAndIconIsPng()
    {
        Resources.VerifyAll();
        Assert.Equal([137, 80, 78, 71, 13, 10, 26, 10], Resources.IconPng()[..8]);
    }
}

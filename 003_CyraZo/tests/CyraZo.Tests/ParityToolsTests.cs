using CyraZo.Tools;
using Xunit;

namespace CyraZo.Tests
{
    public class ParityToolsTests
    {
        [Fact]
        public void AppendEvenParity_MakesTheByteEven()
        {
            Assert.True(ParityTools.IsEven(ParityTools.AppendEvenParity((byte)'G')));
        }
    }
}

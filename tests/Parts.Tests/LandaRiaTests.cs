using System;
using System.IO;
using LandaRia;
using Xunit;

namespace Parts.Tests
{
    public class LandaRiaTests
    {
        [Fact]
        public void SignatureCheckRefusesThisBuild()
        {
            Assert.NotNull(Core.Instance);
            Assert.NotNull(Core.SignatureRefusal);
        }
    }
}

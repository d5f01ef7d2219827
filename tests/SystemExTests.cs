using System;
using SystemEx;
using Xunit;

namespace K2Tools.Tests
{
    public class SystemExTests
    {
        [Fact]
        public void RegistryExReadsDefaultThenWrittenValue()
        {
            string path = "Software\\IxmeZo Tests\\" + Guid.NewGuid().ToString("N");
            Assert.Equal("dflt", RegistryEx.ReadMachineSetting(path, "Name", "dflt"));
            RegistryEx.WriteMachineSetting(path, "Name", "set");
            Assert.Equal("set", RegistryEx.ReadMachineSetting(path, "Name", "dflt"));
        }
    }
}

/*
 * Adds a GUID to the stub's concentrator list. It then checks that the GUID's native byte form
 * converts back to the same Guid and is found, while a freshly made GUID is not.
 */
using System;
using BisBase.Core.OPCDeclares;
using Xunit;

public unsafe class ConcentratorTests
{
    [Fact]
    public void ConcentratorDaServerIsFoundByItsNativeGuid()
    {
        Guid concentrated = new Guid("2e565242-b238-11d3-842d-0008c779d775");
        SoftingConcentrator.ConcentratorDaServers.Add(concentrated);
        // Data1 to Data3 little-endian, Data4 as is: the native layout.
        fixed (byte* native = concentrated.ToByteArray(), other = Guid.NewGuid().ToByteArray())
        {
            Assert.Equal(concentrated, Module1.ConvertGuid((_GUID*)native));
            Assert.True(Module1.IsConcentratorDaGuid((_GUID*)native));
            Assert.False(Module1.IsConcentratorDaGuid((_GUID*)other));
        }
    }
}

/*
 * Checks that the module has started by its first use. It then appends two functions to the
 * domain's exit table and shows that a domain unload runs them in reverse order and that a second
 * unload does nothing more.
 */
using System;
using System.Collections.Generic;
using Xunit;

public unsafe class ModuleStartTests
{
    private static readonly List<string> calls = new List<string>();

    private static void First() => calls.Add("first");

    private static void Second() => calls.Add("second");

    [Fact]
    public void ModuleStartsOnFirstUseAndUnloadsOnce()
    {
        Assert.Equal(1, Module1.initialized);
        Assert.True(Module1.perProcessInitialized);
        Assert.True(Module1.IsLockCreated());
        // Table pointers are stored encoded, so the end is decoded, written past, and stored
        // encoded again two slots on.
        void** end = (void**)Module1.DecodePointer(Module1.__onexitend_app_domain);
        end[0] = Module1.EncodePointer((delegate*<void>)&First);
        end[1] = Module1.EncodePointer((delegate*<void>)&Second);
        Module1.__onexitend_app_domain = Module1.EncodePointer(end + 2);

        Module1.OnDomainUnload(null, EventArgs.Empty);
        Assert.Equal(new[] { "second", "first" }, calls);
        Assert.Equal(1, Module1.uninitialized);
        Assert.False(Module1.perProcessInitialized);
        Assert.Equal(0, Module1.lockCount);
        Assert.False(Module1.IsLockCreated());

        Module1.OnDomainUnload(null, EventArgs.Empty);
        Assert.Equal(2, calls.Count);
        Assert.Equal(0, Module1.lockCount);
    }
}

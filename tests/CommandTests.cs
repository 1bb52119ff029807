/*
 * Builds a command through the native wrapper calls and reads it back through the handle 4 bytes
 * into the wrapper. It then replaces and frees that handle.
 */
using Ixdalin.BIS.CommonRequirementsImpl;
using Ixdalin.BIS.CommonRequirementsInterfaces;
using Xunit;

public unsafe class CommandTests
{
    [Fact]
    public void CommandBuiltThroughTheWrapperHoldsWhatItWasGiven()
    {
        CommonManaged.CCommandWrapper* wrapper;
        fixed (char* name = "OpenDoor", displayName = "Open door", description = "Opens door 7", address = "Door.7.Open", serverClass = "Softing.OPC.DA.1")
        {
            wrapper = (CommonManaged.CCommandWrapper*)Module1.CreateCommandWrapper((ushort*)name, (ushort*)displayName, (ushort*)description);
            Module1.SetCommandAddress(wrapper, (ushort*)address);
            Module1.SetCommandOpcServerClass(wrapper, (ushort*)serverClass);
        }
        fixed (char* name = "Duration", displayName = "Duration (s)", description = "How long it stays open", value = "5")
        {
            Module1.AddCommandParameter(wrapper, (ushort*)name, (ushort*)displayName, (ushort*)description, (ushort*)value);
        }

        CommandHandle* handle = (CommandHandle*)((nint)wrapper + 4);
        Command command = (Command)Module1.GetCommandValue(handle);
        Assert.Equal(("OpenDoor", "Open door", "Opens door 7"), (command.Name, command.DisplayName, command.Description));
        Assert.Equal("Door.7.Open", command.Address);
        Assert.Equal("Softing.OPC.DA.1", command.OpcServerClass);
        // The parameter comes back as a single tuple whose type is String.
        Assert.Equal(("Duration", "Duration (s)", "How long it stays open", CommandParameterType.String, (object)"5"), Assert.Single(command.Parameters));

        CommandValue other = new CommandValue();
        // Reset puts another value behind the same handle, so reading through it now gives that
        // object.
        Module1.ResetCommandHandle((msclr.auto_gcroot*)handle, other);
        Assert.Same(other, Module1.GetCommandValue(handle));
        Module1.FreeCommandHandle(handle);
        // Freeing leaves the handle's int, its GCHandle, at 0.
        Assert.Equal(0, *(int*)handle);
        // The wrapper itself is released last, after its handle is freed.
        Module1.delete(wrapper);
    }
}

// The host stand-in: plays the BIS server's native side. It builds a command
// from its arguments and counts through the performance counter wrappers.
using System;
using System.Runtime.InteropServices;
using BisPerformanceCounters.Common;
using BisPerformanceCounters.Server;
using BisPerformanceCountersWrapper;
using Ixdalin.BIS.CommonRequirementsImpl;

internal static class Example
{
    /// <summary>
    /// Needs at least five arguments. With fewer, it prints the usage line and returns 2; otherwise
    /// it returns 0 after printing the command and both counter lines.
    /// </summary>
    private unsafe static int Main(string[] args)
    {
        if (args.Length < 5)
        {
            Console.Error.WriteLine("usage: Example.exe NAME DISPLAY_NAME DESCRIPTION ADDRESS OPC_SERVER_CLASS [PARAMETER=VALUE ...]");
            return 2;
        }
        CommonManaged.CCommandWrapper* wrapper;
        // The strings stay pinned while the calls read them. A fixed C# string gives a
        // zero-terminated UTF-16 buffer, which is the wchar_t text the calls take.
        fixed (char* name = args[0], displayName = args[1], description = args[2], address = args[3], serverClass = args[4])
        {
            wrapper = (CommonManaged.CCommandWrapper*)Module1.CreateCommandWrapper((ushort*)name, (ushort*)displayName, (ushort*)description);
            Module1.SetCommandAddress(wrapper, (ushort*)address);
            Module1.SetCommandOpcServerClass(wrapper, (ushort*)serverClass);
        }
        for (int i = 5; i < args.Length; i++)
        {
            // Each extra argument needs an '='. The text before the first '=' is the name and all
            // after it is the value, so "Mode=a=b" gives name "Mode" and value "a=b".
            int equals = args[i].IndexOf('=');
            fixed (char* parameter = args[i].Substring(0, equals), value = args[i].Substring(equals + 1))
            {
                // The parameter name is passed as its name, display name and description alike.
                Module1.AddCommandParameter(wrapper, (ushort*)parameter, (ushort*)parameter, (ushort*)parameter, (ushort*)value);
            }
        }
        // The command handle sits 4 bytes into the wrapper; the value read through it is cast back
        // to Command.
        Command command = (Command)Module1.GetCommandValue((CommandHandle*)((nint)wrapper + 4));
        Console.WriteLine($"Command {command.Name} ({command.DisplayName}): {command.Description}");
        Console.WriteLine($"  address {command.Address}, OPC server class {command.OpcServerClass}");
        foreach (var parameter in command.Parameters)
        {
            Console.WriteLine($"  parameter {parameter.Name} ({parameter.Type}) = {parameter.Value}");
        }

        BisCountersSystem systemCounters = new BisCountersSystem();
        BisCountersConnections connectionsCounters = new BisCountersConnections();
        // Ids 1 and 2 must match the ids that LayOutCounter writes below, because the counter
        // calls look up their counter object by that id.
        PerformanceCountersContainer.Register(1, systemCounters);
        PerformanceCountersContainer.Register(2, connectionsCounters);
        // With this switch off, the counter calls change nothing.
        CommonSettings.PerformaceCountersEnabled = true;
        CBisSystem* system = (CBisSystem*)LayOutCounter(sizeof(CBisSystem), 1, "BIS system");
        CBisConnections* connections = (CBisConnections*)LayOutCounter(sizeof(CBisConnections), 2, "BIS connections");
        Module1.SystemNewBisCommand(system);
        Module1.SystemNewOpcInput(system);
        Module1.ConnectionsNewBisCommand(connections);
        Module1.ConnectionsNewOpcInput(connections);
        Console.WriteLine($"System: {systemCounters.BISCommands} BIS command(s), {systemCounters.OPCInputs} OPC input(s)");
        Console.WriteLine($"Connections: {connectionsCounters.BISCommands} BIS command(s), {connectionsCounters.OPCInputs} OPC input(s)");
        Module1.DestroyBisSystem(system);
        Module1.DestroyBisConnections(connections);
        // FreeHGlobal comes after the destroy calls, which still read the name string inside each
        // block.
        Marshal.FreeHGlobal((IntPtr)system);
        Marshal.FreeHGlobal((IntPtr)connections);
        return 0;
    }

    // A counter object as the server lays it out: instance id at +4, counter
    // flag at +8, name at +12, CBool flags cleared.
    private unsafe static byte* LayOutCounter(int size, int instanceId, string name)
    {
        byte* counter = (byte*)Marshal.AllocHGlobal(size);
        // AllocHGlobal does not zero its memory, so every byte, the CBool flags included, is
        // cleared by hand first.
        for (int i = 0; i < size; i++)
        {
            counter[i] = 0;
        }
        *(int*)(counter + 4) = instanceId;
        // A counter flag of 0 would make the counter calls count nothing.
        counter[8] = 1;
        // The name string is constructed empty first and then filled.
        Module1.ConstructWString((std.wstring*)(counter + 12));
        Module1.ToWString(name, (std.wstring*)(counter + 12));
        return counter;
    }
}

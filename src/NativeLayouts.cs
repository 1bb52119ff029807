using System.Runtime.InteropServices;

// The native objects that the server hands in, laid out as Module1 reads them.
namespace std
{
    // std::wstring: 8-wchar buffer or heap pointer at 0, size at +16, capacity at +20.
    [StructLayout(LayoutKind.Sequential, Size = 24)]
    internal struct h
    {
    }

    // std::string: 16-char buffer or heap pointer at 0, size at +16, capacity at +20.
    [StructLayout(LayoutKind.Sequential, Size = 24)]
    internal struct g
    {
    }

    [StructLayout(LayoutKind.Sequential, Size = 12)]
    internal struct exception
    {
    }
}

namespace msclr
{
    // auto_gcroot of a CommandValue: holds an aa.
    [StructLayout(LayoutKind.Sequential, Size = 4)]
    internal struct z
    {
    }
}

namespace msclr.interop.details
{
    // Marshal context node: native buffer pointer at 0.
    [StructLayout(LayoutKind.Sequential, Size = 8)]
    internal struct ag
    {
    }
}

namespace CommonManaged
{
    [StructLayout(LayoutKind.Sequential, Size = 4)]
    internal struct ICommandWrapper
    {
    }

    // The command wrapper: its msclr.z at +4.
    [StructLayout(LayoutKind.Sequential, Size = 8)]
    internal struct CCommandWrapper
    {
    }
}

namespace BisPerformanceCountersWrapper
{
    // Instance id at +4, counter flag at +8, name std::wstring at +12.
    [StructLayout(LayoutKind.Sequential, Size = 36)]
    internal struct CBisPerformanceCounter
    {
    }

    // A CBisPerformanceCounter with its CBool flags up to +62.
    [StructLayout(LayoutKind.Sequential, Size = 64)]
    internal struct CBisSystem
    {
    }

    // A CBisPerformanceCounter with its CBool flags up to +42.
    [StructLayout(LayoutKind.Sequential, Size = 44)]
    internal struct CBisConnections
    {
    }

    [StructLayout(LayoutKind.Sequential, Size = 1)]
    internal struct CBool
    {
    }

    // Instance name std::wstring at 0.
    [StructLayout(LayoutKind.Sequential, Size = 24)]
    internal struct CBisPerformanceCountersEx
    {
    }
}

[StructLayout(LayoutKind.Sequential, Size = 16)]
internal struct _GUID
{
}

[StructLayout(LayoutKind.Sequential, Size = 16)]
internal struct _s__ThrowInfo
{
}

[StructLayout(LayoutKind.Sequential, Size = 8)]
internal struct _EXCEPTION_POINTERS
{
}

// gcroot of a CommandValue: its GCHandle as an int at 0.
[StructLayout(LayoutKind.Sequential, Size = 4)]
internal struct aa
{
}

// gcroot of a string: its GCHandle as an int at 0.
[StructLayout(LayoutKind.Sequential, Size = 4)]
internal struct am
{
}

// An am at 0: the message of a failed module load.
[StructLayout(LayoutKind.Sequential, Size = 4)]
internal struct LanguageSupport
{
}

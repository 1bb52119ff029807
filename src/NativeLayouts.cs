using System.Runtime.InteropServices;

// The native objects that the server hands in, laid out as Module1 reads them.
namespace std
{
    // std::wstring: 8-wchar buffer or heap pointer at 0, size at +16, capacity at +20.
    [StructLayout(LayoutKind.Sequential, Size = 24)]
    internal struct wstring
    {
    }

    // std::string: 16-char buffer or heap pointer at 0, size at +16, capacity at +20.
    [StructLayout(LayoutKind.Sequential, Size = 24)]
    internal struct @string
    {
    }

    [StructLayout(LayoutKind.Sequential, Size = 12)]
    internal struct exception
    {
    }
}

namespace msclr
{
    // auto_gcroot of a CommandValue: holds a CommandHandle.
    [StructLayout(LayoutKind.Sequential, Size = 4)]
    internal struct auto_gcroot
    {
    }
}

namespace msclr.interop.details
{
    // Marshal context node: native buffer pointer at 0.
    [StructLayout(LayoutKind.Sequential, Size = 8)]
    internal struct context_node
    {
    }
}

namespace CommonManaged
{
    [StructLayout(LayoutKind.Sequential, Size = 4)]
    internal struct ICommandWrapper
    {
    }

    // The command wrapper: its msclr.auto_gcroot at +4.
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

    /// <summary>
    /// Each CBool is one byte. The host's layout clears them to zero.
    /// </summary>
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

/// <summary>
/// The 16 bytes are in the order Guid.ToByteArray gives, which is the order ConvertGuid reads back.
/// </summary>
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
internal struct CommandHandle
{
}

// gcroot of a string: its GCHandle as an int at 0.
[StructLayout(LayoutKind.Sequential, Size = 4)]
internal struct StringHandle
{
}

// A StringHandle at 0: the message of a failed module load.
[StructLayout(LayoutKind.Sequential, Size = 4)]
internal struct LanguageSupport
{
}

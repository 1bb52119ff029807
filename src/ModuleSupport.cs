/*
 * Defines exceptions for module load failures, one of which also holds a second nested exception,
 * and a shared instance that subscribes handlers to the current domain's unload and process-exit
 * events.
 */
using System;

internal class Progress
{
    internal enum State
    {
        Uninitialized
    }
}

internal enum __enative_startup_state
{
    __uninitialized
}

internal class ThisModule
{
}

internal class ModuleLoadException : Exception
{
    internal ModuleLoadException(string message) : base(message)
    {
    }

    internal ModuleLoadException(string message, Exception innerException) : base(message, innerException)
    {
    }
}

internal class ModuleLoadExceptionHandlerException : ModuleLoadException
{
    internal ModuleLoadExceptionHandlerException(string message, Exception innerException, Exception nestedException) : base(message, innerException)
    {
        // The message and inner exception go to the base class, and only the extra exception is
        // stored here.
        NestedException = nestedException;
    }

    internal Exception NestedException { get; }
}

// Runs the module's unload handlers when its domain unloads or the process exits
// (Mono raises only ProcessExit for the default domain).
internal class ModuleUninitializer
{
    /// <summary>
    /// A single shared instance is created when the type is first initialized.
    /// </summary>
    internal static ModuleUninitializer _ModuleUninitializer = new ModuleUninitializer();

    /// <summary>
    /// Each call subscribes the handler to both events, so adding the same handler twice subscribes
    /// it twice to each.
    /// </summary>
    internal void AddHandler(EventHandler handler)
    {
        AppDomain.CurrentDomain.DomainUnload += handler;
        AppDomain.CurrentDomain.ProcessExit += handler;
    }
}

using System.Runtime.InteropServices;

// A GCHandle of a string, kept as an int.
[StructLayout(LayoutKind.Sequential, Size = 4)]
internal struct StringHandle
{
}

// A GCHandle of a SalMail, kept as an int.
[StructLayout(LayoutKind.Sequential, Size = 4)]
internal struct MailHandle
{
}

// A StringHandle: the message of a failed module load.
[StructLayout(LayoutKind.Sequential, Size = 4)]
internal struct LanguageSupport
{
}

// An int, then a MailHandle at offset 4.
[StructLayout(LayoutKind.Sequential, Size = 8)]
internal struct CUfcMail
{
}

// The module-DLL flag at 0, the instance at 4.
[StructLayout(LayoutKind.Sequential, Size = 8)]
internal struct PostDllMain
{
}

[StructLayout(LayoutKind.Sequential, Size = 1)]
internal struct PostRawDllMain
{
}

[StructLayout(LayoutKind.Sequential, Size = 4)]
internal struct HINSTANCE__
{
}

internal unsafe struct _EXCEPTION_POINTERS
{
    internal void* ExceptionRecord;
    internal void* ContextRecord;
}

/// <summary>
/// A SAL number: a length byte, then 24 value bytes, filled by NumLongToNumber.
/// </summary>
internal unsafe struct tagNUMBER
{
    internal byte numLength;
    internal fixed byte numValue[24];
}

internal static class Progress
{
    /// <summary>
    /// InitializeModule sets every stage to Finished.
    /// </summary>
    internal enum State
    {
        NotStarted,
        Started,
        Finished
    }
}

internal enum __enative_startup_state
{
    __uninitialized,
    __initializing,
    __initialized
}

internal class ThisModule
{
}

/*
 * Connects a SAL-style native interface to a managed mail object and keeps the module's startup
 * and exit state. GetUfcMail lazily builds one unmanaged CUfcMail block whose MailHandle at offset
 * 4 is created for a new SalMail. MailGetEnvelopes then asks that object for envelopes and copies
 * them into four SAL arrays, turning each string into an HString. InitializeModule marks every
 * progress state finished before it registers teardown. _atexit_m appends encoded function
 * pointers to a growable unmanaged list, which the exit callbacks run newest first through
 * RunExitList and then free.
 */
using System;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Security;
using Unify.TD.Runtime.Mail;

internal partial class Module1
{
    // Per-process initialization has run in the default domain.
    internal static bool defaultDomainInitializedPerProcess;

    // Native initialization has run.
    internal static bool defaultDomainInitializedNative;

    // Native initialization ran from the module's start.
    internal static bool defaultDomainInitializedNativeFromCctor;

    // The number of app domains the module is initialized in.
    internal static int domainCount;

    internal static __enative_startup_state __native_startup_state;

    internal static uint __native_dllmain_reason = uint.MaxValue;

    internal static uint __native_vcclrit_reason = uint.MaxValue;

    // The process exit list: its begin and end, encoded, and its capacity.
    internal static unsafe delegate*<void>* __onexitbegin_m;

    internal static unsafe delegate*<void>* __onexitend_m;

    internal static uint __exit_list_size;

    /// <summary>
    /// Null until the first GetUfcMail call, which sets it once; every later call returns the same
    /// block.
    /// </summary>
    private static unsafe CUfcMail* ufcMail;

    /// <summary>
    /// Used by MailGetEnvelopes to write each date, subject and originator HString into its SAL
    /// array at index i.
    /// </summary>
    [DllImport("slwinbb.dll", SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
    [MethodImpl(MethodImplOptions.Unmanaged)]
    [SuppressUnmanagedCodeSecurity]
    public static extern unsafe int SWinMDArrayPutHString(void* hArray, uint hString, int index);

    /// <summary>
    /// Used by MailGetEnvelopes to write each message id, already converted to a tagNUMBER, into
    /// its SAL array at index i.
    /// </summary>
    [DllImport("slwinbb.dll", SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
    [MethodImpl(MethodImplOptions.Unmanaged)]
    [SuppressUnmanagedCodeSecurity]
    public static extern unsafe int SWinMDArrayPutNumber(void* hArray, tagNUMBER* number, int index);

    // The module has per-process initializers to run: a C# module has none.
    internal static bool HasPerProcess()
    {
        return false;
    }

    // The module has native initializers to run: a C# module has none.
    internal static bool HasNative()
    {
        return false;
    }

    internal static unsafe void InitializeDefaultDomain()
    {
        DoNothing(null);
    }

    /// <summary>
    /// Only a domain that is not the default and still needs initialization runs the default-domain
    /// setup first. All four progress states and the initialized flag are set before
    /// InitializeUninitializer, so teardown is registered only after the module counts as
    /// initialized.
    /// </summary>
    internal static unsafe void InitializeModule(LanguageSupport* t)
    {
        isDefaultDomain = AppDomain.CurrentDomain.IsDefaultAppDomain();
        if (!isDefaultDomain && NeedsInitialization())
        {
            InitializeDefaultAppDomain(t);
        }
        initializedVtables = Progress.State.Finished;
        initializedNative = Progress.State.Finished;
        initializedPerProcess = Progress.State.Finished;
        initializedPerAppDomain = Progress.State.Finished;
        initialized = 1;
        InitializeUninitializer(t);
    }

    internal static unsafe void UninitializeProcess()
    {
        UninitializeDefaultDomain(null);
    }

    /// <summary>
    /// Both ends are stored encoded and decoded here, so count is the number of entries in use.
    /// When count equals the capacity, the capacity doubles and the block is reallocated; for
    /// example, 4 entries in a capacity of 4 gives a capacity of 8 pointers. End is recomputed from
    /// the new begin because the block may move. The function returns 0 on every path.
    /// </summary>
    internal static unsafe int _atexit_m(delegate*<void> function)
    {
        delegate*<void>* begin = (delegate*<void>*)_decode_pointer(__onexitbegin_m);
        delegate*<void>* end = (delegate*<void>*)_decode_pointer(__onexitend_m);
        uint count = (uint)(end - begin);
        if (count == __exit_list_size)
        {
            __exit_list_size *= 2;
            begin = (delegate*<void>*)(void*)Marshal.ReAllocHGlobal((IntPtr)begin, (IntPtr)(__exit_list_size * sizeof(delegate*<void>)));
            end = begin + count;
            __onexitbegin_m = (delegate*<void>*)_encode_pointer(begin);
        }
        *end = (delegate*<void>)_encode_pointer(function);
        __onexitend_m = (delegate*<void>*)_encode_pointer(end + 1);
        return 0;
    }

    internal static unsafe void _exit_callback()
    {
        // Clears both ends after RunExitList has freed the block, so no pointer into the freed
        // memory is kept.
        RunExitList(__onexitbegin_m, __onexitend_m);
        __onexitbegin_m = __onexitend_m = (delegate*<void>*)_encoded_null();
    }

    internal static unsafe void _app_exit_callback()
    {
        // Does the same as _exit_callback, but for the app-domain exit list.
        RunExitList(__onexitbegin_app_domain, __onexitend_app_domain);
        __onexitbegin_app_domain = __onexitend_app_domain = (delegate*<void>*)_encoded_null();
    }

    // Runs an encoded exit list newest first, then frees it.
    private static unsafe void RunExitList(delegate*<void>* encodedBegin, delegate*<void>* encodedEnd)
    {
        delegate*<void>* begin = (delegate*<void>*)_decode_pointer(encodedBegin);
        delegate*<void>* end = (delegate*<void>*)_decode_pointer(encodedEnd);
        // A list that was never allocated has a null begin, so there is nothing to run or free.
        if (begin == null)
        {
            return;
        }
        // The pre-decrement starts at the last entry and stops after begin, so functions run in
        // the reverse of their registration order.
        while (--end >= begin)
        {
            delegate*<void> function = (delegate*<void>)_decode_pointer(*end);
            *end = (delegate*<void>)_encoded_null();
            // Each slot is cleared before its call, and null entries are skipped.
            if (function != null)
            {
                function();
            }
        }
        Marshal.FreeHGlobal((IntPtr)begin);
    }

    internal static unsafe void SetLockObject(object value)
    {
        // The GCHandle keeps value alive, and its IntPtr is stored as a raw pointer until
        // FreeLockHandle.
        lockHandle = (void*)GCHandle.ToIntPtr(GCHandle.Alloc(value));
    }

    internal static unsafe object GetLockObject()
    {
        // Returns null when no handle is set, for example after FreeLockHandle.
        return lockHandle == null ? null : ((GCHandle)GetLockHandle()).Target;
    }

    internal static unsafe void FreeLockHandle()
    {
        ((GCHandle)GetLockHandle()).Free();
        // Nulling the pointer makes a later GetLockObject return null instead of reading the freed
        // handle.
        lockHandle = null;
    }

    internal static unsafe CUfcMail* GetUfcMail()
    {
        if (ufcMail == null)
        {
            // Allocates sizeof(CUfcMail) bytes, zeroes the int at offset 0 and creates the handle
            // at offset 4. The static field is assigned only after InitializeMail.
            CUfcMail* t = (CUfcMail*)(void*)Marshal.AllocHGlobal(sizeof(CUfcMail));
            *(int*)t = 0;
            CreateMailHandle((MailHandle*)((nint)t + 4), new SalMail());
            InitializeMail(t);
            ufcMail = t;
        }
        return ufcMail;
    }

    internal static unsafe int MailGetEnvelopes(CUfcMail* t, uint nStartIndex, uint nCount, void* harrMessageIds, void* harrDateReceived, void* harrSubject, void* harrOriginator)
    {
        long[] messageIds = null;
        string[] dates = null;
        string[] subjects = null;
        string[] originators = null;
        // The mail object fills four parallel arrays, each with at most nCount entries from
        // nStartIndex, and returns how many it filled.
        int count = (int)GetMailObject((MailHandle*)((nint)t + 4)).GetEnvelopes(nStartIndex, nCount, ref messageIds, ref dates, ref subjects, ref originators);
        // Bounds run from 0 to count - 1; for example, 3 envelopes give 0..2. With count 0 the
        // upper bound passed is -1 and the loop does not run.
        SalSetArrayBounds(harrMessageIds, 0, count - 1);
        SalSetArrayBounds(harrDateReceived, 0, count - 1);
        SalSetArrayBounds(harrSubject, 0, count - 1);
        SalSetArrayBounds(harrOriginator, 0, count - 1);
        for (int i = 0; i < count; i++)
        {
            tagNUMBER number;
            // The long id is narrowed to int before it becomes a SAL number.
            NumLongToNumber(&number, (int)messageIds[i]);
            SWinMDArrayPutNumber(harrMessageIds, &number, i);
            uint date = 0;
            uint subject = 0;
            uint originator = 0;
            ConvertManagedStringToHString(dates[i], &date);
            ConvertManagedStringToHString(subjects[i], &subject);
            ConvertManagedStringToHString(originators[i], &originator);
            SWinMDArrayPutHString(harrDateReceived, date, i);
            SWinMDArrayPutHString(harrSubject, subject, i);
            SWinMDArrayPutHString(harrOriginator, originator, i);
        }
        return count;
    }

    internal static unsafe void ConvertManagedStringToHString(string value, uint* lpHS)
    {
        int length = 0;
        // Sizes the HString in bytes for the UTF-16 characters plus a terminator; for example,
        // "Hi" needs (2 + 1) * 2 = 6 bytes. A null value throws at value.Length.
        SWinInitLPHSTRINGParam(lpHS, (value.Length + 1) * 2);
        // Pins the string so lstrcpyW can copy up to its terminating null into the HString buffer.
        fixed (char* source = value)
        {
            lstrcpyW(SWinStringGetBuffer(*lpHS, &length), source);
        }
    }
}

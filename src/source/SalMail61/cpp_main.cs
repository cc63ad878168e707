/*
 * Connects native callers to a managed SalMail object and also keeps the module's load and unload
 * bookkeeping. The Mail* functions turn wide C strings into .NET strings. They reach the SalMail
 * instance through a GCHandle stored 4 bytes into a CUfcMail block, and they write text results
 * back through ConvertManagedStringToHString. The IMAP*, Smtp* and Pop3* entry points only pick
 * protocol flags and forward to the Mail* functions on the block from GetUfcMail. Module lifetime
 * rests on shared statics: a domain counter and a once-only unload flag, an error-message GCHandle
 * inside LanguageSupport, a reference-counted lock, and exit lists in unmanaged memory.
 */
using System;
using System.Diagnostics;
using System.Runtime.CompilerServices;
using System.Runtime.ConstrainedExecution;
using System.Runtime.InteropServices;
using System.Security;
using System.Threading;
using Unify.TD.Runtime.Mail;

internal partial class Module1
{
    /// <summary>
    /// Set to 1 by DomainUnload through Interlocked.Exchange, so the unload work runs at most once
    /// until ResetUninitialized puts it back to 0.
    /// </summary>
    [FixedAddressValueType]
    internal static int uninitialized;

    [FixedAddressValueType]
    internal static Progress.State initializedVtables;

    [FixedAddressValueType]
    internal static bool isDefaultDomain;

    [FixedAddressValueType]
    internal static Progress.State initializedNative;

    /// <summary>
    /// While this is 0, DomainUnload returns without touching domainCount or running any exit
    /// callback.
    /// </summary>
    [FixedAddressValueType]
    internal static int initialized;

    [FixedAddressValueType]
    internal static Progress.State initializedPerProcess;

    [FixedAddressValueType]
    internal static Progress.State initializedPerAppDomain;

    /// <summary>
    /// Capacity of the app-domain exit list. _initatexit_app_domain sets it to 32 for a 128-byte
    /// block, which is 4 bytes per entry.
    /// </summary>
    [FixedAddressValueType]
    internal static uint __exit_list_size_app_domain;

    /// <summary>
    /// Start of the app-domain exit list. It is stored in the form returned by _encode_pointer, not
    /// as a raw address.
    /// </summary>
    [FixedAddressValueType]
    internal static unsafe delegate*<void>* __onexitbegin_app_domain;

    /// <summary>
    /// End of the app-domain exit list. It starts equal to the begin pointer, which marks the list
    /// as empty.
    /// </summary>
    [FixedAddressValueType]
    internal static unsafe delegate*<void>* __onexitend_app_domain;

    /// <summary>
    /// When this is non-null, GetLockHandle rebuilds a GCHandle from it. InitializeLock clears it
    /// before storing a new lock object.
    /// </summary>
    [FixedAddressValueType]
    internal static unsafe void* lockHandle;

    /// <summary>
    /// Counts InitializeLock calls that have not yet been matched by ReleaseLock. The lock handle
    /// is freed when the count reaches zero.
    /// </summary>
    [FixedAddressValueType]
    internal static int lockCount;

    /// <summary>
    /// Most imports here bind by export ordinal ("#n") rather than by name, so each target DLL must
    /// keep exporting these ordinals.
    /// </summary>
    [DllImport("msvcr80.dll", SetLastError = true, EntryPoint = "#350", CallingConvention = CallingConvention.Cdecl)]
    [MethodImpl(MethodImplOptions.Unmanaged)]
    [SuppressUnmanagedCodeSecurity]
    public static extern void terminate();

    [DllImport("msvcr80.dll", SetLastError = true, EntryPoint = "#430", CallingConvention = CallingConvention.Cdecl)]
    [MethodImpl(MethodImplOptions.Unmanaged)]
    [SuppressUnmanagedCodeSecurity]
    public static extern unsafe void* _encode_pointer(void* arg1);

    [DllImport("msvcr80.dll", SetLastError = true, EntryPoint = "#431", CallingConvention = CallingConvention.Cdecl)]
    [MethodImpl(MethodImplOptions.Unmanaged)]
    [SuppressUnmanagedCodeSecurity]
    public static extern unsafe void* _decode_pointer(void* arg1);

    [DllImport("msvcr80.dll", SetLastError = true, EntryPoint = "#456", CallingConvention = CallingConvention.Cdecl)]
    [MethodImpl(MethodImplOptions.Unmanaged)]
    [SuppressUnmanagedCodeSecurity]
    public static extern unsafe void* _encoded_null();

    [DllImport("MFC80.DLL", SetLastError = true, EntryPoint = "#939", CallingConvention = CallingConvention.Cdecl)]
    [MethodImpl(MethodImplOptions.Unmanaged)]
    [SuppressUnmanagedCodeSecurity]
    public static extern void _amsg_exit(int arg1);

    [DllImport("msvcr80.dll", SetLastError = true, EntryPoint = "#632", CallingConvention = CallingConvention.Cdecl)]
    [MethodImpl(MethodImplOptions.Unmanaged)]
    [SuppressUnmanagedCodeSecurity]
    public static extern unsafe void delete(void* arg1);

    [DllImport("msvcr80.dll", SetLastError = true, EntryPoint = "#817", CallingConvention = CallingConvention.Cdecl)]
    [MethodImpl(MethodImplOptions.Unmanaged)]
    [SuppressUnmanagedCodeSecurity]
    public static extern unsafe void* @new(uint arg1);

    [DllImport("slwinbb.dll", SetLastError = true, EntryPoint = "#111", CallingConvention = CallingConvention.StdCall)]
    [MethodImpl(MethodImplOptions.Unmanaged)]
    [SuppressUnmanagedCodeSecurity]
    public static extern unsafe char* SWinStringGetBuffer(uint arg1, int* arg2);

    [DllImport("slwinbb.dll", SetLastError = true, EntryPoint = "#147", CallingConvention = CallingConvention.Cdecl)]
    [MethodImpl(MethodImplOptions.Unmanaged)]
    [SuppressUnmanagedCodeSecurity]
    public static extern unsafe void ReleaseNativeBuffer(void* arg1);

    [DllImport("slwinbb.dll", SetLastError = true, EntryPoint = "#148", CallingConvention = CallingConvention.StdCall)]
    [MethodImpl(MethodImplOptions.Unmanaged)]
    [SuppressUnmanagedCodeSecurity]
    public static extern unsafe int SWinInitLPHSTRINGParam(uint* arg1, int arg2);

    [DllImport("msvcr80.dll", SetLastError = true, EntryPoint = "#1061", CallingConvention = CallingConvention.Cdecl)]
    [MethodImpl(MethodImplOptions.Unmanaged)]
    [SuppressUnmanagedCodeSecurity]
    public static extern unsafe void* memset(void* arg1, int arg2, uint arg3);

    [DllImport("msvcr80.dll", SetLastError = true, EntryPoint = "#751", CallingConvention = CallingConvention.Cdecl)]
    [MethodImpl(MethodImplOptions.Unmanaged)]
    [SuppressUnmanagedCodeSecurity]
    public static extern void _cexit();

    /// <summary>
    /// Has no DllImport attribute. The MethodImpl flags mark it as unmanaged code resolved within
    /// this module.
    /// </summary>
    [MethodImpl(MethodImplOptions.Unmanaged | MethodImplOptions.PreserveSig)]
    [SuppressUnmanagedCodeSecurity]
    public static extern unsafe int InternalDllMain(HINSTANCE__* arg1, uint arg2, void* arg3);

    [DllImport("MFC80.DLL", SetLastError = true, EntryPoint = "#2187", CallingConvention = CallingConvention.StdCall)]
    [MethodImpl(MethodImplOptions.Unmanaged)]
    [SuppressUnmanagedCodeSecurity]
    public static extern int AfxIsModuleDll();

    [DllImport("MFC80.DLL", SetLastError = true, EntryPoint = "#2338", CallingConvention = CallingConvention.StdCall)]
    [MethodImpl(MethodImplOptions.Unmanaged)]
    [SuppressUnmanagedCodeSecurity]
    public static extern unsafe HINSTANCE__* AfxGetInstanceHandleHelper();

    [MethodImpl(MethodImplOptions.Unmanaged | MethodImplOptions.PreserveSig)]
    [SuppressUnmanagedCodeSecurity]
    public static extern unsafe int RawDllMain(HINSTANCE__* arg1, uint arg2, void* arg3);

    [MethodImpl(MethodImplOptions.Unmanaged | MethodImplOptions.PreserveSig)]
    [SuppressUnmanagedCodeSecurity]
    public static extern unsafe void* _getFiberPtrId();

    [MethodImpl(MethodImplOptions.Unmanaged | MethodImplOptions.PreserveSig)]
    [SuppressUnmanagedCodeSecurity]
    public static extern void __security_init_cookie();

    [DllImport("msvcr80.dll", SetLastError = true, EntryPoint = "#15", CallingConvention = CallingConvention.Cdecl)]
    [MethodImpl(MethodImplOptions.Unmanaged)]
    [SuppressUnmanagedCodeSecurity]
    public static extern unsafe int __FrameUnwindFilter(_EXCEPTION_POINTERS* arg1);

    [DllImport("msvcr80.dll", SetLastError = true, EntryPoint = "#47", CallingConvention = CallingConvention.StdCall)]
    [MethodImpl(MethodImplOptions.Unmanaged)]
    [SuppressUnmanagedCodeSecurity]
    public static extern unsafe void Sleep(uint arg1);

    [DllImport("KERNEL32.dll", SetLastError = true, EntryPoint = "#752", CallingConvention = CallingConvention.StdCall)]
    [MethodImpl(MethodImplOptions.Unmanaged)]
    [SuppressUnmanagedCodeSecurity]
    public static extern unsafe void NumLongToNumber(tagNUMBER* arg1, int arg2);

    [DllImport("winbase.dll", SetLastError = true, EntryPoint = "#269", CallingConvention = CallingConvention.StdCall)]
    [MethodImpl(MethodImplOptions.Unmanaged)]
    [SuppressUnmanagedCodeSecurity]
    public static extern unsafe int SalSetArrayBounds(void* arg1, int arg2, int arg3);

    [DllImport("Kernel32.dll", SetLastError = true, EntryPoint = "#745", CallingConvention = CallingConvention.StdCall)]
    [MethodImpl(MethodImplOptions.Unmanaged)]
    [SuppressUnmanagedCodeSecurity]
    public static extern unsafe char* lstrcpyW(char* arg1, char* arg2);

    [DllImport("msvcr80.dll", SetLastError = true, EntryPoint = "#697", CallingConvention = CallingConvention.Cdecl)]
    [MethodImpl(MethodImplOptions.Unmanaged)]
    [SuppressUnmanagedCodeSecurity]
    public static extern void ThrowModuleLoadException(string arg1, Exception arg2);

    [DllImport("msvcr80.dll", SetLastError = true, CallingConvention = CallingConvention.Cdecl)]
    [MethodImpl(MethodImplOptions.Unmanaged)]
    [SuppressUnmanagedCodeSecurity]
    public static extern void ThrowModuleLoadException(string arg1);

    [DllImport("msvcr80.dll", SetLastError = true, EntryPoint = "#699", CallingConvention = CallingConvention.Cdecl)]
    [MethodImpl(MethodImplOptions.Unmanaged)]
    [SuppressUnmanagedCodeSecurity]
    public static extern void ThrowModuleLoadError();

    [DllImport("msvcr80.dll", SetLastError = true, EntryPoint = "#700", CallingConvention = CallingConvention.Cdecl)]
    [MethodImpl(MethodImplOptions.Unmanaged)]
    [SuppressUnmanagedCodeSecurity]
    public static extern void ThrowNestedModuleLoadException(Exception arg1, Exception arg2);

    [DllImport("msvcr80.dll", SetLastError = true, EntryPoint = "#701", CallingConvention = CallingConvention.Cdecl)]
    [MethodImpl(MethodImplOptions.Unmanaged)]
    [SuppressUnmanagedCodeSecurity]
    public static extern void RegisterModuleUninitializer(EventHandler arg1);

    [DllImport("msvcr80.dll", SetLastError = true, EntryPoint = "#823", CallingConvention = CallingConvention.Cdecl)]
    [MethodImpl(MethodImplOptions.Unmanaged)]
    [SuppressUnmanagedCodeSecurity]
    public static extern unsafe void* AllocateNativeBuffer(uint arg1);

    /// <summary>
    /// Fills t as two ints: offset 0 holds the AfxIsModuleDll result and offset 4 holds the
    /// instance handle. It calls InternalDllMain only when offset 0 is nonzero. For example, a
    /// result of 1 leads to a call with reason 1, the Win32 process-attach code.
    /// </summary>
    internal static unsafe PostDllMain* ConstructPostDllMain(PostDllMain* t)
    {
        *(int*)t = 0;
        *(int*)t = AfxIsModuleDll();
        HINSTANCE__* h = AfxGetInstanceHandleHelper();
        *(int*)((nint)t + 4) = (int)h;
        if (*(int*)t != 0)
        {
            InternalDllMain(h, 1U, null);
        }
        return t;
    }

    internal static unsafe void DestructPostDllMain(PostDllMain* t)
    {
        if (*(int*)t != 0)
        {
            // Mirrors ConstructPostDllMain. It reads the handle saved at offset 4 and sends reason
            // 0, the process-detach code, but only if the module-DLL flag was set at construction.
            InternalDllMain((HINSTANCE__*)(*(int*)((nint)t + 4)), 0U, null);
        }
    }

    internal static unsafe PostRawDllMain* ConstructPostRawDllMain(PostRawDllMain* t)
    {
        // Sends the attach reason with no instance handle and returns t without writing to it.
        RawDllMain(null, 1U, null);
        return t;
    }

    internal static unsafe void AttachRawDllMain()
    {
        RawDllMain(null, 1U, null);
        // Registers the matching detach with _atexit_m, so RawDllMain receives reason 0 when the
        // exit list runs.
        _atexit_m((delegate*<void>)(&DetachRawDllMain));
    }

    internal static unsafe void DetachRawDllMain()
    {
        RawDllMain(null, 0U, null);
    }

    [return: MarshalAs(UnmanagedType.U1)]
    internal static bool IsSafeForManagedCode()
    {
        // uint.MaxValue means no DllMain call is in progress, so managed code may run.
        if (__native_dllmain_reason == uint.MaxValue)
        {
            return true;
        }
        // Any recorded __native_vcclrit_reason also permits managed code.
        if (__native_vcclrit_reason != uint.MaxValue)
        {
            return true;
        }
        // Blocks managed code only inside DllMain for reason 1 or 0. For example, reason 2 gives
        // true and reason 1 gives false.
        return __native_dllmain_reason != 1U && __native_dllmain_reason != 0U;
    }

    /// <summary>
    /// Callback-shaped stub that ignores cookie and returns 0. The KeepAlive argument is a boxed
    /// constant and does not reference any caller data.
    /// </summary>
    internal static unsafe int DoNothing(void* cookie)
    {
        GC.KeepAlive(int.MaxValue);
        return 0;
    }

    [return: MarshalAs(UnmanagedType.U1)]
    internal static bool NeedsInitialization()
    {
        // True when the per-process part exists but the default domain has not run it. Also true
        // when the native part exists, is not yet initialized, and __native_startup_state is still
        // __uninitialized.
        return (HasPerProcess() && !defaultDomainInitializedPerProcess) || (HasNative() && !defaultDomainInitializedNative && __native_startup_state == __enative_startup_state.__uninitialized);
    }

    /// <summary>
    /// The Reset helpers below each put one status field back to its zero value (0, false or
    /// default Progress.State).
    /// </summary>
    internal static void ResetInitialized()
    {
        initialized = 0;
    }

    internal static void ResetUninitialized()
    {
        uninitialized = 0;
    }

    internal static void ResetIsDefaultDomain()
    {
        isDefaultDomain = false;
    }

    internal static void ResetInitializedPerProcess()
    {
        initializedPerProcess = default(Progress.State);
    }

    internal static void ResetInitializedNative()
    {
        initializedNative = default(Progress.State);
    }

    internal static void ResetInitializedPerAppDomain()
    {
        initializedPerAppDomain = default(Progress.State);
    }

    internal static void ResetInitializedVtables()
    {
        initializedVtables = default(Progress.State);
    }

    internal static unsafe void InitializeDefaultAppDomain(LanguageSupport* t)
    {
        // Stores the failure text before the work, so a throw from InitializeDefaultDomain is
        // reported through Initialize's catch with this message.
        SetHandleTarget((StringHandle*)t, "The C++ module failed to load while attempting to initialize the default appdomain.\n");
        InitializeDefaultDomain();
    }

    [DebuggerStepThrough]
    internal static unsafe void InitializeUninitializer(LanguageSupport* t)
    {
        SetHandleTarget((StringHandle*)t, "The C++ module failed to load during registration for the unload events.\n");
        // Hooks DomainUnload as the module's unload handler. The message set just above covers a
        // failure during this registration.
        RegisterModuleUninitializer(new EventHandler(DomainUnload));
    }

    internal static void UninitializeAppDomain()
    {
        _app_exit_callback();
    }

    /// <summary>
    /// Runs the process exit callback and clears the per-process flag. _cexit runs only when
    /// defaultDomainInitializedNativeFromCctor is set. Resetting __native_startup_state to
    /// __uninitialized lets NeedsInitialization report true again. The method always returns 0.
    /// </summary>
    internal static unsafe int UninitializeDefaultDomain(void* cookie)
    {
        _exit_callback();
        defaultDomainInitializedPerProcess = false;
        if (defaultDomainInitializedNativeFromCctor)
        {
            _cexit();
            __native_startup_state = __enative_startup_state.__uninitialized;
            defaultDomainInitializedNativeFromCctor = false;
        }
        defaultDomainInitializedNative = false;
        return 0;
    }

    [PrePrepareMethod, ReliabilityContract(Consistency.WillNotCorruptState, Cer.Success)]
    internal static unsafe void DomainUnload(object source, EventArgs arguments)
    {
        if (initialized != 0)
        {
            // Only the caller that swaps 0 to 1 goes on, so concurrent or repeated unload events
            // run the teardown once.
            int previous = Interlocked.Exchange(ref uninitialized, 1);
            if (previous == 0)
            {
                // The value after decrement tells whether this was the last domain. For example,
                // with 2 domains the first unload sees 1 and skips process teardown, and the
                // second sees 0 and calls UninitializeProcess.
                int remaining = Interlocked.Decrement(ref domainCount);
                _app_exit_callback();
                if (remaining == 0)
                {
                    UninitializeProcess();
                }
            }
        }
    }

    [DebuggerStepThrough, ReliabilityContract(Consistency.WillNotCorruptState, Cer.Success)]
    internal static unsafe void Cleanup(LanguageSupport* t, Exception innerException)
    {
        try
        {
            // Takes back the count added in Initialize. Process-wide teardown runs only when this
            // was the last domain.
            bool lastDomain = Interlocked.Decrement(ref domainCount) == 0;
            UninitializeAppDomain();
            if (lastDomain)
            {
                UninitializeProcess();
            }
        }
        catch (Exception e)
        {
            // A failure during cleanup is rethrown wrapped together with the original load
            // failure, so neither exception is lost.
            ThrowNestedModuleLoadException(innerException, e);
        }
        catch
        {
            // The untyped catch handles thrown objects that are not System.Exception. They are
            // passed on with a null inner cause.
            ThrowNestedModuleLoadException(innerException, null);
        }
    }

    [DebuggerStepThrough, ReliabilityContract(Consistency.WillNotCorruptState, Cer.Success)]
    internal static unsafe void Initialize(LanguageSupport* t)
    {
        // Records whether domainCount was raised, so the catch blocks undo the increment only if
        // it happened.
        bool incremented = false;
        RuntimeHelpers.PrepareConstrainedRegions();
        try
        {
            SetHandleTarget((StringHandle*)t, "The C++ module failed to load.\n");
            // Doing the increment inside a finally of a constrained region means a thread abort
            // cannot fall between Interlocked.Increment and setting incremented, so the two stay
            // consistent.
            RuntimeHelpers.PrepareConstrainedRegions();
            try
            {
            }
            finally
            {
                Interlocked.Increment(ref domainCount);
                incremented = true;
            }
            // Any step inside InitializeModule can overwrite the message in t's handle. The catch
            // below reports whichever text was set last.
            InitializeModule(t);
        }
        catch (Exception e)
        {
            if (incremented)
            {
                Cleanup(t, e);
            }
            // Converts the failure into a module-load exception carrying the current message and
            // the original exception.
            ThrowModuleLoadException(GetHandleTarget((StringHandle*)t), e);
        }
        catch
        {
            if (incremented)
            {
                Cleanup(t, null);
            }
            ThrowModuleLoadException(GetHandleTarget((StringHandle*)t), null);
        }
    }

    internal static unsafe LanguageSupport* ConstructLanguageSupport(LanguageSupport* t)
    {
        // A LanguageSupport block begins with a StringHandle slot. It must be created here before
        // SetHandleTarget or GetHandleTarget use it.
        CreateHandle((StringHandle*)t);
        return t;
    }

    internal static unsafe void DestructLanguageSupport(LanguageSupport* t)
    {
        FreeHandle((StringHandle*)t);
    }

    [DebuggerStepThrough]
    internal static unsafe StringHandle* CreateHandle(StringHandle* t)
    {
        // Allocates a normal GCHandle with no target and stores its value as an int in the first 4
        // bytes of t.
        IntPtr value = (IntPtr)GCHandle.Alloc(null);
        *(int*)t = (int)(void*)value;
        return t;
    }

    [DebuggerStepThrough]
    internal static unsafe void FreeHandle(StringHandle* t)
    {
        // Rebuilds the GCHandle from the stored int, frees it, and zeroes the slot afterward.
        GCHandle gchandle = (GCHandle)new IntPtr(*(int*)t);
        gchandle.Free();
        *(int*)t = 0;
    }

    /// <summary>
    /// Replaces the string the handle refers to. It returns t so calls can be chained.
    /// </summary>
    [DebuggerStepThrough]
    internal static unsafe StringHandle* SetHandleTarget(StringHandle* t, string value)
    {
        GCHandle gchandle = (GCHandle)new IntPtr(*(int*)t);
        gchandle.Target = value;
        return t;
    }

    internal static unsafe string GetHandleTarget(StringHandle* t)
    {
        GCHandle gchandle = (GCHandle)new IntPtr(*(int*)t);
        // Returns the stored message, or null if no target was ever set.
        return (string)gchandle.Target;
    }

    [DebuggerStepThrough]
    internal static unsafe ValueType GetLockHandle()
    {
        // Returns the rebuilt GCHandle boxed as a ValueType, or null when no lock handle is
        // stored.
        if (lockHandle != null)
        {
            GCHandle gchandle = GCHandle.FromIntPtr(new IntPtr(lockHandle));
            return gchandle;
        }
        return null;
    }

    [DebuggerStepThrough]
    [return: MarshalAs(UnmanagedType.U1)]
    internal static bool IsLockInitialized()
    {
        return GetLockObject() != null;
    }

    [DebuggerStepThrough]
    internal static unsafe void InitializeLock()
    {
        // Only the first call creates the lock object and zeroes lockCount. Every call then adds
        // one, so after three calls lockCount is 3.
        if (!IsLockInitialized())
        {
            object obj = new object();
            lockHandle = null;
            SetLockObject(obj);
            lockCount = 0;
        }
        lockCount++;
    }

    [DebuggerStepThrough]
    [return: MarshalAs(UnmanagedType.U1)]
    internal static bool EnterLock()
    {
        // Returns false without taking any monitor when no lock object exists. Callers should call
        // ExitLock only after this returns true.
        bool result = false;
        if (IsLockInitialized())
        {
            Monitor.Enter(GetLockObject());
            result = true;
        }
        return result;
    }

    [DebuggerStepThrough]
    [return: MarshalAs(UnmanagedType.U1)]
    internal static bool ExitLock()
    {
        bool result = false;
        if (IsLockInitialized())
        {
            Monitor.Exit(GetLockObject());
            result = true;
        }
        return result;
    }

    [DebuggerStepThrough]
    [return: MarshalAs(UnmanagedType.U1)]
    internal static bool InitializeAndCheckLock()
    {
        InitializeLock();
        return IsLockInitialized();
    }

    [DebuggerStepThrough]
    internal static void ReleaseLock()
    {
        // The handle is freed on the call that brings the count to zero, which matches the last
        // outstanding InitializeLock.
        if (--lockCount == 0)
        {
            FreeLockHandle();
        }
    }

    [DebuggerStepThrough]
    internal static unsafe int _initatexit_m()
    {
        int result = 0;
        if (InitializeAndCheckLock())
        {
            // Allocates 128 bytes of unmanaged memory for the exit list. The pointer is kept
            // encoded, and end equals begin, so the list starts empty with room for 32 entries.
            IntPtr intPtr = Marshal.AllocHGlobal(128);
            __onexitbegin_m = (delegate*<void>*)_encode_pointer((void*)intPtr);
            __onexitend_m = __onexitbegin_m;
            __exit_list_size = 32U;
            // Reports 1 only if the lock was available. Otherwise no memory is allocated and 0 is
            // returned.
            result = 1;
        }
        return result;
    }

    [DebuggerStepThrough]
    internal static unsafe int _initatexit_app_domain()
    {
        if (InitializeAndCheckLock())
        {
            IntPtr intPtr = Marshal.AllocHGlobal(128);
            __onexitbegin_app_domain = (delegate*<void>*)_encode_pointer((void*)intPtr);
            __onexitend_app_domain = __onexitbegin_app_domain;
            __exit_list_size_app_domain = 32U;
        }
        return 1;
    }

    [DebuggerStepThrough]
    internal static ModuleHandle GetThisModuleHandle()
    {
        // The module that contains ThisModule is the scope in which method tokens are resolved.
        return typeof(ThisModule).Module.ModuleHandle;
    }

    [DebuggerStepThrough]
    internal static unsafe delegate*<void*> ResolveMethodPointer(delegate*<void*> methodToken)
    {
        // Treats the pointer's numeric value as a metadata method token of this module, resolves
        // it, and returns the method's native entry point.
        RuntimeMethodHandle methodHandle = GetThisModuleHandle().ResolveMethodHandle((int)methodToken);
        IntPtr functionPointer = methodHandle.GetFunctionPointer();
        return (delegate*<void*>)((void*)functionPointer);
    }

    internal static unsafe int InitializeMail(CUfcMail* t)
    {
        // Returns 1 without reading or changing t.
        return 1;
    }

    internal static unsafe int MailConnect(CUfcMail* t, char* lpszServerAddr, int nPort, char* lpszUserName, char* lpszPassword, int bSSL, int bSender, int nProtocol)
    {
        // new string(char*) turns a null pointer into an empty string, so a missing user name or
        // password arrives as "".
        string serverAddress = new(lpszServerAddr);
        string userName = new(lpszUserName);
        string password = new(lpszPassword);
        // The protocol is set only for a receiving connection (bSender 0). IMAPConnect passes 1
        // here and Pop3Connect passes 0.
        if (bSender == 0)
        {
            GetMailObject((MailHandle*)((nint)t + 4)).SetMailProtocol(nProtocol);
        }
        bool sender = bSender != 0;
        bool ssl = bSSL != 0;
        // Offset 4 of CUfcMail holds the MailHandle whose GCHandle refers to the SalMail instance
        // used by every Mail* function.
        GetMailObject((MailHandle*)((nint)t + 4)).SetMailServer(serverAddress, nPort, ssl, sender);
        GetMailObject((MailHandle*)((nint)t + 4)).SetUser(userName, password);
        // Returns SalMail's Connect result converted to int. Exceptions from these calls are not
        // caught here.
        return (int)GetMailObject((MailHandle*)((nint)t + 4)).Connect();
    }

    internal static unsafe int MailGet(CUfcMail* t, short nFormatFlag, uint nMailId, uint* lpHSDate, uint* lpHSSubject, uint* lpHSOriginator, uint* lpHSRecipient, uint* lpHSCCList, uint* lpHSBody, uint* lpHSAttachments)
    {
        string date = null;
        string subject = null;
        string originator = null;
        string recipient = null;
        string ccList = null;
        string body = null;
        string attachments = null;
        // Every field starts as "" so the ref arguments are non-null even if GetMail leaves some
        // unassigned.
        date = "";
        subject = "";
        originator = "";
        recipient = "";
        ccList = "";
        body = "";
        attachments = "";
        int mail = (int)GetMailObject((MailHandle*)((nint)t + 4)).GetMail(nFormatFlag, nMailId, ref date, ref subject, ref originator, ref recipient, ref ccList, ref body, ref attachments);
        // All seven out-strings are written back regardless of the value GetMail returns.
        ConvertManagedStringToHString(date, lpHSDate);
        ConvertManagedStringToHString(subject, lpHSSubject);
        ConvertManagedStringToHString(originator, lpHSOriginator);
        ConvertManagedStringToHString(recipient, lpHSRecipient);
        ConvertManagedStringToHString(ccList, lpHSCCList);
        ConvertManagedStringToHString(body, lpHSBody);
        ConvertManagedStringToHString(attachments, lpHSAttachments);
        return mail;
    }

    internal static unsafe int MailGetNext(CUfcMail* t, uint nStartIndex, short nFormatFlag, uint* nMailId, uint* lpHSDate, uint* lpHSSubject, uint* lpHSOriginator, uint* lpHSRecipient, uint* lpHSCCList, uint* lpHSBody, uint* lpHSAttachments)
    {
        string date = null;
        string subject = null;
        string originator = null;
        string recipient = null;
        string ccList = null;
        string body = null;
        string attachments = null;
        date = "";
        subject = "";
        originator = "";
        recipient = "";
        ccList = "";
        body = "";
        attachments = "";
        // A start index of 0 asks for the first mail. Any other value continues from the id passed
        // in nMailId.
        bool firstMail = nStartIndex == 0U;
        // nMailId is in/out. It is widened to long for the call and narrowed back to uint
        // afterward.
        long mailId = *nMailId;
        int nextMail = (int)GetMailObject((MailHandle*)((nint)t + 4)).GetNextMail(firstMail, nFormatFlag, ref mailId, ref date, ref subject, ref originator, ref recipient, ref ccList, ref body, ref attachments);
        *nMailId = (uint)mailId;
        ConvertManagedStringToHString(date, lpHSDate);
        ConvertManagedStringToHString(subject, lpHSSubject);
        ConvertManagedStringToHString(originator, lpHSOriginator);
        ConvertManagedStringToHString(recipient, lpHSRecipient);
        ConvertManagedStringToHString(ccList, lpHSCCList);
        ConvertManagedStringToHString(body, lpHSBody);
        ConvertManagedStringToHString(attachments, lpHSAttachments);
        return nextMail;
    }

    internal static unsafe int MailDelete(CUfcMail* t, uint nMailIdentifier)
    {
        int result = 0;
        try
        {
            // The only Mail* function that catches exceptions. Any exception from DeleteMail is
            // reported as 0.
            result = (int)GetMailObject((MailHandle*)((nint)t + 4)).DeleteMail(nMailIdentifier);
        }
        catch (Exception)
        {
            result = 0;
        }
        return result;
    }

    internal static unsafe int MailSend(CUfcMail* t, short nFormatFlag, char* pstrSubject, char* pstrOriginator, char* pstrRecipientsList, char* pstrCarbonCopyList, char* pstrBody, char* pstrAttachments, [MarshalAs(UnmanagedType.U1)] bool bReceiptRequested, byte nPriority)
    {
        string subject = new(pstrSubject);
        string originator = new(pstrOriginator);
        string recipients = new(pstrRecipientsList);
        string carbonCopies = new(pstrCarbonCopyList);
        string body = new(pstrBody);
        string attachments = new(pstrAttachments);
        // The receipt flag arrives as a one-byte bool and nPriority as a byte. Both go unchanged
        // to SendMail, along with the converted strings.
        return (int)GetMailObject((MailHandle*)((nint)t + 4)).SendMail(nFormatFlag, subject, originator, recipients, carbonCopies, body, attachments, bReceiptRequested, nPriority);
    }

    internal static unsafe int MailDisconnect(CUfcMail* t)
    {
        return (int)GetMailObject((MailHandle*)((nint)t + 4)).Disconnect();
    }

    internal static unsafe int IMAPConnect(char* pstrServerAddress, int nPort, char* pstrUsername, char* pstrPassword, [MarshalAs(UnmanagedType.U1)] bool bSsl)
    {
        // Receiving connection (bSender 0) with protocol 1. The bool SSL flag becomes the 1 or 0
        // int that MailConnect expects.
        return MailConnect(GetUfcMail(), pstrServerAddress, nPort, pstrUsername, pstrPassword, bSsl ? 1 : 0, 0, 1);
    }

    internal static unsafe int IMAPGetEnvelopes(uint nStartIndex, uint nCount, void* harrMessageIds, void* harrDateReceived, void* harrSubject, void* harrOriginator)
    {
        return MailGetEnvelopes(GetUfcMail(), nStartIndex, nCount, harrMessageIds, harrDateReceived, harrSubject, harrOriginator);
    }

    internal static unsafe int MailDisconnectEx(uint nObjectAddress, [MarshalAs(UnmanagedType.U1)] bool bSmtp)
    {
        // Disconnects the shared CUfcMail from GetUfcMail, the same block every entry point in
        // this group uses.
        return MailDisconnect(GetUfcMail());
    }

    internal static unsafe int IMAPGetMail(short nFormatFlag, uint nMailID, uint* lpHSDate, uint* lpHSSubject, uint* lpHSOriginator, uint* lpHSRecipient, uint* lpHSCCList, uint* lpHSBody, uint* lpHSAttachments)
    {
        return MailGet(GetUfcMail(), nFormatFlag, nMailID, lpHSDate, lpHSSubject, lpHSOriginator, lpHSRecipient, lpHSCCList, lpHSBody, lpHSAttachments);
    }

    internal static unsafe int IMAPGetNextMail(uint nStartIndex, short nFormatFlag, uint* nMailId, uint* lpHSDate, uint* lpHSSubject, uint* lpHSOriginator, uint* lpHSRecipient, uint* lpHSCCList, uint* lpHSBody, uint* lpHSAttachments)
    {
        return MailGetNext(GetUfcMail(), nStartIndex, nFormatFlag, nMailId, lpHSDate, lpHSSubject, lpHSOriginator, lpHSRecipient, lpHSCCList, lpHSBody, lpHSAttachments);
    }

    internal static unsafe int IMAPDeleteMail(uint nMailIdentifier)
    {
        return MailDelete(GetUfcMail(), nMailIdentifier);
    }

    internal static unsafe uint IMAPGetNumberMessages()
    {
        // Asks SalMail for the message count and converts it to uint for the caller.
        return (uint)GetMailObject((MailHandle*)((nint)GetUfcMail() + 4)).GetNumberMessages();
    }

    internal static unsafe int SmtpConnect(char* lpszServerAddr, int nPort, char* lpszUserName, char* lpszPassword, [MarshalAs(UnmanagedType.U1)] bool bSsl, uint* nSmtpPointerAddress)
    {
        // Sender connection (bSender 1), so MailConnect does not set a protocol. The 0 passed as
        // the protocol is not used.
        return MailConnect(GetUfcMail(), lpszServerAddr, nPort, lpszUserName, lpszPassword, bSsl ? 1 : 0, 1, 0);
    }

    internal static unsafe int SmtpSendMail(uint nObjectAddress, short nFormatFlag, char* pstrSubject, char* pstrOriginator, char* pstrRecipientsList, char* pstrCarbonCopyList, char* pstrBody, char* pstrAttachments, [MarshalAs(UnmanagedType.U1)] bool bReceiptRequested, byte nPriority)
    {
        return MailSend(GetUfcMail(), nFormatFlag, pstrSubject, pstrOriginator, pstrRecipientsList, pstrCarbonCopyList, pstrBody, pstrAttachments, bReceiptRequested, nPriority);
    }

    internal static unsafe int Pop3Connect(char* pstrServerAddress, int nPort, char* pstrUsername, char* pstrPassword, [MarshalAs(UnmanagedType.U1)] bool bSsl, uint* nPop3PointerAddress)
    {
        // Receiving connection with protocol 0, unlike IMAPConnect, which passes 1.
        return MailConnect(GetUfcMail(), pstrServerAddress, nPort, pstrUsername, pstrPassword, bSsl ? 1 : 0, 0, 0);
    }

    internal static unsafe int Pop3GetMail(uint nObjectAddress, short nFormatFlag, uint nMailId, uint* lpHSDate, uint* lpHSSubject, uint* lpHSOriginator, uint* lpHSRecipient, uint* lpHSCCList, uint* lpHSBody, uint* lpHSAttachments)
    {
        return MailGet(GetUfcMail(), nFormatFlag, nMailId, lpHSDate, lpHSSubject, lpHSOriginator, lpHSRecipient, lpHSCCList, lpHSBody, lpHSAttachments);
    }

    internal static unsafe int Pop3GetNextMail(uint nObjectAddress, uint nStartIndex, short nFormatFlag, uint* nMailId, uint* lpHSDate, uint* lpHSSubject, uint* lpHSOriginator, uint* lpHSRecipient, uint* lpHSCCList, uint* lpHSBody, uint* lpHSAttachments)
    {
        return MailGetNext(GetUfcMail(), nStartIndex, nFormatFlag, nMailId, lpHSDate, lpHSSubject, lpHSOriginator, lpHSRecipient, lpHSCCList, lpHSBody, lpHSAttachments);
    }

    internal static unsafe int Pop3GetEnvelopes(uint nObjectAddress, uint nStartIndex, uint nCount, void* harrMessageIds, void* harrDateReceived, void* harrSubject, void* harrOriginator)
    {
        return MailGetEnvelopes(GetUfcMail(), nStartIndex, nCount, harrMessageIds, harrDateReceived, harrSubject, harrOriginator);
    }

    internal static unsafe uint Pop3GetNumberMessages(uint nObjectAddress)
    {
        return (uint)GetMailObject((MailHandle*)((nint)GetUfcMail() + 4)).GetNumberMessages();
    }

    internal static unsafe int Pop3DeleteMail(uint nObjectAddress, uint nMailIdentifier)
    {
        return MailDelete(GetUfcMail(), nMailIdentifier);
    }

    internal static unsafe MailHandle* CreateMailHandle(MailHandle* t, SalMail mail)
    {
        // A normal GCHandle keeps the SalMail object reachable until FreeMailHandle frees it. Its
        // value is stored as an int in t's first 4 bytes.
        IntPtr value = (IntPtr)GCHandle.Alloc(mail);
        *(int*)t = (int)(void*)value;
        return t;
    }

    [DebuggerStepThrough]
    internal static unsafe void FreeMailHandle(MailHandle* t)
    {
        // Frees the handle and zeroes the slot. GetMailObject must not be called on this
        // MailHandle after that.
        GCHandle gchandle = (GCHandle)new IntPtr(*(int*)t);
        gchandle.Free();
        *(int*)t = 0;
    }

    internal static unsafe SalMail GetMailObject(MailHandle* t)
    {
        // Rebuilds the GCHandle from the stored int and casts its target to SalMail.
        GCHandle gchandle = (GCHandle)new IntPtr(*(int*)t);
        return (SalMail)gchandle.Target;
    }
}

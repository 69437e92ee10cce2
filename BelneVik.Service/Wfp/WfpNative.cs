using System.Runtime.InteropServices;

namespace BelneVik.Service.Wfp;

/// <summary>
/// Raised when a WFP (Windows Filtering Platform) call fails. Carries the error
/// code so callers can distinguish a generic failure (e.g. permission denied)
/// from a specific filter-add failure (e.g. duplicate key, conflicting provider).
/// </summary>
public sealed class WfpException : Exception
{
    /// <summary>
    /// The raw status code returned by the failing call.
    /// </summary>
    public uint ErrorCode { get; }

    /// <summary>
    /// Example: op "FwpmEngineOpen0", code 5 produces "WFP FwpmEngineOpen0 failed: 0x00000005".
    /// </summary>
    public WfpException(string op, uint code)
        : base($"WFP {op} failed: 0x{code:X8}")
    {
        ErrorCode = code;
    }
}

/// <summary>
/// P/Invoke declarations for the WFP user-mode API (fwpuclnt.dll) plus the
/// GUIDs the BelneVik kill switch needs. Kept internal to the service assembly.
/// </summary>
internal static class WfpNative
{
    public const uint ERROR_SUCCESS = 0;
    public const uint FWPM_SESSION_FLAG_DYNAMIC = 0x00000001; // session objects are removed when the engine closes

    public const uint FWPM_SUBLAYER_FLAG_PERSISTENT = 0x00000001;

    public const uint FWPM_FILTER_FLAG_NONE = 0;

    public const uint FWP_ACTION_FLAG_TERMINATING = 0x00001000;
    /// <summary>
    /// Example: BLOCK = 0x1 | 0x1000 = 0x1001; PERMIT = 0x2 | 0x1000 = 0x1002.
    /// </summary>
    public const uint FWP_ACTION_BLOCK = 0x00000001 | FWP_ACTION_FLAG_TERMINATING;
    // FWP_ACTION_FLAG_TERMINATING: first matching filter wins, no need to walk lower-weighted filters in the same layer.
    public const uint FWP_ACTION_PERMIT = 0x00000002 | FWP_ACTION_FLAG_TERMINATING;

    // Match semantics
    public const uint FWP_MATCH_EQUAL = 0;
    /// <summary>
    /// The condition holds only when every bit of the given value is set in the connection's flags.
    /// </summary>
    public const uint FWP_MATCH_FLAGS_ALL_SET = 6;

    // Condition flags
    public const uint FWP_CONDITION_FLAG_IS_LOOPBACK = 0x00000001;

    // RPC_C_AUTHN_DEFAULT = -1 typed as unsigned 32-bit. Use the default authentication service.
    public const uint RPC_C_AUTHN_DEFAULT = 0xFFFFFFFF;

    // --- Layer GUIDs ------------------------------------------------------
    public static readonly Guid FWPM_LAYER_ALE_AUTH_CONNECT_V4 = new("c38d57d1-05a7-4c33-904f-7fbceee60e82");
    /// <summary>
    /// Outbound connects are authorized separately per IP family, so the kill switch installs a
    /// full filter set at each of these layers.
    /// </summary>
    public static readonly Guid FWPM_LAYER_ALE_AUTH_CONNECT_V6 = new("4a72393b-319f-44bc-84c3-ba54dcb3b6b4");

    // --- Condition field keys (from fwpmu.h) ------------------------------
    public static readonly Guid FWPM_CONDITION_FLAGS              = new("632ce23b-5167-435c-86d7-e903684aa80c");
    public static readonly Guid FWPM_CONDITION_IP_LOCAL_INTERFACE = new("4cd62a49-59c3-4969-b7f3-bda5d32890a4");
    public static readonly Guid FWPM_CONDITION_ALE_APP_ID         = new("d78e1e87-8644-4ea5-9437-d809ecefc971");
    public static readonly Guid FWPM_CONDITION_IP_REMOTE_PORT     = new("c35a604d-d22b-482e-a817-0cfd3347b91f");

    // Condition value type tags (FWP_VALUE0.type). Only the values we use here are listed.
    public const uint FWP_EMPTY = 0;
    public const uint FWP_UINT8 = 1;
    public const uint FWP_UINT16 = 2;
    public const uint FWP_UINT32 = 3;
    /// <summary>
    /// The type tag selects the FWP_VALUE0 slot: FWP_UINT8 through FWP_UINT32 are read inline,
    /// while FWP_UINT64 and byte blobs are read through a pointer.
    /// </summary>
    public const uint FWP_UINT64 = 4;
    public const uint FWP_BYTE_BLOB_TYPE = 12;

    // --- Structs ----------------------------------------------------------

    [StructLayout(LayoutKind.Sequential)]
    public struct FWPM_SESSION0
    {
        public Guid sessionKey;
        public FWPM_DISPLAY_DATA0 displayData;
        public uint flags;
        public uint txnWaitTimeoutInMSec;
        public uint processId;
        public nint sid; // SID*, null = current user
        [MarshalAs(UnmanagedType.LPWStr)]
        public string? username;
        /// <summary>
        /// BOOL is marshalled as a 4-byte int to match its native width.
        /// </summary>
        public int kernelMode; // BOOL
    }

    [StructLayout(LayoutKind.Sequential)]
    public struct FWPM_DISPLAY_DATA0
    {
        [MarshalAs(UnmanagedType.LPWStr)]
        public string? name;
        [MarshalAs(UnmanagedType.LPWStr)]
        public string? description;
    }

    [StructLayout(LayoutKind.Sequential)]
    public struct FWPM_PROVIDER0
    {
        public Guid providerKey;
        public FWPM_DISPLAY_DATA0 displayData;
        public uint flags;
        public FWP_BYTE_BLOB providerData;
        [MarshalAs(UnmanagedType.LPWStr)]
        public string? serviceName; // BFE service name; null is fine for user-mode providers
    }

    [StructLayout(LayoutKind.Sequential)]
    public struct FWP_BYTE_BLOB
    {
        public uint size;
        public nint data; // will be nulled when we don't care; the provider's `data` blob is NEVER filled in our path
    }

    [StructLayout(LayoutKind.Sequential)]
    public struct FWPM_SUBLAYER0
    {
        public Guid subLayerKey;
        public FWPM_DISPLAY_DATA0 displayData;
        public uint flags;
        public nint providerKey; // 16-byte GUID — MUST be a stable AllocHGlobal-pinned blob; the field stores a pointer.
        public FWP_BYTE_BLOB providerData;
        public ushort weight;
    }

    [StructLayout(LayoutKind.Sequential)]
    public struct FWPM_ACTION0
    {
        public uint type;
        public Guid filterTypeOrCalloutKey;
    }

    /// <summary>
    /// 4-byte type tag at offset 0, then an 8-byte value or pointer at offset 8, for 16 bytes in
    /// total. This layout assumes 8-byte pointers.
    /// </summary>
    [StructLayout(LayoutKind.Explicit, Size = 16)]
    public struct FWP_VALUE0
    {
        [FieldOffset(0)] public uint type;
        /// <summary>
        /// This shares offset 8 with pointerValue, so writing one overwrites the other; set exactly
        /// one.
        /// </summary>
        [FieldOffset(8)] public ulong uint64Value; // inline value for FWP_UINT32, FWP_UINT16, FWP_UINT8
        [FieldOffset(8)] public nint pointerValue; // for FWP_BYTE_BLOB_TYPE, FWP_UINT64* — pointer to the value
    }

    [StructLayout(LayoutKind.Sequential)]
    public struct FWPM_FILTER_CONDITION0
    {
        public Guid fieldKey;
        public uint matchType;
        public FWP_VALUE0 conditionValue;
    }

    [StructLayout(LayoutKind.Sequential)]
    public struct FWPM_FILTER0
    {
        public Guid filterKey;
        public FWPM_DISPLAY_DATA0 displayData;
        public uint flags;
        public nint providerKey; // 16-byte GUID — stable AllocHGlobal-pinned pointer
        public FWP_BYTE_BLOB providerData;
        public Guid layerKey;
        public Guid subLayerKey;
        public FWP_VALUE0 weight; // FWP_EMPTY to let WFP pick
        public uint numFilterConditions;
        public nint filterCondition; // FWPM_FILTER_CONDITION0*
        public FWPM_ACTION0 action;
        // Native union of UINT64 rawContext and GUID providerContextKey: rawContext is the key's
        // first 8 bytes, the tail its last 8.
        public ulong rawContext;
        public ulong providerContextKeyTail;
        public nint reserved; // FWP_BYTE_BLOB*, must be NULL
        public ulong filterId; // out
        public FWP_VALUE0 effectiveWeight; // out
    }

    // --- Function imports -------------------------------------------------

    [DllImport("fwpuclnt.dll", ExactSpelling = true)]
    public static extern uint FwpmEngineOpen0(
        [MarshalAs(UnmanagedType.LPWStr)] string? serverName,
        uint authnService,
        nint authIdentity,
        in FWPM_SESSION0 session,
        out nint engineHandle);

    [DllImport("fwpuclnt.dll", ExactSpelling = true)]
    public static extern uint FwpmEngineClose0(nint engineHandle);

    [DllImport("fwpuclnt.dll", ExactSpelling = true)]
    public static extern uint FwpmTransactionBegin0(nint engineHandle, uint flags);

    [DllImport("fwpuclnt.dll", ExactSpelling = true)]
    public static extern uint FwpmTransactionCommit0(nint engineHandle);

    [DllImport("fwpuclnt.dll", ExactSpelling = true)]
    public static extern uint FwpmTransactionAbort0(nint engineHandle);

    [DllImport("fwpuclnt.dll", ExactSpelling = true)]
    public static extern uint FwpmProviderAdd0(
        nint engineHandle,
        in FWPM_PROVIDER0 provider,
        nint sd /* PSECURITY_DESCRIPTOR, null = default */);

    [DllImport("fwpuclnt.dll", ExactSpelling = true)]
    public static extern uint FwpmProviderDeleteByKey0(
        nint engineHandle,
        in Guid providerKey);

    [DllImport("fwpuclnt.dll", ExactSpelling = true)]
    public static extern uint FwpmSubLayerAdd0(
        nint engineHandle,
        in FWPM_SUBLAYER0 subLayer,
        nint sd);

    [DllImport("fwpuclnt.dll", ExactSpelling = true)]
    public static extern uint FwpmSubLayerDeleteByKey0(
        nint engineHandle,
        in Guid subLayerKey);

    [DllImport("fwpuclnt.dll", ExactSpelling = true)]
    public static extern uint FwpmFilterAdd0(
        nint engineHandle,
        in FWPM_FILTER0 filter,
        nint sd,
        out ulong filterId);

    [DllImport("fwpuclnt.dll", ExactSpelling = true)]
    public static extern uint FwpmFilterDeleteById0(
        nint engineHandle,
        ulong id);

    [DllImport("fwpuclnt.dll", ExactSpelling = true)]
    public static extern uint FwpmGetAppIdFromFileName0(
        [MarshalAs(UnmanagedType.LPWStr)] string fileName,
        out nint appId /* FWP_BYTE_BLOB* */);

    /// <summary>
    /// Releases memory WFP allocated, such as the app ID blobs; the pointer is passed by ref.
    /// </summary>
    [DllImport("fwpuclnt.dll", ExactSpelling = true)]
    public static extern void FwpmFreeMemory0(ref nint p);

    /// <summary>
    /// Unicode charset plus LPWStr pass the alias as UTF-16.
    /// </summary>
    [DllImport("iphlpapi.dll", ExactSpelling = true, CharSet = CharSet.Unicode)]
    public static extern uint ConvertInterfaceAliasToLuid(
        [MarshalAs(UnmanagedType.LPWStr)] string interfaceAlias,
        out ulong interfaceLuid);
}

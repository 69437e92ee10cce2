using System.Runtime.InteropServices;
using Microsoft.Extensions.Logging;

namespace BelneVik.Service.Wfp;

/// <summary>
/// Owns one WFP engine handle, and a second only while Apply replaces the first. Every filter
/// lives in its handle's dynamic session, so closing the handle is what removes the kill switch.
/// Public entry points serialize on _gate.
/// </summary>
internal sealed class KillSwitch : IDisposable
{
    // Stable provider GUID — must match anything else that touches the kill switch, and must NOT change between
    // releases.
    private static readonly Guid ProviderKey = new("9b0b2f3e-7d4a-4f57-a8f0-3b6a1d2c4e10");
    private static readonly Guid SubLayerKey = new("9b0b2f3e-7d4a-4f57-a8f0-3b6a1d2c4e11");

    private readonly ILogger<KillSwitch> _log;
    private readonly object _gate = new();

    /// <summary>
    /// Zero means disengaged. It is set only after a successful commit, so IsEngaged keeps its
    /// previous value while Apply is building filters and after Apply fails.
    /// </summary>
    private nint _engine = nint.Zero;

    public bool IsEngaged => _engine != nint.Zero;
    /// <summary>
    /// Unmanaged buffers (provider GUIDs, LUIDs, condition arrays) that filter structs point into.
    /// They are held until disengage or a failed apply, then released with FreeHGlobal.
    /// </summary>
    private readonly List<nint> _heapAllocations = new();
    /// <summary>
    /// Blobs returned by FwpmGetAppIdFromFileName0 come from WFP's allocator, so they are released
    /// with FwpmFreeMemory0 rather than FreeHGlobal.
    /// </summary>
    private readonly List<nint> _appIdBlobs = new();

    public KillSwitch(ILogger<KillSwitch> log) => _log = log;

    /// <summary>
    /// Install the kill switch into the WFP filter engine.
    /// <para>
    /// Two shapes (decided by whether a TUN adapter alias is supplied):
    /// </para>
    /// <list type="bullet">
    ///   <item><description>
    ///     <b>Full VPN shape</b> (TUN alias non-empty): permit loopback + TUN + port 53 + the active xray process,
    ///     then BLOCK ALL other outbound traffic. This is what you want while a tunnel is live.
    ///   </description></item>
    ///   <item><description>
    ///     <b>Lockdown shape</b> (TUN alias empty): permit loopback + port 53 only — no xray permit, no TUN permit
    ///     (the TUN doesn't exist while connection state is Disconnected/Error and would fail
    ///     <c>ConvertInterfaceAliasToLuid</c> anyway). This is what you want while the VPN is idle but the user
    ///     still wants the kill switch active — the point of the feature.
    ///   </description></item>
    /// </list>
    /// <para>
    /// Idempotent: releases any existing engine handle once the fresh one has committed. Filter keys are random
    /// per apply.
    /// </para>
    /// </summary>
    public void Apply(IReadOnlyCollection<string> proxyExePaths, string? tunAdapterAlias)
    {
        lock (_gate)
        {
            // The previous handle stays open until the new set has committed, so traffic stays
            // blocked while the shape changes and a failed apply leaves the previous filters in place.
            nint previous = _engine;
            int heapMark = _heapAllocations.Count, blobMark = _appIdBlobs.Count;

            // Null and "" both select the lockdown shape.
            bool includeTunPermit = !string.IsNullOrEmpty(tunAdapterAlias);
            ulong tunLuid = 0;
            if (includeTunPermit)
            {
                // The alias is resolved before the engine is opened, so an unknown adapter fails
                // without touching WFP state.
                uint lrc = WfpNative.ConvertInterfaceAliasToLuid(tunAdapterAlias, out tunLuid);
                if (lrc != WfpNative.ERROR_SUCCESS)
                    throw new WfpException($"ConvertInterfaceAliasToLuid('{tunAdapterAlias}')", lrc);
            }

            // Open a dynamic session — the engine handle goes away with the kernel session if we crash without
            // calling FwpmEngineClose0, so we never leak filters across a process death.
            var session = new WfpNative.FWPM_SESSION0
            {
                displayData = new WfpNative.FWPM_DISPLAY_DATA0
                {
                    name = "BelneVik KillSwitch",
                    description = "Per-runtime WFP session for the VPN kill switch.",
                },
                flags = WfpNative.FWPM_SESSION_FLAG_DYNAMIC,
            };

            uint rc = WfpNative.FwpmEngineOpen0(
                serverName: null, // NULL = local machine; we're already inside the service process, no RPC needed
                authnService: WfpNative.RPC_C_AUTHN_DEFAULT,
                authIdentity: nint.Zero,
                in session,
                out nint engine);
            // Nothing is allocated or opened yet, so a failed open just throws without entering
            // the catch below.
            if (rc != WfpNative.ERROR_SUCCESS) throw new WfpException("FwpmEngineOpen0", rc);

            try
            {
                // Provider, sublayer and filter adds share one transaction: the whole filter set
                // appears at commit or none of it does.
                rc = WfpNative.FwpmTransactionBegin0(engine, 0);
                if (rc != WfpNative.ERROR_SUCCESS) throw new WfpException("FwpmTransactionBegin0", rc);

                AddProvider(engine);
                AddSubLayer(engine);

                // Pin proxy executables to app IDs. If a .exe isn't on disk (Xray failed to download), permit drops
                // out gracefully — the block-all filter still applies and the user sees a (correct) "no internet"
                // until they install a working core.
                var proxyBlobs = new List<nint>();
                // Duplicate paths produce duplicate permits. A path that fails lookup is logged
                // and skipped, not fatal.
                foreach (string p in proxyExePaths)
                {
                    if (string.IsNullOrEmpty(p)) continue;
                    rc = WfpNative.FwpmGetAppIdFromFileName0(p, out nint blob);
                    if (rc != WfpNative.ERROR_SUCCESS)
                    {
                        _log.LogWarning("FwpmGetAppIdFromFileName0('{Path}') = 0x{Rc:X8}; permit will be skipped.", p, rc);
                        continue;
                    }
                    // Recorded before any filter is added, so the catch path frees it even if a
                    // later add throws.
                    _appIdBlobs.Add(blob);
                    proxyBlobs.Add(blob);
                }

                // Add filters once per family (v4 + v6) so IPv4 and IPv6 outbound are both controlled.
                foreach (var layer in new[] { WfpNative.FWPM_LAYER_ALE_AUTH_CONNECT_V4, WfpNative.FWPM_LAYER_ALE_AUTH_CONNECT_V6 })
                {
                    AddPermitLoopback(engine, layer);
                    // TUN permit and proxy permits are only meaningful when the tunnel is actually up. In lockdown-idle
                    // shape we omit them — the TUN doesn't exist anyway, and omitting an unreachable xray permit keeps
                    // the filter set honest about what's allowed.
                    if (includeTunPermit) AddPermitTunInterface(engine, layer, tunLuid);
                    // Port 53 is permitted in both shapes so name lookups can reach the resolver.
                    AddPermitRemotePort(engine, layer, 53);
                    foreach (nint blob in proxyBlobs) AddPermitAppId(engine, layer, blob);
                    // With no conditions this matches every connect attempt at the layer; only the
                    // permits above let specific traffic through.
                    AddBlockAll(engine, layer);
                }

                rc = WfpNative.FwpmTransactionCommit0(engine);
                if (rc != WfpNative.ERROR_SUCCESS) throw new WfpException("FwpmTransactionCommit0", rc);

                // Stored only after commit; any earlier throw leaves _engine as it was.
                _engine = engine;
                if (previous != nint.Zero)
                {
                    try { WfpNative.FwpmEngineClose0(previous); }
                    catch (Exception ex) { _log.LogWarning(ex, "FwpmEngineClose0 threw."); }
                    FreeHeapAllocations(0, heapMark);
                    FreeAppIdBlobs(0, blobMark);
                }
                _log.LogInformation("Kill switch engaged (shape={Shape}, TUN LUID 0x{Luid:X16}, {Count} proxy permits).",
                    includeTunPermit ? "full" : "lockdown-idle", tunLuid, proxyBlobs.Count);
            }
            catch
            {
                // Abort and close are best-effort so the original exception is the one rethrown.
                // Closing the dynamic session also drops anything the transaction added.
                try { WfpNative.FwpmTransactionAbort0(engine); } catch { }
                try { WfpNative.FwpmEngineClose0(engine); } catch { }
                // Only this attempt's buffers are freed; the previous session keeps its own.
                FreeHeapAllocations(heapMark);
                FreeAppIdBlobs(blobMark);
                throw;
            }
        }
    }

    /// <summary>
    /// Remove every filter the BelneVik engine has installed (via the dynamic session's auto-cleanup) and close
    /// the engine handle.
    /// </summary>
    public void Disengage()
    {
        lock (_gate) DisengageLocked();
    }

    private void DisengageLocked()
    {
        // Repeated calls, and calls before any Apply, return here without logging.
        if (_engine == nint.Zero) return;
        // A throwing close is logged, not rethrown, so state is still reset and buffers are still
        // freed.
        try { WfpNative.FwpmEngineClose0(_engine); }
        catch (Exception ex) { _log.LogWarning(ex, "FwpmEngineClose0 threw."); }
        _engine = nint.Zero;
        // Freed only after the handle is closed, never while the session built from them is open.
        FreeHeapAllocations();
        FreeAppIdBlobs();
        _log.LogInformation("Kill switch disengaged.");
    }

    /// <summary>
    /// Nothing is marked disposed, so Apply can still be called afterwards.
    /// </summary>
    public void Dispose() => Disengage();

    private void AddProvider(nint engine)
    {
        var provider = new WfpNative.FWPM_PROVIDER0
        {
            providerKey = ProviderKey,
            displayData = new WfpNative.FWPM_DISPLAY_DATA0
            {
                name = "BelneVik VPN",
                description = "Kill switch provider.",
            },
        };

        // The provider key is fixed across runs, so a provider that is already registered reports
        // already-exists instead of failing the apply.
        uint rc = WfpNative.FwpmProviderAdd0(engine, in provider, nint.Zero);
        // FWP_E_ALREADY_EXISTS — provider already registered; that's fine, keep going.
        const uint FWP_E_ALREADY_EXISTS = 0x80320009;
        if (rc != WfpNative.ERROR_SUCCESS && rc != FWP_E_ALREADY_EXISTS)
            throw new WfpException("FwpmProviderAdd0", rc);
    }

    private void AddSubLayer(nint engine)
    {
        // The sublayer struct stores a pointer to the provider GUID, so the GUID is copied into
        // unmanaged memory tracked in _heapAllocations.
        nint blob = AllocPinnedGuid(ProviderKey);
        var subLayer = new WfpNative.FWPM_SUBLAYER0
        {
            subLayerKey = SubLayerKey,
            displayData = new WfpNative.FWPM_DISPLAY_DATA0
            {
                name = "BelneVik KillSwitch",
                description = "Outbound filters owned by the VPN service.",
            },
            providerKey = blob,
            // 65535 = highest sublayer weight, so our sublayer is evaluated first.
            weight = ushort.MaxValue,
        };

        uint rc = WfpNative.FwpmSubLayerAdd0(engine, in subLayer, nint.Zero);
        const uint FWP_E_ALREADY_EXISTS = 0x80320009;
        // Same tolerance as the provider: the fixed sublayer key may already be registered.
        if (rc != WfpNative.ERROR_SUCCESS && rc != FWP_E_ALREADY_EXISTS)
            throw new WfpException("FwpmSubLayerAdd0", rc);
    }

    private void AddPermitLoopback(nint engine, Guid layer)
    {
        // The FWP_UINT32 flag is written through the 64-bit slot; only its low 32 bits are read.
        // FLAGS_ALL_SET means the condition holds when the loopback bit is set on the connection.
        var cond = new WfpNative.FWPM_FILTER_CONDITION0
        {
            fieldKey = WfpNative.FWPM_CONDITION_FLAGS,
            matchType = WfpNative.FWP_MATCH_FLAGS_ALL_SET,
            conditionValue = new WfpNative.FWP_VALUE0
            {
                type = WfpNative.FWP_UINT32,
                uint64Value = WfpNative.FWP_CONDITION_FLAG_IS_LOOPBACK,
            },
        };
        AddFilter(engine, layer, "permit-loopback", WfpNative.FWP_ACTION_PERMIT, new[] { cond });
    }

    private void AddPermitTunInterface(nint engine, Guid layer, ulong tunLuid)
    {
        // FWP_UINT64 values are passed by pointer, not inline, so the LUID needs its own unmanaged
        // buffer. One buffer is allocated per layer.
        nint blob = AllocPinnedUInt64(tunLuid);
        var cond = new WfpNative.FWPM_FILTER_CONDITION0
        {
            fieldKey = WfpNative.FWPM_CONDITION_IP_LOCAL_INTERFACE,
            matchType = WfpNative.FWP_MATCH_EQUAL,
            conditionValue = new WfpNative.FWP_VALUE0
            {
                type = WfpNative.FWP_UINT64,
                pointerValue = blob,
            },
        };
        AddFilter(engine, layer, "permit-tun-interface", WfpNative.FWP_ACTION_PERMIT, new[] { cond });
    }

    private void AddPermitRemotePort(nint engine, Guid layer, ushort port)
    {
        var cond = new WfpNative.FWPM_FILTER_CONDITION0
        {
            fieldKey = WfpNative.FWPM_CONDITION_IP_REMOTE_PORT,
            matchType = WfpNative.FWP_MATCH_EQUAL,
            conditionValue = new WfpNative.FWP_VALUE0
            {
                type = WfpNative.FWP_UINT16,
                uint64Value = port, // FWP_UINT16 stores widened in the uint64Value slot to match WFP's value layout.
            },
        };
        // There is no protocol or address condition, so any protocol to remote port 53 on any
        // address is permitted.
        AddFilter(engine, layer, "permit-dns", WfpNative.FWP_ACTION_PERMIT, new[] { cond });
    }

    private void AddPermitAppId(nint engine, Guid layer, nint appIdBlob)
    {
        var cond = new WfpNative.FWPM_FILTER_CONDITION0
        {
            fieldKey = WfpNative.FWPM_CONDITION_ALE_APP_ID,
            matchType = WfpNative.FWP_MATCH_EQUAL,
            conditionValue = new WfpNative.FWP_VALUE0
            {
                type = WfpNative.FWP_BYTE_BLOB_TYPE,
                pointerValue = appIdBlob,
            },
        };
        // One filter per app ID per layer. The blob is owned by _appIdBlobs, not by this filter.
        AddFilter(engine, layer, "permit-xray", WfpNative.FWP_ACTION_PERMIT, new[] { cond });
    }

    private void AddBlockAll(nint engine, Guid layer)
    {
        AddFilter(engine, layer, "block-all", WfpNative.FWP_ACTION_BLOCK, Array.Empty<WfpNative.FWPM_FILTER_CONDITION0>());
    }

    private void AddFilter(
        nint engine,
        Guid layer,
        string nameSuffix,
        uint action,
        WfpNative.FWPM_FILTER_CONDITION0[] conditions)
    {
        // Each filter gets its own GUID copy. Example: full shape with one proxy gives 5 filters ×
        // 2 layers = 10 GUID buffers, plus 8 condition arrays (block-all has none), 2 LUIDs and 1
        // sublayer GUID, for 21 allocations.
        nint providerKeyBlob = AllocPinnedGuid(ProviderKey);

        nint conditionsPtr = nint.Zero;
        // An empty array leaves filterCondition null with a count of zero.
        if (conditions.Length > 0)
        {
            int stride = Marshal.SizeOf<WfpNative.FWPM_FILTER_CONDITION0>();
            // One contiguous array; condition i sits at i × stride.
            conditionsPtr = Marshal.AllocHGlobal(stride * conditions.Length);
            _heapAllocations.Add(conditionsPtr);
            // fDeleteOld is false because the buffer is freshly allocated and holds no earlier
            // structure to release.
            for (int i = 0; i < conditions.Length; i++)
                Marshal.StructureToPtr(conditions[i], conditionsPtr + i * stride, false);
        }

        // A fresh filterKey per call means re-applying never collides with keys from an
        // earlier session.
        var filter = new WfpNative.FWPM_FILTER0
        {
            filterKey = Guid.NewGuid(),
            displayData = new WfpNative.FWPM_DISPLAY_DATA0
            {
                name = $"BelneVik {nameSuffix} ({(layer == WfpNative.FWPM_LAYER_ALE_AUTH_CONNECT_V4 ? "v4" : "v6")})",
                description = $"Kill switch — {nameSuffix}.",
            },
            providerKey = providerKeyBlob,
            layerKey = layer,
            subLayerKey = SubLayerKey,
            weight = new WfpNative.FWP_VALUE0 { type = WfpNative.FWP_EMPTY },
            numFilterConditions = (uint)conditions.Length,
            filterCondition = conditionsPtr,
            action = new WfpNative.FWPM_ACTION0
            {
                type = action,
            },
        };

        uint rc = WfpNative.FwpmFilterAdd0(engine, in filter, nint.Zero, out ulong _);
        if (rc != WfpNative.ERROR_SUCCESS)
            throw new WfpException($"FwpmFilterAdd0 ({nameSuffix})", rc);
    }

    private nint AllocPinnedGuid(Guid g)
    {
        // 16 bytes is the size of a Guid.
        nint p = Marshal.AllocHGlobal(16);
        Marshal.StructureToPtr(g, p, false);
        _heapAllocations.Add(p);
        return p;
    }

    private nint AllocPinnedUInt64(ulong v)
    {
        nint p = Marshal.AllocHGlobal(sizeof(ulong));
        Marshal.WriteInt64(p, (long)v);
        _heapAllocations.Add(p);
        return p;
    }

    /// <summary>Frees the buffers from <paramref name="start"/> up to <paramref name="end"/> (the
    /// list's end by default) and drops them from the list.</summary>
    private void FreeHeapAllocations(int start = 0, int? end = null)
    {
        // Errors are swallowed so one failure does not leave the remaining buffers allocated; the
        // range is removed either way.
        int stop = end ?? _heapAllocations.Count;
        for (int i = start; i < stop; i++)
        {
            try { Marshal.FreeHGlobal(_heapAllocations[i]); } catch { }
        }
        _heapAllocations.RemoveRange(start, stop - start);
    }

    private void FreeAppIdBlobs(int start = 0, int? end = null)
    {
        int stop = end ?? _appIdBlobs.Count;
        for (int i = start; i < stop; i++)
        {
            // Copied to a local because FwpmFreeMemory0 takes the pointer by ref.
            nint b = _appIdBlobs[i];
            try { WfpNative.FwpmFreeMemory0(ref b); } catch { }
        }
        _appIdBlobs.RemoveRange(start, stop - start);
    }
}

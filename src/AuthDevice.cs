/*
 * Finds the one RX board through SetupAPI, opens its driver, maps the board's memory into the
 * process, and runs a challenge-response exchange through a register window at a fixed offset in
 * that mapping. The constructor takes a named mutex first, then finds the interface, opens the
 * device, checks the device node status before and after mapping, and confirms the magic and
 * protocol version before Identity or Respond can be used. Read and Write accept only the offsets
 * that CanRead and CanWrite allow. Dispose closes the handle and releases the mutex, and the
 * constructor calls it itself on any failure.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Diagnostics.CodeAnalysis;
using System.Runtime.InteropServices;
using System.Text.RegularExpressions;
using System.Threading;
using Microsoft.Win32.SafeHandles;

internal sealed class AuthDevice : IDisposable {
    /// <summary>
    /// The highest register offset used is 176, so the mapping must reach 256 bytes past AuthPage;
    /// the constructor rejects anything smaller.
    /// </summary>
    const int AuthPage = 0x2000, RequiredBarSize = AuthPage + 256;
    const uint AuthMagic = 0x4B444D41u, AuthVersion = 0x00020000u, MapBarsIoctl = 0x12C0CCu;
    /// <summary>
    /// The map call must return at least this many bytes, and the constructor reads the region size
    /// at byte 0 and the user-mode address at byte 24.
    /// </summary>
    const int MapResultSize = 192;
    const string DeviceMutexName = @"Global\ALVONIX.RX.Authentication";

    /// <summary>
    /// address is only used while handle is open; Read and Write check the handle, and Dispose
    /// clears address when it closes the handle.
    /// </summary>
    SafeFileHandle handle; IntPtr address; Mutex deviceMutex;

    [DllImport("setupapi.dll", CharSet = CharSet.Unicode, SetLastError = true)] static extern IntPtr SetupDiGetClassDevs(ref Guid guid, string enumerator, IntPtr window, int flags);
    [DllImport("setupapi.dll", SetLastError = true)] static extern bool SetupDiEnumDeviceInterfaces(IntPtr devices, IntPtr info, ref Guid guid, int index, ref Interface data);
    [DllImport("setupapi.dll", CharSet = CharSet.Unicode, SetLastError = true)] static extern bool SetupDiGetDeviceInterfaceDetail(IntPtr devices, ref Interface data, IntPtr detail, int size, out int needed, IntPtr info);
    [DllImport("setupapi.dll", EntryPoint = "SetupDiGetDeviceInterfaceDetailW", CharSet = CharSet.Unicode, SetLastError = true)] static extern bool SetupDiGetDeviceInterfaceDetailInfo(IntPtr devices, ref Interface data, IntPtr detail, int size, out int needed, ref DeviceInfo info);
    [DllImport("setupapi.dll")] static extern bool SetupDiDestroyDeviceInfoList(IntPtr devices);
    [DllImport("cfgmgr32.dll")] static extern uint CM_Get_DevNode_Status(out uint status, out uint problem, uint instance, uint flags);
    [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)] static extern SafeFileHandle CreateFile(string path, uint access, int share, IntPtr security, int creation, int flags, IntPtr template);
    [DllImport("kernel32.dll", SetLastError = true)] static extern bool DeviceIoControl(SafeFileHandle handle, uint code, IntPtr input, int inputSize, byte[] output, int outputSize, out int returned, IntPtr overlapped);

    [SuppressMessage("Microsoft.Security", "CA5112", Justification = "Named mutex is a Windows device-access lock, never data-protection crypto.")]
    internal static Mutex AcquireDeviceMutex(int timeoutMilliseconds) {
        Mutex mutex = null;
        try {
            mutex = new Mutex(false, DeviceMutexName);
            bool entered;
            try { entered = mutex.WaitOne(timeoutMilliseconds); }
            catch (AbandonedMutexException) { entered = true; }
            // This TimeoutException reaches the general catch below, which disposes the mutex and
            // rethrows it.
            if (!entered) throw new TimeoutException("另一份验证程序正在访问 RX，请稍后重试");
            return mutex;
        } catch (UnauthorizedAccessException) {
            if (mutex != null) mutex.Dispose();
            throw new InvalidOperationException("无法取得 RX 认证访问锁的权限，请关闭其他用户会话中的验证程序后重试");
        } catch { if (mutex != null) mutex.Dispose(); throw; }
    }

    /// <summary>
    /// result is the CONFIGRET from CM_Get_DevNode_Status, where nonzero means the query failed.
    /// Status bit 0x400 marks a problem, and codes 10 and 22 get their own messages. The node must
    /// then have bit 8 (started) set, and the interface must be active (flag 1) and not removed
    /// (flag 4). For example, status 0x0A with flags 1 passes, and the same status with flags 5
    /// throws.
    /// </summary>
    internal static void RequireStarted(uint result, uint status, uint problem, int interfaceFlags) {
        if (result != 0) throw new InvalidOperationException("无法读取 RX 设备状态，未继续访问板卡");
        if ((status & 0x400) != 0) {
            if (problem == 10) throw new InvalidOperationException("RX 无法启动（错误 10），请检查固件和 PCIe 连接；当前无法验证");
            if (problem == 22) throw new InvalidOperationException("RX 已被禁用（错误 22），请在设备管理器启用板卡");
            throw new InvalidOperationException("RX 设备状态异常（错误 " + problem + "），请检查驱动和板卡连接");
        }
        if ((status & 8) == 0 || (interfaceFlags & 1) == 0 || (interfaceFlags & 4) != 0)
            throw new InvalidOperationException("RX 驱动接口尚未启动，请先恢复板卡连接");
    }

    internal static void RequireProtocol(uint magic, uint version) {
        if (magic != AuthMagic) throw new InvalidOperationException("当前固件没有兼容的认证接口；请安装支持 AES-CMAC 的认证固件，当前无法验证");
        if (version == 0x00010000u) throw new InvalidOperationException("检测到旧版 HMAC 认证固件，需要升级为 AES-CMAC v2 固件；当前无法验证");
        if (version != AuthVersion) throw new InvalidOperationException("认证协议版本不受支持；需要 AES-CMAC v2 固件，当前无法验证");
    }

    static void CheckStarted(uint instance, int flags) {
        // Reads the live node status each time, so a board that stops between the constructor's
        // steps is caught at the next check.
        uint status, problem; RequireStarted(CM_Get_DevNode_Status(out status, out problem, instance, 0), status, problem, flags);
    }

    /// <summary>
    /// Any enumerated interface that fails a check throws at once, even if another interface would
    /// pass. Exactly one path must be found. instance and interfaceFlags come from the last entry,
    /// which is the only one when the count check passes.
    /// </summary>
    static string Find(out uint instance, out int interfaceFlags) {
        instance = 0; interfaceFlags = 0;
        Guid guid = new Guid("08336f60-0679-4c6c-85d2-ae7ced65fff7");
        // 0x12 asks for present devices only, enumerated by interface class.
        IntPtr devices = SetupDiGetClassDevs(ref guid, null, IntPtr.Zero, 0x12);
        if (devices == new IntPtr(-1)) throw new InvalidOperationException("无法枚举 RX 驱动接口");
        List<string> paths = new List<string>();
        try {
            for (int index = 0; ; index++) {
                Interface item = new Interface { Size = Marshal.SizeOf(typeof(Interface)) };
                if (!SetupDiEnumDeviceInterfaces(devices, IntPtr.Zero, ref guid, index, ref item)) {
                    // ERROR_NO_MORE_ITEMS ends the loop normally, and any other error stops
                    // enumeration.
                    if (Marshal.GetLastWin32Error() == 0x103) break;
                    throw new InvalidOperationException("RX 驱动接口枚举失败");
                }
                // This call has no buffer and only reports the needed size, so its false return is
                // expected and ignored.
                int needed; SetupDiGetDeviceInterfaceDetail(devices, ref item, IntPtr.Zero, 0, out needed, IntPtr.Zero);
                if (needed < 8 || needed > 65536) throw new InvalidOperationException("RX 驱动接口信息无效");
                IntPtr detail = Marshal.AllocHGlobal(needed);
                try {
                    // cbSize must be 8, the size SetupAPI expects for the detail structure in a
                    // 64-bit process; the constructor requires 64-bit.
                    Marshal.WriteInt32(detail, 8);
                    DeviceInfo info = new DeviceInfo { Size = Marshal.SizeOf(typeof(DeviceInfo)) };
                    if (!SetupDiGetDeviceInterfaceDetailInfo(devices, ref item, detail, needed, out needed, ref info)) throw new InvalidOperationException("无法读取 RX 驱动接口");
                    CheckStarted(info.DevInst, item.Flags);
                    // The device path string follows the 4-byte cbSize field.
                    string path = Marshal.PtrToStringUni(new IntPtr(detail.ToInt64() + 4));
                    if (string.IsNullOrEmpty(path)) throw new InvalidOperationException("RX 驱动接口路径无效");
                    paths.Add(path); instance = info.DevInst; interfaceFlags = item.Flags;
                } finally { Marshal.FreeHGlobal(detail); }
            }
        } finally { SetupDiDestroyDeviceInfoList(devices); }
        if (paths.Count != 1) throw new InvalidOperationException(paths.Count == 0 ? "没有检测到 RX 驱动接口，请检查 PCIe 连接并安装官方驱动；当前无法验证" : "检测到多个板卡接口，请单独连接要验证的 RX");
        return paths[0];
    }

    internal AuthDevice() {
        if (IntPtr.Size != 8) throw new InvalidOperationException("需要 64 位 Windows");
        try {
            deviceMutex = AcquireDeviceMutex(3000);
            uint instance; int interfaceFlags;
            string path = Find(out instance, out interfaceFlags);
            // Opens the existing device for read and write, sharing read and write with other
            // handles.
            handle = CreateFile(path, 0xC0000000u, 3, IntPtr.Zero, 3, 0, IntPtr.Zero);
            if (handle.IsInvalid) throw new InvalidOperationException("无法打开 RX 驱动，请检查权限和设备占用");
            CheckStarted(instance, interfaceFlags);
            byte[] output = new byte[MapResultSize]; int returned;
            if (!DeviceIoControl(handle, MapBarsIoctl, IntPtr.Zero, 0, output, output.Length, out returned, IntPtr.Zero) || returned < MapResultSize)
                throw new InvalidOperationException("RX 驱动映射失败，请检查设备状态");
            ulong size = BitConverter.ToUInt64(output, 0), address64 = BitConverter.ToUInt64(output, 24);
            // The address must be nonzero and low enough that address plus RequiredBarSize fits in
            // a long, so the pointer sums in Read and Write cannot overflow. A region of 0x2000
            // bytes fails because it is below 0x2100.
            if (address64 == 0 || address64 > (ulong)long.MaxValue - RequiredBarSize || size < RequiredBarSize) throw new InvalidOperationException("RX 驱动未提供完整认证页，当前无法验证");
            address = new IntPtr(unchecked((long)address64));
            CheckStarted(instance, interfaceFlags);
            // The magic is at offset 0 and the version at offset 4; both must match before the
            // device can be used.
            RequireProtocol(Read(0), Read(4));
        } catch { Dispose(); throw; }
    }

    internal static bool CanRead(int offset) {
        // Allowed reads are magic, version, status (8), four response words (96–108), three DNA
        // words (128–136), eight release words (144–172) and the role word at 176.
        return offset == 0 || offset == 4 || offset == 8 || (offset >= 96 && offset <= 108 && offset % 4 == 0) || (offset >= 128 && offset <= 136 && offset % 4 == 0) || (offset >= 144 && offset <= 176 && offset % 4 == 0);
    }
    internal static bool CanWrite(int offset, uint value) {
        // The control register at 12 takes only 1, written after the challenge is loaded, and 2,
        // written before loading and after the response is collected. The twenty challenge words
        // go to offsets 16 through 92.
        return (offset == 12 && (value == 1 || value == 2)) || (offset >= 16 && offset <= 92 && offset % 4 == 0);
    }
    uint Read(int offset) {
        if (!CanRead(offset) || handle == null || handle.IsClosed) throw new InvalidOperationException("非法认证读取");
        // The barriers keep this register access from being reordered with the accesses around it.
        Thread.MemoryBarrier();
        uint value = unchecked((uint)Marshal.ReadInt32(new IntPtr(address.ToInt64() + AuthPage + offset)));
        Thread.MemoryBarrier();
        return value;
    }
    void Write(int offset, uint value) {
        if (!CanWrite(offset, value) || handle == null || handle.IsClosed) throw new InvalidOperationException("非法认证写入");
        Thread.MemoryBarrier();
        Marshal.WriteInt32(new IntPtr(address.ToInt64() + AuthPage + offset), unchecked((int)value));
        Thread.MemoryBarrier();
    }
    internal Dictionary<string, object> Identity() {
        string dna = "", release = ""; int i;
        // Three DNA words give 24 uppercase hex digits and eight release words give 64 lowercase
        // ones, the lengths EncodeChallenge requires. Its comparison ignores case.
        for (i = 128; i <= 136; i += 4) dna += Read(i).ToString("X8");
        for (i = 144; i < 176; i += 4) release += Read(i).ToString("x8");
        if (Read(176) != 1) throw new InvalidOperationException("当前认证设备不是受支持的 RX，当前无法验证");
        return new Dictionary<string, object> { { "dna", dna }, { "role", "RX" }, { "release", release } };
    }
    static string Field(Dictionary<string, object> value, string name, int hexLength) {
        object item;
        // The anchored pattern requires exactly hexLength hex digits. A null dictionary, a missing
        // key, a non-string and a bad format all throw the same error.
        if (value == null || !value.TryGetValue(name, out item) || !(item is string) || !Regex.IsMatch((string)item, @"\A[0-9a-fA-F]{" + hexLength + @"}\z"))
            throw new InvalidOperationException("服务器挑战字段格式无效：" + name);
        return (string)item;
    }
    internal static uint[] EncodeChallenge(Dictionary<string, object> challenge, Dictionary<string, object> identity) {
        string dna = Field(challenge, "dna", 24), release = Field(challenge, "release", 64);
        if (!string.Equals(dna, (string)identity["dna"], StringComparison.OrdinalIgnoreCase) || !string.Equals(release, (string)identity["release"], StringComparison.OrdinalIgnoreCase))
            throw new InvalidOperationException("设备身份与本次挑战不匹配，请重新验证");
        // 32 + 64 + 64 = 160 hex digits, which split into 20 words of 8 digits each, read most
        // significant digit first. For example, "0011aabb" becomes 0x0011AABB.
        string hex = Field(challenge, "id", 32) + Field(challenge, "nonce", 64) + Field(challenge, "binding", 64);
        uint[] words = new uint[20];
        for (int i = 0; i < words.Length; i++) words[i] = Convert.ToUInt32(hex.Substring(i * 8, 8), 16);
        return words;
    }
    internal Dictionary<string, object> Respond(Dictionary<string, object> challenge) {
        Dictionary<string, object> identity = Identity(); uint[] words = EncodeChallenge(challenge, identity);
        // Status bit 1 means an exchange is already running.
        if ((Read(8) & 1) != 0) throw new InvalidOperationException("认证接口正在使用，请稍后重试");
        Write(12, 2);
        for (int i = 0; i < words.Length; i++) Write(16 + i * 4, words[i]);
        Write(12, 1);
        Stopwatch timer = Stopwatch.StartNew();
        // Polls every 5 ms for up to 2 s. The reject bit (4) is checked first, and a result counts
        // only when bit 2 is set and busy bit 1 is clear.
        while (timer.ElapsedMilliseconds < 2000) {
            uint status = Read(8);
            if ((status & 4) != 0) throw new InvalidOperationException("固件拒绝认证，请检查 DNA 绑定和认证密钥配置；当前无法验证");
            if ((status & 2) != 0 && (status & 1) == 0) {
                string response = ""; for (int i = 96; i <= 108; i += 4) response += Read(i).ToString("x8");
                // Re-reading status after the four words requires the low three bits to be exactly
                // 2 (done, not busy, not rejected), so a response read while the state changed is
                // discarded.
                if ((Read(8) & 7) != 2) throw new InvalidOperationException("认证响应状态发生变化，请重新验证");
                // Writing 2 returns the control register to idle. The 32-digit response is added
                // to the identity dictionary that is returned.
                Write(12, 2); identity["response"] = response; return identity;
            }
            Thread.Sleep(5);
        }
        throw new TimeoutException("板卡认证响应超时，请检查连接和驱动；当前无法验证");
    }
    /// <summary>
    /// The mutex is released in the finally block, so it is released even if closing the handle
    /// throws. ReleaseMutex must run on the thread that acquired the mutex.
    /// </summary>
    public void Dispose() {
        try {
            if (handle != null) { handle.Dispose(); handle = null; address = IntPtr.Zero; }
        } finally {
            if (deviceMutex != null) { try { deviceMutex.ReleaseMutex(); } finally { deviceMutex.Dispose(); deviceMutex = null; } }
        }
    }
    /// <summary>
    /// The layouts match SP_DEVINFO_DATA and SP_DEVICE_INTERFACE_DATA, and Size is set from
    /// Marshal.SizeOf before each call.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)] struct DeviceInfo { public int Size; public Guid ClassGuid; public uint DevInst; public IntPtr Reserved; }
    [StructLayout(LayoutKind.Sequential)] struct Interface { public int Size; public Guid Guid; public int Flags; public IntPtr Reserved; }
}

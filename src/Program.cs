using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Diagnostics.CodeAnalysis;
using System.Drawing;
using System.IO;
using System.Net;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using System.Windows.Forms;
using Microsoft.Win32.SafeHandles;

internal sealed class AuthDevice : IDisposable {
    const int AuthPage = 0x2000, RequiredBars = AuthPage + 256;
    const uint AuthMagic = 0x4B444D41u, AuthVersion = 0x00020000u, MapBarsIoctl = 0x12C0CCu;
    const int MapResultSize = 192;
    const string DeviceMutexName = @"Global\ALVONIX.RX.Authentication";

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
            if (!entered) throw new TimeoutException("另一份验证程序正在访问 RX，请稍后重试");
            return mutex;
        } catch (UnauthorizedAccessException) {
            if (mutex != null) mutex.Dispose();
            throw new InvalidOperationException("无法取得 RX 认证访问锁的权限，请关闭其他用户会话中的验证程序后重试");
        } catch { if (mutex != null) mutex.Dispose(); throw; }
    }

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
        uint status, problem; RequireStarted(CM_Get_DevNode_Status(out status, out problem, instance, 0), status, problem, flags);
    }

    static string Find(out uint instance, out int interfaceFlags) {
        instance = 0; interfaceFlags = 0;
        Guid guid = new Guid("08336f60-0679-4c6c-85d2-ae7ced65fff7");
        IntPtr devices = SetupDiGetClassDevs(ref guid, null, IntPtr.Zero, 0x12);
        if (devices == new IntPtr(-1)) throw new InvalidOperationException("无法枚举 RX 驱动接口");
        List<string> paths = new List<string>();
        try {
            for (int index = 0; ; index++) {
                Interface item = new Interface { Size = Marshal.SizeOf(typeof(Interface)) };
                if (!SetupDiEnumDeviceInterfaces(devices, IntPtr.Zero, ref guid, index, ref item)) {
                    if (Marshal.GetLastWin32Error() == 0x103) break;
                    throw new InvalidOperationException("RX 驱动接口枚举失败");
                }
                int needed; SetupDiGetDeviceInterfaceDetail(devices, ref item, IntPtr.Zero, 0, out needed, IntPtr.Zero);
                if (needed < 8 || needed > 65536) throw new InvalidOperationException("RX 驱动接口信息无效");
                IntPtr detail = Marshal.AllocHGlobal(needed);
                try {
                    Marshal.WriteInt32(detail, 8);
                    DeviceInfo info = new DeviceInfo { Size = Marshal.SizeOf(typeof(DeviceInfo)) };
                    if (!SetupDiGetDeviceInterfaceDetailInfo(devices, ref item, detail, needed, out needed, ref info)) throw new InvalidOperationException("无法读取 RX 驱动接口");
                    CheckStarted(info.DevInst, item.Flags);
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
            handle = CreateFile(path, unchecked((uint)(-1073741824)), 3, IntPtr.Zero, 3, 0, IntPtr.Zero);
            if (handle.IsInvalid) throw new InvalidOperationException("无法打开 RX 驱动，请检查权限和设备占用");
            CheckStarted(instance, interfaceFlags);
            byte[] output = new byte[MapResultSize]; int returned;
            if (!DeviceIoControl(handle, MapBarsIoctl, IntPtr.Zero, 0, output, output.Length, out returned, IntPtr.Zero) || returned < MapResultSize)
                throw new InvalidOperationException("RX 驱动映射失败，请检查设备状态");
            ulong size = BitConverter.ToUInt64(output, 0), address64 = BitConverter.ToUInt64(output, 24);
            if (address64 == 0 || address64 > (ulong)long.MaxValue - RequiredBars || size < RequiredBars) throw new InvalidOperationException("RX 驱动未提供完整认证页，当前无法验证");
            address = new IntPtr(unchecked((long)address64));
            CheckStarted(instance, interfaceFlags);
            RequireProtocol(Read(0), Read(4));
        } catch { Dispose(); throw; }
    }

    internal static bool CanRead(int offset) {
        return offset == 0 || offset == 4 || offset == 8 || (offset >= 96 && offset <= 108 && offset % 4 == 0) || (offset >= 128 && offset <= 136 && offset % 4 == 0) || (offset >= 144 && offset <= 176 && offset % 4 == 0);
    }
    internal static bool CanWrite(int offset, uint value) {
        return (offset == 12 && (value == 1 || value == 2)) || (offset >= 16 && offset <= 92 && offset % 4 == 0);
    }
    uint Read(int offset) {
        if (!CanRead(offset) || handle == null || handle.IsClosed) throw new InvalidOperationException("非法认证读取");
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
        for (i = 128; i <= 136; i += 4) dna += Read(i).ToString("X8");
        for (i = 144; i < 176; i += 4) release += Read(i).ToString("x8");
        if (Read(176) != 1) throw new InvalidOperationException("当前认证设备不是受支持的 RX，当前无法验证");
        return new Dictionary<string, object> { { "dna", dna }, { "role", "RX" }, { "release", release } };
    }
    static string Field(Dictionary<string, object> value, string name, int hexLength) {
        object item;
        if (value == null || !value.TryGetValue(name, out item) || !(item is string) || !Regex.IsMatch((string)item, @"\A[0-9a-fA-F]{" + hexLength + @"}\z"))
            throw new InvalidOperationException("服务器挑战字段格式无效：" + name);
        return (string)item;
    }
    internal static uint[] EncodeChallenge(Dictionary<string, object> challenge, Dictionary<string, object> identity) {
        string dna = Field(challenge, "dna", 24), release = Field(challenge, "release", 64);
        if (!string.Equals(dna, (string)identity["dna"], StringComparison.OrdinalIgnoreCase) || !string.Equals(release, (string)identity["release"], StringComparison.OrdinalIgnoreCase))
            throw new InvalidOperationException("设备身份与本次挑战不匹配，请重新验证");
        string hex = Field(challenge, "id", 32) + Field(challenge, "nonce", 64) + Field(challenge, "binding", 64);
        uint[] words = new uint[20];
        for (int i = 0; i < words.Length; i++) words[i] = Convert.ToUInt32(hex.Substring(i * 8, 8), 16);
        return words;
    }
    internal Dictionary<string, object> Respond(Dictionary<string, object> challenge) {
        Dictionary<string, object> identity = Identity(); uint[] words = EncodeChallenge(challenge, identity);
        if ((Read(8) & 1) != 0) throw new InvalidOperationException("认证接口正在使用，请稍后重试");
        Write(12, 2);
        for (int i = 0; i < words.Length; i++) Write(16 + i * 4, words[i]);
        Write(12, 1);
        Stopwatch timer = Stopwatch.StartNew();
        while (timer.ElapsedMilliseconds < 2000) {
            uint status = Read(8);
            if ((status & 4) != 0) throw new InvalidOperationException("固件拒绝认证，请检查 DNA 绑定和认证密钥配置；当前无法验证");
            if ((status & 2) != 0 && (status & 1) == 0) {
                string response = ""; for (int i = 96; i <= 108; i += 4) response += Read(i).ToString("x8");
                if ((Read(8) & 7) != 2) throw new InvalidOperationException("认证响应状态发生变化，请重新验证");
                Write(12, 2); identity["response"] = response; return identity;
            }
            Thread.Sleep(5);
        }
        throw new TimeoutException("板卡认证响应超时，请检查连接和驱动；当前无法验证");
    }
    public void Dispose() {
        try {
            if (handle != null) { handle.Dispose(); handle = null; address = IntPtr.Zero; }
        } finally {
            if (deviceMutex != null) { try { deviceMutex.ReleaseMutex(); } finally { deviceMutex.Dispose(); deviceMutex = null; } }
        }
    }
    [StructLayout(LayoutKind.Sequential)] struct DeviceInfo { public int Size; public Guid ClassGuid; public uint DevInst; public IntPtr Reserved; }
    [StructLayout(LayoutKind.Sequential)] struct Interface { public int Size; public Guid Guid; public int Flags; public IntPtr Reserved; }
}

static class Program {
    internal static string ConfigurationError;
    internal static JavaScriptSerializer Json { get { return new JavaScriptSerializer { MaxJsonLength = 16384, RecursionLimit = 12 }; } }
    internal static Dictionary<string, object> Parse(string value) { var data = Json.Deserialize<Dictionary<string, object>>(value); if (data == null) throw new Exception("响应格式无效"); return data; }
    internal static string Text(Dictionary<string, object> obj, string name) { object value; if (!obj.TryGetValue(name, out value) || !(value is string)) throw new Exception("响应缺少字段：" + name); return (string)value; }
    internal static long Number(Dictionary<string, object> obj, string name) { object value; if (!obj.TryGetValue(name, out value) || !(value is int || value is long)) throw new Exception("数字字段无效：" + name); return Convert.ToInt64(value); }
    internal static bool IsHex(string value, int length) { return value != null && Regex.IsMatch(value, @"\A[0-9a-fA-F]{" + length + @"}\z"); }
    internal static string Hex(byte[] value) { return BitConverter.ToString(value).Replace("-", "").ToLowerInvariant(); }
    internal static byte[] Bytes(string value) { if (value == null || value.Length % 2 != 0 || !IsHex(value, value.Length)) throw new Exception("十六进制格式无效"); byte[] bytes = new byte[value.Length / 2]; for (int i = 0; i < bytes.Length; i++) bytes[i] = Convert.ToByte(value.Substring(i * 2, 2), 16); return bytes; }
    internal static string Random() { byte[] value = new byte[32]; using (RandomNumberGenerator rng = RandomNumberGenerator.Create()) rng.GetBytes(value); return Hex(value); }
    internal static string Binding(string session) { using (SHA256 sha = SHA256.Create()) return Hex(sha.ComputeHash(Bytes(session))); }
    internal static long Now { get { return (long)(DateTime.UtcNow - new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc)).TotalSeconds; } }

    internal static void LoadConfiguration() {
        try {
            string path = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "service.json");
            if (!File.Exists(path)) return;
            if (new FileInfo(path).Length > 4096) throw new Exception("配置文件过大");
            string server = Text(Parse(File.ReadAllText(path, Encoding.UTF8)), "server"); Uri uri;
            if (!Uri.TryCreate(server, UriKind.Absolute, out uri) || uri.Scheme != "https" || !string.IsNullOrEmpty(uri.UserInfo) || !string.IsNullOrEmpty(uri.Query) || !string.IsNullOrEmpty(uri.Fragment) || uri.AbsolutePath != "/") throw new Exception("官方服务配置无效，请联系官方核实");
            BaseUrl = uri.GetLeftPart(UriPartial.Authority);
        } catch (Exception ex) { ConfigurationError = "服务器配置错误：" + ex.Message; }
    }
    internal static Dictionary<string, object> Child(Dictionary<string, object> input = null) {
        string mode = input == null ? "--inspect" : "--respond " + Convert.ToBase64String(Encoding.UTF8.GetBytes(Json.Serialize(input)));
        ProcessStartInfo info = new ProcessStartInfo(Assembly.GetExecutingAssembly().Location, mode) { UseShellExecute = false, CreateNoWindow = true, RedirectStandardOutput = true, RedirectStandardError = true, StandardOutputEncoding = Encoding.UTF8, StandardErrorEncoding = Encoding.UTF8 };
        using (Process process = Process.Start(info)) {
            Task<string> outputTask = process.StandardOutput.ReadToEndAsync(), errorTask = process.StandardError.ReadToEndAsync();
            if (!process.WaitForExit(10000)) { try { process.Kill(); } catch { } throw new Exception("板卡读取超时，请检查连接或驱动。当前无法验证。"); }
            if (!outputTask.Wait(1000) || !errorTask.Wait(1000)) throw new Exception("板卡进程输出超时");
            string output = outputTask.Result;
            if (output.Length > 16384 || string.IsNullOrWhiteSpace(output)) throw new Exception("无法读取板卡，请检查驱动及连接"); var result = Parse(output);
            if (result.ContainsKey("error")) throw new Exception(Text(result, "error"));
            if (process.ExitCode != 0) throw new Exception("板卡读取进程异常退出");
            return result;
        }
    }
    internal static void ValidateIdentity(Dictionary<string, object> identity) {
        if (!IsHex(Text(identity, "dna"), 24) || Text(identity, "role") != "RX" || !IsHex(Text(identity, "release"), 64)) throw new Exception("板卡身份格式无效，当前客户端仅支持 RX");
    }
    internal static Dictionary<string, object> ReadDevice(Dictionary<string, object> challenge = null) {
        try {
            Dictionary<string, object> identity = Child(challenge); ValidateIdentity(identity);
            if (challenge != null) { foreach (string name in new[] { "dna", "role", "release" }) if (Text(identity, name) != Text(challenge, name)) throw new Exception("应答设备与本次查验的设备不一致"); if (!IsHex(Text(identity, "response"), 32)) throw new Exception("板卡应答格式无效"); }
            return identity;
        } catch (Exception ex) { throw new DeviceReadException(ex); }
    }
    internal static void ValidateChallenge(Dictionary<string, object> challenge, string binding) {
        string mode = Text(challenge, "mode");
        if (Number(challenge, "protocol") != 2 || !IsHex(Text(challenge, "id"), 32) || !IsHex(Text(challenge, "nonce"), 64) || Text(challenge, "binding") != binding || (mode != "staging" && mode != "production")) throw new Exception("服务器挑战与当前 AES 会话不符");
        long expires = Number(challenge, "expires"); if (expires <= Now || expires > Now + 180) throw new Exception("挑战已过期或电脑时间不正确，请重新验证");
    }
    internal static string ReadLimited(Stream stream) { using (MemoryStream ms = new MemoryStream()) { byte[] buffer = new byte[1024]; int count; while ((count = stream.Read(buffer, 0, buffer.Length)) > 0) { if (ms.Length + count > 16384) throw new Exception("服务器响应过大"); ms.Write(buffer, 0, count); } return new UTF8Encoding(false, true).GetString(ms.ToArray()); } }
    internal static Dictionary<string, object> Api(string path, Dictionary<string, object> data) {
        if (ConfigurationError != null) throw new Exception(ConfigurationError);
        if (path != "challenge" && path != "verify") throw new Exception("请求路径无效");
        ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;
        HttpWebRequest request = (HttpWebRequest)WebRequest.Create(BaseUrl + "/api/aes-auth/" + path);
        request.Method = "POST"; request.AllowAutoRedirect = false; request.Timeout = 10000; request.ReadWriteTimeout = 10000; request.ContentType = "application/json"; request.Accept = "application/json";
        byte[] body = Encoding.UTF8.GetBytes(Json.Serialize(data)); request.ContentLength = body.Length;
        try {
            using (Stream stream = request.GetRequestStream()) stream.Write(body, 0, body.Length);
            using (HttpWebResponse response = (HttpWebResponse)request.GetResponse()) { if (response.StatusCode != HttpStatusCode.OK) throw new Exception("服务器未返回有效认证结果"); using (Stream stream = response.GetResponseStream()) return Parse(ReadLimited(stream)); }
        } catch (WebException ex) {
            string code = "";
            try {
                var response = ex.Response as HttpWebResponse;
                if (response != null && response.StatusCode == HttpStatusCode.NotFound) throw new Exception("AES 验真服务尚未部署，请先完成管理端配置");
                if (ex.Response != null) { try { using (Stream stream = ex.Response.GetResponseStream()) code = Text(Parse(ReadLimited(stream)), "code"); } catch { } }
            } finally { if (ex.Response != null) ((IDisposable)ex.Response).Dispose(); }
            Dictionary<string, string> reasons = new Dictionary<string, string> { { "unregistered_or_unauthorized", "该设备或固件版本未登记，无法确认正版" }, { "device_revoked", "该设备的认证授权已撤销" }, { "response_invalid", "AES 认证未通过：设备应答与登记密钥不匹配" }, { "challenge_unavailable", "挑战已使用或过期，请重新验证" }, { "rate_limited", "验证过于频繁，请稍后重试" }, { "service_unavailable", "AES 验真服务尚未配置完成" }, { "request_denied", "服务器拒绝了本次请求，请检查部署配置" } };
            throw new Exception(reasons.ContainsKey(code) ? reasons[code] : "无法连接验真服务器，请检查网络或稍后重试");
        }
    }
    internal static Dictionary<string, object> Verify(Dictionary<string, object> response, Dictionary<string, object> identity, Dictionary<string, object> challenge) {
        Dictionary<string, object> key; using (Stream stream = Assembly.GetExecutingAssembly().GetManifestResourceStream("receipt-public-key.json")) using (StreamReader reader = new StreamReader(stream)) key = Parse(reader.ReadToEnd());
        byte[] payload = Convert.FromBase64String(Text(response, "payload")), signature = Convert.FromBase64String(Text(response, "signature"));
        if (payload.Length > 8192 || signature.Length > 1024) throw new Exception("回执长度无效");
        using (RSACryptoServiceProvider rsa = new RSACryptoServiceProvider(new CspParameters(24))) {
            rsa.PersistKeyInCsp = false;
            rsa.ImportParameters(new RSAParameters { Modulus = Convert.FromBase64String(Text(key, "modulus")), Exponent = Convert.FromBase64String(Text(key, "exponent")) });
            if (rsa.KeySize < 2048 || !rsa.VerifyData(payload, "SHA256", signature)) throw new Exception("服务器回执签名无效，当前无法验证");
        }
        Dictionary<string, object> receipt = Parse(new UTF8Encoding(false, true).GetString(payload));
        foreach (string name in new[] { "dna", "role", "release" }) if (Text(receipt, name) != Text(identity, name)) throw new Exception("回执与当前板卡不匹配");
        if (Text(receipt, "purpose") != "alvonix-aes-authenticity" || Number(receipt, "protocol") != 2 || Text(receipt, "challenge") != Text(challenge, "id") || Text(receipt, "binding") != Text(challenge, "binding")) throw new Exception("回执与本次 AES 挑战不匹配");
        if (!IsHex(Text(receipt, "receipt_id"), 32)) throw new Exception("回执编号无效");
        long now = Now, iat = Number(receipt, "iat"), exp = Number(receipt, "exp"); if (iat > now + 120 || iat < now - 120 || exp <= now || exp - iat != 600) throw new Exception("回执时间无效，请校准电脑时间并重新验证");
        string mode = Text(receipt, "mode"), status = Text(receipt, "status"); if (mode != Text(challenge, "mode")) throw new Exception("回执模式与本次挑战不匹配");
        if ((mode == "production" && status == "verified") || (mode == "staging" && status == "staging_valid")) return receipt;
        throw new Exception("回执状态无效");
    }

    [STAThread]
    static int Main(string[] args) {
        if (args.Length > 0 && (args[0] == "--inspect" || args[0] == "--respond")) {
            Console.SetOut(new StreamWriter(Console.OpenStandardOutput(), new UTF8Encoding(false)) { AutoFlush = true });
            try {
                using (AuthDevice device = new AuthDevice()) {
                    Console.WriteLine(Json.Serialize(args[0] == "--inspect" ? device.Identity() : device.Respond(Parse(Encoding.UTF8.GetString(Convert.FromBase64String(args[1]))))));
                }
                return 0;
            } catch (Exception ex) {
                Console.WriteLine(Json.Serialize(new Dictionary<string, object> { { "error", ex.Message } }));
                return 2;
            }
        }
        LoadConfiguration();
        Application.EnableVisualStyles();
        Application.SetCompatibleTextRenderingDefault(false);
        Application.Run(new AuthForm(args.Length == 2 && args[0] == "--preview" ? args[1] : null));
        return 0;
    }
    internal static string BaseUrl = "https://auth.vendor.example";
}

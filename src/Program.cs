/*
 * Runs as either a Windows Forms client or, when started with a child-mode argument, a helper
 * process that reads the board and prints one JSON object. The client launches its own executable
 * as that helper through Child and checks the identity or challenge answer it returns. It
 * exchanges JSON with the configured server through Api and accepts a result only after Verify
 * checks its RSA signature and every field against the current identity and challenge. BaseUrl and
 * ConfigurationError are shared state that LoadConfiguration must set before Api is called.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using System.Windows.Forms;

static class Program {
    internal static string ConfigurationError;
    /// <summary>
    /// Each access builds a new serializer; the 16384-character limit also bounds every input
    /// passed to Parse.
    /// </summary>
    internal static JavaScriptSerializer Json { get { return new JavaScriptSerializer { MaxJsonLength = 16384, RecursionLimit = 12 }; } }
    /// <summary>
    /// A JSON literal null deserializes to null and is rejected here, so callers always receive a
    /// dictionary.
    /// </summary>
    internal static Dictionary<string, object> Parse(string value) { var data = Json.Deserialize<Dictionary<string, object>>(value); if (data == null) throw new Exception("响应格式无效"); return data; }
    /// <summary>
    /// Only string values pass; numbers, objects or a missing key throw with the field name.
    /// </summary>
    internal static string Text(Dictionary<string, object> obj, string name) { object value; if (!obj.TryGetValue(name, out value) || !(value is string)) throw new Exception("响应缺少字段：" + name); return (string)value; }
    /// <summary>
    /// JavaScriptSerializer yields int or long for whole numbers that fit; decimals and other types
    /// are rejected.
    /// </summary>
    internal static long Number(Dictionary<string, object> obj, string name) { object value; if (!obj.TryGetValue(name, out value) || !(value is int || value is long)) throw new Exception("数字字段无效：" + name); return Convert.ToInt64(value); }
    /// <summary>
    /// The anchors make the whole string match, so a length of 24 means exactly 24 hex characters
    /// (12 bytes).
    /// </summary>
    internal static bool IsHex(string value, int length) { return value != null && Regex.IsMatch(value, @"\A[0-9a-fA-F]{" + length + @"}\z"); }
    internal static string Hex(byte[] value) { return BitConverter.ToString(value).Replace("-", "").ToLowerInvariant(); }
    /// <summary>
    /// Each pair of characters becomes one byte, e.g. "0aff" gives {10, 255}; odd lengths or
    /// non-hex characters throw.
    /// </summary>
    internal static byte[] Bytes(string value) { if (value == null || value.Length % 2 != 0 || !IsHex(value, value.Length)) throw new Exception("十六进制格式无效"); byte[] bytes = new byte[value.Length / 2]; for (int i = 0; i < bytes.Length; i++) bytes[i] = Convert.ToByte(value.Substring(i * 2, 2), 16); return bytes; }
    internal static string Random() { byte[] value = new byte[32]; using (RandomNumberGenerator rng = RandomNumberGenerator.Create()) rng.GetBytes(value); return Hex(value); }
    /// <summary>
    /// Returns the lowercase hex SHA-256 of the decoded session bytes, always 64 characters.
    /// </summary>
    internal static string Binding(string session) { using (SHA256 sha = SHA256.Create()) return Hex(sha.ComputeHash(Bytes(session))); }
    /// <summary>
    /// Whole seconds since the Unix epoch in UTC, truncated.
    /// </summary>
    internal static long Now { get { return (long)(DateTime.UtcNow - new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc)).TotalSeconds; } }

    internal static void LoadConfiguration() {
        try {
            // A missing file keeps the default BaseUrl, and no error is recorded.
            string path = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "service.json");
            if (!File.Exists(path)) return;
            if (new FileInfo(path).Length > 4096) throw new Exception("配置文件过大");
            string server = Text(Parse(File.ReadAllText(path, Encoding.UTF8)), "server"); Uri uri;
            // Only a bare https origin is accepted: no user info, query, fragment or path beyond
            // "/".
            if (!Uri.TryCreate(server, UriKind.Absolute, out uri) || uri.Scheme != "https" || !string.IsNullOrEmpty(uri.UserInfo) || !string.IsNullOrEmpty(uri.Query) || !string.IsNullOrEmpty(uri.Fragment) || uri.AbsolutePath != "/") throw new Exception("官方服务配置无效，请联系官方核实");
            // Keeps scheme, host and any non-default port with no trailing slash, so Api can
            // append its path directly.
            BaseUrl = uri.GetLeftPart(UriPartial.Authority);
        } catch (Exception ex) { ConfigurationError = "服务器配置错误：" + ex.Message; }
    }
    internal static Dictionary<string, object> Child(Dictionary<string, object> input = null) {
        // With no input the helper runs --inspect; otherwise the challenge travels as Base64 of
        // its JSON, so it stays one argument.
        string mode = input == null ? "--inspect" : "--respond " + Convert.ToBase64String(Encoding.UTF8.GetBytes(Json.Serialize(input)));
        ProcessStartInfo info = new ProcessStartInfo(Assembly.GetExecutingAssembly().Location, mode) { UseShellExecute = false, CreateNoWindow = true, RedirectStandardOutput = true, RedirectStandardError = true, StandardOutputEncoding = Encoding.UTF8, StandardErrorEncoding = Encoding.UTF8 };
        using (Process process = Process.Start(info)) {
            // Both pipes are drained asynchronously before waiting, so a full output buffer cannot
            // stall the helper until the timeout.
            Task<string> outputTask = process.StandardOutput.ReadToEndAsync(), errorTask = process.StandardError.ReadToEndAsync();
            if (!process.WaitForExit(10000)) { try { process.Kill(); } catch { } throw new Exception("板卡读取超时，请检查连接或驱动。当前无法验证。"); }
            if (!outputTask.Wait(1000) || !errorTask.Wait(1000)) throw new Exception("板卡进程输出超时");
            string output = outputTask.Result;
            if (output.Length > 16384 || string.IsNullOrWhiteSpace(output)) throw new Exception("无法读取板卡，请检查驱动及连接"); var result = Parse(output);
            // The error key is checked before the exit code, so a helper that exits with 2 and
            // prints {"error":"x"} surfaces "x" instead of the generic exit message.
            if (result.ContainsKey("error")) throw new Exception(Text(result, "error"));
            if (process.ExitCode != 0) throw new Exception("板卡读取进程异常退出");
            return result;
        }
    }
    internal static void ValidateIdentity(Dictionary<string, object> identity) {
        if (!IsHex(Text(identity, "dna"), 24) || Text(identity, "role") != "RX" || !IsHex(Text(identity, "release"), 64)) throw new Exception("板卡身份格式无效，当前客户端仅支持 RX");
    }
    /// <summary>
    /// Every failure, including a timeout or a malformed reply, is rethrown as DeviceReadException
    /// so callers can tell board problems from server ones.
    /// </summary>
    internal static Dictionary<string, object> ReadDevice(Dictionary<string, object> challenge = null) {
        try {
            Dictionary<string, object> identity = Child(challenge); ValidateIdentity(identity);
            // A challenge answer must name the same dna, role and release as the challenge and
            // carry a 32-hex-character response.
            if (challenge != null) { foreach (string name in new[] { "dna", "role", "release" }) if (Text(identity, name) != Text(challenge, name)) throw new Exception("应答设备与本次查验的设备不一致"); if (!IsHex(Text(identity, "response"), 32)) throw new Exception("板卡应答格式无效"); }
            return identity;
        } catch (Exception ex) { throw new DeviceReadException(ex); }
    }
    internal static void ValidateChallenge(Dictionary<string, object> challenge, string binding) {
        string mode = Text(challenge, "mode");
        // The binding must equal the caller's value, which ties the challenge to this session.
        if (Number(challenge, "protocol") != 2 || !IsHex(Text(challenge, "id"), 32) || !IsHex(Text(challenge, "nonce"), 64) || Text(challenge, "binding") != binding || (mode != "staging" && mode != "production")) throw new Exception("服务器挑战与当前 AES 会话不符");
        // Expiry must lie strictly in the future and at most 180 seconds ahead: with Now = 1000,
        // 1180 passes while 1000 and 1181 fail.
        long expires = Number(challenge, "expires"); if (expires <= Now || expires > Now + 180) throw new Exception("挑战已过期或电脑时间不正确，请重新验证");
    }
    /// <summary>
    /// The size is checked before each write, so exactly 16384 bytes pass and 16385 throw; the
    /// strict decoder throws on invalid UTF-8.
    /// </summary>
    internal static string ReadLimited(Stream stream) { using (MemoryStream ms = new MemoryStream()) { byte[] buffer = new byte[1024]; int count; while ((count = stream.Read(buffer, 0, buffer.Length)) > 0) { if (ms.Length + count > 16384) throw new Exception("服务器响应过大"); ms.Write(buffer, 0, count); } return new UTF8Encoding(false, true).GetString(ms.ToArray()); } }
    internal static Dictionary<string, object> Api(string path, Dictionary<string, object> data) {
        if (ConfigurationError != null) throw new Exception(ConfigurationError);
        // Only the two known endpoints can be reached, so a caller cannot steer requests elsewhere
        // on the server.
        if (path != "challenge" && path != "verify") throw new Exception("请求路径无效");
        // This sets the protocol for the whole process, not just this request.
        ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;
        HttpWebRequest request = (HttpWebRequest)WebRequest.Create(BaseUrl + "/api/aes-auth/" + path);
        // Redirects are not followed, so a response can only come from the configured origin.
        request.Method = "POST"; request.AllowAutoRedirect = false; request.Timeout = 10000; request.ReadWriteTimeout = 10000; request.ContentType = "application/json"; request.Accept = "application/json";
        byte[] body = Encoding.UTF8.GetBytes(Json.Serialize(data)); request.ContentLength = body.Length;
        try {
            using (Stream stream = request.GetRequestStream()) stream.Write(body, 0, body.Length);
            // Any status other than 200 that GetResponse returns without throwing is rejected.
            using (HttpWebResponse response = (HttpWebResponse)request.GetResponse()) { if (response.StatusCode != HttpStatusCode.OK) throw new Exception("服务器未返回有效认证结果"); using (Stream stream = response.GetResponseStream()) return Parse(ReadLimited(stream)); }
        } catch (WebException ex) {
            string code = "";
            try {
                var response = ex.Response as HttpWebResponse;
                // The 404 check comes first, and the finally block still disposes the response
                // when it throws.
                if (response != null && response.StatusCode == HttpStatusCode.NotFound) throw new Exception("AES 验真服务尚未部署，请先完成管理端配置");
                // Failure to read a code is ignored, leaving code empty so the generic network
                // message is used.
                if (ex.Response != null) { try { using (Stream stream = ex.Response.GetResponseStream()) code = Text(Parse(ReadLimited(stream)), "code"); } catch { } }
            } finally { if (ex.Response != null) ex.Response.Dispose(); }
            Dictionary<string, string> reasons = new Dictionary<string, string> { { "unregistered_or_unauthorized", "该设备或固件版本未登记，无法确认正版" }, { "device_revoked", "该设备的认证授权已撤销" }, { "response_invalid", "AES 认证未通过：设备应答与登记密钥不匹配" }, { "challenge_unavailable", "挑战已使用或过期，请重新验证" }, { "rate_limited", "验证过于频繁，请稍后重试" }, { "service_unavailable", "AES 验真服务尚未配置完成" }, { "request_denied", "服务器拒绝了本次请求，请检查部署配置" } };
            throw new Exception(reasons.ContainsKey(code) ? reasons[code] : "无法连接验真服务器，请检查网络或稍后重试");
        }
    }
    internal static Dictionary<string, object> Verify(Dictionary<string, object> response, Dictionary<string, object> identity, Dictionary<string, object> challenge) {
        // The public key is an embedded JSON resource holding Base64 modulus and exponent fields.
        Dictionary<string, object> key; using (Stream stream = Assembly.GetExecutingAssembly().GetManifestResourceStream("receipt-public-key.json")) using (StreamReader reader = new StreamReader(stream)) key = Parse(reader.ReadToEnd());
        byte[] payload = Convert.FromBase64String(Text(response, "payload")), signature = Convert.FromBase64String(Text(response, "signature"));
        if (payload.Length > 8192 || signature.Length > 1024) throw new Exception("回执长度无效");
        using (RSACryptoServiceProvider rsa = new RSACryptoServiceProvider(new CspParameters(24))) {
            rsa.PersistKeyInCsp = false;
            rsa.ImportParameters(new RSAParameters { Modulus = Convert.FromBase64String(Text(key, "modulus")), Exponent = Convert.FromBase64String(Text(key, "exponent")) });
            // The signature is checked before the payload is parsed, and keys under 2048 bits are
            // refused outright.
            if (rsa.KeySize < 2048 || !rsa.VerifyData(payload, "SHA256", signature)) throw new Exception("服务器回执签名无效，当前无法验证");
        }
        Dictionary<string, object> receipt = Parse(new UTF8Encoding(false, true).GetString(payload));
        foreach (string name in new[] { "dna", "role", "release" }) if (Text(receipt, name) != Text(identity, name)) throw new Exception("回执与当前板卡不匹配");
        // Binding and challenge id tie the receipt to this exact challenge, so a receipt from an
        // earlier run fails.
        if (Text(receipt, "purpose") != "alvonix-aes-authenticity" || Number(receipt, "protocol") != 2 || Text(receipt, "challenge") != Text(challenge, "id") || Text(receipt, "binding") != Text(challenge, "binding")) throw new Exception("回执与本次 AES 挑战不匹配");
        if (!IsHex(Text(receipt, "receipt_id"), 32)) throw new Exception("回执编号无效");
        // Issue time must be within 120 seconds of now, and lifetime exactly 600 seconds: with now
        // = 1000, iat 1100 and exp 1700 pass; iat 1121 fails.
        long now = Now, iat = Number(receipt, "iat"), exp = Number(receipt, "exp"); if (iat > now + 120 || iat < now - 120 || exp <= now || exp - iat != 600) throw new Exception("回执时间无效，请校准电脑时间并重新验证");
        string mode = Text(receipt, "mode"), status = Text(receipt, "status"); if (mode != Text(challenge, "mode")) throw new Exception("回执模式与本次挑战不匹配");
        // Each mode has its own success status, so a staging receipt can never count as
        // production.
        if ((mode == "production" && status == "verified") || (mode == "staging" && status == "staging_valid")) return receipt;
        throw new Exception("回执状态无效");
    }

    [STAThread]
    static int Main(string[] args) {
        if (args.Length > 0 && (args[0] == "--inspect" || args[0] == "--respond")) {
            // UTF-8 without a BOM and AutoFlush give the parent clean JSON that Parse can read.
            Console.SetOut(new StreamWriter(Console.OpenStandardOutput(), new UTF8Encoding(false)) { AutoFlush = true });
            try {
                using (AuthDevice device = new AuthDevice()) {
                    // A missing or malformed --respond argument throws here and is reported as an
                    // error object.
                    Console.WriteLine(Json.Serialize(args[0] == "--inspect" ? device.Identity() : device.Respond(Parse(Encoding.UTF8.GetString(Convert.FromBase64String(args[1]))))));
                }
                return 0;
            } catch (Exception ex) {
                Console.WriteLine(Json.Serialize(new Dictionary<string, object> { { "error", ex.Message } }));
                // Exit code 2 marks failure, but the parent reads the error text from the JSON
                // first.
                return 2;
            }
        }
        LoadConfiguration();
        Application.EnableVisualStyles();
        Application.SetCompatibleTextRenderingDefault(false);
        // Only the exact form "--preview value" passes a value to the form; any other arguments
        // pass null.
        Application.Run(new AuthForm(args.Length == 2 && args[0] == "--preview" ? args[1] : null));
        return 0;
    }
    /// <summary>
    /// Default server, replaced by LoadConfiguration when service.json is valid.
    /// </summary>
    internal static string BaseUrl = "https://auth.vendor.example";
}

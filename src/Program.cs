/*
 * A Windows Forms installer. It asks a server to email a six-digit code for one of two install
 * types, then sends the address and code back and downloads a zip. The zip's size and SHA-256, and
 * each entry's name, size and hash, are checked against Payload or CpuPayload before the
 * installers inside run in order. The checkbox picks the type, and codeProduct records which type
 * the last code was requested for. Network and install work runs on a pool thread through
 * Task.Run, while Busy locks the controls and reports progress on the UI thread. Failures surface
 * as IOException messages meant for the user.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using System.Windows.Forms;

/// <summary>
/// Holds all UI state; the static helpers below take everything as arguments so they can run off
/// the UI thread.
/// </summary>
internal sealed class WindowsSetup : Form
{
    private const string Version = "261105.2010";
    private const string Product = "sound-buildup-win-x64";
    private const string CpuProduct = "sound-buildup-win-cpu-x64";
    /// <summary>
    /// When the environment variable is set it replaces the default; request paths are appended by
    /// plain concatenation, so the base must end in a slash.
    /// </summary>
    private static readonly string BaseUrl = Environment.GetEnvironmentVariable("SOUND_BUILDUP_BASE_URL") ?? "https://sound-buildup.example/api/members/sound-buildup/";
    /// <summary>
    /// Set only after a send-code request succeeds, and cleared on a new request or a checkbox
    /// change; null means no code is usable.
    /// </summary>
    private string codeProduct;
    readonly TextBox email = new TextBox();
    readonly TextBox code = new TextBox();
    readonly Label status = new Label();
    readonly Button send = new Button();
    readonly Button install = new Button();
    readonly CheckBox installCuda = new CheckBox { Checked = true };

    /// <summary>
    /// Windows Forms needs a single-threaded apartment on its UI thread.
    /// </summary>
    [STAThread]
    static void Main()
    {
        Application.EnableVisualStyles();
        Application.SetCompatibleTextRenderingDefault(false);
        Application.Run(new WindowsSetup());
    }

    WindowsSetup()
    {
        Text = "Zenmevex AI Sound Build-up 설치";
        ClientSize = new System.Drawing.Size(540, 270);
        StartPosition = FormStartPosition.CenterScreen;
        FormBorderStyle = FormBorderStyle.FixedDialog;
        MaximizeBox = false;
        var title = new Label { Text = "AI Sound Build-up " + Version, Font = new System.Drawing.Font(Font.FontFamily, 16, System.Drawing.FontStyle.Bold) };
        title.SetBounds(20, 18, 500, 32);
        var emailLabel = new Label { Text = "가입 이메일" };
        emailLabel.SetBounds(20, 64, 110, 25);
        email.SetBounds(132, 62, 388, 26);
        var codeLabel = new Label { Text = "인증번호" };
        codeLabel.SetBounds(20, 99, 110, 25);
        code.SetBounds(132, 97, 160, 26);
        code.UseSystemPasswordChar = true;
        code.MaxLength = 6;
        send.Text = "인증번호 받기";
        send.SetBounds(310, 95, 210, 31);
        // The awaited handler resumes on the UI thread after each await, so SendCode and Install
        // can touch controls directly.
        send.Click += async (sender, args) => await SendCode();
        installCuda.Text = "NVIDIA CUDA 구성 요소 설치 (GPU 복원용)";
        // Codes are requested per product name, so switching the install type throws away the
        // current code.
        installCuda.CheckedChanged += (sender, args) => { code.Clear(); codeProduct = null; status.Text = "선택한 설치 유형의 인증번호를 받아주세요."; };
        installCuda.SetBounds(132, 135, 388, 26);
        install.Text = "인증하고 설치";
        install.SetBounds(132, 170, 388, 34);
        install.Click += async (sender, args) => await Install();
        status.Text = "가입 이메일로 설치 인증번호를 받으세요.";
        status.SetBounds(20, 216, 500, 44);
        Controls.AddRange(new Control[] { title, emailLabel, email, codeLabel, code, send, installCuda, install, status });
    }

    void Busy(bool busy, string message)
    {
        // All inputs toggle together, so no second request can start while one is running.
        email.Enabled = code.Enabled = send.Enabled = install.Enabled = installCuda.Enabled = !busy;
        status.Text = message;
    }

    async Task SendCode()
    {
        string address = email.Text.Trim();
        // Only the presence of an at sign is checked; the server decides whether the address is
        // registered.
        if (!address.Contains("@")) { Busy(false, "가입 이메일을 입력해주세요."); return; }
        var product = installCuda.Checked ? Product : CpuProduct;
        // Cleared before the request, so a failed request leaves no earlier code accepted.
        codeProduct = null;
        code.Clear();
        Busy(true, "인증번호를 요청하는 중입니다.");
        // IOException messages from Request are already written for the user and shown as-is; any
        // other failure gets a generic text. A null destination makes Request stop after the 200
        // check without reading a body.
        try
        {
            await Task.Run(() => Request("send-code", new { email = address, product = product, version = Version }, null));
            codeProduct = product;
            Busy(false, "메일에 도착한 6자리 인증번호를 입력해주세요.");
        }
        catch (IOException exception) { Busy(false, exception.Message); }
        catch (Exception) { Busy(false, "인증 서버에 연결하지 못했습니다."); }
    }

    async Task Install()
    {
        string address = email.Text.Trim();
        string number = code.Text;
        // Rejects 32-bit Windows and anything but exactly six ASCII digits; for example 12345 or
        // 12a456 stop here.
        if (!Environment.Is64BitOperatingSystem || !Regex.IsMatch(number, "^[0-9]{6}$")) { Busy(false, "Windows x64에서 6자리 인증번호를 입력해주세요."); return; }
        bool withCuda = installCuda.Checked;
        // Example: a code sent with the box checked sets codeProduct to Product; unchecking clears
        // it, so this fails until a CPU code is requested.
        if (codeProduct != (withCuda ? Product : CpuProduct)) { Busy(false, "선택한 설치 유형의 인증번호를 먼저 받아주세요."); return; }
        // The code is cleared before use, so any retry needs it typed again.
        code.Clear();
        Busy(true, withCuda ? "GPU 설치 파일을 다운로드하는 중입니다." : "CPU 전용 설치 파일을 다운로드하는 중입니다.");
        try
        {
            await Task.Run(() => DownloadAndInstall(address, number, withCuda));
            Busy(false, "설치를 완료했습니다. 시작 메뉴에서 앱을 열 수 있습니다.");
        }
        catch (IOException exception) { Busy(false, exception.Message); }
        catch (Exception) { Busy(false, "설치에 실패했습니다. 설치 창의 결과를 확인해주세요."); }
    }

    static void DownloadAndInstall(string address, string number, bool withCuda)
    {
        // A new GUID folder per run keeps the CreateNew opens below from meeting leftovers of an
        // earlier run.
        string folder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "Zenmevex", "SoundBuildupInstaller", Guid.NewGuid().ToString("N"));
        // All five values come from the same table, so the parallel arrays stay aligned by index.
        long expectedBytes = withCuda ? Payload.Bytes : CpuPayload.Bytes;
        string expectedHash = withCuda ? Payload.Sha256 : CpuPayload.Sha256;
        var installerFiles = withCuda ? Payload.Files : CpuPayload.Files;
        var fileBytes = withCuda ? Payload.FileBytes : CpuPayload.FileBytes;
        var fileHashes = withCuda ? Payload.FileHashes : CpuPayload.FileHashes;
        Directory.CreateDirectory(folder);
        // The finally deletes the whole temporary folder, archive included, after success or
        // failure; delete errors are swallowed so they cannot replace the real outcome.
        try
        {
            string archive = Path.Combine(folder, "payload.zip");
            // Request writes the body straight to archive and fails if the declared or received
            // length differs from expectedBytes.
            Request("install/" + (withCuda ? Product : CpuProduct), new { email = address, code = number, version = Version }, archive, expectedBytes);
            using (var input = new FileStream(archive, FileMode.Open, FileAccess.Read, FileShare.Read))
            {
                // The length is rechecked and the whole archive hashed before any entry is read;
                // Position is reset because hashing leaves the stream at its end.
                if (input.Length != expectedBytes || Digest(input) != expectedHash) throw new IOException("다운로드 파일 확인에 실패했습니다.");
                input.Position = 0;
                using (var payload = new ZipArchive(input, ZipArchiveMode.Read))
                {
                    // The exact entry count, together with finding every listed name, means the
                    // zip holds the listed files and nothing else.
                    if (payload.Entries.Count != installerFiles.Length) throw new IOException("설치 파일 구성이 올바르지 않습니다.");
                    for (int index = 0; index < installerFiles.Length; index++)
                    {
                        var entry = payload.GetEntry(installerFiles[index]);
                        // When a zip is made on Unix, the upper 16 bits of ExternalAttributes hold
                        // the file mode, and 0xA000 in its type bits marks a symbolic link.
                        // Example: mode 0xA1FF masks to 0xA000 and is rejected; 0x81A4 masks to
                        // 0x8000 and passes.
                        if (entry == null || entry.Length != fileBytes[index] || ((entry.ExternalAttributes >> 16) & 0xF000) == 0xA000) throw new IOException("설치 파일 구성이 올바르지 않습니다.");
                        string destination = Path.Combine(folder, installerFiles[index]);
                        using (var source = entry.Open())
                        using (var output = new FileStream(destination, FileMode.CreateNew, FileAccess.ReadWrite, FileShare.None))
                        {
                            source.CopyTo(output);
                            // Rewinds the newly written file so Digest hashes it from the start;
                            // the stream is opened ReadWrite for this.
                            output.Position = 0;
                            if (Digest(output) != fileHashes[index]) throw new IOException("설치 파일 해시가 일치하지 않습니다.");
                        }
                    }
                }
            }
            // Installers start only after every file has passed its checks. They run in table
            // order, each after the previous one has exited.
            for (int index = 0; index < installerFiles.Length; index++)
            {
                string fileName = installerFiles[index];
                // On the CPU path the base app must already be installed before the update
                // installer runs.
                if (!withCuda && fileName.EndsWith("-Update.exe", StringComparison.Ordinal)) PrepareCpuOnlyUpdate();
                string installer = Path.Combine(folder, fileName);
                // Shell execution lets Windows show an elevation prompt if the installer asks;
                // every installer gets /NORESTART.
                using (var process = Process.Start(new ProcessStartInfo(installer, "/NORESTART") { UseShellExecute = true }))
                {
                    process.WaitForExit();
                    // A nonzero exit code stops the loop, so later installers never run.
                    if (process.ExitCode != 0) throw new IOException("설치 단계가 완료되지 않았습니다. 설치 창의 결과를 확인해주세요.");
                }
            }
        }
        finally { try { Directory.Delete(folder, true); } catch (IOException) { } catch (UnauthorizedAccessException) { } }
    }

    static void PrepareCpuOnlyUpdate()
    {
        // Looks in the per-user default install location; both the app executable and its bundled
        // python.exe must exist there.
        string root = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Programs", "Zenmevex Suno Sound Build-up");
        if (!File.Exists(Path.Combine(root, "ZenmevexAISoundBuildup.exe")) || !File.Exists(Path.Combine(root, "runtime", "python.exe")))
            throw new IOException("기본 앱을 기본 설치 위치에 설치해주세요.");
        // Creates the folder if it is absent; an existing folder and its contents are left alone.
        Directory.CreateDirectory(Path.Combine(root, "accelerators"));
    }

    static string Digest(Stream source)
    {
        // Returns 64 lowercase hex characters to match the tables; for example, bytes AB 01 become
        // AB-01 and then ab01.
        using (var digest = SHA256.Create()) return BitConverter.ToString(digest.ComputeHash(source)).Replace("-", "").ToLowerInvariant();
    }

    static void Request(string path, object payload, string destination, long expectedBytes = 0)
    {
        // Sets the process-wide protocol to TLS 1.2 on every call.
        ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;
        var serializer = new JavaScriptSerializer();
        HttpWebRequest request = (HttpWebRequest)WebRequest.Create(BaseUrl + path);
        request.Method = "POST";
        request.ContentType = "application/json";
        request.Headers["Origin"] = "https://sound-buildup.example";
        // Redirects are not followed, so only a 200 from this exact URL passes the status check.
        request.AllowAutoRedirect = false;
        // Timeout limits the wait for the response; ReadWriteTimeout limits each read or write on
        // the streams.
        request.Timeout = 30000;
        request.ReadWriteTimeout = 90000;
        byte[] body = Encoding.UTF8.GetBytes(serializer.Serialize(payload));
        request.ContentLength = body.Length;
        try
        {
            using (var input = request.GetRequestStream()) input.Write(body, 0, body.Length);
            using (HttpWebResponse response = (HttpWebResponse)request.GetResponse())
            {
                if (response.StatusCode != HttpStatusCode.OK) throw new IOException("설치 서버 응답을 확인할 수 없습니다.");
                if (destination == null) return;
                // The declared Content-Length must equal the expected size before anything is
                // written; a response with no length reports -1 and fails here.
                if (response.ContentLength != expectedBytes) throw new IOException("설치 파일 크기가 일치하지 않습니다.");
                using (var source = response.GetResponseStream())
                using (var output = new FileStream(destination, FileMode.CreateNew, FileAccess.Write, FileShare.None))
                {
                    // Bytes are counted before each write, so an over-long body stops before the
                    // excess is written; the check after the loop catches a short body.
                    byte[] buffer = new byte[1048576];
                    long copied = 0;
                    int count;
                    while ((count = source.Read(buffer, 0, buffer.Length)) > 0)
                    {
                        copied += count;
                        if (copied > expectedBytes) throw new IOException("설치 파일 크기를 초과했습니다.");
                        output.Write(buffer, 0, count);
                    }
                    if (copied != expectedBytes) throw new IOException("다운로드가 끝나지 않았습니다.");
                }
            }
        }
        catch (WebException exception)
        {
            // Error statuses arrive as WebException. Up to 4096 bytes of the error body are read
            // and searched for quoted keys in the order below, and the first match picks the
            // message.
            string detail = "";
            if (exception.Response != null)
                using (WebResponse response = exception.Response)
                using (Stream source = response.GetResponseStream())
                {
                    byte[] buffer = new byte[4096];
                    int count = source.Read(buffer, 0, buffer.Length);
                    detail = Encoding.UTF8.GetString(buffer, 0, count);
                }
            if (detail.Contains("\"registration_required\"")) throw new IOException("홈페이지에서 먼저 회원가입을 해주세요.");
            if (detail.Contains("\"code\"")) throw new IOException("인증번호가 틀렸거나 만료되었습니다. 새 인증번호를 받아주세요.");
            if (detail.Contains("\"rate\"")) throw new IOException("요청이 많습니다. 잠시 후 다시 시도해주세요.");
            if (detail.Contains("\"version_changed\"")) throw new IOException("홈페이지에서 최신 설치 프로그램을 받아주세요.");
            // Anything else, including a failure with no response at all, gets a generic
            // connection message.
            throw new IOException("설치 서버에 연결하지 못했습니다. 잠시 후 다시 시도해주세요.");
        }
    }
}

/// <summary>
/// The GPU install type. Files, FileHashes and FileBytes are parallel by index, one entry per
/// installer; Bytes and Sha256 describe the zip itself.
/// </summary>
internal static class Payload
{
    public const long Bytes = 2781086000;
    public const string Sha256 = "b544beda75926b76bd9374ee68c98fac9c206c3a845f4e2b0316a31a95baf7a5";
    public static readonly string[] Files = { "Zenmevex-AI-Sound-Buildup-261017.1535-Windows-x64-Standalone.exe", "Zenmevex-AI-Sound-Buildup-261017.1535-Windows-x64-CUDA126-Addon.exe", "Zenmevex-AI-Sound-Buildup-261105.2010-Windows-x64-Update.exe" };
    public static readonly string[] FileHashes = { "f994938a2ca3e12024feab570930b72a15a2557b4263233b11e11c0b2ae14f96", "e378d8db41cff0068b4aa5049de632d539f1693b015658443242d8239b0b82e8", "80c4f5fcdd26bba8cb3ab65f48f45f1fcfc799c854d77ead11d977c20ca8d4cf" };
    public static readonly long[] FileBytes = { 385683140, 2384583748, 10818340 };
}

/// <summary>
/// Same layout as Payload without the middle installer; the shared entries keep identical names,
/// hashes and sizes.
/// </summary>
internal static class CpuPayload
{
    public const long Bytes = 396501910;
    public const string Sha256 = "4aedccee60e78705d07f631d382f401ac7c3356bde629910cdee062608963032";
    public static readonly string[] Files = { "Zenmevex-AI-Sound-Buildup-261017.1535-Windows-x64-Standalone.exe", "Zenmevex-AI-Sound-Buildup-261105.2010-Windows-x64-Update.exe" };
    public static readonly string[] FileHashes = { "f994938a2ca3e12024feab570930b72a15a2557b4263233b11e11c0b2ae14f96", "80c4f5fcdd26bba8cb3ab65f48f45f1fcfc799c854d77ead11d977c20ca8d4cf" };
    public static readonly long[] FileBytes = { 385683140, 10818340 };
}

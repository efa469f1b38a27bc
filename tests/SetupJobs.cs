using System;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using Xunit;

// Starts the members server stand-in, then the setup program through its own Main on a thread of its
// own, and drives that window as a person would.
public sealed class SetupWindow : IDisposable
{
    public const string Member = "member@example.com";
    public readonly Process Server;
    public readonly Form Form;
    readonly Thread program;
    readonly string payloads;

    public SetupWindow()
    {
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        string prefix = "http://127.0.0.1:" + ((IPEndPoint)probe.LocalEndpoint).Port + "/";
        probe.Stop();
        payloads = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"))).FullName;
        // Each zip holds one entry of short text, and the last test expects the window to reject
        // it because of its size.
        foreach (var product in new[] { "sound-buildup-win-x64", "sound-buildup-win-cpu-x64" })
            using (var zip = new ZipArchive(File.Create(Path.Combine(payloads, product + ".zip")), ZipArchiveMode.Create))
            using (var writer = new StreamWriter(zip.CreateEntry("Zenmevex-AI-Sound-Buildup-261017.1535-Windows-x64-Standalone.exe").Open()))
                writer.Write("not the genuine installer");
        string here = AppDomain.CurrentDomain.BaseDirectory;
        Server = Process.Start(new ProcessStartInfo("mono", "\"" + Path.Combine(here, "MembersServer.exe") + "\" " + prefix + " \"" + payloads + "\" " + Member)
            { UseShellExecute = false, RedirectStandardOutput = true });
        Server.StandardOutput.ReadLine();
        Environment.SetEnvironmentVariable("SOUND_BUILDUP_BASE_URL", prefix + "api/members/sound-buildup/");
        // Passing true makes a missing type throw; Main is looked up as a static non-public
        // method.
        var main = Type.GetType("WindowsSetup, SoundBuildupSetup", true).GetMethod("Main", BindingFlags.Static | BindingFlags.NonPublic);
        program = new Thread(() => main.Invoke(null, null));
        // Windows Forms needs a single-threaded apartment for its message loop.
        program.SetApartmentState(ApartmentState.STA);
        program.Start();
        // Polls every 50 ms for up to 30 seconds, because Form.Invoke needs the handle to exist.
        for (var deadline = DateTime.Now.AddSeconds(30); Form == null || !Form.IsHandleCreated; Thread.Sleep(50))
        {
            if (DateTime.Now > deadline) throw new TimeoutException("The setup window did not open.");
            Form = Application.OpenForms.Count > 0 ? Application.OpenForms[0] : null;
        }
    }

    /// <summary>
    /// GetField returns null for an unknown name, so a mistyped field fails here with a
    /// NullReferenceException.
    /// </summary>
    public T Control<T>(string field) where T : Control =>
        (T)Form.GetType().GetField(field, BindingFlags.Instance | BindingFlags.NonPublic).GetValue(Form);

    /// <summary>
    /// Invoke runs the action on the window's thread and blocks until it has finished.
    /// </summary>
    public void On(Action action) => Form.Invoke(action);

    public T Read<T>(Func<T> read) => (T)Form.Invoke(read);

    public string Text(string field) => Read(() => Control<Control>(field).Text);

    // Clicks a button and waits until the window takes input again, then returns the status line.
    public string Click(string button)
    {
        On(() => Control<Button>(button).PerformClick());
        // Busy is judged only by the install button: the loop checks its Enabled state every 50 ms
        // and gives up after 60 seconds.
        for (var deadline = DateTime.Now.AddSeconds(60); !Read(() => Control<Button>("install").Enabled); Thread.Sleep(50))
            if (DateTime.Now > deadline) throw new TimeoutException("The window stayed busy.");
        return Text("status");
    }

    // Asks for a code for the given address and install type; returns the code the stand-in mailed.
    public string RequestCode(bool withCuda)
    {
        On(() => { Control<TextBox>("email").Text = Member; Control<CheckBox>("installCuda").Checked = withCuda; });
        Assert.Equal("메일에 도착한 6자리 인증번호를 입력해주세요.", Click("send"));
        string mail = Server.StandardOutput.ReadLine();
        Assert.Matches("^" + Member + " [0-9]{6}$", mail);
        return mail.Substring(Member.Length + 1);
    }

    public void Dispose()
    {
        // Join waits at most 10 seconds; the server is then killed and the payload folder deleted
        // in any case.
        On(() => Form.Close());
        program.Join(10000);
        Server.Kill();
        Directory.Delete(payloads, true);
    }
}

public sealed class SetupJobs : IClassFixture<SetupWindow>
{
    readonly SetupWindow window;

    public SetupJobs(SetupWindow window) { this.window = window; }

    [Fact]
    public void StartOpensTheSetupWindow()
    {
        Assert.Equal("Zenmevex AI Sound Build-up 설치", window.Read(() => window.Form.Text));
        foreach (var field in new[] { "email", "code", "send", "install", "installCuda", "status" })
            Assert.True(window.Read(() => window.Control<Control>(field).Visible), field);
    }

    [Fact]
    public void RequestCodeChecksTheAddressAndMembership()
    {
        window.On(() => window.Control<TextBox>("email").Text = "member.example.com");
        Assert.Equal("가입 이메일을 입력해주세요.", window.Click("send"));
        window.On(() => window.Control<TextBox>("email").Text = "stranger@example.com");
        Assert.Equal("홈페이지에서 먼저 회원가입을 해주세요.", window.Click("send"));
        // Also reads the mailed line, keeping later reads of standard output in step with the
        // codes.
        window.RequestCode(true);
    }

    [Fact]
    public void SwitchingTheInstallTypeNeedsANewCode()
    {
        string code = window.RequestCode(true);
        window.On(() => window.Control<TextBox>("code").Text = code);
        // Unchecking the CUDA box alone clears the code box.
        window.On(() => window.Control<CheckBox>("installCuda").Checked = false);
        Assert.Equal("", window.Text("code"));
        // Switching back does not bring the old code back either.
        window.On(() => { window.Control<CheckBox>("installCuda").Checked = true; window.Control<TextBox>("code").Text = code; });
        Assert.Equal("선택한 설치 유형의 인증번호를 먼저 받아주세요.", window.Click("install"));
    }

    [Fact]
    public void InstallChecksTheCodeThenRefusesAPayloadOfTheWrongSize()
    {
        string code = window.RequestCode(false);
        string downloads = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Zenmevex", "SoundBuildupInstaller");
        // Counts the download subfolders beforehand, so the test can check that the refused
        // install leaves none behind.
        int leftBefore = Directory.Exists(downloads) ? Directory.GetDirectories(downloads).Length : 0;
        window.On(() => window.Control<TextBox>("code").Text = "12a456");
        Assert.Equal("Windows x64에서 6자리 인증번호를 입력해주세요.", window.Click("install"));
        window.On(() => window.Control<TextBox>("code").Text = ((int.Parse(code) + 1) % 1000000).ToString("D6"));
        Assert.Equal("인증번호가 틀렸거나 만료되었습니다. 새 인증번호를 받아주세요.", window.Click("install"));
        window.On(() => window.Control<TextBox>("code").Text = code);
        Assert.Equal("설치 파일 크기가 일치하지 않습니다.", window.Click("install"));
        Assert.Equal(leftBefore, Directory.GetDirectories(downloads).Length);
    }
}

using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Text;
using System.Threading;
using camera;
using camera.utils;
using Xunit;

/// <summary>The licence stand-in, at the port that http_proxy names; it keeps the lines it printed.</summary>
public class LicenseServer : IDisposable
{
    Process process;
    List<string> lines = new List<string>();

    public LicenseServer()
    {
        // The server listens on the proxy's port, so requests the program sends through the proxy
        // reach it.
        int port = new Uri(Environment.GetEnvironmentVariable("http_proxy")).Port;
        process = start("LicenseServer.exe", port.ToString());
        // A background thread keeps the server's output from blocking it and does not keep the
        // test process alive; lines is locked because logged reads it at the same time.
        new Thread(() => { for (string l; (l = process.StandardOutput.ReadLine()) != null; ) lock (lines) lines.Add(l); }) { IsBackground = true }.Start();
        // The one-second sleep gives the server time to start listening, since nothing checks that
        // it is ready.
        Thread.Sleep(1000);
    }

    public static Process start(string exe, string args)
    {
        ProcessStartInfo info = new ProcessStartInfo("mono", Path.Combine(mainForm.appPath, exe) + " " + args);
        info.UseShellExecute = false;
        info.RedirectStandardInput = info.RedirectStandardOutput = true;
        info.StandardOutputEncoding = Encoding.UTF8;
        return Process.Start(info);
    }

    public bool logged(string text)
    {
        // Polls up to 50 times at 100 ms, about five seconds, before giving up.
        for (int i = 0; i < 50; i++, Thread.Sleep(100))
            lock (lines) if (lines.Exists(l => l.Contains(text))) return true;
        return false;
    }

    public void Dispose() { process.Kill(); }
}

/// <summary>
/// One server is shared by every test in this collection, and those tests do not run in parallel.
/// </summary>
[CollectionDefinition("licence")]
public class LicenceCollection : ICollectionFixture<LicenseServer> { }

[Collection("licence")]
public class RegisterTests
{
    const string phoneNum = "13812345678";
    static readonly string cert = Path.Combine(mainForm.appPath, "cert");
    LicenseServer server;

    /// <summary>
    /// The cert is deleted before each test, so no test sees another's cert.
    /// </summary>
    public RegisterTests(LicenseServer server) { this.server = server; File.Delete(cert); }

    static void writeCert(string phone, string certStr)
    {
        // BinaryWriter prefixes each string with its length, and the cert holds the phone first,
        // then the certificate string.
        using (BinaryWriter writer = new BinaryWriter(File.Create(cert))) { writer.Write(phone); writer.Write(certStr); }
    }

    [Fact]
    public void the_start_asks_for_a_phone_number_and_ends_refused()
    {
        Process camera = LicenseServer.start("camera.exe", "");
        camera.StandardInput.WriteLine(phoneNum);
        string output = camera.StandardOutput.ReadToEnd();
        camera.WaitForExit();
        Assert.Equal(1, camera.ExitCode);
        Assert.Contains("激活失败", output);
        Assert.True(server.logged("/camera/valid?phoneNum=" + phoneNum + "&phoneSIM=" + Network.GetMacByNetworkInterface()));
        Assert.False(File.Exists(cert));
    }

    [Fact]
    public void activeSoft_is_refused_and_writes_no_cert()
    {
        Assert.False(Register.activeSoft(phoneNum));
        Assert.True(server.logged("/camera/valid?phoneNum=" + phoneNum + "&phoneSIM=" + Register.getMAC()));
        Assert.False(File.Exists(cert));
    }

    [Fact]
    public void validSoft_is_false_without_a_cert_and_with_a_cert_that_does_not_match()
    {
        string phone = "";
        Assert.False(Register.validSoft(ref phone));

        writeCert(phoneNum, "00-11-22");
        Assert.False(Register.validSoft(ref phone));
        Assert.Equal(phoneNum, phone);

        // A lone byte 200 has its high bit set, so as a length prefix it promises more bytes than
        // the file holds; validSoft must then give false rather than throw.
        File.WriteAllBytes(cert, new byte[] { 200 });
        Assert.False(Register.validSoft(ref phone));
    }

    [Fact]
    public void unActiveSoft_is_refused_and_forceUnActiveSoft_removes_the_cert()
    {
        writeCert(phoneNum, "00-11-22");
        Assert.False(Register.unActiveSoft(phoneNum));
        Assert.True(server.logged("/camera/unregister?phoneNum=" + phoneNum + "&phoneSIM=" + Register.getMAC()));
        Assert.True(File.Exists(cert));

        Register.forceUnActiveSoft();
        Assert.False(File.Exists(cert));
    }
}

/*
 * Runs the built installer with argument sets it must refuse. Each run must exit with code 2,
 * print the failure line and its reason, and leave the target folder as it was.
 */
using System;
using System.IO;
using Xunit;

namespace NetBarTV.Tests;

public class InstallEngineTests
{
    /// <summary>The refusals that run off Windows; each stops before any file is touched.</summary>
    [Fact]
    public void RefusalsPrintTheReasonAndExitWithCode2()
    {
        var exe = Path.Combine(TestServer.BuildOutput("InstallEngine"), "InstallEngine.exe");
        var target = Path.Combine(Path.GetTempPath(), "netbartv-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(target);
        var payload = Path.Combine(target, "payload.zip");
        // Content that can't match the hash given in the third case, so the payload check refuses
        // it.
        File.WriteAllText(payload, "not the payload that was hashed");
        foreach (var (arguments, reason) in new[]
                 {
                     ("install Server", "参数不足。"), ($"install Kiosk \"{target}\"", "无效端类型。"),
                     ($"install Server \"{target}\" \"{payload}\" 00ff 1.0.0", "安装负载SHA256不符。"),
                     ($"install Server \"{target}\" \"{payload}\"", "安装参数无效。"),
                     ($"rollback Console \"{target}\"", "现有目录不是本安装器管理的目录"),
                     ($"uninstall Agent \"{target}\"", "现有目录不是本安装器管理的目录")
                 })
        {
            var (code, output) = TestServer.Run(exe, arguments);
            Assert.Equal(2, code);
            Assert.Contains("操作失败（未停止任何进程）：", output);
            Assert.Contains(reason, output);
        }
        // Only payload.zip is left, so no refusal created or removed anything.
        Assert.Single(Directory.GetFileSystemEntries(target));
        Directory.Delete(target, true);
    }
}

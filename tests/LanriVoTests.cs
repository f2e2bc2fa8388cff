/*
 * Tests the LanriVo settings, logging and service helpers. Tests that need settings of their own
 * build a throwaway folder and domain through RunWithSettings and pass their observations back as
 * one '|'-joined string. The remaining tests run in the test's own domain against its settings and
 * log file, and one of them writes and then removes a key under the local machine registry hive.
 */
using System;
using System.IO;
using LanriVo;
using Microsoft.Win32;
using Xunit;

public class LanriVoTests
{
    /// <summary>
    /// AppSettings and SysLog read their settings once per process, so a job that needs settings of
    /// its own runs in a new AppDomain whose folder holds LanriVo.dll, this assembly and the given
    /// SStorage.exe.config; the job hands its result back with SetData("result").
    /// </summary>
    private static string RunWithSettings(string settings, CrossAppDomainDelegate job)
    {
        string from = Path.GetDirectoryName(typeof(LanriVoTests).Assembly.Location);
        string dir = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString());
        Directory.CreateDirectory(dir);
        // Only these two assemblies are copied; because ApplicationBase is set to the folder, the
        // new domain resolves them from there.
        foreach (string file in new[] { "LanriVo.dll", "Tests.dll" })
            File.Copy(Path.Combine(from, file), Path.Combine(dir, file));
        // The given settings become the body of the configuration element; "<appSettings />"
        // yields "<configuration><appSettings /></configuration>".
        File.WriteAllText(Path.Combine(dir, "SStorage.exe.config"), "<configuration>" + settings + "</configuration>");
        AppDomain domain = AppDomain.CreateDomain(dir, null, new AppDomainSetup { ApplicationBase = dir });
        try
        {
            domain.DoCallBack(job);
            // The result lives in the new domain's data, so it must be read before that domain is
            // unloaded.
            return (string)domain.GetData("result");
        }
        finally
        {
            // Unloading comes before deleting because the domain loaded the copied assemblies from
            // this folder.
            AppDomain.Unload(domain);
            Directory.Delete(dir, true);
        }
    }

    private static void Result(params object[] values)
    {
        // string.Join calls ToString on each value, so booleans appear as True or False;
        // Result("Backup", true) stores "Backup|True".
        AppDomain.CurrentDomain.SetData("result", string.Join("|", values));
    }

    [Fact]
    public void AppSettingsReadsItsFile()
    {
        string result = RunWithSettings(
            "<appSettings><add key='ApplicationName' value='Backup' /><add key='EnableSound' value='True' />" +
            "<add key='UrlUpgrade' value='http://upgrade' enable='false' /><add key='Language' value='de-DE' /></appSettings>",
            () => Result(AppSettings.ApplicationName, AppSettings.EnableSound, AppSettings.UrlUpgrade == null,
                AppSettings.Debug, AppSettings.Culture.Name, AppSettings.SpecificCulture.Name));
        // Debug is not among these settings yet is expected as True. UrlUpgrade is expected null
        // because its entry carries enable='false', and the neutral culture de goes with the
        // specific de-DE.
        Assert.Equal("Backup|True|True|True|de|de-DE", result);
    }

    [Fact]
    public void SpecificCultureWidensANeutralLanguage()
    {
        string result = RunWithSettings("<appSettings><add key='Language' value='fr' /></appSettings>",
            () => Result(AppSettings.Culture.Name, AppSettings.SpecificCulture.Name));
        Assert.Equal("fr|fr-FR", result);
    }

    [Theory]
    [InlineData("", "http://backup/|http://other/")]
    [InlineData(" enable='False'", "http://main/|http://other/")]
    public void ServerOverrideRedirectsOnlyMappedAddressesWhileOn(string enable, string expected)
    {
        // With no enable attribute the mapped address is expected to become its toServer target.
        // With enable='False' it comes back unchanged, and the unmapped address is unchanged in
        // both cases.
        string result = RunWithSettings(
            "<appSettings /><ForceUseBackupServerOverride" + enable + "><server fromServer='http://main/' toServer='http://backup/' />" +
            "</ForceUseBackupServerOverride>",
            () => Result(AppSettings.GetServerOverride("http://main/"), AppSettings.GetServerOverride("http://other/")));
        Assert.Equal(expected, result);
    }

    [Fact]
    public void LogErrorWritesMessageAndException()
    {
        // This test runs in the test's own domain and writes to that process's log file. The
        // format arguments are applied, so "While {0}" with "saving" is expected as "While saving"
        // after the exception's type name.
        SysLog.LogError(new InvalidOperationException("disk gone"), "While {0}", "saving");
        string log = File.ReadAllText(SysLog.LogFileName);
        Assert.Contains("System.InvalidOperationException : While saving", log);
        Assert.Contains("Message = disk gone", log);
    }

    [Fact]
    public void TraceIsOffWithoutDebug()
    {
        // With Debug false no trace is written. Because this domain is new and nothing else has
        // logged there, the log file is expected not to exist at all.
        string result = RunWithSettings("<appSettings><add key='Debug' value='false' /></appSettings>", () =>
        {
            SysLog.Trace("not written");
            Result(File.Exists(SysLog.LogFileName));
        });
        Assert.Equal("False", result);
    }

    [Fact]
    public void TraceWritesOnlyTheTypesOfTraceConfig()
    {
        string result = RunWithSettings("<appSettings />", () =>
        {
            string dir = AppDomain.CurrentDomain.BaseDirectory;
            // After the log is moved into the domain's own folder with the prefix "moved", the
            // trace config is expected beside it as moved_trace.config. It lists one type per
            // line, and the spaces around "XFile" are expected to be ignored.
            SysLog.SetPathToLogs(dir, "moved");
            File.WriteAllText(Path.Combine(dir, "moved_trace.config"), "  XFile  \nFileWatcher\n");
            SysLog.Trace(SysLog.Type.XFile, "upload traced");
            SysLog.Trace(SysLog.Type.LiveProtect, "protect dropped");
            Result(Path.GetFileName(SysLog.LogFileName).StartsWith("moved_"), File.ReadAllText(SysLog.LogFileName));
        });
        Assert.StartsWith("True|", result);
        Assert.Contains("XFile >> upload traced", result);
        Assert.DoesNotContain("protect dropped", result);
    }

    [Fact]
    public void LogSystemInfoWritesAssembliesAndDllVersions()
    {
        SysLog.LogSystemInfo();
        string log = File.ReadAllText(SysLog.LogFileName);
        Assert.Contains("-------------- Loaded Assemblies", log);
        Assert.Contains(" LanriVo, Version=", log);
        Assert.Contains("LanriVo.dll v.", log);
    }

    [Fact]
    public void CurrentVersionReadsTheRegistry()
    {
        // The key is removed first, with no throw when it is absent, so the empty result does not
        // depend on earlier runs. This test needs write access to the local machine hive.
        Registry.LocalMachine.DeleteSubKeyTree(@"SOFTWARE\VALSAFEN", false);
        Assert.Equal(string.Empty, Services.CurrentVersion);
        Registry.LocalMachine.CreateSubKey(@"SOFTWARE\VALSAFEN").SetValue("Version", "4.2.1");
        try
        {
            Assert.Equal("4.2.1", Services.CurrentVersion);
        }
        finally
        {
            Registry.LocalMachine.DeleteSubKeyTree(@"SOFTWARE\VALSAFEN");
        }
    }

    [Fact]
    public void RandomTimeStaysBetweenItsBounds()
    {
        DateTime left = new DateTime(2026, 1, 1), right = left.AddMinutes(5);
        for (int i = 0; i < 200; i++)
        {
            DateTime time = Services.GetRandomTime(left, right);
            Assert.InRange(time, left, right);
        }
    }

    [Fact]
    public void GdiBugFixRunsThroughTheControlWordStandIn()
    {
        Services.FW11_GDI_BugFix();
        // After FW11_GDI_BugFix has run, the control word is read back with both arguments zero,
        // and bit 0x10 is expected to be set.
        Assert.Equal(0x10u, Services._controlfp(0, 0) & 0x10u);
    }
}

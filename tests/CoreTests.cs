/*
 * Tests the Core helpers of EvroLin from the stubs folder. Stage's static constructor runs once,
 * before the first test, and finds that folder and sets XDG_DATA_HOME. The CoreTests constructor
 * then calls Stage.Enter, so each test starts with stubs as its current folder.
 */
using System;
using System.Collections.Generic;
using System.IO;
using EvroLin;
using Xunit;

namespace EvroLinTests {
 // Every test runs with stubs/ as the current folder, where Core finds the WireGuard stand-in, and with
 // a folder of its own for the per-user files.
 internal static class Stage {
  public static readonly string Stubs;
  static Stage(){
   // Climbs from the folder of the test binaries to the first ancestor folder that holds a stubs
   // subfolder.
   var dir=new DirectoryInfo(AppDomain.CurrentDomain.BaseDirectory); while(!Directory.Exists(Path.Combine(dir.FullName,"stubs"))) dir=dir.Parent;
   Stubs=Path.Combine(dir.FullName,"stubs");
   Environment.SetEnvironmentVariable("XDG_DATA_HOME",Path.Combine(Path.GetTempPath(),"evrolin-tests"));
  }
  public static void Enter(){ Environment.CurrentDirectory=Stubs; }
 }
 public class CoreTests {
  public CoreTests(){ Stage.Enter(); }
  [Fact] public void SelfTestPasses(){ Assert.True(Core.EngineReady); Assert.Equal(0,EvroLin.Tests.SelfTest()); }
  [Fact] public void LoadGivesEmptyForMissingOrForeignFile(){
   // A fresh GUID in the name means no earlier run can have left this file, so Load really meets a
   // missing file.
   Assert.Empty(Core.Load("missing-"+Guid.NewGuid().ToString("N")+".bin"));
   // Eight arbitrary bytes stand for a file that Core did not write, and Load must give an empty
   // result for it rather than throw.
   Directory.CreateDirectory(Core.UserDir); File.WriteAllBytes(Path.Combine(Core.UserDir,"foreign.bin"),new byte[]{1,2,3,4,5,6,7,8});
   Assert.Empty(Core.Load("foreign.bin"));
  }
  [Fact] public void RunThrowsWithErrorOutputAndStopsAtTimeout(){
   // sh writes the text to standard error and exits with 1, so the thrown message must carry what
   // the process wrote there.
   var failed=Assert.Throws<Exception>(()=>Core.Run("sh","-c \"echo bad signature >&2; exit 1\"",null,5000));
   Assert.Contains("bad signature",failed.Message);
   // With a limit of 500 ms, sleep 30 must cause a throw well under 10 seconds, which shows that
   // Run stops at its timeout instead of waiting for the process to end.
   var started=DateTime.UtcNow; Assert.Throws<Exception>(()=>Core.Run("sleep","30",null,500)); Assert.True(DateTime.UtcNow-started<TimeSpan.FromSeconds(10));
  }
  [Fact] public void ConfigurationChecksKeysAndAddress(){
   string key=Convert.ToBase64String(new byte[32]);
   var details=new Dictionary<string,object>{{"private_key",key},{"server_public_key",key},{"address","10.0.0.2/32, fd00::2/128"},{"endpoint","[fd00::1]:51820"}};
   Assert.Contains("Address = 10.0.0.2/32, fd00::2/128\r\n",Core.Configuration(details));
   // The three addresses are refused for these reasons in turn: a prefix longer than 32, no prefix
   // at all, and a line break followed by an extra configuration line.
   foreach(var address in new[]{"10.0.0.2/33","10.0.0.2","10.0.0.2/32\nPostUp = bad"}){ details["address"]=address; Assert.Throws<Exception>(()=>Core.Configuration(details)); }
   details["address"]="10.0.0.2/32";
   // A key of 31 bytes and a full key broken by a newline must both be refused.
   foreach(var bad in new[]{Convert.ToBase64String(new byte[31]),key.Substring(0,20)+"\n"+key.Substring(20)}){ details["server_public_key"]=bad; Assert.Throws<Exception>(()=>Core.Configuration(details)); }
  }
  [Fact] public void PrivateKeyIsMadeOnceForTheAccountInAnyCase(){
   // " Casey", "casey" and "CASEY" differ only by a space and by case, and all three must give one
   // key, while "robin" gets another.
   string key=Core.PrivateKey(" Casey");
   Assert.Equal(key,Core.PrivateKey("casey"));
   Assert.NotEqual(key,Core.PrivateKey("robin"));
   Assert.Equal(Core.PublicKey(key),Core.PublicKey(Core.PrivateKey("CASEY")));
  }
 }
}

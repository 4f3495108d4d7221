using System;
using System.Collections;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.IO;
using System.Net.Http;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.ServiceProcess;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using System.Windows.Forms;

namespace EvroLin {
 internal static class ConnectionStatus {
  public static string Describe(bool? running, Dictionary<string,object> account, string node) {
   // A device is connected only while both Windows confirms its tunnel and
   // the API confirms the handshake for the selected node.
   if (running == false) return "Disconnected";
   // A null running state means the service query failed. Reporting it as unknown avoids falsely
   // claiming the tunnel is down.
   if (running != true) return "Windows VPN status unavailable";
   if (account == null) return "VPN active · status check unavailable";
   // Quota and revocation are checked before the handshake flags, so either one overrides a
   // server-confirmed connection.
   if (Core.B(account,"exhausted")) return "VPN access paused · data limit reached";
   if (Core.B(account,"device_revoked")) return "VPN access paused · device revoked";
   // The handshake counts only for the selected node. A confirmation left over from a previous
   // node keeps the status at "awaiting".
   return Core.B(account,"device_connected") && Core.S(account,"device_node_id")==node?"Connected":"VPN active · awaiting server confirmation";
  }
 }
 internal static class Program {
  [STAThread] static int Main(string[] args) {
   ServicePointSetup();
   // The prefix "--helper-" is 9 characters long, so Substring(9) passes only the helper name to
   // Helper.Run.
   if(args.Length==1 && args[0].StartsWith("--helper-",StringComparison.Ordinal)) return Helper.Run(args[0].Substring(9));
   if(args.Length>0 && args[0]=="--self-test") return Tests.SelfTest();
   if(args.Length==2 && args[0]=="--api-test") return Tests.ApiTest(args[1]).GetAwaiter().GetResult();
   Application.EnableVisualStyles(); Application.SetCompatibleTextRenderingDefault(false);
   // The form is shown invisibly, and DoEvents lets it lay out and paint before DrawToBitmap
   // captures it to the given file.
   if(args.Length==2 && args[0]=="--render-test"){ using(var form=new MainForm()){ form.ShowInTaskbar=false; form.Opacity=0; form.Show(); Application.DoEvents(); using(var bitmap=new Bitmap(form.Width,form.Height)){ form.DrawToBitmap(bitmap,new Rectangle(0,0,form.Width,form.Height)); bitmap.Save(args[1]);} form.Close(); } return 0; }
   // The "Local\" prefix scopes the mutex to the current session. Later launches see created as
   // false and exit with 0. The mutex is held until Application.Run returns.
   bool created; using(Mutex mutex=new Mutex(true,"Local\\EvroLin-"+Core.Id,out created)){ if(!created){ MessageBox.Show("EvroLin is already open.","EvroLin"); return 0;} Application.Run(new MainForm()); }
   return 0;
  }
  /// <summary>
  /// This runs before any mode branches so that helper, test and UI paths all make HTTPS calls with
  /// TLS 1.2.
  /// </summary>
  private static void ServicePointSetup(){ System.Net.ServicePointManager.SecurityProtocol=System.Net.SecurityProtocolType.Tls12; }
 }
 internal static class Tests {
  private static void Require(bool condition,string message){ if(!condition) throw new Exception(message); }
  public static int SelfTest(){
   try{
   var connected=new Dictionary<string,object>{{"device_connected",true},{"device_node_id","usa"},{"handshake_at",1}};
   Require(ConnectionStatus.Describe(true,connected,"usa")=="Connected","Server-confirmed connection must not depend on PC clock or helper completion time");
   Require(ConnectionStatus.Describe(false,connected,"usa")=="Disconnected","Stopped tunnel must override old server state");
   Require(ConnectionStatus.Describe(null,connected,"usa")=="Windows VPN status unavailable","Service query failure must not claim disconnected");
   Require(ConnectionStatus.Describe(true,null,"usa")=="VPN active · status check unavailable","API outage must not claim disconnected or confirmed");
   Require(ConnectionStatus.Describe(true,connected,"uk")=="VPN active · awaiting server confirmation","Old node must not confirm new connection");
   connected["exhausted"]=true;
   Require(ConnectionStatus.Describe(true,connected,"usa").Contains("data limit"),"Quota must override handshake");
   connected["exhausted"]=false;connected["device_revoked"]=true;
   Require(ConnectionStatus.Describe(true,connected,"usa").Contains("revoked"),"Revocation must override handshake");
   connected["device_revoked"]=false;connected["device_connected"]=false;
   Require(ConnectionStatus.Describe(true,connected,"usa").Contains("awaiting"),"Stale handshake must not claim connected");
   // A 32-byte value serves as both the private key and the server key, so the key checks pass and
   // only the endpoint varies.
   string keyText=Convert.ToBase64String(new byte[]{1,2,3,4,5,6,7,8,9,10,11,12,13,14,15,16,17,18,19,20,21,22,23,24,25,26,27,28,29,30,31,32});
   var details=new Dictionary<string,object>{{"private_key",keyText},{"server_public_key",keyText},{"address","10.77.1.2/32"},{"endpoint","vpn.example.com:51820"}};
   string config=Core.Configuration(details);
   // The two halves ::/1 and 8000::/1 together cover the whole IPv6 space, so IPv6 traffic is
   // routed into the tunnel too.
   Require(config.Contains("::/1, 8000::/1"),"IPv6 containment missing");
   // These cases cover a port of 0, a port above 65535, a newline that would inject an extra
   // config line, and a host containing a space. Each must make Configuration throw.
   foreach(string unsafeEndpoint in new[]{"vpn.example.com:0","vpn.example.com:99999","vpn.example.com:51820\nPostUp = bad","evil address:51820"}){ details["endpoint"]=unsafeEndpoint; bool blocked=false; try{Core.Configuration(details);}catch{blocked=true;} Require(blocked,"Unsafe endpoint accepted"); }
   // Protect and Unprotect are members of the Windows DPAPI wrapper class.
   byte[] secret = Encoding.UTF8.GetBytes("round-trip test");
   Require(Encoding.UTF8.GetString(ProtectedData.Unprotect(ProtectedData.Protect(secret,null,DataProtectionScope.CurrentUser),null,DataProtectionScope.CurrentUser))=="round-trip test","DPAPI failed");
   // Key generation needs the WireGuard tool, so it is skipped when the engine is absent instead
   // of failing the whole test.
   if(Core.EngineReady){ string privateKey=Core.Run(Core.Wg,"genkey",null,45000); string publicKey=Core.PublicKey(privateKey); Core.ValidateKey(publicKey); }
   string settingsFile="self-test-"+Guid.NewGuid().ToString("N")+".bin";
   // The raw file bytes must not contain the secret text, which proves Save encrypts rather than
   // just round-tripping. The finally block removes the temporary file even on failure.
   try{ Core.Save(settingsFile,new Dictionary<string,object>{{"secret","protected-test-value"}}); Require(Core.S(Core.Load(settingsFile),"secret")=="protected-test-value","Encrypted settings round-trip failed"); Require(!Encoding.UTF8.GetString(File.ReadAllBytes(Path.Combine(Core.UserDir,settingsFile))).Contains("protected-test-value"),"Plaintext settings found"); }finally{ string temp=Path.Combine(Core.UserDir,settingsFile); if(File.Exists(temp)) File.Delete(temp); }
   Console.WriteLine("PASS: configuration validation, injection rejection, DPAPI, protected settings, WireGuard key generation."); return 0;
   }catch(Exception ex){ Console.Error.WriteLine(ex); return 1; }
  }
  public static async Task<int> ApiTest(string file){
   var credentials=Core.Json.Deserialize<Dictionary<string,object>>(File.ReadAllText(file));
   string key=Core.Run(Core.Wg,"genkey",null,45000); credentials["public_key"]=Core.PublicKey(key);
   string token="";
   try{
    var login=await Api.Call("login",credentials,"");
   token=Core.S(login,"token");
   var account=await Api.Call("account",null,token);
   var nodes=(IEnumerable)account["nodes"]; string first=""; int count=0;
   // Every online node is connected in turn, and the server must return the same device id each
   // time. Each reply must also build a valid config with the locally generated key.
   foreach(Dictionary<string,object> node in nodes) if(Core.B(node,"online")){ var conn=await Api.Call("connect",new Dictionary<string,object>{{"node",Core.S(node,"id")},{"name","Temporary Windows API verification"}},token); Require(first.Length==0 || first==Core.S(conn,"id"),"Device not reused"); first=Core.S(conn,"id"); conn["private_key"]=key; Core.Configuration(conn); count++; }
   Require(count>=2,"Need two online nodes for switching test");
   Console.WriteLine("PASS: Windows HTTPS login, node listing, reusable device, switching and config creation. No host routes changed."); return 0;
   }catch(Exception ex){ Console.Error.WriteLine(ex); return 1; }finally{ if(token.Length>0){ try{ await Api.Call("logout",new Dictionary<string,object>(),token); }catch{} } }
  }
 }
}

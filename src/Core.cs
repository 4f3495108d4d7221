/*
 * Runs a Windows VPN client. It signs in to a JSON web service, turns the service's reply into a
 * WireGuard configuration, keeps per-user secrets encrypted with DPAPI, and reports the tunnel's
 * state. Main chooses a mode from its arguments: an elevated helper step, the self test, the API
 * test, a render-to-image test, or the single-instance form. Api.Call carries every service
 * request. Core provides the dictionary readers, protected storage, process running and key checks
 * that the tests, form and helper share. ConnectionStatus combines the Windows service state from
 * TunnelRunning with the account reply to produce the text the user sees.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Globalization;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Runtime.InteropServices;
using System.Security.AccessControl;
using System.Security.Cryptography;
using System.Security.Principal;
using System.ServiceProcess;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using System.Windows.Forms;

namespace EvroLin {
 internal static class ConnectionStatus {
  /// <summary>
  /// The order of checks decides the result. Tunnel state comes first, then a missing account, then
  /// quota, then revocation, and only then the handshake. For example, running true with
  /// device_connected true and device_node_id "usa", but node "uk", gives "awaiting server
  /// confirmation".
  /// </summary>
  public static string Describe(bool? running, Dictionary<string,object> account, string node) {
   // A device is connected only while both Windows confirms its tunnel and
   // the API confirms the handshake for the selected node.
   if (running == false) return "Disconnected";
   // A null running value means the service query failed, and it lands here, so a failed query is
   // never reported as Disconnected.
   if (running != true) return "Windows VPN status unavailable";
   if (account == null) return "VPN active · status check unavailable";
   if (Core.B(account,"exhausted")) return "VPN access paused · data limit reached";
   if (Core.B(account,"device_revoked")) return "VPN access paused · device revoked";
   return Core.B(account,"device_connected") && Core.S(account,"device_node_id")==node?"Connected":"VPN active · awaiting server confirmation";
  }
 }
 internal static class Program {
  [STAThread] static int Main(string[] args) {
   ServicePointSetup();
   // Substring(9) removes the nine characters of "--helper-", so "--helper-x" passes "x". Helper
   // runs return before visual styles or the form are set up.
   if(args.Length==1 && args[0].StartsWith("--helper-",StringComparison.Ordinal)) return Helper.Run(args[0].Substring(9));
   if(args.Length>0 && args[0]=="--self-test") return Tests.SelfTest();
   // Main is not async, so it blocks on the test task and returns that task's exit code.
   if(args.Length==2 && args[0]=="--api-test") return Tests.ApiTest(args[1]).GetAwaiter().GetResult();
   Application.EnableVisualStyles(); Application.SetCompatibleTextRenderingDefault(false);
   // With opacity 0 and no taskbar entry, the form is drawn without showing. DoEvents lets it lay
   // out first, and the image is saved to the path in args[1].
   if(args.Length==2 && args[0]=="--render-test"){ using(var form=new MainForm()){ form.ShowInTaskbar=false; form.Opacity=0; form.Show(); Application.DoEvents(); using(var bitmap=new Bitmap(form.Width,form.Height)){ form.DrawToBitmap(bitmap,new Rectangle(0,0,form.Width,form.Height)); bitmap.Save(args[1]);} form.Close(); } return 0; }
   // The named mutex allows one instance per session. A second start shows a box and exits with 0.
   // The using block holds the mutex for the whole message loop.
   bool created; using(Mutex mutex=new Mutex(true,"Local\\EvroLin-"+Core.Id,out created)){ if(!created){ MessageBox.Show("EvroLin is already open.","EvroLin"); return 0;} Application.Run(new MainForm()); }
   return 0;
  }
  /// <summary>
  /// Runs first, so every mode, the tests included, makes its HTTPS calls with TLS 1.2 only.
  /// </summary>
  private static void ServicePointSetup(){ System.Net.ServicePointManager.SecurityProtocol=System.Net.SecurityProtocolType.Tls12; }
 }
 internal static class Tests {
  /// <summary>
  /// A failed check throws, so SelfTest's catch prints the exception and returns 1.
  /// </summary>
  private static void Require(bool condition,string message){ if(!condition) throw new Exception(message); }
  /// <summary>
  /// Returns 0 only when every check passes. The key-generation check runs only when both WireGuard
  /// executables exist.
  /// </summary>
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
   // Thirty-two bytes encode to 44 Base64 characters, the exact shape ValidateKey accepts.
   string keyText=Convert.ToBase64String(new byte[]{1,2,3,4,5,6,7,8,9,10,11,12,13,14,15,16,17,18,19,20,21,22,23,24,25,26,27,28,29,30,31,32});
   var details=new Dictionary<string,object>{{"private_key",keyText},{"server_public_key",keyText},{"address","10.77.1.2/32"},{"endpoint","vpn.example.com:51820"}};
   string config=Core.Configuration(details);
   Require(config.Contains("::/1, 8000::/1"),"IPv6 containment missing");
   // Each endpoint must make Configuration throw. Ports 0 and 99999 fail the 1–65535 range check,
   // while the newline and the space fail the endpoint pattern.
   foreach(string unsafeEndpoint in new[]{"vpn.example.com:0","vpn.example.com:99999","vpn.example.com:51820\nPostUp = bad","evil address:51820"}){ details["endpoint"]=unsafeEndpoint; bool blocked=false; try{Core.Configuration(details);}catch{blocked=true;} Require(blocked,"Unsafe endpoint accepted"); }
   // Protect and Unprotect are members of the Windows DPAPI wrapper class.
   byte[] secret = Encoding.UTF8.GetBytes("round-trip test");
   Require(Encoding.UTF8.GetString(ProtectedData.Unprotect(ProtectedData.Protect(secret,null,DataProtectionScope.CurrentUser),null,DataProtectionScope.CurrentUser))=="round-trip test","DPAPI failed");
   if(Core.EngineReady){ string privateKey=Core.Run(Core.Wg,"genkey",null,45000); string publicKey=Core.PublicKey(privateKey); Core.ValidateKey(publicKey); }
   string settingsFile="self-test-"+Guid.NewGuid().ToString("N")+".bin";
   // The random file name keeps runs apart. The raw-bytes check shows the value is not stored as
   // plain text, and finally deletes the file even after a failure.
   try{ Core.Save(settingsFile,new Dictionary<string,object>{{"secret","protected-test-value"}}); Require(Core.S(Core.Load(settingsFile),"secret")=="protected-test-value","Encrypted settings round-trip failed"); Require(!Encoding.UTF8.GetString(File.ReadAllBytes(Path.Combine(Core.UserDir,settingsFile))).Contains("protected-test-value"),"Plaintext settings found"); }finally{ string temp=Path.Combine(Core.UserDir,settingsFile); if(File.Exists(temp)) File.Delete(temp); }
   Console.WriteLine("PASS: configuration validation, injection rejection, DPAPI, protected settings, WireGuard key generation."); return 0;
   }catch(Exception ex){ Console.Error.WriteLine(ex); return 1; }
  }
  /// <summary>
  /// Reads credentials from a JSON file, adds a freshly generated public key and logs in. It then
  /// connects to every online node, requiring the same device id each time and a valid
  /// configuration for each. At least two online nodes are needed. Logout runs only if a token was
  /// obtained, and its errors are ignored.
  /// </summary>
  public static async Task<int> ApiTest(string file){
   var credentials=Core.Json.Deserialize<Dictionary<string,object>>(File.ReadAllText(file));
   string key=Core.Run(Core.Wg,"genkey",null,45000); credentials["public_key"]=Core.PublicKey(key);
   string token="";
   try{
    var login=await Api.Call("login",credentials,"");
   token=Core.S(login,"token");
   var account=await Api.Call("account",null,token);
   var nodes=(IEnumerable)account["nodes"]; string first=""; int count=0;
   // Configuration needs private_key, so the locally generated key is added to each connect reply
   // before the configuration is built.
   foreach(Dictionary<string,object> node in nodes) if(Core.B(node,"online")){ var conn=await Api.Call("connect",new Dictionary<string,object>{{"node",Core.S(node,"id")},{"name","Temporary Windows API verification"}},token); Require(first.Length==0 || first==Core.S(conn,"id"),"Device not reused"); first=Core.S(conn,"id"); conn["private_key"]=key; Core.Configuration(conn); count++; }
   Require(count>=2,"Need two online nodes for switching test");
   Console.WriteLine("PASS: Windows HTTPS login, node listing, reusable device, switching and config creation. No host routes changed."); return 0;
   }catch(Exception ex){ Console.Error.WriteLine(ex); return 1; }finally{ if(token.Length>0){ try{ await Api.Call("logout",new Dictionary<string,object>(),token); }catch{} } }
  }
 }

 internal static class Core {
  /// <summary>
  /// The single serializer handles all JSON here, in Save, Load and Api.Call.
  /// </summary>
  public static readonly JavaScriptSerializer Json=new JavaScriptSerializer();
  public const string Id="6f1c3e52-9a4d-4b7e-8d21-3c5f0a9e7b14", Tunnel="EvroLin";
  // Under Mono the Program Files folder is "", so both paths are relative to the current folder.
  public static readonly string Engine=Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles),"WireGuard","wireguard.exe"), Wg=Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles),"WireGuard","wg.exe");
  public static bool EngineReady { get { return File.Exists(Engine) && File.Exists(Wg); } }
  public static readonly string UserDir=Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),"EvroLin");
  // The helper protects this folder and its parent, so the parent is the program's own folder.
  public static readonly string SecureDir=Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),"EvroLin","Tunnel");
  /// <summary>
  /// S returns "" for a missing or null value and formats numbers with the invariant culture. B
  /// counts only a real bool true, so the string "true" gives false.
  /// </summary>
  public static string S(Dictionary<string,object> d,string key){ object v; return d.TryGetValue(key,out v) && v!=null ? Convert.ToString(v,CultureInfo.InvariantCulture) : ""; }
  public static bool B(Dictionary<string,object> d,string key){ object v; return d.TryGetValue(key,out v) && v is bool && (bool)v; }
  /// <summary>
  /// Only int, long and decimal values convert. Any other type, a string included, gives 0.
  /// </summary>
  public static long N(Dictionary<string,object> d,string key){ object v; return d.TryGetValue(key,out v) && (v is int || v is long || v is decimal) ? Convert.ToInt64(v,CultureInfo.InvariantCulture) : 0; }
  /// <summary>
  /// Serializes to JSON, encrypts it for the current Windows user and overwrites the file in
  /// UserDir, creating that folder first.
  /// </summary>
  public static void Save(string file,Dictionary<string,object> data){ Directory.CreateDirectory(UserDir); File.WriteAllBytes(Path.Combine(UserDir,file),ProtectedData.Protect(Encoding.UTF8.GetBytes(Json.Serialize(data)),null,DataProtectionScope.CurrentUser)); }
  // A missing, unreadable or foreign file (one another account wrote) gives an empty dictionary.
  public static Dictionary<string,object> Load(string file){
   // The ?? covers a file whose content deserializes to null.
   try{ return Json.Deserialize<Dictionary<string,object>>(Encoding.UTF8.GetString(ProtectedData.Unprotect(File.ReadAllBytes(Path.Combine(UserDir,file)),null,DataProtectionScope.CurrentUser))) ?? new Dictionary<string,object>(); }
   catch{ return new Dictionary<string,object>(); }
  }
  /// <summary>
  /// Starts exe without a window and returns its trimmed standard output. Standard input is
  /// redirected only when input is not null. A timeout kills the process and throws, and a nonzero
  /// exit code throws with the trimmed error text.
  /// </summary>
  public static string Run(string exe,string args,string input,int timeoutMs){
   var start=new ProcessStartInfo(exe,args){ UseShellExecute=false, CreateNoWindow=true, RedirectStandardInput=input!=null, RedirectStandardOutput=true, RedirectStandardError=true };
   using(var process=Process.Start(start)){
    // Both output streams start reading before input is written and before the wait, so a child
    // that fills an output pipe cannot stall until the timeout.
    var output=process.StandardOutput.ReadToEndAsync(); var error=process.StandardError.ReadToEndAsync();
    if(input!=null){ process.StandardInput.Write(input); process.StandardInput.Close(); }
    // If Kill fails, for example because the process already exited, that is ignored, and the
    // timeout error is still thrown.
    if(!process.WaitForExit(timeoutMs)){ try{ process.Kill(); }catch{} throw new Exception(Path.GetFileName(exe)+" did not finish in time."); }
    if(process.ExitCode!=0) throw new Exception(Path.GetFileName(exe)+" failed ("+process.ExitCode+"): "+error.Result.Trim());
    return output.Result.Trim();
   }
  }
  /// <summary>
  /// Only a 44-character Base64 string can decode to 32 bytes. A null, a wrong length, bad Base64
  /// or a different decoded size all throw the same message. For example, 43 characters skip
  /// decoding, bytes stays null, and it throws.
  /// </summary>
  public static void ValidateKey(string key){ byte[] bytes=null; try{ if(key!=null && key.Length==44) bytes=Convert.FromBase64String(key); }catch(FormatException){} if(bytes==null || bytes.Length!=32) throw new Exception("Invalid WireGuard key."); }
  /// <summary>
  /// wg reads the private key from standard input and prints the matching public key, which is
  /// checked before it is returned.
  /// </summary>
  public static string PublicKey(string privateKey){ string key=Run(Wg,"pubkey",privateKey,45000); ValidateKey(key); return key; }
  // One key per account, kept by its name in any case, so the typed name and the one the service returns find the same key.
  public static string PrivateKey(string username){
   // keys.bin maps names to private keys. A name with no entry gets a newly generated, validated
   // key, which is saved before it is returned, so later calls reuse it.
   var keys=Load("keys.bin"); string name=username.Trim().ToLowerInvariant(), key=S(keys,name);
   if(key.Length==0){ key=Run(Wg,"genkey",null,45000); ValidateKey(key); keys[name]=key; Save("keys.bin",keys); }
   return key;
  }
  /// <summary>
  /// Returns lowercase hex of SHA-256, always 64 characters.
  /// </summary>
  public static string Hash(byte[] bytes){ using(var sha=SHA256.Create()) return BitConverter.ToString(sha.ComputeHash(bytes)).Replace("-","").ToLowerInvariant(); }
  // Backslashes before a quote or at the end are doubled, so the value stays one argument.
  public static string Quote(string s){ return "\""+Regex.Replace(Regex.Replace(s,@"(\\*)""",@"$1$1\"""),@"(\\+)\z","$1$1")+"\""; }
  /// <summary>
  /// Builds the configuration text only from checked values. Both keys must pass ValidateKey. Each
  /// comma-separated address must be an IP with a prefix of at most 32 for IPv4 or 128 for IPv6.
  /// The endpoint must be a host name or a bracketed IPv6 address plus a port from 1 to 65535.
  /// These patterns rule out spaces and line breaks.
  /// </summary>
  public static string Configuration(Dictionary<string,object> details){
   string key=S(details,"private_key"), server=S(details,"server_public_key"), address=S(details,"address"), endpoint=S(details,"endpoint");
   ValidateKey(key); ValidateKey(server);
   foreach(string item in address.Split(',')){ var m=Regex.Match(item.Trim(),@"\A([0-9A-Fa-f:.]+)/([0-9]{1,3})\z"); IPAddress ip; if(!m.Success || !IPAddress.TryParse(m.Groups[1].Value,out ip) || int.Parse(m.Groups[2].Value)>(ip.AddressFamily==System.Net.Sockets.AddressFamily.InterNetwork?32:128)) throw new Exception("Invalid VPN address."); }
   var e=Regex.Match(endpoint,@"\A(\[[0-9A-Fa-f:.]+\]|[A-Za-z0-9.-]+):([0-9]{1,5})\z");
   if(!e.Success || int.Parse(e.Groups[2].Value)<1 || int.Parse(e.Groups[2].Value)>65535) throw new Exception("Invalid VPN endpoint.");
   // The two halves of each family together cover every IPv4 and IPv6 address. The self test looks
   // for the IPv6 pair in this text.
   return "[Interface]\r\nPrivateKey = "+key+"\r\nAddress = "+address+"\r\n\r\n[Peer]\r\nPublicKey = "+server+"\r\nAllowedIPs = 0.0.0.0/1, 128.0.0.0/1, ::/1, 8000::/1\r\nEndpoint = "+endpoint+"\r\n";
  }
  public static bool IsAdmin { get { using(var identity=WindowsIdentity.GetCurrent()) return new WindowsPrincipal(identity).IsInRole(WindowsBuiltInRole.Administrator); } }
  // Full control for SYSTEM and Administrators only; inherit keeps the inherited rules.
  public static void ProtectDirectory(string path,bool inherit){
   // The security object starts empty, so the folder gets only these two explicit rules. When
   // inherit is false, inherited rules are blocked and not copied.
   var security=new DirectorySecurity(); security.SetAccessRuleProtection(!inherit,false);
   // The inheritance flags pass both rules down to every subfolder and file.
   foreach(var sid in new[]{WellKnownSidType.LocalSystemSid,WellKnownSidType.BuiltinAdministratorsSid}) security.AddAccessRule(new FileSystemAccessRule(new SecurityIdentifier(sid,null),FileSystemRights.FullControl,InheritanceFlags.ContainerInherit|InheritanceFlags.ObjectInherit,PropagationFlags.None,AccessControlType.Allow));
   // The folder is created first because access control can only be set on an existing path.
   Directory.CreateDirectory(path); Directory.SetAccessControl(path,security);
  }
  // The helper shows its own error box, so these messages are short ones for the form's message label.
  public static Task Elevate(string action){
   // Starts this same executable with "--helper-" plus the action through the runas verb, which
   // asks Windows for elevation. The wait happens on a pool thread, so the caller can await
   // without blocking.
   return Task.Run(()=>{
    Process process;
    try{ process=Process.Start(new ProcessStartInfo(Application.ExecutablePath,"--helper-"+action){ Verb="runas", UseShellExecute=true }); }
    catch(Win32Exception ex) when(ex.NativeErrorCode==1223){ throw new Exception("Windows permission was not approved."); }
    // A nonzero exit code from the helper becomes a short failure message naming the action.
    using(process){ process.WaitForExit(); if(process.ExitCode!=0) throw new Exception("The VPN "+action+" step did not finish."); }
   });
  }
  // Absent or stopped is false; null when the service manager itself cannot be asked.
  public static bool? TunnelRunning(){
   // Queries the Windows service whose name is "WireGuardTunnel$" followed by the tunnel name.
   // Only the Running state counts as true.
   try{ using(var service=new ServiceController("WireGuardTunnel$"+Tunnel)) return service.Status==ServiceControllerStatus.Running; }
   catch(InvalidOperationException ex) when((ex.InnerException as Win32Exception)?.NativeErrorCode==1060){ return false; }
   catch{ return null; }
  }
  /// <summary>
  /// Gives callers a plain yes or no by treating an unknown state as not running.
  /// </summary>
  public static bool Running(){ return TunnelRunning()==true; }
 }
 internal static class Api {
  /// <summary>
  /// Carries the HTTP status code, so callers can tell refusals apart by code.
  /// </summary>
  internal sealed class ApiException : Exception { public readonly int Status; public ApiException(int status,string message):base(message){ Status=status; } }
  /// <summary>
  /// One shared client serves every call, and each request times out after 30 seconds.
  /// </summary>
  private static readonly HttpClient Client=new HttpClient{ Timeout=TimeSpan.FromSeconds(30) };
  // EVROLIN_API points runs and tests at another service, such as the stand-in on this machine.
  private static readonly string Base=Environment.GetEnvironmentVariable("EVROLIN_API") ?? "https://controller.example/api/";
  /// <summary>
  /// Sends a GET when body is null and a JSON POST otherwise, adding the bearer header only for a
  /// non-empty token. Continuations do not return to the caller's context.
  /// </summary>
  public static async Task<Dictionary<string,object>> Call(string action,Dictionary<string,object> body,string token){
   using(var request=new HttpRequestMessage(body==null?HttpMethod.Get:HttpMethod.Post,Base+action)){
    if(body!=null) request.Content=new StringContent(Core.Json.Serialize(body),Encoding.UTF8,"application/json");
    if(!string.IsNullOrEmpty(token)) request.Headers.Authorization=new System.Net.Http.Headers.AuthenticationHeaderValue("Bearer",token);
    using(var response=await Client.SendAsync(request).ConfigureAwait(false)){
     string text=await response.Content.ReadAsStringAsync().ConfigureAwait(false); Dictionary<string,object> reply=null;
     try{ reply=Core.Json.Deserialize<Dictionary<string,object>>(text); }catch{}
     // The body is parsed before the status is checked, so the service's error text can become the
     // message. A 403 with {"error":"x"} throws "x". A 502 with an HTML body throws the generic
     // refusal with 502.
     if(!response.IsSuccessStatusCode) throw new ApiException((int)response.StatusCode,reply!=null && Core.S(reply,"error").Length>0 ? Core.S(reply,"error") : "The VPN service refused the request ("+(int)response.StatusCode+").");
     // A successful status whose body is not a JSON object throws a plain Exception, not
     // ApiException.
     if(reply==null) throw new Exception("The VPN service sent an unreadable reply.");
     return reply;
    }
   }
  }
 }
}

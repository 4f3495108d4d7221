using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Runtime.ExceptionServices;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using EvroLin;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace EvroLinTests {
 // Drives MainForm's own controls under Xvfb against the stand-in VPN service, started in this process.
 public class SignInTests {
  static SignInTests(){
   // Port 0 lets the system pick a free port. The listener is stopped at once so that ApiServer
   // can bind that port.
   var free=new TcpListener(IPAddress.Loopback,0); free.Start(); int port=((IPEndPoint)free.LocalEndpoint).Port; free.Stop();
   // With no state file, the devices and tokens live only in memory for this run.
   new EvroLinStubs.ApiServer("127.0.0.1",port,Path.Combine(Stage.Stubs,"service-data.json"),null).Start();
   Environment.SetEnvironmentVariable("EVROLIN_API","http://127.0.0.1:"+port+"/api/");
   // Windows Forms needs an STA thread. This one runs the queued actions in order until the
   // process ends.
   var ui=new Thread(()=>{ foreach(var action in work.GetConsumingEnumerable()) action(); }){ IsBackground=true }; ui.SetApartmentState(ApartmentState.STA); ui.Start();
  }
  /// <summary>
  /// Saving an empty session means no test inherits the sign-in of the test before it.
  /// </summary>
  public SignInTests(){ Stage.Enter(); Core.Save("session.bin",new Dictionary<string,object>()); }

  // Every form lives on one thread, as on the program's UI thread, whose messages Until pumps.
  static readonly BlockingCollection<Action> work=new BlockingCollection<Action>();
  static void OnUiThread(Action body){
   Exception error=null; var done=new ManualResetEventSlim();
   // The caller blocks until the queued action has run. An exception is caught on the UI thread
   // and handed back.
   work.Add(()=>{ try{ body(); }catch(Exception e){ error=e; } done.Set(); }); done.Wait();
   // Rethrown with its original stack trace, so an assertion failure on the UI thread shows up as
   // the test's own failure.
   if(error!=null) ExceptionDispatchInfo.Capture(error).Throw();
  }
  /// <summary>
  /// Fails after 30 seconds. DoEvents lets the form handle replies that were posted back to this
  /// thread.
  /// </summary>
  static void Until(Func<bool> done){ var watch=Stopwatch.StartNew(); while(!done()){ Assert.True(watch.Elapsed<TimeSpan.FromSeconds(30),"timed out"); Application.DoEvents(); Thread.Sleep(20); } }
  static IEnumerable<Control> All(Control root){ foreach(Control c in root.Controls){ yield return c; foreach(var child in All(c)) yield return child; } }
  static bool Shows(Form form,string text){ return All(form).OfType<Label>().Any(l=>l.Text.Contains(text)); }
  static void Click(Form form,string text){ All(form).OfType<Button>().First(b=>b.Text==text).PerformClick(); }
  static MainForm Open(){ var form=new MainForm(); form.Show(); return form; }
  static MainForm SignIn(string name,string password){
   // The first two text boxes, in control order, are taken as the username and password fields.
   var form=Open(); var boxes=All(form).OfType<TextBox>().ToList(); boxes[0].Text=name; boxes[1].Text=password;
   Click(form,"Sign in"); return form;
  }
  /// <summary>
  /// Gives null until the dashboard, with its location list, is shown.
  /// </summary>
  static ComboBox Nodes(Form form){ return All(form).OfType<ComboBox>().FirstOrDefault(); }

  /// <summary>
  /// The leading space in " demo" checks that sign-in still finds the account.
  /// </summary>
  [Fact] public void SignInShowsOnlineNodesAndUsage(){ OnUiThread(()=>{ using(var form=SignIn(" demo","demo-password")){
   Until(()=>Nodes(form)!=null && Nodes(form).Items.Count>0);
   Assert.Equal(new[]{"Amsterdam · Netherlands","Frankfurt · Germany"},Nodes(form).Items.Cast<object>().Select(n=>n.ToString()));
   Assert.True(Shows(form,"demo\n1.50 GB used · 5.00 GB limit\nResets "+DateTime.UtcNow.AddMonths(1).ToString("yyyy-MM")+"-01 (UTC)"));
   var session=Core.Load("session.bin"); Assert.Equal("demo",Core.S(session,"username")); Assert.NotEqual("",Core.S(session,"token"));
  } }); }
  [Fact] public void SavedSessionOpensAndRefreshesDashboard(){ OnUiThread(()=>{
   using(var form=SignIn("traveler","traveler-password")) Until(()=>Shows(form,"Unlimited"));
   // This form opens without a sign-in, from the session the first form saved, so the list of
   // locations is there at once.
   using(var form=Open()){ Assert.NotNull(Nodes(form)); Until(()=>Shows(form,"traveler\n12.34 GB used · Unlimited")); Assert.Equal(2,Nodes(form).Items.Count); }
  }); }
  [Fact] public void SignOutEndsSessionAndShowsSignIn(){ OnUiThread(()=>{ using(var form=SignIn("demo","demo-password")){
   // The token and the location list are captured before sign-out, so the test can check them once
   // sign-out has run.
   Until(()=>Shows(form,"GB used")); string token=Core.S(Core.Load("session.bin"),"token"); var dashboard=Nodes(form);
   Click(form,"Sign out");
   // Probed without Until, which pumps messages: the sign-out waits on this thread with its token still set, so the poll below is a stale one.
   Api.ApiException refused=null; for(int i=0;refused==null && i<100;i++) try{ Api.Call("account",null,token).Wait(); }catch(AggregateException e){ refused=e.InnerException as Api.ApiException; }
   Assert.Equal(401,refused.Status);
   // A poll whose reply comes after the sign-out, as one begun just before it can on a slow network, leaves the next screen alone.
   var stale=(Task)typeof(MainForm).GetMethod("RefreshAccount",BindingFlags.Instance|BindingFlags.NonPublic).Invoke(form,null);
   Until(()=>stale.IsCompleted && All(form).OfType<Button>().Any(b=>b.Text=="Sign in"));
   // The old dashboard's list is disposed, and the late reply must not show the expired-login
   // message.
   Assert.True(dashboard.IsDisposed); Assert.False(Shows(form,"Your login expired."));
   Assert.Empty(Core.Load("session.bin"));
  } }); }
  [Fact] public void ApiTestPassesAgainstService(){ Assert.Equal(0,EvroLin.Tests.ApiTest(Path.Combine(Stage.Stubs,"demo-login.json")).Result); }
  [Fact] public void WrongPasswordShowsServiceMessage(){ OnUiThread(()=>{ using(var form=SignIn("demo","wrong")){
   // After a refusal the password box keeps what was typed, and no session is saved.
   Until(()=>Shows(form,"Wrong username or password.")); Assert.Equal("wrong",All(form).OfType<TextBox>().Last().Text); Assert.Empty(Core.Load("session.bin"));
  } }); }
  [Fact] public void UnknownTokenShowsLoginExpired(){ OnUiThread(()=>{
   Core.Save("session.bin",new Dictionary<string,object>{{"username","demo"},{"token","no-such-token"},{"node",""}});
   using(var form=Open()) Until(()=>Shows(form,"Your login expired."));
  }); }
  [Fact] public void ExhaustedAccountCannotConnect(){ OnUiThread(()=>{ using(var form=SignIn("full","full-password")){
   Until(()=>Shows(form,"Monthly data allowance reached."));
   // The connect button stays disabled while the allowance is used up.
   Assert.False(All(form).OfType<Button>().First(b=>b.Text=="Connect / switch location").Enabled);
  } }); }
 }
}
